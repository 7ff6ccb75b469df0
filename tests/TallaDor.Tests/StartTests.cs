/*
 * Start-up checks. A new game builds the 58-entry catalogue and logs the install line and a
 * save-loaded line with one pending draw, but no "awake:" line. Taking a card on the draw screen
 * owns it and uses up the draw.
 */
using System.Linq;
using Xunit;

namespace TallaDor.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartBuildsTheCatalogueAndANewGameAttachesWithOneDraw()
        {
            Harness.NewGame();
            Assert.Equal(58, Catalog.All.Count);
            Assert.True(Harness.Logged("1.0.10 installed, hexes=58, build=standard-draws"));
            Assert.True(Harness.Logged("save loaded: New Game (owned=0, pending=1)"));
            Assert.False(Harness.Logged("awake:"));
            Assert.Equal(1, HexState.Pending);
        }

        [Fact]
        public void ACardTakenOnTheDrawScreenIsOwned()
        {
            Harness.NewGame();
            Harness.TakeCard("weapon_all");
            Assert.True(Harness.Logged("picked weapon_all, owned=1"));
            Assert.Equal(0, HexState.Pending);
        }
    }
}
