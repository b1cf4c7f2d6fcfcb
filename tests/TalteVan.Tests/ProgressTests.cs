/*
 * Plays levels to their ends through GameDriver to check book unlocks and the outro, the spade
 * power-up opening the dam, stats pages, trophies, the best score, each mode's music and tutorials
 * that show once. FindChain and Extend search depth-first with backtracking, keeping one shared
 * path list and the best scored chain found so far. Settle waits for the board to refill between
 * drags so the next search reads placed tokens. Saved state is checked through SavedOptions and
 * SavedInt, or by building a new driver with false.
 */
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

namespace TalteVan.Tests
{
    // Progress over books, the match-3 stats pages and power-ups, each mode's
    // music, and tutorials shown once: played through the game's own input.
    [Collection("game")]
    public class ProgressTests
    {
        // Plays the find-the-difference level open at slot 10 to its end screens.
        static void WinSlotTen(GameDriver d)
        {
            d.Dismiss();
            Assert.Equal(TalteVan.STATE_FLIPGAME, d.tv.gameState);
            // Requires the flip mode's music to be the single instance playing, then taps every
            // difference. Two taps pass the win screen and the screen after it.
            Assert.Equal(1, MenuTests.Playing(d.tv, TalteVan.SND_MG_FLIP));
            for (int k = 0; k < d.tv.objectCount; k++)
                LevelTests.TapElement(d, k);
            d.Frames(60);
            Assert.Equal(TalteVan.STATE_FLIPGAME_WIN, d.tv.gameState);
            d.Tap(150, 250);
            d.Frames(30);
            d.Tap(150, 250);
            d.Frames(60);
        }

        [Fact]
        public void AfterSlotTenTheNextBookOpensOnceAndAfterTheLastBookTheOutro()
        {
            Guide.IsTrialMode = false;
            try
            {
                using (GameDriver d = GameDriver.WithProgress(0, 10, 2).ToMainMenu())
                {
                    d.OpenLevel(10);
                    WinSlotTen(d);
                    // Winning slot 10 of book 0 must unlock and select book 1 and open book menu
                    // 18 with a message containing text 120. The two taps close the message and
                    // open the new book at level 0.
                    Assert.Equal(18, d.Menu);
                    Assert.Equal(1, d.tv.menu_lastUnlockedBook);
                    Assert.Equal(1, d.tv.menu_selectedBook);
                    Assert.True(d.tv.textBoxVisible);
                    Assert.Contains(d.tv.p_allTexts[119 + 1].toString(), d.tv.strMessage.toString());   // names book 1
                    d.Tap(150, 250);
                    d.Tap(150, 250);
                    Assert.Equal(9, d.Menu);
                    Assert.Equal(0, d.tv.menu_lastUnlockedLevel);
                    d.Back();
                    d.Back();
                    Assert.Equal(0, d.Menu);
                }
                using (GameDriver d = new GameDriver(false).ToMainMenu())
                {
                    // After a restart, saved entries 5, 6 and 9 must read 1, 0 and 0, and Play
                    // must reach menu 18 without the text box.
                    sbyte[] saved = GameDriver.SavedOptions();
                    Assert.Equal(new sbyte[] { 1, 0, 0 }, new[] { saved[5], saved[6], saved[9] });
                    d.TapItem(1);
                    d.Frames(60);
                    Assert.Equal(18, d.Menu);
                    Assert.False(d.tv.textBoxVisible);   // the new-book tutorial does not come back
                    d.Back();
                }
                using (GameDriver d = GameDriver.WithProgress(3, 10, 2).ToMainMenu())
                {
                    d.OpenLevel(10, 3);
                    WinSlotTen(d);
                    // In book 3, the win at slot 10 must lead to menu 12 showing text 74, then to
                    // menu 0 with saved entry 5 at 4.
                    Assert.Equal(12, d.Menu);
                    Assert.Equal(d.tv.p_allTexts[74].toString(), d.tv.p_tb_text.toString());
                    d.Tap(150, 250);
                    d.Frames(10);
                    Assert.Equal(0, d.Menu);
                    Assert.Equal(4, GameDriver.SavedOptions()[5]);
                }
            }
            finally
            {
                Guide.IsTrialMode = true;
            }
        }

