/*
 * Checks the main menu and its submenus by tapping items, tapping the soft keys at the bottom and
 * pressing Back, then asserts the menu id, the confirmation state, the text shown and the options
 * array after each step. Confirmations follow one pattern: the left soft key or Back answers No,
 * and the right soft key answers Yes. Sound state is read by reflection from the game's
 * sound-effect slots. Saved settings and progress are checked by disposing the driver, building a
 * second GameDriver with false and reading the options it loaded.
 */
using System.Collections;
using System.IO.IsolatedStorage;
using System.Reflection;
using Microsoft.Xna.Framework.Audio;
using Xunit;

namespace TalteVan.Tests
{
    [Collection("game")]
    public class MenuTests
    {
        // The bottom soft-key strip: left half is Back/No/Exit, right half is Select/Yes.
        const int SoftLeftX = 40, SoftRightX = 260, SoftY = 490;

        static string Text(TalteVan tv, int id)
        {
            // Fetches a text by id from the game's loaded text table and converts it with the
            // table entry's own toString.
            return tv.p_allTexts[id].toString();
        }

        // How many SoundEffectInstances of sound slot `slot` are playing.
        internal static int Playing(TalteVan tv, int slot)
        {
            // Reads the field p_soundEffects by reflection, whether public or not, as an array of
            // slot objects. A null slot counts as 0. Otherwise the slot's private clips list is
            // walked, and each instance that is not disposed and is in SoundState.Playing adds
            // one.
            object[] sounds = (object[])typeof(TalteVan).GetField("p_soundEffects", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(tv);
            int n = 0;
            if (sounds[slot] == null)
                return n;
            IList clips = (IList)sounds[slot].GetType().GetField("clips", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sounds[slot]);
            foreach (SoundEffectInstance c in clips)
                if (!c.IsDisposed && c.State == SoundState.Playing)
                    n++;
            return n;
        }

        internal static bool AnyPlaying(TalteVan tv)
        {
            // Checks slots 0 to 23 and returns at the first one with a playing instance.
            for (int i = 0; i < 24; i++)
                if (Playing(tv, i) > 0)
                    return true;
            return false;
        }

        [Fact]
        public void MainMenuItemsOpenAndBackReturnsOneLevelFromEveryMenu()
        {
            using (GameDriver d = new GameDriver().ToMainMenu())
            {
                // Options, About, Trophies: opened by a tap, closed by the Back key.
                foreach (int[] item in new[] { new[] { 2, 1 }, new[] { 4, 3 }, new[] { 22, 19 } })
                {
                    d.TapItem(item[0]);
                    d.Frames(10);
                    Assert.Equal(item[1], d.Menu);
                    d.Back();
                    d.Frames(10);
                    Assert.Equal(0, d.Menu);
                }
                // Help list and a help page, left soft key and Back key, one level at a time.
                d.TapItem(3);
                d.Frames(10);
                Assert.Equal(4, d.Menu);
                d.TapItem(23);
                d.Frames(10);
                Assert.Equal(13, d.Menu);
                // The left soft key steps back one level at a time: from help page 13 to help list
                // 4, then from the list to 0.
                d.Tap(SoftLeftX, SoftY);
                d.Frames(10);
                Assert.Equal(4, d.Menu);
                d.Tap(SoftLeftX, SoftY);
                d.Frames(10);
                Assert.Equal(0, d.Menu);
                // Options through the left soft key too.
                d.TapItem(2);
                d.Frames(10);
                d.Tap(SoftLeftX, SoftY);
                d.Frames(10);
                Assert.Equal(0, d.Menu);
            }
        }

        [Fact]
        public void ExitAsksNoReturnsYesClosesWithOptionsSaved()
        {
            using (GameDriver d = new GameDriver().ToMainMenu())
            {
                // At the root, the left soft key asks to exit, using text 5 with %1 replaced by
                // text 15. Answering No must leave p_exitrunko false and the menu at 0.
                d.Tap(SoftLeftX, SoftY);
                Assert.True(d.tv.p_em_confirming);
                Assert.Equal(Text(d.tv, 5).Replace("%1", Text(d.tv, 15)), d.tv.p_em_confirmText.toString());
                d.Tap(SoftLeftX, SoftY);       // No
                Assert.False(d.tv.p_em_confirming);
                Assert.False(d.tv.p_exitrunko);
                Assert.Equal(0, d.Menu);
                d.Back();                      // Back at the root asks too, and Back answers No
                Assert.True(d.tv.p_em_confirming);
                d.Back();
                Assert.False(d.tv.p_em_confirming);
                Assert.False(d.tv.p_exitrunko);

                // The options file "ropt" is deleted first, so its presence after Yes shows that
                // the exit path wrote the options.
                IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
                if (store.FileExists("ropt"))
                    store.DeleteFile("ropt");
                d.Tap(SoftLeftX, SoftY);
                Assert.True(d.tv.p_em_confirming);
                d.Tap(SoftRightX, SoftY);
                Assert.True(d.tv.p_exitrunko);
                Assert.True(store.FileExists("ropt"));
            }
        }

        [Fact]
        public void SoundAndVibrationToggleShowTheirStateAndComeBackAfterRestart()
        {
            using (GameDriver d = new GameDriver().ToMainMenu())
            {
                // Item 6 toggles Sound (p_options[0]) and item 8 toggles Vibration (p_options[1]).
                // Vibration is toggled twice and ends at 1.
                d.TapItem(2);
                d.Frames(10);
                Assert.Equal(new[] { "Sound", "Vibration", "On", "Off" }, new[] { Text(d.tv, 16), Text(d.tv, 18), Text(d.tv, 11), Text(d.tv, 12) });
                Assert.Equal(1, d.tv.p_options[0]);
                Assert.Equal(1, d.tv.p_options[1]);
                d.TapItem(6);
                d.TapItem(8);
                Assert.Equal(0, d.tv.p_options[0]);
                Assert.Equal(0, d.tv.p_options[1]);
                d.TapItem(8);
                Assert.Equal(1, d.tv.p_options[1]);
            }
            // The new driver must load the values saved by the first session: sound 0 and
            // vibration 1.
            using (GameDriver d = new GameDriver(false))
            {
                Assert.Equal(0, d.tv.p_options[0]);
                Assert.Equal(1, d.tv.p_options[1]);
            }
        }

        [Fact]
        public void WithSoundOffNothingPlaysAndTurningItOnStartsTheMusic()
        {
            using (GameDriver d = new GameDriver().ToMainMenu())
            {
                // One instance of the background music plays at the main menu. Turning Sound off
                // must leave every slot silent.
                Assert.Equal(1, Playing(d.tv, TalteVan.SND_BG));
                d.TapItem(2);
                d.Frames(10);
                d.TapItem(6);
                d.Frames(5);
                Assert.False(AnyPlaying(d.tv));
                d.TapItem(8);     // a menu tap, with its click sound, while Sound is off
                d.Back();
                d.TapItem(3);
                d.Frames(10);
                Assert.False(AnyPlaying(d.tv));
                d.Back();
                d.TapItem(2);
                d.Frames(10);
                // Tapping item 6 again turns Sound back on and must start exactly one background
                // music instance.
                d.TapItem(6);
                d.Frames(5);
                Assert.Equal(1, Playing(d.tv, TalteVan.SND_BG));
            }
        }

        static void SetProgress(TalteVan tv)
        {
            // Fills the options with non-zero progress, including ints set through
            // cyrerio_setIntOption at 12 and 16, then saves so a new driver would read them.
            tv.p_options[4] = 6;
            tv.p_options[5] = 2;      // books
            tv.p_options[6] = 5;      // levels
            tv.p_options[9] = 1;
            tv.p_options[40] = 77;    // a score
            tv.cyrerio_setIntOption(12, 0x2A05);   // trophies
            tv.cyrerio_setIntOption(16, 0x13);     // tutorials
            tv.p_options[OPT_TUTORIAL] = 1;
            tv.cyrerio_saveOptions();
        }
        const int OPT_TUTORIAL = TalteVan.OPT_MENU_TUTORIAL;

        [Fact]
        public void ResetProgressAsksNoKeepsYesClearsAlsoAfterRestart()
        {
            using (GameDriver d = new GameDriver().ToMainMenu())
            {
                SetProgress(d.tv);
                // A copy taken before the question is compared after No, so a change anywhere in
                // the options fails the test, not only a change in the cleared range.
                sbyte[] before = (sbyte[])d.tv.p_options.Clone();
                d.TapItem(2);
                d.Frames(10);
                d.TapItem(9);
                Assert.True(d.tv.p_em_confirming);
                Assert.Equal(Text(d.tv, 5).Replace("%1", Text(d.tv, 19)), d.tv.p_em_confirmText.toString());
                d.Tap(SoftLeftX, SoftY);
                Assert.False(d.tv.p_em_confirming);
                Assert.Equal(before, d.tv.p_options);

                // Yes must clear entries 4 to 159 and return to menu 1, while entries 0 and 1,
                // sound and vibration, keep their values.
                d.TapItem(9);
                d.Tap(SoftRightX, SoftY);
                Assert.False(d.tv.p_em_confirming);
                Assert.Equal(1, d.Menu);
                for (int i = 4; i < 160; i++)
                    Assert.True(d.tv.p_options[i] == 0, "option " + i);
                Assert.Equal(before[0], d.tv.p_options[0]);
                Assert.Equal(before[1], d.tv.p_options[1]);
            }
            // The cleared range must stay zero after a restart too, so the reset must also have
            // been saved.
            using (GameDriver d = new GameDriver(false))
            {
                for (int i = 4; i < 160; i++)
                    Assert.True(d.tv.p_options[i] == 0, "option " + i);
            }
        }

        [Fact]
        public void HelpOpensEachPageTurnsLeftAndRightAndBackReturnsToTheList()
        {
            using (GameDriver d = new GameDriver().ToMainMenu())
            {
                TalteVan tv = d.tv;
                d.TapItem(3);
                d.Frames(10);
                // Help items 23 to 27 open menus 13 to 17, showing texts 96 to 100. Back returns
                // to list 4 each time.
                for (int page = 0; page < 5; page++)
                {
                    d.TapItem(23 + page);
                    d.Frames(10);
                    Assert.Equal(13 + page, d.Menu);
                    Assert.Equal(Text(tv, 96 + page), tv.p_tb_text.toString());
                    d.Back();
                    Assert.Equal(4, d.Menu);
                }
                d.TapItem(23);
                d.Frames(10);
                // From page 0, the right arrow shows text 97. Two left taps go to 96 and then wrap
                // to 100, the last page. Waiting 40 frames lets each page turn finish.
                d.Tap(tv.menu_arrowRightPosX, tv.menu_arrowRightPosY);
                d.Frames(40);
                Assert.Equal(Text(tv, 97), tv.p_tb_text.toString());
                d.Tap(tv.menu_arrowLeftPosX, tv.menu_arrowLeftPosY);
                d.Frames(40);
                d.Tap(tv.menu_arrowLeftPosX, tv.menu_arrowLeftPosY);
                d.Frames(40);
                Assert.Equal(Text(tv, 100), tv.p_tb_text.toString());
                d.Back();
                Assert.Equal(4, d.Menu);
            }
        }

        [Fact]
        public void AboutShowsItsTextAndScrollsWhenLongerThanTheBox()
        {
            using (GameDriver d = new GameDriver().ToMainMenu())
            {
                TalteVan tv = d.tv;
                d.TapItem(4);
                d.Frames(10);
                // The height assertion guards the scroll check: dragging up 200 pixels can only
                // raise p_tb_scroll from 0 if the text is taller than its box.
                Assert.Equal(Text(tv, 109) + "\n\n" + Text(tv, 111), tv.p_tb_text.toString());
                Assert.True(tv.p_tb_stuffHeight > tv.p_tbBorderHeight, "the about text fits its box");
                Assert.Equal(0, tv.p_tb_scroll);
                d.Drag(150, 350, 150, 150);
                d.Frames(20);
                Assert.True(tv.p_tb_scroll > 0);
            }
        }

        [Fact]
        public void TrophiesShowCountAndPageThroughAllFourteenLockedAndWon()
        {
            using (GameDriver d = new GameDriver().ToMainMenu())
            {
                TalteVan tv = d.tv;
                // Setting bit 3 of int option 12 marks the fourth trophy (k = 3) as won.
                tv.cyrerio_setIntOption(12, 1 << 3);    // trophy 4 won
                d.TapItem(22);
                d.Frames(10);
                // For each k, the header reads text 118 and k + 1 of 14. A locked trophy shows
                // text 41 + k, but the won one shows 55 + 3 = 58 instead of 44. After 14 right
                // taps the header wraps back to 1/14, and a left tap from 1/14 goes to 14/14.
                for (int k = 0; k < 14; k++)
                {
                    Assert.Equal(Text(tv, 118) + " " + (k + 1) + "/14", tv.strHeader.toString());
                    Assert.Equal(Text(tv, k == 3 ? 55 + k : 41 + k), tv.p_tb_text.toString());
                    d.Tap(tv.menu_arrowRightPosX, tv.menu_arrowRightPosY);
                    d.Frames(40);
                }
                Assert.Equal(Text(tv, 118) + " 1/14", tv.strHeader.toString());
                d.Tap(tv.menu_arrowLeftPosX, tv.menu_arrowLeftPosY);
                d.Frames(40);
                Assert.Equal(Text(tv, 118) + " 14/14", tv.strHeader.toString());
            }
        }
    }
}
