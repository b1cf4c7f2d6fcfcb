using Microsoft.Xna.Framework.GamerServices;
using Xunit;

namespace TalteVan.Tests
{
    [Collection("game")]
    public class PlayTests
    {
        static GameDriver AtMainMenu(bool freshStore = true)
        {
            GameDriver d = new GameDriver(freshStore);
            d.Tap(150, 250);
            d.Frames(40);
            Assert.Equal(0, d.Menu);
            return d;
        }

        [Fact]
        public void PlayShowsTheStoryFirstThenTheBooksAndTheLevelsUpToTheProgress()
        {
            using (GameDriver d = AtMainMenu())
            {
                d.TapItem(1);
                Assert.Equal(20, d.Menu);
                for (int i = 0; i < 10 && d.Menu == 20; i++)
                    d.Tap(280, 490);
                Assert.Equal(18, d.Menu);
                d.Frames(60);
                Assert.True(d.tv.textBoxVisible);
                d.Tap(150, 250);
                Assert.False(d.tv.textBoxVisible);
                d.Swipe(220, 250, 80, 250);
                d.Frames(30);
                Assert.Equal(1, d.tv.menu_selectedBook);
                d.Tap(150, 250);
                Assert.Equal(18, d.Menu);
                d.Swipe(80, 250, 220, 250);
                d.Frames(30);
                d.Tap(150, 250);
                Assert.Equal(9, d.Menu);
                Assert.Equal(0, d.tv.menu_lastUnlockedLevel);
                d.Swipe(220, 250, 80, 250);
                Assert.Equal(1, d.tv.menu_selectedLevel);
                d.Tap(150, 250);
                Assert.False(d.tv.p_gameDisplay);
                d.Back();
                Assert.Equal(18, d.Menu);
                d.Back();
                Assert.Equal(0, d.Menu);
            }
        }

        static void OpenLevel(GameDriver d, int slot)
        {
            d.TapItem(1);
            for (int i = 0; i < 10 && d.Menu == 20; i++)
                d.Tap(280, 490);
            d.Frames(60);
            if (d.tv.textBoxVisible)
                d.Tap(150, 250);
            d.Tap(150, 250);
            Assert.Equal(9, d.Menu);
            for (int i = 0; i < 10 && d.tv.menu_selectedLevel < slot; i++)
                d.Swipe(220, 250, 80, 250);
            for (int i = 0; i < 10 && d.tv.menu_selectedLevel > slot; i++)
                d.Swipe(80, 250, 220, 250);
            Assert.Equal(slot, d.tv.menu_selectedLevel);
            d.Tap(150, 250);
        }

        [Fact]
        public void TheTrialPlaysBookZeroUpToSlotThreeAndBuyingKeepsItUntilPaid()
        {
            using (GameDriver d = new GameDriver())
            {
                d.tv.p_options[6] = 4;
                d.tv.p_options[9] = 1;
                d.tv.cyrerio_saveOptions();
            }
            using (GameDriver d = AtMainMenu(false))
            {
                OpenLevel(d, 4);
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
                using (GameDriver d = AtMainMenu(false))
                {
                    Assert.Equal(-1, System.Array.IndexOf(d.tv.p_em_currentMenuElements, 20, 0, d.tv.p_em_currentMenuLength));
                    OpenLevel(d, 4);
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
            using (GameDriver d = AtMainMenu())
            {
                OpenLevel(d, 0);
                d.Frames(20);
                Assert.True(d.tv.p_gameDisplay);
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
                d.TapItem(21);
                Assert.True(d.tv.p_em_confirming);
                d.Tap(280, 490);
                d.Frames(5);
                Assert.True(d.tv.p_gameDisplay);
                Assert.Equal(TalteVan.STATE_HOF, d.tv.gameState);
                d.Tap(20, 490);
                d.TapItem(11);
                d.Tap(280, 490);
                d.Frames(10);
                Assert.False(d.tv.p_inGame);
                Assert.Equal(0, d.Menu);
            }
        }
    }
}