        // The chain (4-neighbours, 3 to 8 tokens of one colour, inside the room) that
        // removes most tokens of `colour`, counting the explosion a chain of 5 or more
        // makes around its end; it keeps off the soft cells of column `damX` (a hard one
        // may be chained once) and its explosion never reaches that column.
        static int[] FindChain(TalteVan tv, int colour, int damX)
        {
            int[] best = null; int bestScore = -1;
            // Every interior tile that has a colour and that Allowed accepts starts a search. best
            // stays null when no chain of three or more passes the scoring test.
            for (int y = tv.roomTY + 1; y < tv.roomTY + tv.gridHeightT - 1; y++)
                for (int x = tv.roomTX + 1; x < tv.roomTX + tv.gridWidthT - 1; x++)
                    if (LevelTests.Colour(tv, x, y) != 0 && Allowed(tv, x, y, damX))
                        Extend(tv, colour, damX, new System.Collections.Generic.List<int> { x, y }, ref best, ref bestScore);
            return best;
        }

        static bool Allowed(TalteVan tv, int x, int y, int damX)
        {
            return x != damX || tv.levelMap[y * 100 + x] == 4;
        }

        static void Extend(TalteVan tv, int colour, int damX, System.Collections.Generic.List<int> path, ref int[] best, ref int bestScore)
        {
            int n = path.Count / 2, ex = path[path.Count - 2], ey = path[path.Count - 1];
            int c = LevelTests.Colour(tv, path[0], path[1]);
            // Sets the explosion radius from chain length n: 0 for 3 or 4, 1 for 5 or 6, and 2 for
            // 7 or 8. A chain is scored only when its end is more columns from damX than that
            // radius.
            int radius = n >= 7 ? 2 : n >= 5 ? 1 : 0;
            if (n >= 3 && System.Math.Abs(ex - damX) > radius)
            {
                // The chain's own tokens count only if its colour c is the wanted colour. Each
                // cell of the wanted colour within Manhattan distance radius of the end then adds
                // one.
                int score = c == colour ? n : 0;
                for (int y = ey - radius; y <= ey + radius; y++)
                    for (int x = ex - radius; x <= ex + radius; x++)
                        if (System.Math.Abs(x - ex) + System.Math.Abs(y - ey) <= radius && tv.isRoom(x, y) && !(c == colour && path.Contains(x) && path.Contains(y)) && LevelTests.Colour(tv, x, y) == colour)
                            score++;
                bool hard = false;
                for (int i = 0; i < path.Count; i += 2)
                    hard |= path[i] == damX;
                // Ranks tokens removed first, then staying off the dam column (worth 32), then
                // length. Since n is at most 8, 32 + n stays below 64, so one more token always
                // outranks the rest. For example, 5 tokens, no hard cell and n = 6 give 5 * 64 +
                // 32 + 6 = 358.
                score = score * 64 + (hard ? 0 : 32) + n;
                if (score > bestScore) { bestScore = score; best = path.ToArray(); }
            }
            if (n == 8)
                return;
            int[] dx = { 1, -1, 0, 0 }, dy = { 0, 0, 1, -1 };
            // Tries each 4-neighbour of the end that is not already in the path, lies in the room,
            // is allowed and has the chain's colour. The neighbour is appended, explored, then
            // removed, so the same list serves every branch.
            for (int a = 0; a < 4; a++)
            {
                int x = ex + dx[a], y = ey + dy[a];
                bool used = false;
                for (int i = 0; i < path.Count; i += 2)
                    used |= path[i] == x && path[i + 1] == y;
                if (used || !tv.isRoom(x, y) || !Allowed(tv, x, y, damX) || LevelTests.Colour(tv, x, y) != c)
                    continue;
                path.Add(x); path.Add(y);
                Extend(tv, colour, damX, path, ref best, ref bestScore);
                path.RemoveRange(path.Count - 2, 2);
            }
        }

        // Frames until the room holds no empty slot and no token is in flight.
        static void Settle(GameDriver d)
        {
            TalteVan tv = d.tv;
            for (int i = 0; i < 50; i++)
            {
                // Treats the board as unsettled while explosions are pending or any slot's low 16
                // bits equal 2. After 50 rounds of 5 frames it returns without failing.
                bool empty = tv.tokenExpTabLen > 0;
                for (int k = 0; k < tv.gridWidthT * tv.gridHeightT; k++)
                    empty |= (tv.tokenRoom[k] & 0xFFFF) == 2;
                if (!empty)
                    return;
                d.Frames(5);
            }
        }

