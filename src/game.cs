/*
 * Runs the in-game side of the app as a state machine over gameState. game_setState records the
 * previous state and runs one-time entry actions; game_logic advances the current state each
 * frame, and game_paint draws it. game_keyPressed and game_keyReleased route input to the active
 * minigame or handle it directly. Message popups set STATE_MESSAGE, and hideMessage returns to the
 * saved state without running that state's entry code again. The rest is support: stats count-up
 * drawing, fonts for text boxes, popup and HUD frames, the loading screen, trophies kept as bits
 * in int option 12, per-level highscores, and play statistics in persistent options.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TalteVan
{
  public partial class TalteVan
  {
    /// <summary>
    /// Draws inline image id for a text box, and the branch depends on the menu on top of
    /// p_em_menuStack, then on gameState. On the trophies and highscore menus, id is a stats row
    /// instead. Rows above statsAnimCurr stay hidden. The current row counts up as timepassed *
    /// value / 1000. For example, a score of 5000 shows 2000 at 400 ms. Earlier rows show their
    /// full value.
    /// </summary>
    public void tbi_drawImage(int tbId, int id, int x, int y)
    {
      int ts = 61;
      int tx = 150;
      int ty = y;

      // Current menu id: the top of the menu stack, or 0 when menus are not initialised or the
      // stack is empty. The same expression is repeated in each branch test.
      if ((p_game_menuInited && p_em_stackPos >= 0 ? p_em_menuStack[p_em_stackPos] : 0) == MENU_TROPHIES || (p_game_menuInited && p_em_stackPos >= 0 ? p_em_menuStack[p_em_stackPos] : 0) == MENU_HIGHSCORE)
      {
        if (id > statsAnimCurr)
        {
          return;
        }

        int timepassed = smoothtime - statsAnimTimer;
        int value = 0;
        switch (id)
        {
          case 1:
            // Option 20 holds play time in milliseconds (written by saveLevelStatistics), so
            // dividing by 1000 gives seconds. It is printed as m:ss with a zero pad; for example,
            // 125 s prints "2:05".
            value = cyrerio_getIntOption(20) / 1000;
            value = (id == statsAnimCurr) ? timepassed * value / 1000 : value;
            gfx_drawString(FONT_COMIC_SANDS_30, (value / 60) + ":" + ((value % 60) < 10 ? "0" : "") + (value % 60), x, y, ANCHOR_LHCENTER);
            break;
          case 2:
            value = ((id == statsAnimCurr) ? (timepassed * game_longestChain / 1000) : game_longestChain);
            gfx_drawString(FONT_COMIC_SANDS_30, value.ToString(), x, y, ANCHOR_LHCENTER);
            break;
          case 3:
            value = ((id == statsAnimCurr) ? (timepassed * game_timeBonus / 1000) : game_timeBonus);
            gfx_drawString(FONT_COMIC_SANDS_30, txt_addThousandSeparator_s(value, p_allTexts[TEXT_COMMA]), x, y, ANCHOR_LHCENTER);
            break;
          case 4:
            value = (id == statsAnimCurr ? timepassed * game_tiles / 1000 : game_tiles);
            gfx_drawString(FONT_COMIC_SANDS_30, value.ToString(), x, y, ANCHOR_LHCENTER);
            break;
          case 5:
            value = (id == statsAnimCurr ? timepassed * game_score / 1000 : game_score);
            gfx_drawString(FONT_COMIC_SANDS_30, txt_addThousandSeparator_s(value, p_allTexts[TEXT_COMMA]), x, y, ANCHOR_LHCENTER);
            break;
          case 6:
            value = getLevelHighscore(menu_selectedBook, menu_selectedLevel);
            value = (id == statsAnimCurr ? timepassed * value / 1000 : value);
            gfx_drawString(FONT_COMIC_SANDS_30, txt_addThousandSeparator_s(value, p_allTexts[TEXT_COMMA]), x, y, ANCHOR_LHCENTER);
            break;
        }

        // After the current row's animation runs past ANIM_DURATION, the timer restarts and the
        // next row begins.
        if (timepassed > ANIM_DURATION)
        {
          statsAnimTimer = smoothtime;
          statsAnimCurr++;
          // On the highscore menu the counter is held at 4, so rows 5 and 6 never appear there and
          // row 4 keeps restarting its count-up.
          if ((p_game_menuInited && p_em_stackPos >= 0 ? p_em_menuStack[p_em_stackPos] : 0) == MENU_HIGHSCORE && statsAnimCurr > 3 && statsAnimCurr < 7)
          {
            statsAnimCurr = 4;
          }
        }
      }

      else if ((p_game_menuInited && p_em_stackPos >= 0 ? p_em_menuStack[p_em_stackPos] : 0) == MENU_BUYTILLER)
      {
        // On the buy menu, images come from id + 61 and are drawn at a fixed x of 150; the
        // caller's x is ignored.
        menu_tbDrawSingleImage(ts + id, tx, y);
      }

      else if (gameState == STATE_MESSAGE)
      {
        // -1 marks "no image", so message ids without a case draw nothing.
        ts = -1;

        switch (id)
        {
          case 0:
            ts = 1426; break;
          case 1:
            ts = 1447; break;
          case 2:
            ts = 1185; break;
          case 3:
            ts = 1372; break;
          case 4:
            ts = 1362; break;
          case 5:
            ts = 1365; break;
          case 6:
            ts = 1368; break;
          case 7:
            ts = 1359; break;
          case 8:
            ts = img_TILE_FIRST + 6; break;
          case 9:
            ts = 1135; break;
          case 10:
            ts = 1137; break;
          case 11:
            ts = img_TOKEN_FIRST;
            // Token images are moved right by their own width and down by half their height from
            // the caller's position.
            tx = x + gfx_getImageWidth(img_TOKEN_FIRST);
            ty += gfx_getImageHeight(img_TOKEN_FIRST) >> 1;
            break;
          case 12:
            ts = img_TOKEN_FIRST + 1;
            tx = x + gfx_getImageWidth(img_TOKEN_FIRST + 1);
            ty += (gfx_getImageHeight(img_TOKEN_FIRST + 1) >> 1);
            break;
          case 13:
            ts = img_TOKEN_FIRST + 2;
            tx = x + gfx_getImageWidth(img_TOKEN_FIRST + 2);
            ty += (gfx_getImageHeight(img_TOKEN_FIRST + 2) >> 1);
            break;
          case 14:
            ts = img_TOKEN_FIRST + 3;
            tx = x + gfx_getImageWidth(img_TOKEN_FIRST + 3);
            ty += (gfx_getImageHeight(img_TOKEN_FIRST + 3) >> 1);
            break;
          case 15:
            ts = imgCursorEnv;
            break;
        }

        // Resets the scroll offset so that menu_tbDrawSingleImage does not move message images
        // sideways while the text box animates.
        menu_scrollPos = 0;
        
        if (ts >= 0)
        {
          menu_tbDrawSingleImage(ts, tx, ty);
        }
      }

      else
      {
        // Any other context uses the same id + 61 mapping at x 150 as the buy menu.
        menu_tbDrawSingleImage(ts + id, tx, y);
      }
    }

    /// <summary>
    /// Maps a text box font id to a font. Ids 1 to 4 have their own entry, and any other id gets
    /// FONT_NORMAL_WHITE.
    /// </summary>
    public int tbi_getFont(int tbId, int id)
    {
      switch (id)
      {
        case 1: return FONT_NORMAL_WHITE;
        case 2: return FONT_POINT;
        case 3: return FONT_NORMAL_RED;
        case 4: return FONT_NORMAL_BLUE;
      }
      return FONT_NORMAL_WHITE;
    }

    /// <summary>
    /// Returns a 0xRRGGBB colour for a font id. Ids 1, 3 and 4 have their own colour, and every
    /// other id, including 2, gets 0x2a1c0e.
    /// </summary>
    public int tbi_getFontColor(int tbId, int id)
    {
      switch (id)
      {
        case 1: return 0xffc83c;
        case 3: return 0xefb69b;
        case 4: return 0xe0b34f;
      }
      return 0x2a1c0e;
    }

    /// <summary>
    /// Draws one centred image, shifted by menu_scrollPos only while a text box slide animation is
    /// running.
    /// </summary>
    public void menu_tbDrawSingleImage(int id, int x, int y)
    {
      if (menu_textboxAnim)
      {
        gfx_drawImage(id, x + menu_scrollPos, y, ANCHOR_HVCENTER, 0);
        return;
      }
      gfx_drawImage(id, x, y, ANCHOR_HVCENTER, 0);
    }
    /// <summary>
    /// Starts a text box slide only when none is running. Calls made during a slide are ignored, so
    /// the first direction and scroll-in choice stay in effect.
    /// </summary>
    public void setAnimTextBox(bool scrollLeft, bool scrollin)
    {
      if (menu_textboxAnim == false)
      {
        menu_textboxAnimPos = 0;
        menu_textboxAnimTimer = 0;
        menu_textboxAnim = true;
        menu_scrollLeft = scrollLeft;
        menu_textboxScrollin = scrollin;
      }
    }

    public void setLevelHighscore(int book, int lvl, int score)
    {
      // Each level takes a 4-unit stride after offset 32, grouped by book. Book b, level l uses 32
      // + 4 * (b * OPT_MAX_BOOK_LEVEL + l). Here lvl is used as given, with no getNumM3Level
      // mapping.
      cyrerio_setIntOption(32 + book * OPT_MAX_BOOK_LEVEL * 4 + lvl * 4, score);
    }

    public int getLevelHighscore(int book, int lvl)
    {
      // Turns a menu level number into the slot index before computing the same offset as
      // setLevelHighscore. For example, menu level 3 reads slot 2.
      lvl = getNumM3Level(lvl);
      return cyrerio_getIntOption(32 + book * OPT_MAX_BOOK_LEVEL * 4 + lvl * 4);
    }   
    
    /// <summary>
    /// Returns false only for the three listed level constants; every other value, including
    /// unknown ones, gives true.
    /// </summary>
    public bool isM3Level(int bookLvl)
    {
      switch (bookLvl)
      {
        case MENU_LSELECT_LVL_M3_1:
        case MENU_LSELECT_LVL_M3_6:
        case MENU_LSELECT_LVL_M3_11: return false;
        default: return true;
      }
    }

    public int getLastSelectedLvl()
    {
      // Flat level index across books: book * OPT_MAX_BOOK_LEVEL plus the mapped level. For
      // example, book 2, menu level 6 gives 2 * OPT_MAX_BOOK_LEVEL + 4.
      return getNumM3Level(menu_selectedLevel) + OPT_MAX_BOOK_LEVEL * menu_selectedBook;
    }

    /// <summary>
    /// Reacts to a change of option 0, the music switch. Turning music off only clears the playing
    /// flag here. Turning it on starts the menu track outside a game, or restarts the active
    /// minigame's track inside one.
    /// </summary>
    public void emi_optionNotify(int id)
    {
      if (id == 0 && p_options[OPT_ENABLE_MUSIC] == 0)
      {
        playing = false;
      }
      if (id == 0 && p_options[OPT_ENABLE_MUSIC] != 0)
      {
        if (p_inGame == false)
        {
          playMainTrack();
        }
        else
        {
          if (activeMinigame == GAME_HOF)
          {
          p_playSound(SND_MG_HOF, 0, 0);
          }
        if (activeMinigame == GAME_FLIP)
        {
          p_playSound(SND_MG_FLIP, 0, 0);
        }
        if (activeMinigame == GAME_M3)
        {
          p_playSound(SND_MG_M3, 0, 0);
        }
        }
      }
    }

    public void playMainTrack()
    {
      // The playing flag stops the menu track from being started twice, and nothing plays while
      // music is disabled.
      if (playing == true || p_options[OPT_ENABLE_MUSIC] == 0)
      {
        return;
      }
      p_playSound(SND_BG, 0, 0);
      playing = true;
    }

    /// <summary>
    /// When the app is shown again, the menu track resumes outside a game; inside a game all sounds
    /// are stopped instead.
    /// </summary>
    public void game_showNotify()
    {
      if (p_inGame == false)
      {
        if (p_gameDisplay || p_inGame == false)
        {
          playMainTrack();
          return;
        }
      }
      sfx_stopAll();
    }

    public void game_preinit()
    {
      isIngame = false;
      isTextboxWithHeader = false;
      textBoxVisible = false;

      menu_frame_TOP = 30;
      tileWidth = 40;
      lastLoadingTime = smoothtime;

      intro_timer = 0;
      intro_state = 0;

      menu_selectedTrophy = 0;

      // game_trophies is a 15-slot ring of trophies earned in the current session; game_setTrophy
      // fills it.
      sinTbl = allocSinCosTable(14, true);
      game_trophies = new int[15];
    }

    public void game_free()
    {
    }

    public void game_start()
    {
      // Loads the main text, graphics and sound groups before particles are set up and before the
      // bootloader state chooses a minigame.
      p_indexTable2[APP_GROUP_ID_DATA_APP_LOAD_0] = 2;
      sfx_stopAll();
      txt_loadGroup(APP_GROUP_ID_DATA_MAIN);
      gfx_loadGroup(APP_GROUP_ID_GFX_MAIN);
      sfx_loadGroup(APP_GROUP_ID_SFX_MAIN);

      particles_init();

      // The bootloader's entry action calls game_loadGameRes with p_options[4], which switches to
      // the chosen minigame state.
      game_setState(STATE_BOOTLOADER);

      if (textBoxVisible == false)
      {
        p_tb_handleInput(0, true);
      }
      repaintAll = true;
      isIngame = true;
      // Cleared so that a later playMainTrack, such as the one in game_unload, is not blocked.
      playing = false;
    }
    public void game_unload()
    {
      // Releases resources in roughly the reverse order of game_start. Both HOF and FLIP use
      // mg_unload, while M3 has its own unload.
      p_indexTable2[APP_GROUP_ID_DATA_APP_LOAD_0] = 0;
      gfx_unloadGroup(APP_GROUP_ID_GFX_MAIN);
      sfx_unloadGroup(APP_GROUP_ID_SFX_MAIN);
      txt_unloadGroup(APP_GROUP_ID_DATA_MAIN);

      particles_free();
      if (activeMinigame == GAME_HOF)
      {
        mg_unload();
      }
      if (activeMinigame == GAME_FLIP)
      {
        mg_unload();
      }
      if (activeMinigame == GAME_M3)
      {
        m3_unload();
      }
      // playMainTrack returns early while playing is true, so the flag must be cleared before the
      // call for the menu track to restart.
      playing = false;
      playMainTrack();
    }
    // NOKIA_PAUSE_BUTTON put the players back to menu
    public void game_exit()
    {
      // game_logic returns false in this state, which signals that the game loop should end.
      game_setState(STATE_QUIT_GAME);
    }

    /// <summary>
    /// Forwards the key to the active minigame, then flags scroll arrows under the pointer. Those
    /// flags are cleared in game_keyReleased.
    /// </summary>
    public void game_keyPressed(int keyCode)
    {
      switch (gameState)
      {
        case STATE_HOF: mg_keyPressed(keyCode); break;
        case STATE_FLIPGAME: mg_keyPressed(keyCode); break;
        case STATE_M3: m3_keyPressed(keyCode); break;
      }


      if (emi_isPointerOnUpArrow())
      {
        menu_pointerOnArrowUp = true;
      }

      if (emi_isPointerOnDownArrow())
      {
        menu_pointerOnArrowDown = true;
      }
    }

    public void game_keyReleased(int keyCode)
    {
      // Pointer releases on softkey 2 and KEY1 act as "back". Only the first matching step runs:
      // close the powerup selector, handle a pending spade, bomb or swap, close a message, or else
      // open the pause menu.
      if (cyrerio_isKey(keyCode, CYRERIO_POINTER_DOWN) || cyrerio_isKey(keyCode, CYRERIO_KEY1))
      {
        menu_pointerOnArrowUp = false;
        menu_pointerOnArrowDown = false;

        if (cyrerio_isPointerOnSoftkey2() || cyrerio_isKey(keyCode, CYRERIO_KEY1))
        {
          if (powerupSelector > 0)
          {
            powerupSelector = 0;
            return;
          }
          else if (isPowerSpade || isPowerBomb || isPowerSwap)
          {
            // Only one pending powerup is handled per release, checked in the order spade, bomb,
            // swap.
            if (isPowerSpade)
            {
              initPowerUp(TILE_MODE_SPADE);
              return;
            }
            else if (isPowerBomb)
            {
              initPowerUp(TILE_MODE_BOMB);
              return;
            }
            else if (isPowerSwap)
            {
              initPowerUp(TILE_MODE_SWAP);
              return;
            }
            return;
          }
          else if (gameState == STATE_MESSAGE)
          {
            hideMessage();
            return;
          }
          else
          {
            game_setPauseMenu();
            return;
          }
        }
      }
      switch (gameState)
      {
        case STATE_HOF: mg_keyReleased(keyCode); break;
        case STATE_FLIPGAME: mg_keyReleased(keyCode); break;
        case STATE_M3: m3_keyReleased(keyCode); break;
        // A confirm during the camera fly-in skips it: the camera jumps to the selector's tile and
        // play starts. Keys are reset so this release does not also act in STATE_M3.
        case STATE_GO_TO_GAME_MODE:
          if (isPositiveAction(keyCode))
          {
            tileLayer_setStopCamera();
            tileLayer_setPosRoomTXY(getMapTX(selectorTX), getMapTY(selectorTY));
            updateSelectorTXY();
            updateCursor();
            game_setState(STATE_M3);
            cyrerio_resetKeys();
          }
          break;

        case STATE_MESSAGE:
          // Confirm turns the page while more lines remain. On the last page, either confirm or
          // the close control, tested at the last touch-down point, hides the message.
          if ((isPositiveAction(keyCode)) && p_tbCurrentLine < p_tb_lineCount - 1)
          {
            p_tb_changePage(1);
          }
          else if (closeWindow(keyCode, p_touchdata[p_mt_last].dnx, p_touchdata[p_mt_last].dny))
          {
            hideMessage();
          }
          else if (isPositiveAction(keyCode))
          {
            hideMessage();
            break;
          }
          break;

        case STATE_M3_WIN:
          if (isPositiveAction(keyCode) || closeWindow(keyCode, p_touchdata[p_mt_last].dnx, p_touchdata[p_mt_last].dny))
          {
            menu_eventLevelComplete();
          }
          break;
        case STATE_HOF_WIN:
        case STATE_M3_LOST:
          if (isPositiveAction(keyCode) || closeWindow(keyCode, p_touchdata[p_mt_last].dnx, p_touchdata[p_mt_last].dny))
          {
            menu_eventLevelComplete();
          }
          break;
        // A finished find-the-difference game goes to STATE_M3_LOST first, which paints the whole
        // image. The next confirm there completes the level.
        case STATE_FLIPGAME_WIN:
          if (isPositiveAction(keyCode) || closeWindow(keyCode, p_touchdata[p_mt_last].dnx, p_touchdata[p_mt_last].dny))
          {
            game_setState(STATE_M3_LOST);
          }
          break;
      }
    }


    /****************************************************************************************************/
    /* Input                                                                                            */
    /****************************************************************************************************/

    public bool isPositiveAction(int keyCode)
    {
      // Only a pointer-down on softkey 1 counts as confirm; hardware keys never return true.
      if (cyrerio_isPointerOnSoftkey1() && cyrerio_isKey(keyCode, CYRERIO_POINTER_DOWN))
      {
        return true;
      }
      return false;
    }

    public void game_loadingCallback(int callerId, int objectId)
    {
      // Throttles forced repaints during loading to at most one per 300 ms of smoothtime.
      if (smoothtime - lastLoadingTime > 300)
      {
        cyrerio_forcePaintNow();
        lastLoadingTime = smoothtime;
      }
    }

    public void game_forcedPaint()
    {
      // intro_state 0 shows the intro image on black. Other states show the loading screen, whose
      // look depends on whether the main groups have loaded.
      if (intro_state == 0)
      {
        gfx_setColor(0);
        gfx_fillRect(0, 0, CANVAS_WIDTH, CANVAS_HEIGHT);
        gfx_drawImage(IMG_INTRO_DORTMUND, CANVAS_WIDTH / 2, CANVAS_HEIGHT / 2, ANCHOR_HCENTER, 0);
      }
      else
      {
        gfx_setColor(0);
        gfx_fillRect(0, 0, CANVAS_WIDTH, CANVAS_HEIGHT);

        int barw = 150;
        int barh = 15;
        if (barh < 10)
        {
          barh = 10;
        }
        if (p_mainGroupsLoaded == false)
        {
          gfx_setColor(0xf8b43e);
          gfx_drawString(0, p_allTexts[TEXT_LOADING], CANVAS_WIDTH / 2, loadBarT - barh * 2, ANCHOR_HVCENTER);
          gfx_setColor(0x9c2c10);
          gfx_fillRect(loadBarL, loadBarT, barw, barh);
          gfx_setClip(loadBarL, loadBarT, barw, barh);
          gfx_setColor(0x319600);
          // A 37 px highlight slides through the clipped 150 px bar. loadingBarX steps by 18 and
          // wraps at 187 (150 + 37), so the segment enters from the left edge and leaves past the
          // right. For example, at 180 it spans 143 to 180, and only 143 to 150 shows.
          gfx_fillRect(loadBarL + loadingBarX - 37, loadBarT, 37, barh);
          gfx_setColor(0xb5db9c);
          gfx_fillRect(loadBarL + loadingBarX - 37, loadBarT + barh / 4, 37, barh / 3);
          gfx_setClip(0, 0, 300, CANVAS_HEIGHT);
          gfx_setColor(0x8c6921);
          gfx_drawRect(loadBarL - 1, loadBarT - 1, barw + 2, barh + 2);
          gfx_setColor(0x000000);
          gfx_drawRect(loadBarL, loadBarT, barw, barh);
          gfx_drawRect(loadBarL - 2, loadBarT - 2, barw + 4, barh + 4);

          loadingBarX += 18;
          loadingBarX %= barw + 37;
        }
        else
        {
          gfx_drawImage(IMG_LOADSCREEN, CANVAS_WIDTH / 2, loadBarT, ANCHOR_HCENTER, 0);
          gfx_drawString(3, p_allTexts[TEXT_LOADING], CANVAS_WIDTH / 2, loadBarT - barh * 2, ANCHOR_HVCENTER);
          menu_drawHeaderRow(loadBarL, loadBarT + 26, barw, 87);
          int rowX = loadBarL;
          // Draws (150 / 5) * 3 >> 3 = 11 cells, 5 px apart, each wrapped into the bar width.
          // Moving loadingBarX by 15 each paint scrolls them along.
          for (int i = 0; i < (barw / 5) * 3 >> 3; i++)
          {
            int celly = (loadingBarX + i * 5) % barw;
            gfx_drawImage(IMG_LOADBAR_ROUND_MID, rowX + celly, loadBarT, ANCHOR_LHCENTER, 0);
            if (celly == 1)
            {
              gfx_drawImage(IMG_LOADBAR_ROUND_START, rowX + celly, loadBarT, 24, 0);
            }
            else if (celly == barw - 5 + 1)
            {
              gfx_drawImage(IMG_LOADBAR_ROUND_END, rowX + celly, loadBarT, ANCHOR_LHCENTER, 0);
            }
          }

          loadingBarX += 15;
          loadingBarX %= barw;
        }
      }
    }

    /// <summary>
    /// Chooses the minigame from the stored value. 5 starts the hidden-object game, 7 starts
    /// find-the-difference, and 6 starts match-3 through the camera fly-in and clears the session
    /// trophy ring. Any other value leaves the state unchanged.
    /// </summary>
    public void game_loadGameRes(int state)
    {
      switch (state)
      {
        case 5:
          mg_setState(state);
          game_setState(STATE_HOF);
          break;
        case 7:
          mg_setState(state);
          game_setState(STATE_FLIPGAME);
          break;
        case 6:
          m3_setState(state);
          game_setState(STATE_GO_TO_GAME_MODE);
          game_currentTrophyIndex = 0;
          menu_selectedTrophy = 0;
          for (int i = 0; i < 15; i++)
          {
            game_trophies[i] = 0;
          }
          break;
      }
    }
    public void game_setState(int state)
    {
      // The previous state is kept for hideMessage. The text box is hidden on every change, and
      // STATE_MESSAGE shows it again.
      gamePrevState = gameState;
      gameState = state;
      textBoxVisible = false;

      switch (gameState)
      {
        case STATE_BOOTLOADER:
          game_loadGameRes(p_options[4]);
          break;
        case STATE_HOF:
          mg_setState(gameState);
          activeMinigame = GAME_HOF;
          if (isTutorial(TUTORIAL_M1))
          {
            setHint(objectCount);
          }
          break;
        case STATE_FLIPGAME:
          mg_setState(gameState);
          activeMinigame = GAME_FLIP;
          setTutorial(TUTORIAL_M3_1);
          break;
        case STATE_M3_SWAP_REJECT:
          reschuffletime = gametime;
          break;
        case STATE_M3:
          p_tb_handleInput(0, true);
          activeMinigame = GAME_M3;
          updateBrowseArrow();
          getPossibleChain();

          // Tutorial number n = OPT_LVL * 8 + p_options[8]. For n below 10, bit 512 << (n - 1) is
          // set. For example, n = 1 sets 512, and n = 2 sets 1024.
          if ((p_options[OPT_LVL] << 3) + p_options[8] < 10)
          {
            setTutorial(512 << ((p_options[OPT_LVL] << 3) + p_options[8] - 1));
          }

          // Scales the level time by the frame delta clamped to 30..80 and by 1000/40. For
          // example, timerMap 90 with timedelta 40 gives 90000, and timedelta 20 clamps to 30 and
          // gives 67500. A result of zero or less falls back to levelTimes for the current level.
          if (timedelta < 30)
          {
            timerMap = timerMap * 1000 * 30 / 40;
          }
          else if (timedelta > 80)
          {
            timerMap = timerMap * 1000 * 80 / 40;
          }
          else
          {
            timerMap = timerMap * 1000 * timedelta / 40;
          }
          if (timerMap <= 0 && currentLevel > 0)
          {
            timerMap = levelTimes[currentLevel - 1];
          }

          // Keeps the starting time so that saveLevelStatistics can measure how much was used for
          // the speed trophy.
          timerMapConst = timerMap;
          debug_text("############################### timerMap = " + timerMap + "  //  timedelta = " + timedelta);

          menu_startPlaytime();
          break;
        case STATE_GO_TO_GAME_MODE:
          // pathData holds (x, y) tile pairs. The first pair sets the start position, and the
          // camera then flies leg by leg to each later pair. pathMax is the number of legs, and
          // the third argument marks the last one. For example, 4 pairs give pathMax 3.
          tileLayer_setPosMapTXY(pathData[0], pathData[1]);

          pathMax = (pathData.Length >> 1) - 1;
          pathCurrent = 0;
          timerSize = wndCenX + 2;
          tileLayer_setMapMoveCameraTXY(pathData[2], pathData[3], pathCurrent == pathMax - 1);
          break;
        case STATE_M3_WIN:
          // Progress is saved on entry only when the end animation has already finished.
          if (isAnimEnd)
          {
            menu_saveProgress();
          }
          break;
        case STATE_HOF_WIN:
        case STATE_FLIPGAME_WIN:
          // The hidden-step trophies depend on the last unlocked book, level and game at the
          // moment of winning.
          if (menu_lastUnlockedBook == 1 && menu_lastUnlockedLevel == 10 && menu_lastUnlockedGame == 2)
          {
            game_setTrophy(TROPHY_HIDDEN_STEP_1);
          }
          if (menu_lastUnlockedBook == 3 && menu_lastUnlockedLevel == 10 && menu_lastUnlockedGame == 2)
          {
            game_setTrophy(TROPHY_HIDDEN_STEP_2);
          }
          menu_saveProgress();
          p_playSound(SND_SUCCESS, 128, 1);
          m3_initWobble(p_allTexts[TEXT_LVL_COMP], false);
          break;
        case STATE_MESSAGE:
          game_setTextBoxStr();
          break;
      }
    }    

    public bool game_logic()
    {
      // Softkeys are reset every frame, so a state that sets none shows none.
      leftSoftkeyIndex = -1;
      rightSoftkeyIndex = -1;
      // isIngame is false after game_setPauseMenu. On the next frame the minigame's music restarts
      // and an open text box is rebuilt.
      if (isIngame == false)
      {
        isIngame = true;
        p_tb_handleInput(0, true);
        sfx_stopAll();
        switch (gameState)
        {
          case STATE_M3: p_playSound(SND_MG_M3, 0, 0); break;
          case STATE_HOF: p_playSound(SND_MG_HOF, 0, 0); break;
          case STATE_FLIPGAME: p_playSound(SND_MG_FLIP, 0, 0); break;
        }
        if (textBoxVisible)
        {
          game_setTextBoxStr();
        }
      }

      switch (gameState)
      {
        case STATE_M3:

          if (m3_run() == false)
          {
            game_setState(STATE_M3_WIN);
          }
          leftSoftkeyIndex = isPowerupAvailable(122880) ? 127 : 95;
          rightSoftkeyIndex = IMG_BTN_SOFTKEY_BACK;

          break;

        case STATE_M3_SWAP_REJECT:
          m3_reschuffle_logic();

          // The reshuffle animation runs until 2000 ms after entering the state, which is when
          // game_setState stored reschuffletime.
          if (gametime - reschuffletime > 2000)
          {
            m3_reschuffle_disable();
          }
          leftSoftkeyIndex = isPowerupAvailable(122880) ? 127 : 95;
          rightSoftkeyIndex = IMG_BTN_SOFTKEY_BACK;

          break;

        case STATE_HOF:
          if (gametime > 3000 && isTutorial(TUTORIAL_M1))
          {
            setTutorial(TUTORIAL_M1);
          }
          if (mg_run() == false)
          {
            game_setState(STATE_HOF_WIN);
          }
          leftSoftkeyIndex = 126;
          rightSoftkeyIndex = IMG_BTN_SOFTKEY_BACK;

          break;

        case STATE_FLIPGAME:
          if (mg_run() == false)
          {
            game_setState(STATE_FLIPGAME_WIN);
          }
          leftSoftkeyIndex = 126;
          rightSoftkeyIndex = IMG_BTN_SOFTKEY_BACK;

          break;

        case STATE_GO_TO_GAME_MODE:
          leftSoftkeyIndex = 128;
          rightSoftkeyIndex = IMG_BTN_SOFTKEY_BACK;

          // When a camera leg ends, the next one starts. After the last leg the game enters
          // match-3 and returns at once, skipping the repaint flag for that frame. With pathMax 3,
          // legs go to pairs 1, 2 and 3 before the switch.
          if (tileLayer_updateMapMoveCamera() == false)
          {
            pathCurrent++;
            if (pathCurrent == pathMax)
            {
              game_setState(STATE_M3);
              return true;
            }
            updateMovePos();
          }
          break;

        case STATE_M3_WIN:
          particles_setActiveParticles(effectParticles);
          particles_update(timedelta);
          endLevelAnimUpdate();
          updateWobble();
          rightSoftkeyIndex = IMG_BTN_SOFTKEY_BACK;
          leftSoftkeyIndex = 6;
          break;

        case STATE_HOF_WIN:
        case STATE_FLIPGAME_WIN:
          particles_update(timedelta);
          updateWobble();
          leftSoftkeyIndex = 6;
          rightSoftkeyIndex = IMG_BTN_SOFTKEY_BACK;
          break;

        case STATE_MESSAGE:
          leftSoftkeyIndex = 6;
          rightSoftkeyIndex = 7;
          
          // A messageTime of -1 keeps the message until it is dismissed; any other value hides it
          // after that many ms of gametime.
          if (messageTime != -1 && gametime - messageTimeInit > messageTime)
          {
            hideMessage();
          }
          break;

        case STATE_M3_LOST:
          leftSoftkeyIndex = 6;
          rightSoftkeyIndex = IMG_BTN_SOFTKEY_BACK;
          break;

        case STATE_QUIT_GAME:
          // This is the only state in which game_logic returns false.
          return false;
      }

      repaintScreen = true;

      return true;
    }

    public void game_paint()
    {
      switch (gameState)
      {
        case STATE_M3:
        case STATE_GO_TO_GAME_MODE:
        case STATE_M3_SWAP_REJECT:
          m3_paint();
          break;

        case STATE_HOF:
          mg_paint_hiddenObject();
          break;

        case STATE_FLIPGAME:
          mg_paint_findDifference();
          break;

        case STATE_M3_WIN:
          m3_paint();
          m3_drawCompleteLevel(isAnimEnd ? p_allTexts[TEXT_LVL_COMP] : p_allTexts[TEXT_LVL_COMP_ANIM]);

          break;

        // A message is drawn over whichever minigame is running, and over nothing outside a game.
        case STATE_MESSAGE:
          if (p_inGame == true)
          {
            switch (activeMinigame)
            {
              case GAME_M3:
                m3_paint();
                break;
              case GAME_FLIP:

                mg_paint_findDifference();
                break;
              case GAME_HOF:
                mg_paint_hiddenObject();
                break;
            }
          }
          break;
        case STATE_HOF_WIN:
          mg_paint_hiddenObject();
          game_drawAlphaBg();
          m3_drawWobble(strWobble, CANVAS_HEIGHT/2 - gfx_getFontHeight(FONT_COMIC_SANDS_40) * 3 / 2);
          break;
        case STATE_FLIPGAME_WIN:
          mg_paint_findDifference();
          game_drawAlphaBg();
          m3_drawWobble(strWobble, CANVAS_HEIGHT/2 - gfx_getFontHeight(FONT_COMIC_SANDS_40) * 3 / 2);
          break;
        case STATE_M3_LOST:
          mg_paintWholeImage();
          break;
      }

      // The popup is drawn after the scene so that it appears on top: shadow first, then a filled
      // background, the frame, the text and the scroll arrows. Softkeys are drawn last.
      if (textBoxVisible)
      {
        game_drawShadowFrame(popupX, popupY, popupWidth, popupHeight);
        gfx_setColor(0x755837);
        gfx_fillRect(popupX + 4, popupY + 4, popupWidth - 8, popupHeight - 4);

        game_setFrame(IMG_FRAME);
        game_drawFrame(popupX, popupY, popupWidth, popupHeight, true);
        // The scroll value is divided by 1024 (>> 10) before being passed to the text drawer.
        tb_drawEx(p_tbFont, p_tbTextX, p_tbTextY, p_tb_scroll >> 10);

        emi_paintScrollArrows(p_tbCurrentLine > 0 || p_tb_scroll > 0, p_tbCurrentLine < p_tb_lineCount - 1);
      }

      em_paintSoftkeys(leftSoftkeyIndex, rightSoftkeyIndex);

      repaintAll = false;
    }

    public void game_setFrame(int top)
    {
      // Sets the base image id for game_drawFrame, which uses eight images in a row starting from
      // it.
      frame_TOP = top;
    }

    public void game_drawShadowFrame(int x, int y, int width, int height)
    {
      // Draws a drop shadow offset by 5 px to the right and down. A bottom strip and a right strip
      // are tiled every 4 px inside clip rectangles, and the corner pieces are added after the
      // clip is reset.
      x += 5;
      y += 5;
      gfx_setClip(x + 10, y + height - 20, width - 20 - 10, 20);
      for (int fx = x + 10; fx <= x + width; fx += 4)
      {
        gfx_drawImage(38, fx, y + height - 20, ANCHOR_LHCENTER, 0);
      }
      gfx_setClip(0, 0, CANVAS_WIDTH, CANVAS_HEIGHT);

      gfx_setClip(x + width - 20, y + 10, 20, height - 10 - 10);
      for (int fy = y + 10; fy <= y + height - 10; fy += 4)
      {
        gfx_drawImage(41, x + width - 20, fy, ANCHOR_LHCENTER, 0);
      }
      gfx_setClip(0, 0, CANVAS_WIDTH, CANVAS_HEIGHT);
      gfx_drawImage(42, x + width - 20, y, ANCHOR_LHCENTER, 0);



      gfx_drawImage(39, x, y + height - 20, ANCHOR_LHCENTER, 0);
      gfx_drawImage(40, x + width - 20, y + height - 10, ANCHOR_LHCENTER, 0);
    }

    public void game_drawFrame(int x, int y, int width, int height, bool useVingette)
    {
      int i, j;

      // Uses base + 0 for the top edge, + 1 for the bottom, + 2 for the left, + 3 for the right,
      // and + 4 to + 7 for the four corners. Each edge is tiled from both ends toward the middle,
      // so the tiles overlap there and no end is left with a partial tile.
      i = x + gfx_getImageWidth(frame_TOP + 4);
      j = x + width - gfx_getImageWidth(frame_TOP + 5);
      while (i <= x + (width >> 1) + gfx_getImageWidth(frame_TOP))
      {
        gfx_drawImage(frame_TOP, i, y, ANCHOR_LHCENTER, 0);
        gfx_drawImage(frame_TOP, j, y, ANCHOR_LHCENTER, 0);
        gfx_drawImage(frame_TOP + 1, i, y + height - gfx_getImageHeight(frame_TOP + 1), ANCHOR_LHCENTER, 0);
        gfx_drawImage(frame_TOP + 1, j, y + height - gfx_getImageHeight(frame_TOP + 1), ANCHOR_LHCENTER, 0);
        i += gfx_getImageWidth(frame_TOP);
        j -= gfx_getImageWidth(frame_TOP);
      }
      i = y + gfx_getImageHeight(frame_TOP + 4);
      j = y + height - gfx_getImageHeight(frame_TOP + 5);
      while (i <= y + (height >> 1) + gfx_getImageHeight(frame_TOP + 2))
      {
        gfx_drawImage(frame_TOP + 2, x, i, ANCHOR_LHCENTER, 0);
        gfx_drawImage(frame_TOP + 2, x, j, ANCHOR_LHCENTER, 0);
        gfx_drawImage(frame_TOP + 3, x + width - gfx_getImageWidth(frame_TOP + 3), i, ANCHOR_LHCENTER, 0);
        gfx_drawImage(frame_TOP + 3, x + width - gfx_getImageWidth(frame_TOP + 3), j, ANCHOR_LHCENTER, 0);
        i += gfx_getImageHeight(frame_TOP + 2);
        j -= gfx_getImageHeight(frame_TOP + 2);
      }

      // Corners are drawn after the edges so they cover where the edge tiles meet.
      gfx_drawImage(frame_TOP + 4, x, y, ANCHOR_LHCENTER, 0);
      gfx_drawImage(frame_TOP + 5, x + width - gfx_getImageWidth(frame_TOP + 5), y, ANCHOR_LHCENTER, 0);
      gfx_drawImage(frame_TOP + 6, x, y + height - gfx_getImageHeight(frame_TOP + 6), ANCHOR_LHCENTER, 0);
      gfx_drawImage(frame_TOP + 7, x + width - gfx_getImageWidth(frame_TOP + 7), y + height - gfx_getImageHeight(frame_TOP + 7), ANCHOR_LHCENTER, 0);

      // Two vignette pieces are always drawn, and the other two corners get one only when the
      // frame is taller than 170 px.
      if (useVingette)
      {
        gfx_drawImage(SCP_CAT_USERINTERFACE, x - 9 + width, y + 9, 24, 1);
        gfx_drawImage(SCP_CAT_USERINTERFACE, x + 9, y - 9 + height, 36, 3);

        if (height > 170)
        {
          gfx_drawImage(SCP_CAT_USERINTERFACE, x + 9, y + 9, ANCHOR_LHCENTER, 0);
          gfx_drawImage(SCP_CAT_USERINTERFACE, x - 9 + width, y - 9 + height, 40, 2);
        }
      }
    }
    public void game_setTextBox(int textId)
    {
      textBoxTextId = textId;
      strMessage = p_allTexts[textId];
      game_setTextBoxStr();
    }

    public void game_setTextBoxStr()
    {
      // The popup is a fixed 225 x 333 px, centred in the canvas area left after popupCatH and
      // popupCatV.
      popupWidth = 225;
      popupX = (CANVAS_WIDTH - popupCatH - popupWidth) >> 1;
      popupHeight = 333;
      popupY = (CANVAS_HEIGHT - popupCatV - popupHeight) >> 1;
      game_setFrame(IMG_FRAME);
      p_tb_makeBordered(FONT_NORMAL_WHITE, strMessage, popupX, popupY, popupWidth, popupHeight, 9, 9, 0, true);
      // If the first layout needs scrolling, the text is laid out again 34 px lower and 68 px
      // shorter, which leaves room for the scroll arrows.
      if (p_tbCurrentLine > 0 || p_tb_scroll > 0 || p_tbCurrentLine < p_tb_lineCount - 1)
      {
        p_tb_makeBordered(FONT_NORMAL_WHITE, strMessage, popupX, popupY + 13 + 21, popupWidth, popupHeight - 68, 9, 9, 0, true);
      }
      p_tb_handleInput(-1, true);
      textBoxVisible = true;
    }

    public void game_setPauseMenu()
    {
      // Clearing isIngame makes the next game_logic call run its resume steps.
      cyrerio_requestIngameMenu();
      isIngame = false;
    }


    public void game_setTrophy(int id)
    {
      // Returns early if the trophy is already in the session ring or its bit is already set in
      // option 12. Here 1 << id - TROPHY_START means 1 << (id - TROPHY_START); for example,
      // TROPHY_START + 3 uses bit 8.
      for (int i = 0; i <= 14; i++)
      {
        if (game_trophies[i] == id)
        {
          return;
        }
      }      
      if ((cyrerio_getIntOption(12) & (1 << id - TROPHY_START)) != 0)
      {
        return;
      }
      game_trophies[game_currentTrophyIndex] = id;
      game_currentTrophyIndex++;
      cyrerio_setIntOption(12, cyrerio_getIntOption(12) | (1 << id - TROPHY_START));
      // Wraps the ring index, so after 15 new trophies the oldest session entry is overwritten.
      game_currentTrophyIndex %= 15;
    }

    public void updateMovePos()
    {
      // Leg pathCurrent heads for pair pathCurrent + 1, read from pathData[2 * pathCurrent + 2]
      // and the entry after it.
      int i = pathCurrent << 1;
      int xp = pathData[i + 2];
      int yp = pathData[i + 2 + 1];

      tileLayer_setMapMoveCameraTXY(xp, yp, pathCurrent == pathMax - 1);
    }

    public void saveLevelStatistics(int book, int lvl, int score, int tiles, int spade, int bomb, int swap, int reshuffle, int frozen, int stone, int longestChain, int timeBonus, int uncoveredTiles)
    {
      // The powerup use counters build up across levels, and each one unlocks its trophy at 5.
      p_options[OPT_USED_SCOOBY_SPADE_ON_TOTAL] += (sbyte)spade;
      p_options[OPT_USED_SCOOBY_BOMB_ON_TOTAL] += (sbyte)bomb;
      p_options[OPT_USED_SCOOBY_SWAP_ON_TOTAL] += (sbyte)swap;
      p_options[OPT_USED_SCOOBY_RESHUFFLE_ON_TOTAL] += (sbyte)reshuffle;

      // tiles collected
      int tilescollected = cyrerio_getIntOption(28);
      cyrerio_setIntOption(28, tilescollected + tiles);
      // total playtime from menu to now
      cyrerio_setIntOption(20, (gametime - menu_playtime));

      game_longestChain = longestChain;
      game_score = score;
      // These values feed the stats count-up in tbi_drawImage. The time bonus is stored multiplied
      // by 50, so 12 becomes 600.
      game_timeBonus = timeBonus * 50;
      game_tiles = tiles;


      if (game_longestChain >= 12)
      {
        game_setTrophy(TROPHY_LEVEL_FOSSIL);
      }
      if (score >= 50000)
      {
        game_setTrophy(TROPHY_LEVEL_MUSEUM);
      }

      if (menu_lastUnlockedBook == 1 && menu_lastUnlockedLevel == 10)
      {
        game_setTrophy(TROPHY_HIDDEN_STEP_1);
      }
      if (menu_lastUnlockedBook == 3 && menu_lastUnlockedLevel == 10)
      {
        game_setTrophy(TROPHY_HIDDEN_STEP_2);
      }

      if (menu_selectedBook == 2 && spade == 0 && bomb == 0 && swap == 0 && reshuffle == 0)
      {
        game_setTrophy(TROPHY_MASTER_MIND);
      }

      if (p_options[OPT_USED_SCOOBY_SPADE_ON_TOTAL] >= 5)
      {
        game_setTrophy(TROPHY_SCOOBY_SPADE);
      }
      if (p_options[OPT_USED_SCOOBY_BOMB_ON_TOTAL] >= 5)
      {
        game_setTrophy(TROPHY_SCOOBY_BOMB);
      }
      if (p_options[OPT_USED_SCOOBY_SWAP_ON_TOTAL] >= 5)
      {
        game_setTrophy(TROPHY_SCOOBY_SWAP);
      }
      if (p_options[OPT_USED_SCOOBY_RESHUFFLE_ON_TOTAL] >= 5)
      {
        game_setTrophy(TROPHY_SCOOBY_RESHUFFLE);
      }

      if (cyrerio_getIntOption(28) >= 2000)
      {
        game_setTrophy(TROPHY_WOW);
      }

      if (uncoveredTiles >= 90)
      {
        game_setTrophy(TROPHY_LOW_TIDE);
      }

      if (stone >= 20)
      {
        game_setTrophy(TROPHY_INDY);
      }

      if (frozen >= 20)
      {
        game_setTrophy(TROPHY_KRYO);
      }

      // In book 3, the speed trophy needs the time used to be at most half the start time. For
      // example, start 90000 with 50000 left means 40000 used, which is within 45000.
      if (menu_selectedBook == 3 && timerMapConst - timerMap <= (timerMapConst * 50 / 100))
      {
        game_setTrophy(TROPHY_SPEED_RUNNER);
      }

      debug_text("[debug]-save " + cyrerio_getIntOption(12) + "\n");
      // Writes all the changed options, including trophy bits and totals, to storage.
      cyrerio_saveOptions();
    }

    public void game_drawHUD()
    {
      int i;

      // The bottom grass row repeats every 59 px, and the shadow row repeats every 21 px, 23 px
      // above it.
      for (i = 0; i < CANVAS_WIDTH; i += 59)
      {
        gfx_drawImage(IMG_GRAS, i, CANVAS_HEIGHT, 36, 0);
      }
      int ii = 0;
      int jj = CANVAS_HEIGHT - 23;
      for (; ii < CANVAS_WIDTH; ii += 21)
      {
        gfx_drawImage(SCP_BUTTON_SCHADOW, ii, jj, 36, 0);
      }

      int yhud = 498 - 96;
      gfx_drawImage(IMG_HUD_LB, 0, yhud, ANCHOR_LHCENTER, 0);
      gfx_drawImage(IMG_HUD_RB, CANVAS_WIDTH, yhud, 24, 0);


      int x = 21;
      int xright = 300 - 21 - 21;
      // Top edge tiles are placed from x = 21 and from x = 258 toward the centre until x passes
      // 150, so they meet in the middle of the 300 px layout.
      while (x <= 150)
      {
        gfx_drawImage(IMG_HUD_CENTER, x, 0, ANCHOR_LHCENTER, 0);
        gfx_drawImage(IMG_HUD_CENTER, xright, 0, ANCHOR_LHCENTER, 0);

        x += 21;
        xright -= 21;
      }

      int xw = 300 - 6;
      int yr = 21;
      int yl = yhud - 21;
      // Vertical edges are tiled from y = 21 downward and from y = 381 upward on both sides until
      // yr reaches 250.
      while (yr < 250)
      {
        gfx_drawImage(IMG_HUD_VMID, 0, yr, ANCHOR_LHCENTER, 0);
        gfx_drawImage(IMG_HUD_VMID, 0, yl, ANCHOR_LHCENTER, 0);
        gfx_drawImage(IMG_HUD_VMID_R, xw, yr, ANCHOR_LHCENTER, 0);
        gfx_drawImage(IMG_HUD_VMID_R, xw, yl, ANCHOR_LHCENTER, 0);

        yr += 21;
        yl -= 21;
      }

      yhud -= 21;
      gfx_drawImage(IMG_HUD_LT, 0, yhud, ANCHOR_LHCENTER, 0);
      gfx_drawImage(IMG_HUD_RT, 279, yhud, ANCHOR_LHCENTER, 0);

      gfx_drawImage(1183, 0, 0, ANCHOR_LHCENTER, 0);
      gfx_drawImage(1184, 279, 0, ANCHOR_LHCENTER, 0);

    }


    public int getNumM3Level(int bookLvl)
    {
      // Book level numbers below 5 drop by 1 and the others drop by 2. For example, 1 becomes 0, 4
      // becomes 3, and 6 becomes 4.
      if (bookLvl < 5)
      {
        return bookLvl - 1;
      }
      else
      {
        return bookLvl - 2;
      }
    }
    /// <summary>
    /// Pass -1 as time to keep the message until it is dismissed. game_setState records the current
    /// state, so hideMessage can return to it.
    /// </summary>
    public void initMessage(CyrerioString s, int time)
    {
      messageTime = time;
      messageTimeInit = gametime;
      strMessage = s;
      game_setState(STATE_MESSAGE);
    }

    public void hideMessage()
    {
      f_cameraAccX = 0;
      f_cameraAccY = 0;
      for_direction = 0;
      // Restores the previous state directly instead of calling game_setState. This keeps entry
      // actions, such as the timer scaling in STATE_M3, from running a second time.
      gameState = gamePrevState;
      textBoxVisible = false;
      powerupSelector = 0;
      messageTime = -1;
      p_tb_handleInput(0, true);
      cyrerio_resetKeys();
    }

    public void game_drawAlphaBg()
    {
      int i = 0;
      // Tiles the overlay in 99 px steps, two columns on each side of x = 150, down the whole
      // canvas.
      for (int dy = 0; dy < CANVAS_HEIGHT; dy += 99)
      {
        i = 0;
        for (; i < 150; i += 99)
        {
          gfx_drawImage(IMG_AMBIENT, 150 + i, dy, ANCHOR_LHCENTER, 0);
          gfx_drawImage(IMG_AMBIENT, 150 - i, dy, 24, 0);
        }
      }
    }

    public bool isTutorial(int tutorial)
    {
      // Option 16 is a bitmask of tutorials already shown, so true means the tutorial is still
      // pending. The SSR tutorial is checked against the bit for the current book.
      int tut = cyrerio_getIntOption(16);

      if (tutorial == TUTORIAL_M3_SSR)
      {
        tutorial = p_options[OPT_LVL] == M3_BOOK_ID_2 ? TUTORIAL_LVL_6 : tutorial;
        tutorial = p_options[OPT_LVL] == M3_BOOK_ID_3 ? TUTORIAL_LVL_7 : tutorial;
        tutorial = p_options[OPT_LVL] == M3_BOOK_ID_1 ? TUTORIAL_LVL_8 : tutorial;
        tutorial = p_options[OPT_LVL] == M3_BOOK_ID_4 ? TUTORIAL_LVL_9 : tutorial;
      }

      return (tut & tutorial) == 0;
    }
  }
}
