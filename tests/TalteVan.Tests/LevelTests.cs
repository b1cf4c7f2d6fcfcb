/*
 * Plays hidden-object, find-the-difference and match-three levels through a GameDriver and asserts
 * the state each one reaches, the progress saved and the menu shown next. Moves are made by
 * tapping element centres or by dragging over token chains. PlayChain picks its chain by reading
 * the game's token grid and level map through Colour and Dig, and DragChain, ScreenX and ScreenY
 * turn tiles into screen points. ProgressTests reuses TapElement and these chain helpers. Every
 * test opens a level with OpenLevel, clears messages with Dismiss and advances time with Frames,
 * so its asserts rely on enough frames passing for animations to finish.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace TalteVan.Tests
{
    // The three game modes played to their ends from the level picker, with
    // taps and drags through the game's own input handling.
    [Collection("game")]
    public class LevelTests
    {
        internal static void TapElement(GameDriver d, int k)
        {
            // Tries up to three times and stops as soon as isFound is set. Each try dismisses any
            // message, then taps the element's centre shifted by the screen scroll: with x 100,
            // width 40 and screenX -20, the tap lands at 100 + 20 - 20 = 100.
            TalteVan.Element e = d.tv.objElement[k];
            for (int i = 0; i < 3 && !e.isFound; i++)
            {
                d.Dismiss();
                d.Tap(e.x + e.width / 2 + d.tv.screenX, e.y + e.height / 2 + d.tv.screenY);
                d.Frames(30);
            }
        }

        /// <summary>
        /// Elements 0 to 4 are tapped as the objects and element 7 as the exit. The win must set
        /// saved option 6 to 1, and the tap at (150, 250) must lead to menu 9 with level 1
        /// unlocked.
        /// </summary>
        [Fact]
        public void HiddenObjectIsWonByTappingTheObjectsThenTheExit()
        {
            using (GameDriver d = new GameDriver().ToMainMenu())
            {
                d.OpenLevel(0);
                d.Dismiss();
                Assert.Equal(TalteVan.STATE_HOF, d.tv.gameState);
                for (int k = 0; k < 5; k++)
                    TapElement(d, k);
                Assert.Equal(0, d.tv.elementLeft);
                d.Dismiss();
                TalteVan.Element exit = d.tv.objElement[5 + 2];
                d.Tap(exit.x + exit.width / 2 + d.tv.screenX, exit.y + exit.height / 2 + d.tv.screenY);
                d.Frames(60);
                Assert.Equal(TalteVan.STATE_HOF_WIN, d.tv.gameState);
                Assert.Equal(1, GameDriver.SavedOptions()[6]);
                d.Tap(150, 250);
                d.Frames(30);
                Assert.Equal(9, d.Menu);
                Assert.Equal(1, d.tv.menu_lastUnlockedLevel);
            }
        }

        // What the active particles paint, on a transparent screen of their own.
        static Color[] PaintParticles(GameDriver d)
        {
            // Renders into a 300 by 500 target cleared to transparent, so any other pixel comes
            // from particles_paint. The first pass of the effect is applied before the draw. The
            // target is unbound before GetData, because XNA will not read a render target that is
            // still set.
            GraphicsDevice gd = d.game.GraphicsDevice;
            using (RenderTarget2D rt = new RenderTarget2D(gd, 300, 500))
            {
                gd.SetRenderTarget(rt);
                gd.Clear(Color.Transparent);
                d.game.basicEffect.CurrentTechnique.Passes[0].Apply();
                d.tv.particles_paint();
                gd.SetRenderTarget(null);
                Color[] px = new Color[300 * 500];
                rt.GetData(px);
                return px;
            }
        }

        [Fact]
        public void AHintLeftOnUntilItsSparklesWrapTheRingDrawsOnlyTheSparkles()
        {
            using (GameDriver d = new GameDriver().ToMainMenu())
            {
                d.OpenLevel(0);
                // Loops up to 200 rounds until the write index nextParticleNot reaches 900. The
                // hint's particle is then written late in the ring, and its sparkles wrap to slot
                // 0 soon after.
                for (int i = 0; i < 200 && d.tv.nextParticleNot < 900; i++)
                {
                    d.Dismiss();
                    d.Frames(20);
                }
                TapElement(d, 0);
                d.Frames(60);
                d.Tap(280, 490);    // a new hint, late in the ring of 1000 particles
                Assert.True(d.tv.isHintVisible);
                int[] p = d.tv.notificationParticles;
                int k = 0;
                // Each particle takes eight ints. The search stops at the first one whose field 4
                // is 512 and whose field 5 is positive, which is taken as the hint just tapped.
                while (p[k * 8 + 4] != 512 || p[k * 8 + 5] <= 0)
                    k++;
                d.Frames(250);
                // A write index below k after 250 frames shows that writing went past the ring's
                // end and started again from 0.
                Assert.True(d.tv.nextParticleNot < k, "the sparkles did not wrap the ring");
                Color[] withHint = PaintParticles(d);
                // Zeroing field 5 of the hint particle and painting again must give identical
                // pixels, so the hint particle added no image of its own, only its sparkles.
                p[k * 8 + 5] = 0;
                Assert.True(withHint.SequenceEqual(PaintParticles(d)), "the hint itself drew an image");
            }
        }

        [Fact]
        public void FindTheDifferenceIsWonAndShowsTheWholePicture()
        {
            // Trial mode is turned off so level 5 can open. The finally turns it back on, so later
            // tests in the shared "game" collection see it on.
            Guide.IsTrialMode = false;
            try
            {
                using (GameDriver d = GameDriver.WithProgress(0, 5, 2).ToMainMenu())
                {
                    d.OpenLevel(5);
                    d.Dismiss();
                    Assert.Equal(TalteVan.STATE_FLIPGAME, d.tv.gameState);
                    for (int k = 0; k < d.tv.objectCount; k++)
                    {
                        TapElement(d, k);
                    }
                    d.Frames(60);
                    Assert.Equal(TalteVan.STATE_FLIPGAME_WIN, d.tv.gameState);
                    Assert.Equal(6, GameDriver.SavedOptions()[6]);
                    d.Tap(150, 250);
                    d.Frames(30);
                    // The first tap after the win shows a screen in STATE_M3_LOST. A second tap
                    // reaches menu 9 with level 6 unlocked.
                    Assert.Equal(TalteVan.STATE_M3_LOST, d.tv.gameState);
                    d.Tap(150, 250);
                    d.Frames(30);
                    Assert.Equal(9, d.Menu);
                    Assert.Equal(6, d.tv.menu_lastUnlockedLevel);
                }
            }
            finally
            {
                Guide.IsTrialMode = true;
            }
        }

        // Plays a chain of three same-coloured tokens (4-neighbours) inside the
        // room, preferring one over ground still to dig (codes 3, 4).
        internal static void PlayChain(GameDriver d)
        {
            TalteVan tv = d.tv;
            int best = -1; int[] chain = null;
            int[] dx = { 1, -1, 0, 0 }, dy = { 0, 0, 1, -1 };
            // Each interior tile of the room, with its border rows and columns left out, is tried
            // as a start, together with all 16 direction pairs for two more steps. This yields
            // straight lines and L-shapes, and a second step back onto the start is skipped. For
            // example, a = 0 and b = 2 give (x, y), (x + 1, y), (x + 1, y + 1).
            for (int y = tv.roomTY + 1; y < tv.roomTY + tv.gridHeightT - 1; y++)
                for (int x = tv.roomTX + 1; x < tv.roomTX + tv.gridWidthT - 1; x++)
                    for (int a = 0; a < 4; a++)
                        for (int b = 0; b < 4; b++)
                        {
                            int x2 = x + dx[a], y2 = y + dy[a], x3 = x2 + dx[b], y3 = y2 + dy[b];
                            if ((x3 == x && y3 == y) || !tv.isRoom(x2, y2) || !tv.isRoom(x3, y3))
                                continue;
                            int c = Colour(tv, x, y);
                            if (c == 0 || Colour(tv, x2, y2) != c || Colour(tv, x3, y3) != c)
                                continue;
                            int dig = Dig(tv, x, y) + Dig(tv, x2, y2) + Dig(tv, x3, y3);
                            // The dig count runs from 0 to 3 ground tiles. Because the test is a
                            // strict greater-than, the first chain found wins among equals.
                            if (dig > best) { best = dig; chain = new[] { x, y, x2, y2, x3, y3 }; }
                        }
            // Fails the test when no three-token chain of one colour exists.
            Assert.NotNull(chain);
            DragChain(d, chain);
        }

        /// <summary>
        /// Gives a tile's centre in screen pixels: window origin, plus dyna offset, plus tile
        /// position, minus level scroll, plus half a tile. With wndX 0, dynaX 10, tx 3, tileWidth
        /// 32 and levelX 40, the result is 0 + 10 + 96 - 40 + 16 = 82.
        /// </summary>
        internal static int ScreenX(TalteVan tv, int tx) { return tv.wndX + tv.dynaX + tx * tv.tileWidth - tv.levelX + tv.tileWidth / 2; }
        internal static int ScreenY(TalteVan tv, int ty) { return tv.wndY + tv.dynaY + ty * tv.tileHeight - tv.levelY + tv.tileHeight / 2; }

        // A drag over the centres of the tiles (x, y pairs) of a chain.
        internal static void DragChain(GameDriver d, int[] chain)
        {
            // The chain holds (x, y) tile pairs. Each pair becomes screen coordinates in the same
            // slots, so Drag visits the points in chain order.
            int[] xy = new int[chain.Length];
            for (int i = 0; i < chain.Length; i += 2)
            {
                xy[i] = ScreenX(d.tv, chain[i]);
                xy[i + 1] = ScreenY(d.tv, chain[i + 1]);
            }
            d.Drag(xy);
            d.Frames(20);
        }

        internal static int Colour(TalteVan tv, int x, int y)
        {
            // Reads the token at the offset relative to the room origin. A token with bit 1 set
            // and bit 128 clear counts as colour 0; any other token yields its bits under mask
            // 120. For example, t = 17 gives 0 and t = 144 gives 16.
            int t = tv.tokenRoom[tv.m3_getRoomOffset(x - tv.roomTX, y - tv.roomTY)];
            return (t & 1) != 0 && (t & 128) == 0 ? 0 : t & 120;
        }

        internal static int Dig(TalteVan tv, int x, int y)
        {
            // levelMap rows are 100 entries apart, so tile (5, 2) is entry 205.
            int m = tv.levelMap[y * 100 + x];
            return m == 3 || m == 4 ? 1 : 0;
        }

        [Fact]
        public void MatchThreeIsWonWhenTheWaterReachesTheExit()
        {
            using (GameDriver d = GameDriver.WithProgress(0, 1, 1).ToMainMenu())
            {
                d.OpenLevel(1);
                // Waits up to 100 rounds of dismissing plus 10 frames for the opening messages to
                // give way to STATE_M3.
                for (int i = 0; i < 100 && d.tv.gameState != TalteVan.STATE_M3; i++)
                {
                    d.Dismiss();
                    d.Frames(10);
                }
                Assert.Equal(TalteVan.STATE_M3, d.tv.gameState);
                // Plays up to 12 chains, dismissing messages before each, until STATE_M3_WIN. A
                // won level then has isAnimEnd set, saved option 6 at 2 and a positive int at
                // saved offset 32, and the following tap leads to menu 6.
                for (int i = 0; i < 12 && d.tv.gameState != TalteVan.STATE_M3_WIN; i++)
                {
                    d.Dismiss();
                    PlayChain(d);
                    d.Frames(30);
                }
                d.Frames(60);
                Assert.Equal(TalteVan.STATE_M3_WIN, d.tv.gameState);
                Assert.True(d.tv.isAnimEnd);
                Assert.Equal(2, GameDriver.SavedOptions()[6]);
                Assert.True(GameDriver.SavedInt(32) > 0, "no best score saved");
                d.Tap(150, 250);
                d.Frames(30);
                Assert.Equal(6, d.Menu);
            }
        }

        /// <summary>
        /// With no moves made, the level still ends in STATE_M3_WIN, but isAnimEnd is false and the
        /// timer is at or below 0. The tap leads to menu 11, and tapping yes there replays the
        /// level with timerMap refilled above 10000.
        /// </summary>
        [Fact]
        public void MatchThreeIsLostByWaitingOutTheTimeAndYesReplays()
        {
            using (GameDriver d = GameDriver.WithProgress(0, 1, 1).ToMainMenu())
            {
                d.OpenLevel(1);
                for (int i = 0; i < 40 && d.tv.gameState != TalteVan.STATE_M3_WIN; i++)
                {
                    d.Dismiss();
                    d.Frames(25, 100);
                }
                Assert.Equal(TalteVan.STATE_M3_WIN, d.tv.gameState);
                Assert.False(d.tv.isAnimEnd);
                d.Tap(150, 250);
                d.Frames(30);
                Assert.Equal(11, d.Menu);
                Assert.True(d.tv.timerMap <= 0);
                d.Tap(150, 250); // yes
                d.Frames(30);
                Assert.Equal(TalteVan.STATE_M3, d.tv.gameState);
                Assert.True(d.tv.timerMap > 10000);
            }
        }
    }
}
