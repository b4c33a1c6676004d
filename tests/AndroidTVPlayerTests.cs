using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class AndroidTVPlayerTests
    {
        // Job 13: known packages by name (any case, trimmed), unknown by last segment, empty and trailing-dot kept.
        [Fact]
        public void appNameNamesKnownAndFallsBackForOthers()
        {
            Assert.Equal("Netflix", AndroidTVPlayer.appName(" COM.NETFLIX.NINJA "));
            Assert.Equal("Myplayer", AndroidTVPlayer.appName("org.example.myplayer"));
            Assert.Equal("Player", AndroidTVPlayer.appName("player"));
            Assert.Equal(string.Empty, AndroidTVPlayer.appName(null));
            Assert.Equal(string.Empty, AndroidTVPlayer.appName("  "));
            Assert.Equal("org.example.", AndroidTVPlayer.appName("org.example."));
        }
    }
}
