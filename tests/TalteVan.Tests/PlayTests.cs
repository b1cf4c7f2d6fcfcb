/*
 * Walks from Play through the story, the book picker and the level picker, checks the trial limit
 * and what buying changes, and drives every item of the in-game pause menu. Each step asserts the
 * menu id or whether the game display is up. Guide.IsTrialMode is switched off only inside
 * try/finally, so tests that follow see it on again.
 */
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

namespace TalteVan.Tests
{
    [Collection("game")]
    public class PlayTests
    {
        [Fact]
        public void PlayShowsTheStoryFirstThenTheBooksAndTheLevelsUpToTheProgress()
        {
            using (GameDriver d = new GameDriver().ToMainMenu())
            {
                // Play opens menu 20, and up to ten taps on the right soft key move on to book
                // menu 18. After 60 frames a text box is showing, and one tap hides it.
                d.TapItem(1);
                Assert.Equal(20, d.Menu);
                for (int i = 0; i < 10 && d.Menu == 20; i++)
                    d.Tap(280, 490);
                Assert.Equal(18, d.Menu);
                d.Frames(60);
                Assert.True(d.tv.textBoxVisible);
                d.Tap(150, 250);
                Assert.False(d.tv.textBoxVisible);
                // A right-to-left drag selects book 1, but tapping it stays in menu 18. Book 0
                // opens level picker 9 with level 0 as the last unlocked.
                d.Drag(220, 250, 80, 250);
                d.Frames(30);
                Assert.Equal(1, d.tv.menu_selectedBook);
                d.Tap(150, 250);
                Assert.Equal(18, d.Menu);
                d.Drag(80, 250, 220, 250);
                d.Frames(30);
                d.Tap(150, 250);
                Assert.Equal(9, d.Menu);
                Assert.Equal(0, d.tv.menu_lastUnlockedLevel);
                // Level 1 is selected but not unlocked, so the tap leaves p_gameDisplay false. Two
                // Backs climb to 18, then to 0.
                d.Drag(220, 250, 80, 250);
                Assert.Equal(1, d.tv.menu_selectedLevel);
                d.Tap(150, 250);
                Assert.False(d.tv.p_gameDisplay);
                d.Back();
                Assert.Equal(18, d.Menu);
                d.Back();
                Assert.Equal(0, d.Menu);
            }
        }

        [Fact]
        public void TheTrialPlaysBookZeroUpToSlotThreeAndBuyingKeepsItUntilPaid()
        {
            // In trial mode, level 4 does not start and shows the trial message. Main-menu item 20
            // is tapped twice, and customization stays locked.
            using (GameDriver d = GameDriver.WithProgress(0, 4, 1).ToMainMenu())
            {
                d.OpenLevel(4);
                Assert.False(d.tv.p_gameDisplay);
                Assert.Equal("The trial version lets you play 3 levels. Buy the full game to play on.", d.tv.strMessage.toString());
                d.Tap(150, 250);
                d.Back();
                d.Back();
                Assert.Equal(0, d.Menu);
                d.TapItem(20);
                Assert.False(d.tv.customization_isUnlocked());
                d.TapItem(20);
            }
            Guide.IsTrialMode = false;
            try
            {
                // With trial mode off, item 20 is absent from the current menu list and level 4 is
                // on screen within 5 frames.
                using (GameDriver d = new GameDriver(false).ToMainMenu())
                {
                    Assert.Equal(-1, System.Array.IndexOf(d.tv.p_em_currentMenuElements, 20, 0, d.tv.p_em_currentMenuLength));
                    d.OpenLevel(4);
                    d.Frames(5);
                    Assert.True(d.tv.p_gameDisplay);
                }
            }
            finally
            {
                Guide.IsTrialMode = true;
            }
        }

        [Fact]
        public void ThePauseMenuResumesRestartsOpensOptionsAndHelpAndQuits()
        {
            using (GameDriver d = new GameDriver().ToMainMenu())
            {
                d.OpenLevel(0);
                Assert.True(d.tv.p_gameDisplay);
                // Waits for the first message and dismisses it. The tap at (20, 490) then pauses
                // into menu 2, and item 10 resumes play.
                for (int i = 0; i < 100 && d.tv.gameState != TalteVan.STATE_MESSAGE; i++)
                    d.Frames(5);
                d.Dismiss();
                d.Tap(20, 490);
                Assert.False(d.tv.p_gameDisplay);
                Assert.Equal(2, d.Menu);
                d.TapItem(10);
                Assert.True(d.tv.p_gameDisplay);
                d.Back();
                Assert.Equal(2, d.Menu);
                d.Back();
                Assert.True(d.tv.p_gameDisplay);
                d.tv.hideNotify();
                d.Frames(3);
                Assert.Equal(2, d.Menu);
                d.TapItem(2);
                Assert.Equal(1, d.Menu);
                d.Back();
                d.TapItem(3);
                Assert.Equal(4, d.Menu);
                d.Back();
                Assert.Equal(2, d.Menu);
                // Item 21 asks to restart, and Yes on the right soft key starts the level again in
                // STATE_HOF. Item 11 asks to quit, and Yes leaves the game for menu 0.
                d.TapItem(21);
                Assert.True(d.tv.p_em_confirming);
                d.Tap(280, 490);
                d.Frames(5);
                Assert.True(d.tv.p_gameDisplay);
                d.Dismiss();
                Assert.Equal(TalteVan.STATE_HOF, d.tv.gameState);
                d.Tap(20, 490);
                Assert.Equal(2, d.Menu);
                d.TapItem(11);
                d.Tap(280, 490);
                d.Frames(10);
                Assert.False(d.tv.p_inGame);
                Assert.Equal(0, d.Menu);
            }
        }
    }
}
