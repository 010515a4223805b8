using PelbeTro.Comic.Properties;
using Xunit;

namespace Comic.Tests
{
    /// <summary>
    /// The program's settings, which are WPF-free.
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void Reset_LeavesAnEmptyRecentFilesListToInsertInto()
        {
            // Window1 inserts each saved or opened file at the top of the list, after Options > Reset Settings too.
            Settings settings = new Settings();
            settings.Reset();
            settings.RecentFiles.Insert(0, "a.cmc");
            Assert.Equal("a.cmc", Assert.Single(settings.RecentFiles));
        }
    }
}
