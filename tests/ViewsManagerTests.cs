/*
 * Checks how ViewsManager.IsNeedToMove decides from a photo's view count and current groups
 * whether to list it, and which tooltip and colour it sets. The views groups come from
 * tests/App.config. It also checks how ConfigSettings.LogLevel parses its setting, by rewriting
 * and then restoring that config file.
 */
using System.Configuration;
using FlickrNet;
using TELDAFEN.FlickrManager.DataTypes;
using TELDAFEN.FlickrViews;
using TELDAFEN.Infrastructure;
using Xunit;

namespace FlickrViews.Tests
{
    // Views groups from tests/App.config: 25 = ID g25, 50 = name Fifty, 100 = ID g100.
    public class ViewsManagerTests
    {
        private static PhotoItem Photo(int views, params GroupData[] groups)
        {
            return new PhotoItem(new Photo { PhotoId = "1", Views = views }) { Groups = groups };
        }

        [Fact]
        public void PhotosOutsideTheirGroupAreListed()
        {
            var manager = new ViewsManager();
            // Ten views is below 25, the lowest configured group, so a photo with no group is not
            // listed.
            Assert.False(manager.IsNeedToMove(Photo(10)));

            PhotoItem wrong = Photo(30, new GroupData("g100", "100 Views"));
            // 30 views belongs with the 25 group, not g100, so the photo is listed in red with its
            // target group named.
            Assert.True(manager.IsNeedToMove(wrong));
            Assert.Equal("should be in group 25", wrong.ToolTip);
            Assert.Equal("Red", wrong.ViewsForeground);

            PhotoItem top = Photo(100);
            Assert.True(manager.IsNeedToMove(top));
            Assert.Equal("g100", top.GroupShouldBelong.ID);
        }

        [Fact]
        public void PhotosInTheirGroupAreListedOnlyWhenLeaving()
        {
            var manager = new ViewsManager();
            Assert.False(manager.IsNeedToMove(Photo(30, new GroupData("g25", "25 Views"))));
            // A group with a different ID still counts as the 50 group when its name is "fifty",
            // so a 60-view photo in it is not listed.
            Assert.False(manager.IsNeedToMove(Photo(60, new GroupData("other", "fifty"))));

            PhotoItem leaving = Photo(47, new GroupData("g25", "25 Views"));
            // 47 views is still inside the 25 group but is flagged as graduating and coloured
            // blue, unlike 30 views in the same group.
            Assert.True(manager.IsNeedToMove(leaving));
            Assert.Equal("Graduating from group:25", leaving.ToolTip);
            Assert.Equal("Blue", leaving.ViewsForeground);
        }

        [Fact]
        public void LogLevelReadsANameAndFallsBackOnAnother()
        {
            Assert.Equal(Logger.LogLevel.TRACE, ConfigSettings.LogLevel);
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // An unknown name makes LogLevel fall back to WARNING. The finally block saves TRACE
            // back to the file, so later reads see the original value.
            config.AppSettings.Settings["LogLevel"].Value = "LOUD";
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            try
            {
                Assert.Equal(Logger.LogLevel.WARNING, ConfigSettings.LogLevel);
            }
            finally
            {
                config.AppSettings.Settings["LogLevel"].Value = "TRACE";
                config.Save();
                ConfigurationManager.RefreshSection("appSettings");
            }
        }
    }
}
