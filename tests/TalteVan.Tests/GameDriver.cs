using System;
using System.IO.IsolatedStorage;
using System.Reflection;
using Microsoft.Xna.Framework.Audio;
using Xunit;

namespace TalteVan.Tests
{
    // Each test run keeps its saved games in a store of its own, not the player's.
    static class TestStore
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            // This runs before any test code touches the store. On Unix the user store sits under
            // the local data folder, which follows XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Directory.CreateTempSubdirectory("taltevan-tests").FullName);
        }
    }

    // The tests share one display and one store: they run one at a time.
    [CollectionDefinition("game", DisableParallelization = true)]
    public class GameCollection
    {
    }

    /// <summary>
    /// Drives the real Game1 frame by frame, with the game's clock moved on by
    /// hand and input through the calls Game1 makes.
    /// </summary>
    public class GameDriver : IDisposable
    {
        public Game1 game;
        public TalteVan tv;
        long ms;

        public GameDriver(bool freshStore = true)
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            // "ropt" holds the saved options. Removing it gives a first start, with no progress.
            if (freshStore && store.FileExists("ropt"))
                store.DeleteFile("ropt");
            // A disposed game shuts MonoGame's audio down for the whole process: bring it back.
            FieldInfo state = typeof(SoundEffect).GetField("_systemState", BindingFlags.NonPublic | BindingFlags.Static);
            // The static audio state is put back to the enum's zero value before Initialize is
            // called again.
            state.SetValue(null, Enum.ToObject(state.FieldType, 0));
            SoundEffect.Initialize();
            game = new Game1();
            tv = game.tv;
            // The first frames run before any test input reaches the game.
            Frames(3);
        }

        // A start from a save whose progress reaches `slot` (of type `type`) of `book`.
        public static GameDriver WithProgress(int book, int slot, int type)
        {
            // The save is written by one game, which is then disposed. A second game started
            // without clearing the store loads it. Index 5 holds the book, 6 the slot and 9 the
            // type.
            using (GameDriver d = new GameDriver())
            {
                d.tv.p_options[5] = (sbyte)book;
                d.tv.p_options[6] = (sbyte)slot;
                d.tv.p_options[9] = (sbyte)type;
                d.tv.cyrerio_saveOptions();
            }
            return new GameDriver(false);
        }

        public static sbyte[] SavedOptions()
        {
            // A new TalteVan loads from the store, so this shows what was written, not the running
            // game's options.
            TalteVan saved = new TalteVan();
            saved.p_loadOptions();
            return saved.p_options;
        }

        public static int SavedInt(int pos)
        {
            TalteVan saved = new TalteVan();
            saved.p_loadOptions();
            return saved.cyrerio_getIntOption(pos);
        }

        // A tap leaves the intro.
        public GameDriver ToMainMenu()
        {
            Tap(150, 250);
            Frames(40);
            Assert.Equal(0, Menu);
            return this;
        }

        // From the main menu: Play, the story if it shows, `book` in the book
        // picker, then `slot` in the level picker, and a tap on it.
        public void OpenLevel(int slot, int book = 0)
        {
            TapItem(1);
            // Menu 20 is the story. The loop is bounded so a screen that never leaves cannot hang
            // the test; the assertions below catch it.
            for (int i = 0; i < 10 && Menu == 20; i++)
                Tap(280, 490);
            Frames(60);
            if (tv.textBoxVisible)
                Tap(150, 250);
            // Each right-to-left drag moves on one book.
            for (int i = 0; i < 6 && tv.menu_selectedBook < book; i++)
            {
                Drag(220, 250, 80, 250);
                Frames(30);
            }
            Assert.Equal(book, tv.menu_selectedBook);
            Tap(150, 250);
            Assert.Equal(9, Menu);
            // A right-to-left drag picks the next level, a left-to-right one the previous.
            for (int i = 0; i < 10 && tv.menu_selectedLevel < slot; i++)
                Drag(220, 250, 80, 250);
            for (int i = 0; i < 10 && tv.menu_selectedLevel > slot; i++)
                Drag(80, 250, 220, 250);
            Assert.Equal(slot, tv.menu_selectedLevel);
            Tap(150, 250);
            Frames(25);
        }

        // Taps away the game's messages (tutorials).
        public void Dismiss()
        {
            for (int i = 0; i < 10 && tv.gameState == TalteVan.STATE_MESSAGE; i++)
            {
                Tap(150, 250);
                Frames(25);
            }
        }

        public void Frames(int count, int step = 40)
        {
            for (int i = 0; i < count; i++)
            {
                ms += step;
                // The start time is moved back by step ms at 10000 ticks each, so the game sees
                // step ms pass per frame. A step of 40 takes 400000 off.
                tv.p_startTimeMS -= step * 10000L;
                game.RunOneFrame();
            }
        }

        public void Tap(int x, int y)
        {
            // Touches carry the driver's clock, not the wall clock.
            tv.mrp_multitouch_create(0, ms, x, y);
            Frames(2);
            tv.mrp_multitouch_release(0, ms);
            Frames(3);
        }

        // A tap on the list item of menu element `element`, where the menu code places it.
        public void TapItem(int element)
        {
            int pos = Array.IndexOf(tv.p_em_currentMenuElements, element, 0, tv.p_em_currentMenuLength);
            Assert.True(pos >= 0, "element " + element + " is not listed");
            int top = tv.emi_getTextboxTopLimit();
            int space = tv.emi_getTextboxBottomLimit() - top;
            int h = tv.emi_getExtendedMenuHeight();
            // The scroll is kept with 10 fraction bits. With top 100, pos 2 and h 40, y = 100 + 80
            // + 20 - scroll/1024.
            int y = top + pos * h + h / 2 - (tv.p_em_scroll >> 10);
            // A list shorter than its box is centred. With space 300 and 3 items of 40, y moves
            // down by 150 - 60 = 90.
            if (tv.p_em_currentMenuLength * h < space)
                y += (space >> 1) - (tv.p_em_currentMenuLength * h >> 1);
            Tap(150, y);
        }

        // A press at the first point, moved through the others, then released.
        public void Drag(params int[] xy)
        {
            tv.mrp_multitouch_create(0, ms, xy[0], xy[1]);
            Frames(3);
            for (int i = 2; i < xy.Length; i += 2)
            {
                // A move to the midpoint comes first, so the game sees two steps, not a jump.
                tv.mrp_multitouch_move(0, ms, (xy[i - 2] + xy[i]) / 2, (xy[i - 1] + xy[i + 1]) / 2);
                Frames(3);
                tv.mrp_multitouch_move(0, ms, xy[i], xy[i + 1]);
                Frames(3);
            }
            tv.mrp_multitouch_release(0, ms);
            Frames(3);
        }

        public void Back()
        {
            tv.mrp_keyPressed(Game1.BACK_KEY);
            Frames(1);
            tv.mrp_keyReleased(Game1.BACK_KEY);
            Frames(3);
        }

        public int Menu
        {
            // This is -1 when the menu stack is empty.
            get { return tv.p_em_stackPos >= 0 ? tv.p_em_menuStack[tv.p_em_stackPos] : -1; }
        }

        public void Dispose()
        {
            tv.mrp_exitRunko();
            game.Dispose();
        }
    }
}