        [Fact]
        public void LevelFiveUnlocksTheSpadeWhichChargedOpensTheDamThenStatsTrophiesAndBestScore()
        {
            Guide.IsTrialMode = false;
            try
            {
                using (GameDriver d = GameDriver.WithProgress(0, 6, 1).ToMainMenu())
                {
                    TalteVan tv = d.tv;
                    tv.cyrerio_setIntOption(28, 1990);    // 10 tokens short of the WOW trophy
                    d.OpenLevel(6);
                    for (int i = 0; i < 100 && tv.gameState != TalteVan.STATE_M3; i++)
                    {
                        d.Dismiss();
                        d.Frames(10);
                    }
                    Assert.Equal(TalteVan.STATE_M3, tv.gameState);
                    Assert.Equal(1, MenuTests.Playing(tv, TalteVan.SND_MG_M3));
                    Assert.True(tv.isPowerupAvailable(8192));     // spade: first play of global level 5
                    Assert.False(tv.isPowerupAvailable(16384));   // bomb: level 6
                    // The spade unlock must also be saved, as bit 8192 of saved int 16.
                    Assert.True((GameDriver.SavedInt(16) & 8192) != 0);

                    // Uncharged: the button tells how many tokens are missing.
                    d.Tap(tv.powerupHudPosX1, tv.powerupHudPosY);
                    Assert.Equal(TalteVan.STATE_MESSAGE, tv.gameState);
                    // The expected message is text 37 with "20" filled in through txt_stringParam
                    // as parameter 1.
                    Assert.Equal(tv.txt_stringParam(tv.p_allTexts[37], "20", 1).toString(), tv.strMessage.toString());
                    d.Dismiss();

                    // Chains of colour 16 away from the dam (column 14) charge the spade. The
                    // narrow room can run out of such chains: then "Restart level" deals anew.
                    for (int i = 0; i < 150 && tv.powerSpadeNum < 20; i++)
                    {
                        Assert.Equal(TalteVan.STATE_M3, tv.gameState);
                        int[] chain = FindChain(tv, 16, 14);
                        if (chain == null)
                        {
                            d.Tap(20, 490);
                            d.TapItem(21);
                            d.Tap(280, 490);
                            for (int k = 0; k < 100 && tv.gameState != TalteVan.STATE_M3; k++)
                            {
                                d.Dismiss();
                                d.Frames(10);
                            }
                            // Restarting must reset the spade charge to 0, so charging begins
                            // again.
                            Assert.Equal(0, tv.powerSpadeNum);
                            continue;
                        }
                        LevelTests.DragChain(d, chain);
                        // Waits for the board to refill before the next search, so FindChain reads
                        // a settled board.
                        Settle(d);
                        d.Dismiss();
                    }
                    Assert.True(tv.powerSpadeNum >= 20, "spade not charged: " + tv.powerSpadeNum);
                    Assert.Equal(TalteVan.STATE_M3, tv.gameState);
                    // Tile (14, 12) must hold 3 before the spade and 1 after it is used there. The
                    // HUD tap arms isPowerSpade, and the tile tap clears it.
                    Assert.Equal(3, tv.levelMap[12 * 100 + 14]);

                    d.Tap(tv.powerupHudPosX1, tv.powerupHudPosY);
                    Assert.True(tv.isPowerSpade);
                    d.Tap(LevelTests.ScreenX(tv, 14), LevelTests.ScreenY(tv, 12));
                    Assert.False(tv.isPowerSpade);
                    Assert.Equal(1, tv.levelMap[12 * 100 + 14]);
                    // With the dam open, the level must win within 100 rounds of 10 frames, with
                    // isAnimEnd set. The score must be stored both as the level's high score and
                    // at saved int 32 + 4 * 4.
                    for (int i = 0; i < 100 && tv.gameState != TalteVan.STATE_M3_WIN; i++)
                        d.Frames(10);
                    Assert.Equal(TalteVan.STATE_M3_WIN, tv.gameState);
                    Assert.True(tv.isAnimEnd);
                    int score = tv.game_score;
                    Assert.True(score > 0);
                    Assert.Equal(score, tv.getLevelHighscore(0, 6));
                    Assert.Equal(score, GameDriver.SavedInt(32 + 4 * 4));   // book 0, match-3 level 5

                    // Stats pages 6 and 7, the won trophy on 8, then the level picker.
                    d.Tap(150, 250);
                    d.Frames(30);
                    int[] seen = new int[3];
                    // Taps through up to 20 screens until level picker 9, counting visits to menus
                    // 6, 7 and 8. Menu 8 must show the WOW trophy text.
                    for (int i = 0; i < 20 && d.Menu != 9; i++)
                    {
                        if (d.Menu == 6) seen[0]++;
                        if (d.Menu == 7) seen[1]++;
                        if (d.Menu == 8)
                        {
                            seen[2]++;
                            Assert.Equal(tv.p_allTexts[TalteVan.TROPHY_WOW].toString(), tv.p_tb_text.toString());
                        }
                        d.Tap(150, 250);
                        d.Frames(40);
                    }
                    Assert.True(seen[0] > 0 && seen[1] > 0 && seen[2] > 0, "pages 6/7/8 seen: " + string.Join(",", seen));
                    Assert.Equal(9, d.Menu);
                    // Level 7 must now be the last unlocked. A left-to-right drag steps back to
                    // level 6, whose shown high score must equal the one just saved.
                    Assert.Equal(7, tv.menu_lastUnlockedLevel);
                    d.Drag(80, 250, 220, 250);
                    Assert.Equal(6, tv.menu_selectedLevel);
                    Assert.Equal(score, tv.getLevelHighscore(tv.menu_selectedBook, tv.menu_selectedLevel));
                }
            }
            finally
            {
                Guide.IsTrialMode = true;
            }
        }

