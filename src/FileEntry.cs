namespace Qualator
{
    // One file of the manifest, the state file or the journal: what its bytes
    // should hash to and how many there are.
    internal sealed class FileEntry
    {
        public string Hash { get; private set; }   // lower-case hex SHA-256
        public long   Size { get; private set; }

        public FileEntry(string hash, long size)
        {
            Hash = hash;
            Size = size;
        }
    }
}
