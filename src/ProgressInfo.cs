namespace Qualator
{
    // One progress report from Patcher. Bars run 0–100, where -1 leaves that
    // bar as it is; a null line leaves that line as it is.
    internal sealed class ProgressInfo
    {
        public int    Overall { get; private set; }
        public int    Current { get; private set; }
        public string Status  { get; private set; }
        public string Detail  { get; private set; }

        // "v1  >  v2", "new install  >  v3" or "v3"; null leaves the version line alone.
        public string Version { get; set; }

        public ProgressInfo(int overall, int current, string status, string detail)
        {
            Overall = overall;
            Current = current;
            Status  = status;
            Detail  = detail;
        }
    }
}
