/*
 * Draws the in-game menu screens and turns key and pointer input into screen changes for them: the
 * book carousel, the level picker, the screens shown after a level, and header text boxes for
 * intros and scores. The screen shown is the top of p_em_menuStack, or 0 when the menu is not set
 * up or the stack is empty. Painting runs each frame and also drives a two-phase slide of the text
 * box (out, then in), swapping screens or pages between the phases. The key handlers call actionOK
 * and actionBACK, which push or pop screens, turn text pages or start a slide.
 * menu_eventLevelComplete picks the first menu screen before the game exits. Button helpers tile
 * images into frames.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Audio;

namespace TalteVan
{
    public partial class TalteVan
    {
        /// <summary>
        /// Screen ids that are pushed onto the menu stack and compared with its top. The paint and
        /// key handlers switch on them, so a new screen needs a case in each switch where it should
        /// react. The ids 0 and 3 also appear as plain numbers in this code.
        /// </summary>
        const int STATE_CONGRATULATIONS = 11,
                  STATE_NEW_BORD = 6,
                  STATE_TROPHY_FULL = 7,
                  STATE_TROPHY_MINI = 8,
                  STATE_BOOK_SELECTION = 9,
                  STATE_BOOK_SELECTION_UNLOCKED = 10,
                  STATE_CONGRATULATIONS_BOSS_SCORE = 12,
                  STATE_CONGRATULATIONS_WITH_TROPHY = 13,
                  STATE_CONGRATULATIONS_WITH_SCORE = 14,
                  STATE_MENU_INTRO = 15,
                  STATE_MENU_INTRO_YASMIN = 16,
                  STATE_MENU_INTRO_GANDALF = 17,
                  STATE_MENU_BOOK_SELECTION = 18,
                  STATE_GLOBAL_SCORE = 19,
                  STATE_FULLTROPHYSCREEN = 20;

        /// <summary>
        /// Paints the corners and the screen on top of the stack, then any popup text box, and last
        /// the softkeys. Each case sets leftSoftkeyIndex and rightSoftkeyIndex for that frame, and
        /// em_paintSoftkeys reads them at the end. menuID is not read.
        /// </summary>
        public void emi_gameMenu_paint(int menuID)
        {
            TalteVan.CyrerioString s = "";

            paintCorners();

            // Reads the top of the menu stack only when the menu is set up and p_em_stackPos is
            // not negative, so an empty stack falls through as screen 0, which has no case here.
            switch (p_game_menuInited && p_em_stackPos >= 0 ? p_em_menuStack[p_em_stackPos] : 0)
            {
            case STATE_MENU_BOOK_SELECTION:
                // On first view the carousel steps back one book per frame through menu_previous
                // until book 0 is reached. Only then is firstBookView cleared and the scrolling
                // tutorial set. The key handlers ignore input while firstBookView is set, so the
                // user cannot interrupt this rewind. Each step waits while menu_bookState is 1.
                if (firstBookView && menu_bookState != 1)
                {
                    if (menu_selectedBook > 0)
                    {
                        menu_paintBookSelectionDirection = false;
                        menu_previous();
                    }
                    else
                    {
                        firstBookView = false;
                        setTutorial(TUTORIAL_MENU_SCROLLING);
                    }
                }
                menu_paintBookSelection(menu_selectedBook);
                // A book above menu_lastUnlockedBook gets -1 in place of softkey 6. An open popup
                // swaps the right softkey for -1.
                leftSoftkeyIndex = (menu_selectedBook <= menu_lastUnlockedBook) ? 6 : -1;
                rightSoftkeyIndex = (textBoxVisible) ? -1 : 7;
                break;
            case STATE_BOOK_SELECTION:
                int middle = 432;

                if (middle < 300)
                {
                    menu_paint_book_position = 235;
                    menu_paint_book_page_center = true;
                }
                else
                {
                    menu_paint_book_position = 150;
                    menu_paint_book_page_center = false;
                }

                // Draws the book page, then the level picker, then the map name and the score or
                // lock text over them in that order, so later strings sit on top.
                menu_paintBook(0, 0, menu_selectedLevel);
                menu_paintBookLevelSelection(menu_selectedLevel);
                leftSoftkeyIndex = (menu_selectedLevel <= menu_lastUnlockedLevel) ? 6 : -1;
                rightSoftkeyIndex = (textBoxVisible) ? -1 : 7;

                // The map name is drawn only when its bottom stays above y 131 and
                // menu_bookNameLen is under MENU_MAP_NAME_WIDTH_LIMIT. Otherwise it is left out
                // rather than overlapping the page.
                if (CENTRAL_POINT_YPOS_MAP_NAME + gfx_getFontHeight(FONT_MENU_BOOK_LEVEL) < 131 && menu_bookNameLen < MENU_MAP_NAME_WIDTH_LIMIT)
                {
                    gfx_drawString(FONT_MENU_BOOK_LEVEL, p_allTexts[LEVEL_NAME_STORY_2 + menu_selectedBook], CENTRAL_POINT_XPOS, CENTRAL_POINT_YPOS_MAP_NAME, TA_HCENTER | TA_TOP);
                }

                // Locked level: an M3 level also shows the locked-challenge text with
                // getLastSelectedLvl() + 1 put in. Every locked level gets the lock image one font
                // height below the fade line.
                if (menu_selectedLevel > menu_lastUnlockedLevel)
                {
                    if (isM3Level(menu_selectedLevel))
                    {
                        gfx_drawString(FONT_MENU_MSG, txt_stringParam(p_allTexts[MSG_LOCKED_CHALLENGE], "" + (getLastSelectedLvl() + 1), 1), menu_paint_book_position, (CENTRAL_POINT_YPOS_MAP_SELECTION_FADE - gfx_getFontHeight(FONT_MAP_LOCKED)), TA_HCENTER | TA_TOP);
                    }
                    gfx_drawImage(IMAGE_LOCK, menu_paint_book_position, (CENTRAL_POINT_YPOS_MAP_SELECTION_FADE + gfx_getFontHeight(FONT_MAP_LOCKED)), TA_HCENTER | TA_TOP, 0);
                }
                else if (isM3Level(menu_selectedLevel) && menu_selectedLevel > 0)
                {
                    if (menu_selectedLevel == menu_lastUnlockedLevel)
                    {
                        gfx_drawString(FONT_MENU_MSG, txt_stringParam(p_allTexts[MSG_LOCKED_CHALLENGE], "" + (getLastSelectedLvl() + 1), 1), menu_paint_book_position, (CENTRAL_POINT_YPOS_MAP_SELECTION_FADE - gfx_getFontHeight(FONT_MAP_LOCKED)), TA_HCENTER | TA_TOP);
                    }
                    else
                    {
                        int highscore = getLevelHighscore(menu_selectedBook, menu_selectedLevel);

                        // Formats the score with thousand separators, using the SCORE_PERCENT text
                        // as the pattern.
                        s = txt_addThousandSeparator_s(highscore, p_allTexts[SCORE_PERCENT]);

                        gfx_drawString(FONT_MENU_MSG, txt_stringParam(p_allTexts[MSG_LOCKED_CHALLENGE], "" + (getLastSelectedLvl() + 1), 1), menu_paint_book_position, (CENTRAL_POINT_YPOS_MAP_SELECTION_FADE - gfx_getFontHeight(FONT_MAP_LOCKED)), TA_HCENTER | TA_TOP);
                        gfx_drawString(FONT_MENU_MSG, s, menu_paint_book_position, (CENTRAL_POINT_YPOS_MAP_SELECTION_FADE + gfx_getFontHeight(FONT_MENU_BOOK_LEVEL) + gfx_getFontHeight(FONT_MAP_LOCKED)), TA_HCENTER | TA_TOP);
                        gfx_drawString(FONT_MAP_LOCKED, p_allTexts[SCORE], menu_paint_book_position, ((CENTRAL_POINT_YPOS_MAP_SELECTION_FADE - gfx_getFontHeight(FONT_MAP_LOCKED)) + gfx_getFontHeight(FONT_MENU_BOOK_LEVEL)), TA_HCENTER | TA_TOP);
                    }
                }
                else
                {
                    // Covers unlocked levels that are not M3, and level 0. The SCORE label is
                    // skipped for the newest unlocked level.
                    if (menu_selectedLevel != menu_lastUnlockedLevel)
                    {
                        gfx_drawString(FONT_MAP_LOCKED, p_allTexts[SCORE], menu_paint_book_position, CENTRAL_POINT_YPOS_MAP_SELECTION_FADE, TA_HCENTER | TA_TOP);
                    }
                }

                // Non-M3 levels get an extra line. Level 0 shows AVAILABLE_LATER. Any other level
                // shows BONUS_LEVEL with 1 for levels up to 5 and 2 above, so level 3 gives 1 and
                // level 7 gives 2.
                if (!isM3Level(menu_selectedLevel))
                {
                    if (menu_selectedLevel == 0)
                    {
                        gfx_drawString(FONT_MENU_MSG, p_allTexts[AVAILABLE_LATER], menu_paint_book_position, (CENTRAL_POINT_YPOS_MAP_SELECTION_FADE - gfx_getFontHeight(FONT_MAP_LOCKED)), TA_HCENTER | TA_TOP);
                    }

                    if (menu_selectedLevel != 0)
                    {
                        gfx_drawString(FONT_MENU_MSG, txt_stringParam(p_allTexts[BONUS_LEVEL], "" + (menu_selectedLevel > 5 ? 2 : 1), 1), menu_paint_book_position, CENTRAL_POINT_YPOS_MAP_SELECTION_FADE - gfx_getFontHeight(FONT_MAP_LOCKED), TA_HCENTER | TA_TOP);
                    }
                }

                break;
            case STATE_CONGRATULATIONS:
                menu_drawFrame(FRAME_START_X, FRAME_START_Y, FRAME_WIDTH, FRAME_HEIGHT, true);
                // Shifting p_tb_scroll right by 10 divides it by 1024 with the fraction dropped,
                // so a scroll of 5120 passes 5 to tb_drawEx. The same shift is used in every text
                // box draw in this code.
                tb_drawEx(p_tbFont, p_tbTextX, p_tbTextY, p_tb_scroll >> 10);

                leftSoftkeyIndex = 3;
                rightSoftkeyIndex = 4;

                break;
            case STATE_NEW_BORD:
                // menu_textboxAnimation advances the slide and can clear menu_textboxAnim. When
                // the out phase has just ended (both flags false), the in phase is armed: the
                // flags are set, position and timer are reset, and one step runs at once so the
                // first frame of the in phase already has a position.
                if (menu_textboxAnim)
                {
                    menu_textboxAnimation();

                    if (!menu_textboxAnim && !menu_textboxScrollin)
                    {
                        menu_textboxScrollin = true;
                        menu_textboxAnim = true;
                        menu_textboxAnimPos = 0;
                        menu_textboxAnimTimer = 0;
                        menu_textboxAnimation();

                        // A forward slide out of this screen replaces it with STATE_TROPHY_FULL.
                        // Pop then push keeps the stack depth unchanged. A backward slide keeps
                        // this screen and only slides it back in.
                        if (!menu_scrollLeft)
                        {
                            em_popMenu();
                            em_pushMenu(STATE_TROPHY_FULL);
                        }
                    }

                    // The offset comes from the out or the in position of the current phase. It is
                    // negated for a leftward slide and set to 0 once the in phase has finished, so
                    // the box rests at its normal x.
                    if (!menu_textboxScrollin)
                    {
                        menu_scrollPos = menu_scrolloutPos;
                    }
                    else
                    {
                        menu_scrollPos = menu_scrollinPos;
                    }

                    if (menu_scrollLeft)
                    {
                        menu_scrollPos = -menu_scrollPos;
                    }

                    if (!menu_textboxAnim && menu_textboxScrollin)
                    {
                        menu_scrollPos = 0;
                    }
                }

                menu_drawFrame(FRAME_START_X, FRAME_START_Y, FRAME_WIDTH, FRAME_HEIGHT, true);
                // The clip is narrowed to the paragraph column so the sliding text is cut at the
                // column edges. It is then reset to the full 300 by 500 area before the arrows and
                // softkeys are drawn.
                gfx_setClip(PARAG_START_X, 0, PARAG_WIDTH, 500);
                tb_drawEx(p_tbFont, p_tbBorderX + PARAG_RIGHT_LEFT_PADDING + menu_scrollPos, p_tbBorderY + PARAG_UP_DOWN_PADDING, p_tb_scroll >> 10);
                gfx_setClip(0, 0, 300, 500);
                // The up arrow shows when the box is past its first line or partly scrolled. The
                // down arrow shows while lines after the current one remain.
                emi_paintScrollArrows(p_tbCurrentLine > 0 || p_tb_scroll > 0, (p_tbCurrentLine < p_tb_lineCount - 1));

                leftSoftkeyIndex = 6;
                rightSoftkeyIndex = -1;

                break;
            case STATE_TROPHY_FULL:
                if (menu_textboxAnim)
                {
                    menu_textboxAnimation();

                    if (!menu_textboxAnim && !menu_textboxScrollin)
                    {
                        menu_textboxScrollin = true;
                        menu_textboxAnim = true;
                        menu_textboxAnimPos = 0;
                        menu_textboxAnimTimer = 0;
                        menu_textboxAnimation();

                        // Forward out of the full trophy screen: go to the small trophy screens if
                        // game_currentTrophyIndex is not 0. Otherwise menu_gameEvent chooses: 2
                        // gives the boss score, 1 gives the carousel moved one book forward
                        // through menu_next, and anything else gives the level picker.
                        if (!menu_scrollLeft)
                        {
                            em_popMenu();

                            if (game_currentTrophyIndex != 0)
                            {
                                em_pushMenu(STATE_TROPHY_MINI);
                            }
                            else if (menu_gameEvent == 2)
                            {
                                em_pushMenu(STATE_CONGRATULATIONS_BOSS_SCORE);
                            }
                            else if (menu_gameEvent == 1)
                            {
                                em_pushMenu(STATE_MENU_BOOK_SELECTION);
                                menu_paintBookSelectionDirection = true;
                                menu_next();
                            }
                            else
                            {
                                em_pushMenu(STATE_BOOK_SELECTION);
                            }
                        }
                        else
                        {
                            // Backward out of the full trophy screen goes back to STATE_NEW_BORD,
                            // in the same stack slot.
                            em_popMenu();
                            em_pushMenu(STATE_NEW_BORD);
                        }
                    }

                    if (!menu_textboxScrollin)
                    {
                        menu_scrollPos = menu_scrolloutPos;
                    }
                    else
                    {
                        menu_scrollPos = menu_scrollinPos;
                    }

                    if (menu_scrollLeft)
                    {
                        menu_scrollPos = -menu_scrollPos;
                    }

                    if (!menu_textboxAnim && menu_textboxScrollin)
                    {
                        menu_scrollPos = 0;
                    }
                }

                menu_drawFrame(FRAME_START_X, FRAME_START_Y, FRAME_WIDTH, FRAME_HEIGHT, true);
                gfx_setClip(PARAG_START_X, 0, PARAG_WIDTH, 500);
                tb_drawEx(p_tbFont, p_tbBorderX + PARAG_RIGHT_LEFT_PADDING + menu_scrollPos, p_tbBorderY + PARAG_UP_DOWN_PADDING, p_tb_scroll >> 10);
                gfx_setClip(0, 0, 300, 500);
                emi_paintScrollArrows(p_tbCurrentLine > 0 || p_tb_scroll > 0, (p_tbCurrentLine < p_tb_lineCount - 1));

                leftSoftkeyIndex = 6;
                rightSoftkeyIndex = 7;

                break;
            case STATE_TROPHY_MINI:
                if (menu_textboxAnim)
                {
                    menu_textboxAnimation();

                    if (!menu_textboxAnim && !menu_textboxScrollin)
                    {
                        menu_textboxScrollin = true;
                        menu_textboxAnim = true;
                        menu_textboxAnimPos = 0;
                        menu_textboxAnimTimer = 0;
                        menu_textboxAnimation();

                        if (!menu_scrollLeft)
                        {
                            // Between the slide phases the next trophy text is loaded into the box
                            // while it is off screen. With game_currentTrophyIndex 3, forward
                            // slides show trophies 0, 1 and 2, and the next forward slide leaves
                            // for the screen chosen by menu_gameEvent.
                            if (menu_selectedTrophy < game_currentTrophyIndex - 1)
                            {
                                menu_selectedTrophy++;
                                menu_setTextBox(p_allTexts[game_trophies[menu_selectedTrophy]], FRAME_START_X, PARAG_UP_DOWN_STROKE_TROPHY + PARAG_UP_DOWN_PADDING, FRAME_WIDTH, 330);
                            }
                            else
                            {
                                em_popMenu();

                                if (menu_gameEvent == 2)
                                {
                                    em_pushMenu(STATE_CONGRATULATIONS_BOSS_SCORE);
                                }
                                else if (menu_gameEvent == 1)
                                {
                                    em_pushMenu(STATE_MENU_BOOK_SELECTION);
                                    menu_paintBookSelectionDirection = true;
                                    menu_next();
                                }
                                else
                                {
                                    em_pushMenu(STATE_BOOK_SELECTION);
                                }
                            }
                        }
                        else
                        {
                            // Backward slides walk down the trophy list. From trophy 0 they return
                            // to the full trophy screen.
                            if (menu_selectedTrophy > 0)
                            {
                                menu_selectedTrophy--;
                                menu_setTextBox(p_allTexts[game_trophies[menu_selectedTrophy]], FRAME_START_X, PARAG_UP_DOWN_STROKE_TROPHY + PARAG_UP_DOWN_PADDING, FRAME_WIDTH, 330);
                            }
                            else
                            {
                                em_popMenu();
                                em_pushMenu(STATE_TROPHY_FULL);
                            }
                        }
                    }

                    if (!menu_textboxScrollin)
                    {
                        menu_scrollPos = menu_scrolloutPos;
                    }
                    else
                    {
                        menu_scrollPos = menu_scrollinPos;
                    }

                    if (menu_scrollLeft)
                    {
                        menu_scrollPos = -menu_scrollPos;
                    }

                    if (!menu_textboxAnim && menu_textboxScrollin)
                    {
                        menu_scrollPos = 0;
                    }
                }

                menu_drawFrame(FRAME_START_X, FRAME_START_Y, FRAME_WIDTH, FRAME_HEIGHT, true);
                gfx_setClip(PARAG_START_X, 0, PARAG_WIDTH, 500);
                tb_drawEx(p_tbFont, p_tbBorderX + PARAG_RIGHT_LEFT_PADDING + menu_scrollPos, p_tbBorderY + PARAG_UP_DOWN_PADDING, p_tb_scroll >> 10);
                gfx_setClip(0, 0, 300, 500);
                emi_paintScrollArrows(p_tbCurrentLine > 0 || p_tb_scroll > 0, (p_tbCurrentLine < p_tb_lineCount - 1));

                leftSoftkeyIndex = 6;
                rightSoftkeyIndex = 7;

                break;
            case STATE_GLOBAL_SCORE:
                // Intro and score pages share this header text box. Left and right arrows are
                // painted because the key handlers page these screens sideways.
                drawTextboxWithHeader();
                menu_paintArrows(1, true, true, 21, 251, 3, 279, 251, 3);
                leftSoftkeyIndex = -1;
                rightSoftkeyIndex = 7;
                break;
            case STATE_CONGRATULATIONS_BOSS_SCORE:
                drawTextboxWithHeader();
                leftSoftkeyIndex = 6;
                rightSoftkeyIndex = -1;
                break;
            case STATE_FULLTROPHYSCREEN:
                drawTextboxWithHeader();
                leftSoftkeyIndex = 6;
                rightSoftkeyIndex = 7;
                break;

            case STATE_MENU_INTRO:
            case STATE_MENU_INTRO_YASMIN:
            case STATE_MENU_INTRO_GANDALF:
            case STATE_CONGRATULATIONS_WITH_TROPHY:
            case STATE_CONGRATULATIONS_WITH_SCORE:
                drawTextboxWithHeader();
                menu_paintArrows(1, true, true, 21, 251, 3, 279, 251, 3);
                leftSoftkeyIndex = -1;
                rightSoftkeyIndex = 7;
                break;
            }

            // The popup is painted after the screen so it covers it. The fill is inset 4 pixels on
            // each side (width and height minus 8) so the frame drawn next stays visible.
            if (textBoxVisible)
            {
                game_drawShadowFrame(popupX, popupY, popupWidth, popupHeight);
                gfx_setColor(BG_COLOR_SCOREBOARD_PROGRESS);
                gfx_fillRect(popupX + 4, popupY + 4, popupWidth - 8, popupHeight - 8);
                game_drawFrame(popupX, popupY, popupWidth, popupHeight, true);
                tb_drawEx(p_tbFont, p_tbTextX, p_tbTextY, p_tb_scroll >> 10);
                emi_paintScrollArrows(p_tbCurrentLine > 0 || p_tb_scroll > 0, (p_tbCurrentLine < p_tb_lineCount - 1));
            }

            em_paintSoftkeys(leftSoftkeyIndex, rightSoftkeyIndex);
        }

        /// <summary>
        /// Runs the same two-phase slide as the trophy screens. When the out phase ends it changes
        /// content with menu_next or menu_previous, by slide direction, instead of swapping
        /// screens. It then draws the header and the framed, clipped text box.
        /// </summary>
        public void drawTextboxWithHeader()
        {
            if (menu_textboxAnim)
            {
                menu_textboxAnimation();

                if (!menu_textboxAnim && !menu_textboxScrollin)
                {
                    menu_textboxScrollin = true;
                    menu_textboxAnim = true;
                    menu_textboxAnimPos = 0;
                    menu_textboxAnimTimer = 0;
                    menu_textboxAnimation();

                    if (!menu_scrollLeft)
                    {
                        menu_next();
                    }
                    else
                    {
                        menu_previous();
                    }
                }

                if (!menu_textboxScrollin)
                {
                    menu_scrollPos = menu_scrolloutPos;
                }
                else
                {
                    menu_scrollPos = menu_scrollinPos;
                }

                if (menu_scrollLeft)
                {
                    menu_scrollPos = -menu_scrollPos;
                }

                if (!menu_textboxAnim && menu_textboxScrollin)
                {
                    menu_scrollPos = 0;
                }
            }

            // headerWidthAdd is -1 when setTextboxWithHeader found the title too wide. The button
            // behind the title is then skipped and only the text is drawn.
            if (headerWidthAdd != -1)
            {
                // Centres the header button on x 150, half the 300-pixel width: a menu width of
                // 120 plus 20 extra gives a left edge of 150 - 70 = 80.
                menu_paintButton(150 - ((em_getCurrentMenuWidth() + headerWidthAdd) >> 1), PARAG_START_Y, TXT_HEADER_WIDTH + headerWidthAdd, gfx_getFontHeight(FONT_MENU_TITLE), MENU_BUTTON_STATE_ACTIVE);
            }

            // The title is centred on x 150. Its top is lifted by half of the font height plus the
            // title row height, then lowered by an eighth of the font height and half of
            // headerHeightAdd.
            gfx_drawString(FONT_MENU_TITLE, strHeader, 150, PARAG_START_Y - ((gfx_getFontHeight(FONT_MENU_TITLE) + BUTTON_MIDDLE_PART_TITLE_HEIGHT) >> 1) + (gfx_getFontHeight(FONT_MENU_TITLE) >> 3) + (headerHeightAdd >> 1), TA_HCENTER | TA_TOP);

            // The frame top moves down by headerHeightAdd and its height shrinks by the same
            // amount, so its bottom edge stays fixed whatever the header size.
            game_drawShadowFrame(FRAME_START_X, PARAG_START_Y + headerHeightAdd, FRAME_WIDTH, FRAME_HEIGHT - headerHeightAdd);
            menu_drawFrame(FRAME_START_X, PARAG_START_Y + headerHeightAdd, FRAME_WIDTH, FRAME_HEIGHT - headerHeightAdd, true);
            gfx_setClip(PARAG_START_X, 0, PARAG_WIDTH, 500);
            tb_drawEx(p_tbFont, p_tbBorderX + PARAG_RIGHT_LEFT_PADDING + menu_scrollPos, p_tbBorderY + PARAG_UP_DOWN_PADDING, p_tb_scroll >> 10);
            gfx_setClip(0, 0, 300, 500);
            emi_paintScrollArrows(p_tbCurrentLine > 0 || p_tb_scroll > 0, (p_tbCurrentLine < p_tb_lineCount - 1));
        }

        /// <summary>
        /// Stores the header text and sizes, then loads the body text from p_allTexts into the
        /// paragraph box. Must run before drawTextboxWithHeader, which reads strHeader,
        /// headerWidthAdd and headerHeightAdd.
        /// </summary>
        public void setTextboxWithHeader(TalteVan.CyrerioString header, int body) 
        {
            isTextboxWithHeader = true;
            strHeader = header;
            headerWidthAdd = 0;
            
            // Header growth is the title font height minus 59, the same amount menu_paintButton
            // subtracts, clamped to at least 8. A 40-pixel font gives -19, raised to 8. An
            // 80-pixel font gives 21.
            headerHeightAdd = gfx_getFontHeight(FONT_MENU_TITLE) - 17 - 42;
            headerHeightAdd = ((headerHeightAdd < 8) ? 8 : headerHeightAdd);
            // Extra width is how far the title outruns TXT_HEADER_WIDTH. It is 0 when the title
            // fits.
            if (gfx_stringWidth(FONT_MENU_TITLE, header) > TXT_HEADER_WIDTH)
            {
                headerWidthAdd = gfx_stringWidth(FONT_MENU_TITLE, header) - TXT_HEADER_WIDTH;
            }

            // A header that reaches TXT_HEADER_WIDTH_LIMIT is marked -1, which makes
            // drawTextboxWithHeader skip the button.
            if ((headerWidthAdd + TXT_HEADER_WIDTH) >= TXT_HEADER_WIDTH_LIMIT)
            {
                headerWidthAdd = -1;
            }

            // The body box starts below the header and loses headerHeightAdd from its 330-pixel
            // height, matching the shrunken frame.
            menu_setTextBox(p_allTexts[body], PARAG_START_X, PARAG_UP_DOWN_STROKE_TROPHY + PARAG_UP_DOWN_PADDING + headerHeightAdd, PARAG_WIDTH, (330 - headerHeightAdd));
        }

        /// <summary>
        /// Draws corner images at the four corners of the 300 by 500 area, using anchors so each
        /// image sits inside its own corner. It does nothing while in game without the game
        /// display.
        /// </summary>
        public void paintCorners()
        {
            if (!p_gameDisplay && p_inGame)
            {
                return;
            }

            // Cave corners go first so the menu corners drawn next lie over them.
            if (isBookBackground)
            {
                gfx_drawImage(IMAGE_CAVE_CORNER_TOP_LEFT, 0, 0, TA_LEFT | TA_TOP, 0);
                gfx_drawImage(IMAGE_CAVE_CORNER_TOP_RIGHT, 300, 0, TA_RIGHT | TA_TOP, 0);
                gfx_drawImage(IMAGE_CAVE_CORNER_BOTTOM_LEFT, 0, 500, TA_LEFT | TA_BOTTOM, 0);
                gfx_drawImage(IMAGE_CAVE_CORNER_BOTTOM_RIGHT, 300, 500, TA_RIGHT | TA_BOTTOM, 0);
            }

            gfx_drawImage(IMAGE_MENU_CORNER_TOP_LEFT, 0, 0, TA_LEFT | TA_TOP, 0);
            gfx_drawImage(IMAGE_MENU_CORNER_TOP_RIGHT, 300, 0, TA_RIGHT | TA_TOP, 0);
            gfx_drawImage(IMAGE_MENU_CORNER_BOTTOM_LEFT, 0, 500, TA_LEFT | TA_BOTTOM, 0);
            gfx_drawImage(IMAGE_MENU_CORNER_BOTTOM_RIGHT, 300, 500, TA_RIGHT | TA_BOTTOM, 0);
        }

        /// <summary>
        /// Handles a key press for the screen on top of the stack. An open popup takes the keys it
        /// uses first. Left and right moves are collected in flags and carried out after the
        /// switch, so menu_previous or menu_next runs once the screen logic is done.
        /// </summary>
        public void emi_gameMenu_keyPressed(int k, int menuID)
        {
            bool scrollRight = false;
            bool scrollLeft = false;

            // Records whether a FIRE press landed on a scroll arrow. The release handler checks
            // these flags so an arrow tap is not also taken as a tap that closes the window.
            if (cyrerio_isKey(k, GameCanvas.FIRE))
            {
                if (emi_isPointerOnUpArrow())
                {
                    menu_pointerOnArrowUp = true;
                }
                if (emi_isPointerOnDownArrow())
                {
                    menu_pointerOnArrowDown = true;
                }
            }

            // While the popup is shown, a positive action other than FIRE turns the page, or
            // closes the popup on its last page. END closes it, and left and right are swallowed.
            // Other keys still reach the screen switch below.
            if (textBoxVisible)
            {
                if (isPositiveAction(k) && !cyrerio_isKey(k, GameCanvas.FIRE))
                {
                    if (p_tbCurrentLine < p_tb_lineCount - 1)
                    {
                        p_tb_changePage(1);
                    }
                    else
                    {
                        textBoxVisible = false;
                        cyrerio_resetKeys();
                    }

                    return;
                }
                else if (cyrerio_isKey(k, GameCanvas.END))
                {
                    textBoxVisible = false;
                    cyrerio_resetKeys();
                    return;
                }
                else if (cyrerio_isKey(k, GameCanvas.RIGHT) || cyrerio_isKey(k, GameCanvas.LEFT))
                {
                    return;
                }
            }

            switch(p_game_menuInited && p_em_stackPos >= 0 ? p_em_menuStack[p_em_stackPos] : 0)
            {
                case STATE_MENU_BOOK_SELECTION:
                    if (firstBookView)
                    {
                        break;
                    }

                    if (cyrerio_isKey(k, GameCanvas.RIGHT))
                    {
                        // The carousel moves right only while menu_bookState is 0 and the book is
                        // below 3, and left only above 0, so the selection stays within books 0 to
                        // 3.
                        if (menu_bookState == 0 && menu_selectedBook < 3)
                        {
                            menu_paintBookSelectionDirection = true;
                            scrollRight = true;
                        }
                    }
                    else if (cyrerio_isKey(k, GameCanvas.LEFT))
                    {
                        if (menu_bookState == 0 && menu_selectedBook > 0)
                        {
                            menu_paintBookSelectionDirection = false;
                            scrollLeft = true;
                        }
                    }
                    else if (cyrerio_isKey(k, 262155))
                    {
                        em_popMenu();
                    }
                    else if (menu_bookState != 1 && menu_lastUnlockedBook >= menu_selectedBook && cyrerio_isKey(k, 196616))
                    {
                        if (p_options[OPT_MENU_TUTORIAL] == TUTORIAL_GETING_STARTED && menu_lastUnlockedBook == menu_selectedBook)
                        {
                            menu_runGame();
                        }
                        em_pushMenu(STATE_BOOK_SELECTION);
                    }
                    break;
                case STATE_BOOK_SELECTION:
                    if (cyrerio_isKey(k, GameCanvas.RIGHT))
                    {
                        scrollRight = true;
                    }
                    else if (cyrerio_isKey(k, GameCanvas.LEFT))
                    {
                        scrollLeft = true;
                    }
                    else if (cyrerio_isKey(k, 262155))
                    {
                        // After popping the level picker, an empty stack (top read as 0) gets the
                        // carousel pushed, so there is still a screen to show.
                        em_popMenu();
                        if ((p_game_menuInited && p_em_stackPos >= 0 ? p_em_menuStack[p_em_stackPos] : 0) == 0)
                        {
                            em_pushMenu(STATE_MENU_BOOK_SELECTION);
                        }
                    }
                    else if (isPositiveAction(k) && !cyrerio_isKey(k, GameCanvas.FIRE))
                    {
                        actionOK(STATE_BOOK_SELECTION);
                    }
                    break;
                case STATE_CONGRATULATIONS:
                    if (isPositiveAction(k) && !cyrerio_isKey(k, GameCanvas.FIRE))
                    {
                        actionOK(STATE_CONGRATULATIONS);
                    }
                    else if (cyrerio_isKey(k, GameCanvas.END))
                    {
                        actionBACK(STATE_CONGRATULATIONS);
                    }
                    break;
                case STATE_NEW_BORD:
                    if (isPositiveAction(k) && !cyrerio_isKey(k, GameCanvas.FIRE))
                    {
                        actionOK(STATE_NEW_BORD);
                    }
                    else if (cyrerio_isKey(k, GameCanvas.END))
                    {
                        // END on the new-board screen replaces it with the carousel, moved one
                        // book forward, when menu_gameEvent is 1, and with the level picker
                        // otherwise.
                        em_popMenu();
                        if (menu_gameEvent == 1)
                        {
                            em_pushMenu(STATE_MENU_BOOK_SELECTION);
                            menu_paintBookSelectionDirection = true;
                            menu_next();
                        }
                        else
                        {
                            em_pushMenu(STATE_BOOK_SELECTION);
                        }
                    }
                    break;
                case STATE_TROPHY_FULL:
                    if (cyrerio_isKey(k, 262155))
                    {
                        actionBACK(STATE_TROPHY_FULL);
                    }
                    else if (isPositiveAction(k) && !cyrerio_isKey(k, GameCanvas.FIRE))
                    {
                        actionOK(STATE_TROPHY_FULL);
                    }
                    break;
                case STATE_TROPHY_MINI:
                    if (cyrerio_isKey(k, 262155))
                    {
                        actionBACK(STATE_TROPHY_MINI);
                    }
                    else if (isPositiveAction(k) && !cyrerio_isKey(k, GameCanvas.FIRE))
                    {
                        actionOK(STATE_TROPHY_MINI);
                    }
                    break;
                case STATE_CONGRATULATIONS_BOSS_SCORE:
                    // Positive actions page through the text first. actionOK runs only from the
                    // last page.
                    if (isPositiveAction(k) && !cyrerio_isKey(k, GameCanvas.FIRE))
                    {
                        if (p_tbCurrentLine < p_tb_lineCount - 1)
                        {
                            p_tb_changePage(1);
                        }
                        else
                        {
                            actionOK(STATE_CONGRATULATIONS_BOSS_SCORE);
                        }
                    }
                    else if (cyrerio_isKey(k, 262155))
                    {
                        actionBACK(STATE_CONGRATULATIONS_BOSS_SCORE);
                    }
                    break;
                case STATE_FULLTROPHYSCREEN:
                    if (isPositiveAction(k) && !cyrerio_isKey(k, GameCanvas.FIRE))
                    {
                        if (p_tbCurrentLine < p_tb_lineCount - 1)
                        {
                            p_tb_changePage(1);
                        }
                        else
                        {
                            actionOK(STATE_FULLTROPHYSCREEN);
                        }
                    }
                    else if (cyrerio_isKey(k, 262155))
                    {
                        actionBACK(STATE_FULLTROPHYSCREEN);
                    }
                    break;
                case STATE_MENU_INTRO:
                case STATE_MENU_INTRO_YASMIN:
                case STATE_MENU_INTRO_GANDALF:
                case STATE_CONGRATULATIONS_WITH_TROPHY:
                case STATE_CONGRATULATIONS_WITH_SCORE:
                    // Right passes false and left passes true to setAnimTextBox, the same values
                    // actionOK and actionBACK use for forward and back.
                    if (cyrerio_isKey(k, GameCanvas.RIGHT))
                    {
                        setAnimTextBox(false, false);
                    }
                    else if (cyrerio_isKey(k, GameCanvas.LEFT))
                    {
                        setAnimTextBox(true, false);
                    }
                    else if (cyrerio_isKey(k, 262155))
                    {
                        em_popMenu();
                    }
                    break;
                case STATE_GLOBAL_SCORE:
                    if (cyrerio_isKey(k, GameCanvas.RIGHT))
                    {
                        setAnimTextBox(false, false);
                    }
                    else if (cyrerio_isKey(k, GameCanvas.LEFT))
                    {
                        setAnimTextBox(true, false);
                    }
                    else if (cyrerio_isKey(k, 262155))
                    {
                        em_popMenu();
                    }
                    break;
            }
            
            // Both flags can only be set by the two book screens. They are applied here, after any
            // stack change in the switch.
            if (scrollLeft)
            {
                menu_previous();
            }
            if (scrollRight)
            {
                menu_next();
            }
        }

        /// <summary>
        /// Handles a key or pointer release. Popup handling comes first, END returns at once, and
        /// then the current screen reads pointer positions through the menu and softkey hit tests
        /// and closeWindow, which gets the down point of the last touch.
        /// </summary>
        public void emi_gameMenu_keyReleased(int keycode, int menuID)
        {
            bool scrollRight = false;
            bool scrollLeft = false;

            // On a FIRE release over the popup, the arrow flags are cleared. Softkey 1 turns the
            // page while more lines remain, and softkey 2 only resets keys. Both return before any
            // screen handling.
            if (cyrerio_isKey(keycode, GameCanvas.FIRE) && textBoxVisible)
            {
                menu_pointerOnArrowUp = false;
                menu_pointerOnArrowDown = false;

                if (cyrerio_isPointerOnSoftkey1() && p_tbCurrentLine < p_tb_lineCount - 1)
                {
                    p_tb_changePage(1);
                    cyrerio_resetKeys();
                    return;
                }
                else if (cyrerio_isPointerOnSoftkey2())
                {
                    cyrerio_resetKeys();
                    return;
                }
            }

            // Releasing END closes the popup whether or not it was open, resets keys and skips all
            // screen handling.
            if (cyrerio_isKey(keycode, GameCanvas.END))
            {
                textBoxVisible = false;
                cyrerio_resetKeys();
                return;
            }

            // While the popup is open every release is used up here. It closes only when
            // closeWindow accepts the last touch point.
            if (textBoxVisible)
            {
                if (closeWindow(keycode, p_touchdata[p_mt_last].dnx, p_touchdata[p_mt_last].dny))
                {
                    textBoxVisible = false;
                    cyrerio_resetKeys();
                }
                return;
            }

            switch(p_game_menuInited && p_em_stackPos >= 0 ? p_em_menuStack[p_em_stackPos] : 0)
            {
                case STATE_MENU_BOOK_SELECTION:
                    if (firstBookView)
                    {
                        return;
                    }

                    if (menu_isPointerOnRightArrow() && menu_selectedBook < 3)
                    {
                        if (menu_bookState == 0)
                        {
                            menu_paintBookSelectionDirection = true;
                            scrollRight = true;
                        }
                    }
                    else if (menu_isPointerOnLeftArrow() && menu_selectedBook > 0)
                    {
                        if (menu_bookState == 0)
                        {
                            menu_paintBookSelectionDirection = false;
                            scrollLeft = true;
                        }
                    }
                    else if (menu_bookState != 1 && menu_lastUnlockedBook >= menu_selectedBook && menu_isPointerOnBook())
                    {
                        menu_selectedLevel = 0;
                        menu_lastUnlockedGame = 0;
                        em_pushMenu(STATE_BOOK_SELECTION);
                    }
                    break;
                case STATE_BOOK_SELECTION:
                    if (menu_isPointerOnRightArrow())
                    {
                        scrollRight = true;
                    }
                    else if (menu_isPointerOnLeftArrow())
                    {
                        scrollLeft = true;
                    }
                    else if (menu_isPointerOnBook() || (cyrerio_isKey(keycode, GameCanvas.FIRE) && cyrerio_isPointerOnSoftkey1()))
                    {
                        if (closeWindow(keycode, p_touchdata[p_mt_last].dnx, p_touchdata[p_mt_last].dny))
                        {
                            actionOK(STATE_BOOK_SELECTION);
                        }
                    }
                    break;
                case STATE_MENU_INTRO:
                case STATE_MENU_INTRO_YASMIN:
                case STATE_MENU_INTRO_GANDALF:
                    if (menu_isPointerOnRightArrow())
                    {
                        setAnimTextBox(false, false);
                    }
                    else if (menu_isPointerOnLeftArrow())
                    {
                        setAnimTextBox(true, false);
                    }
                    break;
                case STATE_CONGRATULATIONS_WITH_TROPHY:
                case STATE_CONGRATULATIONS_WITH_SCORE:
                    if (menu_isPointerOnRightArrow())
                    {
                        setAnimTextBox(false, false);
                    }
                    else if (menu_isPointerOnLeftArrow())
                    {
                        setAnimTextBox(true, false);
                    }
                    break;
                case STATE_GLOBAL_SCORE:
                    if (menu_isPointerOnRightArrow())
                    {
                        setAnimTextBox(false, false);
                    }
                    else if (menu_isPointerOnLeftArrow())
                    {
                        setAnimTextBox(true, false);
                    }
                    break;
                case STATE_CONGRATULATIONS_BOSS_SCORE:
                    if (cyrerio_isKey(keycode, GameCanvas.FIRE))
                    {
                        // Softkey 1, or a tap that closeWindow accepts and that is on neither
                        // arrow nor softkey 2, pages forward and then confirms on the last page.
                        // Softkey 2 goes back. Keys are reset after any FIRE release here.
                        if (cyrerio_isPointerOnSoftkey1() || (closeWindow(keycode, p_touchdata[p_mt_last].dnx, p_touchdata[p_mt_last].dny) && !menu_pointerOnArrowUp && !menu_pointerOnArrowDown && !cyrerio_isPointerOnSoftkey2()))
                        {
                            if (p_tbCurrentLine < p_tb_lineCount - 1)
                            {
                                p_tb_changePage(1);
                            }
                            else
                            {
                                actionOK(STATE_CONGRATULATIONS_BOSS_SCORE);
                            }
                        }
                        else if (cyrerio_isPointerOnSoftkey2())
                        {
                            actionBACK(STATE_CONGRATULATIONS_BOSS_SCORE);
                        }
                        cyrerio_resetKeys();
                    }
                    break;
                case STATE_FULLTROPHYSCREEN:
                   if (cyrerio_isKey(keycode, GameCanvas.FIRE))
                    {
                        if (cyrerio_isPointerOnSoftkey1() || (closeWindow(keycode, p_touchdata[p_mt_last].dnx, p_touchdata[p_mt_last].dny) && !menu_pointerOnArrowUp && !menu_pointerOnArrowDown && !cyrerio_isPointerOnSoftkey2()))
                        {
                            if (p_tbCurrentLine < p_tb_lineCount - 1)
                            {
                                p_tb_changePage(1);
                            }
                            else
                            {
                                actionOK(STATE_FULLTROPHYSCREEN);
                            }
                        }
                        else if (cyrerio_isPointerOnSoftkey2())
                        {
                            actionBACK(STATE_FULLTROPHYSCREEN);
                        }
                        cyrerio_resetKeys();
                    }
                    break;
                case STATE_NEW_BORD:
                case STATE_TROPHY_FULL:
                case STATE_TROPHY_MINI:
                case STATE_CONGRATULATIONS:
                    // Softkey 2 sends the current screen id to actionBACK. actionBACK has no
                    // branch for STATE_NEW_BORD, so there it only resets keys. Any other accepted
                    // tap sends the id to actionOK.
                    if (cyrerio_isKey(keycode, GameCanvas.FIRE) && cyrerio_isPointerOnSoftkey2())
                    {
                        actionBACK(p_game_menuInited && p_em_stackPos >= 0 ? p_em_menuStack[p_em_stackPos] : 0);
                    }
                    else if (closeWindow(keycode, p_touchdata[p_mt_last].dnx, p_touchdata[p_mt_last].dny))
                    {
                        actionOK(p_game_menuInited && p_em_stackPos >= 0 ? p_em_menuStack[p_em_stackPos] : 0);
                    }
                    break;
                // Screen 3 closes on an accepted tap, pops itself and sets the special start menu
                // to 0.
                case 3:
                    if (closeWindow(keycode, p_touchdata[p_mt_last].dnx, p_touchdata[p_mt_last].dny))
                    {
                        em_popMenu();
                        em_setSpecialStartMenu(0);
                        cyrerio_resetKeys();
                    }
                    break;
            }

            if (scrollLeft)
            {
                menu_previous();
            }
            if (scrollRight)
            {
                menu_next();
            }
            
            // Arrow flags from the press last only until the FIRE release, so the next press
            // starts clear.
            if (cyrerio_isKey(keycode, GameCanvas.FIRE))
            {
                menu_pointerOnArrowUp = false;
                menu_pointerOnArrowDown = false;
            }
        }

        /// <summary>
        /// Confirm action for the given screen id. Depending on the screen it replaces the stack
        /// top, starts a forward slide, runs a level, skips ahead in the stats animation or sets
        /// p_em_gotoGame.
        /// </summary>
        public void actionOK(int id)
        {
            switch(id)
            {
                case STATE_CONGRATULATIONS_BOSS_SCORE:
                    // On page 0 of the outro the boss screen is replaced by menu 0. Later pages
                    // slide forward instead.
                    if (menu_outroPage == 0)
                    {
                        em_popMenu();
                        em_pushMenu(0);
                        cyrerio_resetKeys();
                    }
                    else
                    {
                        setAnimTextBox(false, false);
                    }
                    break;
                case STATE_FULLTROPHYSCREEN:
                    // Page 0 of the story leaves for the carousel in the same stack slot. Other
                    // pages slide forward.
                    if (menu_storyPage == 0)
                    {
                        em_popMenu();
                        em_pushMenu(STATE_MENU_BOOK_SELECTION);
                        cyrerio_resetKeys();
                    }
                    else
                    {
                        setAnimTextBox(false, false);
                    }
                    break;
                case STATE_BOOK_SELECTION:
                    // Levels above menu_lastUnlockedLevel are ignored, so a locked level cannot be
                    // started.
                    if (menu_selectedLevel <= menu_lastUnlockedLevel)
                    {
                        menu_runGame();
                    }
                    break;
                case STATE_NEW_BORD:
                    // The first confirm while the stats animation is before STATUSBAR_ANIM_STEP_1
                    // jumps it to that step and uses up the key. Only a later confirm slides to
                    // the next screen. The full trophy screen does the same with
                    // STATUSBAR_ANIM_STEP_2.
                    if (statsAnimCurr < STATUSBAR_ANIM_STEP_1)
                    {
                        statsAnimCurr = STATUSBAR_ANIM_STEP_1;
                        cyrerio_resetKeys();
                    }
                    else
                    {
                        setAnimTextBox(false, false);
                    }
                    break;
                case STATE_TROPHY_FULL:
                    if (statsAnimCurr < STATUSBAR_ANIM_STEP_2)
                    {
                        statsAnimCurr = STATUSBAR_ANIM_STEP_2;
                        cyrerio_resetKeys();
                    }
                    else
                    {
                        setAnimTextBox(false, false);
                    }
                    break;
                case STATE_TROPHY_MINI:
                    setAnimTextBox(false, false);
                    break;
                case STATE_CONGRATULATIONS:
                    p_em_gotoGame = true;
                    break;
            }
        }

        /// <summary>
        /// Back action for the given screen id. Keys are reset at the end in every case except page
        /// 0 of STATE_FULLTROPHYSCREEN, which pops and returns early.
        /// </summary>
        public void actionBACK(int id)
        {
            switch (id)
            {
                case STATE_TROPHY_FULL:
                    setAnimTextBox(true, false);
                    break;
                case STATE_TROPHY_MINI:
                    setAnimTextBox(true, false);
                    break;
                case STATE_FULLTROPHYSCREEN:
                    if (menu_storyPage == 0)
                    {
                        em_popMenu();
                        return;
                    }
                    else
                    {
                        setAnimTextBox(true, false);
                    }
                    break;
                // Back from the congratulations screen swaps it for the level picker in the same
                // stack slot.
                case STATE_CONGRATULATIONS:
                    em_popMenu();
                    em_pushMenu(STATE_BOOK_SELECTION);
                    break;
            }

            cyrerio_resetKeys();
        }
        
        /// <summary>
        /// Chooses the screen the menu opens with after a level, then leaves the game through
        /// game_exit. Each branch sets the start menu before the exit call.
        /// </summary>
        public void menu_eventLevelComplete()
        {
            if (p_options[OPT_MENU_SAVE_GAMES_LAYER] == 6)
            {
                // With that option at 6, the congratulations screen is used when timerMap is at or
                // below 0 and isAnimEnd is false. Otherwise the stats animation restarts from 0
                // for the new-board screen.
                if (timerMap <= 0 && !isAnimEnd)
                {
                    em_setSpecialStartMenu(STATE_CONGRATULATIONS);
                }
                else
                {
                    statsAnimCurr = 0;
                    em_setSpecialStartMenu(STATE_NEW_BORD);
                }
            }
            else
            {
                // Otherwise menu_gameEvent 2 gives the boss score, 1 the carousel, and any other
                // value the level picker, the same mapping as the trophy screens.
                if (menu_gameEvent == 2)
                {
                    em_setSpecialStartMenu(STATE_CONGRATULATIONS_BOSS_SCORE);
                }
                else if (menu_gameEvent == 1)
                {
                    em_setSpecialStartMenu(STATE_MENU_BOOK_SELECTION);
                }
                else
                {
                    em_setSpecialStartMenu(STATE_BOOK_SELECTION);
                }
            }
            game_exit();
        }

        /// <summary>
        /// Grows the base button height by a 29-pixel step when the font is at least as tall as the
        /// base, then adds whole 29-pixel steps for the font height above half the height. With a
        /// base of 40 and a 70-pixel font: 40 becomes 69, half is 34, the excess of 36 holds one
        /// step, so the result is 98.
        /// </summary>
        public int menu_getButtonHeight()
        {
            int height = BUTTON_MIDDLE_PART_HEIGHT;

            if (gfx_getFontHeight(FONT_MENU_BOOK_LEVEL) >= height)
            {
                height += 29;
            }
            if (gfx_getFontHeight(FONT_MENU_BOOK_LEVEL) > (height >> 1))
            {
                height += ((gfx_getFontHeight(FONT_MENU_BOOK_LEVEL) - (height >> 1)) / 29) * 29;
            }

            return height;
        }

        /// <summary>
        /// Draws a framed button from corner, edge and tile images. Touchdown and inactive buttons
        /// are laid out from the current menu width. Active buttons use header rows sized by the
        /// height.
        /// </summary>
        public void menu_paintButton(int x, int y, int width, int height, int state)
        {
            // Despite its name, this is the vertical span between the top and bottom edge rows,
            // filled by middle rows every BUTTON_TOP_BOTTOM pixels.
            int middleWidth = height - BUTTON_TOP_BOTTOM * 2;
            int partX = 0;

            // Side padding of charWidth is added only when twice the menu width plus charWidth is
            // under the 300-pixel width.
            if ((em_getCurrentMenuWidth() + charWidth) * 2 < 300)
            {
                partX = charWidth;
            }

            if (state == MENU_BUTTON_STATE_TOUCHDOWN)
            {
                // The incoming width is replaced by the menu width plus padding on both sides, and
                // x moves left by one pad, so the button grows evenly around its text.
                x -= partX;

                // Draw width
                width = em_getCurrentMenuWidth() + partX * 2;

                // Top part
                gfx_drawImage(IMAGE_MENU_BUTTON_TOP_LEFT_CORNER_TOUCHDOWN, x, y, TA_LEFT | TA_TOP, 0);

                // Edge tiles start after the left corner and repeat every BUTTON_MIDDLE_PART_WIDTH
                // while the start is below width minus BUTTON_PART_LEFT. The right corner goes at
                // x plus width.
                for (int i = 0; i < width - BUTTON_PART_LEFT; i += BUTTON_MIDDLE_PART_WIDTH)
                {
                    gfx_drawImage(IMAGE_MENU_BUTTON_TOP_MIDDLE_PART_TOUCHDOWN, x + i + BUTTON_PART_LEFT, y, TA_LEFT | TA_TOP, 0);
                }

                gfx_drawImage(IMAGE_MENU_BUTTON_TOP_RIGHT_CORNER_TOUCHDOWN, x + width, y, TA_LEFT | TA_TOP, 0);

                // Middle part
                int offsetY = BUTTON_TOP_BOTTOM;

                for (int i = 0; i < middleWidth; i += BUTTON_TOP_BOTTOM)
                {
                    gfx_drawImage(IMAGE_MENU_BUTTON_MIDDLE_LEFT_TOUCHDOWN, x, y + i + offsetY, TA_LEFT | TA_TOP, 0);

                    for (int j = 0; j < width - BUTTON_PART_LEFT; j += BUTTON_MIDDLE_PART_WIDTH)
                    {
                        gfx_drawImage(IMAGE_MENU_BUTTON_MIDDLE_MIDDLE_TOUCHDOWN, x + j + BUTTON_PART_LEFT, y + i + offsetY, TA_LEFT | TA_TOP, 0);
                    }

                    gfx_drawImage(IMAGE_MENU_BUTTON_MIDDLE_RIGHT_TOUCHDOWN, x + width, y + i + offsetY, TA_LEFT | TA_TOP, 0);
                }

                // Bottom part
                offsetY = height - BUTTON_TOP_BOTTOM;

                gfx_drawImage(IMAGE_MENU_BUTTON_BOTTOM_LEFT_CORNER_TOUCHDOWN, x, y + offsetY, TA_LEFT | TA_TOP, 0);

                for (int k = 0; k < width - BUTTON_PART_LEFT; k += BUTTON_MIDDLE_PART_WIDTH)
                {
                    gfx_drawImage(IMAGE_MENU_BUTTON_BOTTOM_MIDDLE_TOUCHDOWN, x + k + BUTTON_PART_LEFT, y + offsetY, TA_LEFT | TA_TOP, 0);
                }

                gfx_drawImage(IMAGE_MENU_BUTTON_BOTTOM_RIGHT_CORNER_TOUCHDOWN, x + width, y + offsetY, TA_LEFT | TA_TOP, 0);
            }
            else if (state == MENU_BUTTON_STATE_INACTIVE)
            {
                // The inactive look has the same layout as touchdown and uses the inactive images.
                x -= partX;

                // Draw width
                width = em_getCurrentMenuWidth() + partX * 2;

                // Top part
                gfx_drawImage(IMAGE_MENU_BUTTON_TOP_LEFT_CORNER_INACTIVE, x, y, TA_LEFT | TA_TOP, 0);

                for (int i = 0; i < width - BUTTON_PART_LEFT; i += BUTTON_MIDDLE_PART_WIDTH)
                {
                    gfx_drawImage(IMAGE_MENU_BUTTON_TOP_MIDDLE_PART_INACTIVE, x + i + BUTTON_PART_LEFT, y, TA_LEFT | TA_TOP, 0);
                }

                gfx_drawImage(IMAGE_MENU_BUTTON_TOP_RIGHT_CORNER_INACTIVE, x + width, y, TA_LEFT | TA_TOP, 0);

                // Middle part
                int offsetY = BUTTON_TOP_BOTTOM;

                for (int i = 0; i < middleWidth; i += BUTTON_TOP_BOTTOM)
                {
                    gfx_drawImage(IMAGE_MENU_BUTTON_MIDDLE_LEFT_INACTIVE, x, y + i + offsetY, TA_LEFT | TA_TOP, 0);

                    for (int j = 0; j < width - BUTTON_PART_LEFT; j += BUTTON_MIDDLE_PART_WIDTH)
                    {
                        gfx_drawImage(IMAGE_MENU_BUTTON_MIDDLE_MIDDLE_INACTIVE, x + j + BUTTON_PART_LEFT, y + i + offsetY, TA_LEFT | TA_TOP, 0);
                    }

                    gfx_drawImage(IMAGE_MENU_BUTTON_MIDDLE_RIGHT_INACTIVE, x + width, y + i + offsetY, TA_LEFT | TA_TOP, 0);
                }

                // Bottom part
                offsetY = height - BUTTON_TOP_BOTTOM;

                gfx_drawImage(IMAGE_MENU_BUTTON_BOTTOM_LEFT_CORNER_INACTIVE, x, y + offsetY, TA_LEFT | TA_TOP, 0);

                for (int k = 0; k < width - BUTTON_PART_LEFT; k += BUTTON_MIDDLE_PART_WIDTH)
                {
                    gfx_drawImage(IMAGE_MENU_BUTTON_BOTTOM_MIDDLE_INACTIVE, x + k + BUTTON_PART_LEFT, y + offsetY, TA_LEFT | TA_TOP, 0);
                }

                gfx_drawImage(IMAGE_MENU_BUTTON_BOTTOM_RIGHT_CORNER_INACTIVE, x + width, y + offsetY, TA_LEFT | TA_TOP, 0);
            }
            else if (state == MENU_BUTTON_STATE_ACTIVE)
            {
                // The active button is built from header rows. drawHeaderRow centres each row
                // itself, so x only passes through.
                menu_drawHeaderRow(x, y, width, IMAGE_MENU_BUTTON_TOP_LEFT_CORNER_ACTIVE);

                // Subtracts the same 59 pixels as setTextboxWithHeader. A height of 80 gives 21
                // pixels of middle rows and puts the last row at y + 38. A height of 50 skips the
                // middle and puts the last row at y + 17.
                int middleHeight = height - 17 - 42;

                if (middleHeight > 0)
                {
                    int yy = y + BUTTON_MIDDLE_PART_TITLE_HEIGHT;
                    // The clip limits the repeated middle rows to the middle band so the last one
                    // cannot spill past it. The full 300 by 500 clip is restored afterwards.
                    gfx_setClip(0, y, 300, middleHeight);
                    y += middleHeight;
                    for (int i = middleHeight; i > 0; i -= BUTTON_MIDDLE_PART_TITLE_HEIGHT)
                    {
                        menu_drawHeaderRow(x, yy, width, IMAGE_MENU_BUTTON_MIDDLE_PART_FIRST_LEFT_ACTIVE);
                        yy += BUTTON_MIDDLE_PART_TITLE_HEIGHT;
                    }
                    gfx_setClip(0, 0, 300, 500);
                }
                y += 17;
                menu_drawHeaderRow(x, y, width, IMAGE_MENU_BUTTON_MIDDLE_PART_LAST_LEFT_ACTIVE);
            }
        }

        /// <summary>
        /// Draws one row of three images with consecutive ids: image is the left cap, image + 1 the
        /// tile, image + 2 the right cap. The tiles are centred on CENTRAL_POINT_XPOS and the
        /// incoming x is ignored.
        /// </summary>
        public void menu_drawHeaderRow(int x, int y, int width, int image)
        {
            int size = gfx_getImageWidth(image + 1);

            // A tile width of zero or less returns before the division below.
            if (size <= 0)
            {
                return;
            }

            // Only whole tiles are drawn. A width of 100 with 30-pixel tiles gives 3 tiles
            // spanning 90 pixels, from CENTRAL_POINT_XPOS - 45 to CENTRAL_POINT_XPOS + 45.
            int count = width / size;

            x = CENTRAL_POINT_XPOS - ((count * size) >> 1);

            // The left cap is anchored by its right edge at the start of the tiles, and the right
            // cap by its left edge at their end, so both caps sit outside the tiled span.
            gfx_drawImage(image, x, y, TA_RIGHT | TA_BOTTOM, 0);

            int j = 0;
            int xx = x;

            for (; j < count; j++)
            {
                gfx_drawImage(image + 1, xx, y, TA_LEFT | TA_BOTTOM, 0);
                xx += size;
            }

            x = CENTRAL_POINT_XPOS + ((count * size) >> 1);

            gfx_drawImage(image + 2, x, y, TA_LEFT | TA_BOTTOM, 0);
        }

        /// <summary>
        /// Same height steps as menu_getButtonHeight (dividing by 2 equals shifting right by 1 for
        /// these positive sizes), plus BUTTON_MIDDLE_PART_HEIGHT_DIFF. With a base of 40 and a
        /// 70-pixel font this returns 98 plus the difference.
        /// </summary>
        public int emi_getExtendedMenuHeight()
        {
            int height = BUTTON_MIDDLE_PART_HEIGHT;

            if (gfx_getFontHeight(FONT_MENU_BOOK_LEVEL) >= height)
            {
                height += 29;
            }
            if (gfx_getFontHeight(FONT_MENU_BOOK_LEVEL) > height / 2)
            {
                height += ((gfx_getFontHeight(FONT_MENU_BOOK_LEVEL) - height / 2) / 29) * 29;
            }
            return height + BUTTON_MIDDLE_PART_HEIGHT_DIFF;
        }
    }
}