        [Fact]
        public void EachModePlaysItsMusicAndNothingPlaysWithSoundOff()
        {
            using (GameDriver d = new GameDriver().ToMainMenu())
            {
                // Sound is turned off from the main menu before opening level 0, so nothing plays
                // in STATE_HOF. Turning it on through the pause menu's Options must start exactly
                // one SND_MG_HOF instance.
                d.TapItem(2);
                d.Frames(10);
                d.TapItem(6);      // Sound off
                d.Back();
                d.OpenLevel(0);
                for (int i = 0; i < 100 && d.tv.gameState != TalteVan.STATE_MESSAGE; i++)
                    d.Frames(5);
                d.Dismiss();
                Assert.Equal(TalteVan.STATE_HOF, d.tv.gameState);
                Assert.False(MenuTests.AnyPlaying(d.tv));
                d.Tap(20, 490);    // pause menu, Options, Sound on
                Assert.Equal(2, d.Menu);
                d.TapItem(2);
                d.TapItem(6);
                d.Back();
                d.Back();
                d.Frames(5);
                Assert.True(d.tv.p_gameDisplay);
                Assert.Equal(1, MenuTests.Playing(d.tv, TalteVan.SND_MG_HOF));
                d.Tap(20, 490);    // quit to the main menu: the mode's music stops
                d.TapItem(11);
                d.Tap(280, 490);
                d.Frames(10);
                Assert.Equal(0, d.Menu);
                Assert.Equal(0, MenuTests.Playing(d.tv, TalteVan.SND_MG_HOF));
            }
        }

        [Fact]
        public void ATutorialShowsOnceAlsoAfterRestart()
        {
            using (GameDriver d = new GameDriver().ToMainMenu())
            {
                d.OpenLevel(0);
                // Waits for the first message, which must be text 76. Dismissing it must clear the
                // TUTORIAL_M1 flag.
                for (int i = 0; i < 100 && d.tv.gameState != TalteVan.STATE_MESSAGE; i++)
                    d.Frames(5);
                Assert.Equal(d.tv.p_allTexts[76].toString(), d.tv.strMessage.toString());
                d.Dismiss();
                Assert.False(d.tv.isTutorial(TalteVan.TUTORIAL_M1));
            }
            // After a restart, the level must reach STATE_HOF within 120 frames without the
            // tutorial, and element 0 must then be found by tapping it.
            using (GameDriver d = new GameDriver(false).ToMainMenu())
            {
                d.OpenLevel(0);
                d.Frames(120);
                Assert.Equal(TalteVan.STATE_HOF, d.tv.gameState);
                LevelTests.TapElement(d, 0);
                Assert.True(d.tv.objElement[0].isFound);
            }
        }
    }
}
