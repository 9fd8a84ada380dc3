using System.Windows.Forms;
using Xunit;

namespace Qualator.Tests
{
    public sealed class WindowTests
    {
        // -1 leaves a bar where it is, null leaves a line as it is.
        [Fact]
        public void ReportLeavesAloneWhatItDoesNotSet()
        {
            MainForm f = new MainForm(new Patcher(".", "http://127.0.0.1:1/", 1), false);
            f.Apply(new ProgressInfo(40, 60, "Downloading", "a.txt") { Version = "v1  >  v2" });
            f.Apply(new ProgressInfo(-1, -1, null, null));
            f.Apply(new ProgressInfo(-1, 70, null, "b.txt"));

            // version, status, detail, current bar, overall bar
            Assert.Equal("v1  >  v2", f.Controls[0].Text);
            Assert.Equal("Downloading", f.Controls[1].Text);
            Assert.Equal("b.txt", f.Controls[2].Text);
            Assert.Equal(70, ((ProgressBar)f.Controls[3]).Value);
            Assert.Equal(40, ((ProgressBar)f.Controls[4]).Value);
        }
    }
}
