/*
 * Lays out and draws the menu screens and a scrollable, formatted text block on a 300×500 screen.
 * menu_paint picks what to draw from mode flags (confirmation, intro, language select) and then
 * from the current menu type, building rows from the p_indexTable2 element table and adding scroll
 * arrows and softkeys. p_tb2_make turns a string with control codes into flat short arrays: string
 * records, font and colour markers, image records and line tops. tb_drawEx replays those arrays at
 * a scroll offset, and p_tb_makeBordered wraps the layout with border placement and cropping.
 * Scroll positions keep 10 fraction bits and change by timed easing, by decaying velocity from
 * keys or flings, or by direct drag, and p_tb_updateSmoothScroll settles all three.
 */
namespace TalteVan;

public partial class TalteVan // textblock functions
{
    // -------------------------------------- Drawing ---------------------------------------
    public void menu_paint()
    {
        // Menu drawing always covers the full 300×500 screen, so the clip is reset first and no
        // earlier narrower clip limits the background or rows.
        gfx_setClip(0, 0, 300, 500);

        int y;
        // Confirmation mode draws the text block instead of a menu list, at the bordered text
        // position, and returns before the menu-type switch below.
        if (p_em_confirming)
        {
            emi_paintBackground();
            y = p_tbTextY;
            gfx_setColor(0xFFC83C);
            // p_tb_scroll keeps 10 fraction bits, so >> 10 gives whole pixels (15360 becomes 15).
            // Font 3 is used once the main groups are loaded, font 0 before that.
            tb_drawEx(p_mainGroupsLoaded ? 3 : 0, p_tbTextX, y, p_tb_scroll >> 10);
            // The up arrow shows while any scroll remains above; the down arrow shows while the
            // current line is before the last scroll stop, p_tb_lineCount - 1.
            em_paintScrollArrows((p_tbCurrentLine > 0 || p_tb_scroll > 0), (p_tbCurrentLine < (p_tb_lineCount - 1)));
            em_paintSoftkeys(3, 4);
            return;
        }
        if (p_em_introMode)
        {
            emi_introPaint();
            em_paintSoftkeys(108, -1);
            return;
        }
        if (p_em_selectLanguageActive)
        {
            gfx_setColor(0x777777);
            gfx_fillRect(0, 0, 300, 500);

            // Selection bar y is the pointer row times the row height, minus the pixel part of the
            // menu scroll, plus the top of the text area.
            y = p_em_currentMenuPointer * em_getCurrentMenuElementHeight() - (p_em_scroll >> 10) + emi_getTextboxTopLimit();
            int length = p_em_currentMenuLength * (p_mainGroupsLoaded ? gfx_getFontHeight(3) : 15);
            // When all rows fit in the text area, the bar moves down by the same centering offset
            // the row list uses below, so the bar stays under the highlighted row.
            if (length < emi_getTextboxBottomLimit() - emi_getTextboxTopLimit())
            {
                y += ((emi_getTextboxBottomLimit() - emi_getTextboxTopLimit()) >> 1) - (length >> 1);
            }

            // Selection box
            gfx_setColor(0x444444);
            // cursorBlink switches the bar between dark and light grey, giving a blinking
            // highlight.
            if (cursorBlink)
            {
                gfx_setColor(0xAAAAAA);
            }
            gfx_fillRect(0, y, 300, p_mainGroupsLoaded ? gfx_getFontHeight(3) : 15);

            em_drawTopic();
        }
        else
        {
            emi_paintBackground();
        }

        // Rows start at the top of the text area, moved up by the pixel part of the menu scroll;
        // the centering below can replace this y.
        y = emi_getTextboxTopLimit();
        y -= p_em_scroll >> 10;
        int selected = -1;
        bool scrollleft = false;
        bool scrollright = false;
        int leftSoftkeyType = -1;
        // The left softkey shows 7 inside a submenu (stack not at root), 10 when opened from the
        // game and 9 otherwise; the value is later passed to em_paintSoftkeys.
        if (p_em_stackPos > 0)
        {
            leftSoftkeyType = 7;
        }
        else if (p_inGame)
        {
            leftSoftkeyType = 10;
        }
        else
        {
            leftSoftkeyType = 9;
        }
        switch (p_em_currentMenuType)
        {
            case 0: // normal menu
                {
                    // The caller's clip is saved here and restored after the row loop, because
                    // rows are drawn with a clip limited to the text area.
                    int clip_x = gfx_getClipX();
                    int clip_y = gfx_getClipY();
                    int clip_w = gfx_getClipW();
                    int clip_h = gfx_getClipH();
                    // Clip height is the limit difference plus one so the row on the bottom limit
                    // is still visible; rows scrolled outside the area are cut off.
                    gfx_setClip(0, emi_getTextboxTopLimit(), 300, emi_getTextboxBottomLimit() - emi_getTextboxTopLimit() + 1);

                    int length = p_em_currentMenuLength * (p_mainGroupsLoaded ? gfx_getFontHeight(3) : 15);
                    // When the whole list is shorter than the area it is centered and scrolling is
                    // ignored: 4 rows of 15 px in a 200 px area give y = top + 100 - 30 = top +
                    // 70.
                    if (length < emi_getTextboxBottomLimit() - emi_getTextboxTopLimit())
                    {
                        y = emi_getTextboxTopLimit() + ((emi_getTextboxBottomLimit() - emi_getTextboxTopLimit()) >> 1) - (length >> 1);
                    }
                    for (int i = 0; i < p_em_currentMenuLength; i++)
                    {
                        // Each menu element takes four ints in p_indexTable2 from offset 1250:
                        // type, option index, flags, text index; shifting the element number left
                        // by 2 multiplies it by 4.
                        int index = p_em_currentMenuElements[i] << 2;
                        int type = p_indexTable2[1250 + index];
                        int flags = p_indexTable2[1250 + index + 2];
                        int extra1 = p_indexTable2[1250 + index + 1];
                        int textIndex = p_indexTable2[1250 + index + 3];
                        CyrerioString text = p_allTexts[textIndex];
                        int color = 0xFFC83C;

                        // Option checkbox / Settings menu
                        if (type == 4)
                        {
                            text = text + " : ";
                            // Type 4 is an on/off option: option value 1 appends text 11, any
                            // other value appends text 12.
                            if (p_options[extra1] == 1)
                            {
                                text = text + p_allTexts[11];
                            }
                            else
                            {
                                text = text + p_allTexts[12];
                            }
                        }

                        // Type 6 shows the current choice of a multi-choice option, looked up from
                        // the element number and its value in p_options_multioption.
                        if (type == 6)
                        {
                            text = text + " : ";
                            text = text + p_em_getMultiOptionText(p_em_currentMenuElements[i], p_options_multioption[extra1]);
                        }

                        // Flags 1 greys the row and skips the highlight, so `selected` is not set
                        // for it even when the pointer is on that row.
                        if (flags == 1)
                        {
                            color = 0x555555;
                        }
                        else
                        {
                            // The highlighted row sets the right softkey: 8 for type 4, 12 or 11
                            // for type 5 depending on whether its option is nonzero, and 6 for
                            // other types.
                            if (i == p_em_currentMenuPointer)
                            {
                                if (type == 4)
                                {
                                    selected = 8;
                                }
                                else if (type == 5)
                                {
                                    if (p_options[extra1] != 0)
                                    {
                                        selected = 12;
                                    }
                                    else
                                    {
                                        selected = 11;
                                    }
                                }
                                else
                                {
                                    selected = 6;
                                }
                                color = 0xE0B34F;
                            }
                        }
                        gfx_setBackgroundColor(0);
                        gfx_setColor(color);
                        // Rows are centered on x 150, the middle of the 300 px wide screen, and
                        // anchored at their top edge.
                        gfx_drawString(p_mainGroupsLoaded ? 3 : 0, text, 150, y, ANCHOR_HCENTER | ANCHOR_TOP);
                        // Option scroll arrows
                        if (type == 5 || type == 6)
                        {
                            if (i == p_em_currentMenuPointer)
                            {
                                int x1;
                                if (type == 6)
                                {
                                    // x1 is the label width in font 3 plus 7 px of margin; for
                                    // type 6 it includes " : " and the choice, so the arrows clear
                                    // the whole text. index >> 2 recovers the element number.
                                    x1 = gfx_stringWidth(3, p_allTexts[p_indexTable2[1250 + ((index >> 2) * 4) + 3]] + " : " + p_em_getMultiOptionText(index >> 2, p_options_multioption[extra1])) + 1 + 2 + 4;
                                }
                                else
                                {
                                    x1 = gfx_stringWidth(3, p_allTexts[p_indexTable2[1250 + ((index >> 2) * 4) + 3]]) + 1 + 2 + 4;
                                }

                                em_paintSideScrollArrows(true, true, x1, y);
                            }
                        }

                        y += p_mainGroupsLoaded ? gfx_getFontHeight(3) : 15;
                    } // for

                    gfx_setClip(clip_x, clip_y, clip_w, clip_h);

                    scrollleft = p_em_scroll > 0;
                    // The down arrow limit is the hidden row count times the row height in fixed
                    // point: 8 rows, 5 visible and 15 px rows give (3 × 15) << 10 = 46080, so the
                    // arrow shows while the scroll is below 46079.
                    scrollright = p_em_scroll < ((p_em_currentMenuLength - p_em_maxLines) * em_getCurrentMenuElementHeight() << 10) - 1;
                    em_paintScrollArrows(scrollleft, scrollright);

                    // The language list always offers the confirm softkey 6 and no left softkey,
                    // whichever row is highlighted.
                    if (p_em_selectLanguageActive)
                    {
                        selected = 6;
                        leftSoftkeyType = -1;  // Nothing
                    }
                    em_paintSoftkeys(selected, leftSoftkeyType);
                } // case
                break;
            case 5: // double line menu
                {
                    // Two-line rows use emi_getExtendedMenuHeight for both the centering and the
                    // step between rows; emi_paintExtendedMenu draws each element's content.
                    int height = emi_getExtendedMenuHeight();

                    int length = p_em_currentMenuLength * height;
                    if (length < emi_getTextboxBottomLimit() - emi_getTextboxTopLimit())
                    {
                        y = emi_getTextboxTopLimit() + ((emi_getTextboxBottomLimit() - emi_getTextboxTopLimit()) >> 1) - (length >> 1);
                    }
                    int clip_x = gfx_getClipX();
                    int clip_y = gfx_getClipY();
                    int clip_w = gfx_getClipW();
                    int clip_h = gfx_getClipH();
                    gfx_setClip(0, emi_getTextboxTopLimit(), 300, emi_getTextboxBottomLimit() - emi_getTextboxTopLimit() + 1);
                    for (int i = 0; i < p_em_currentMenuLength; i++)
                    {
                        int index = p_em_currentMenuElements[i] << 2;
                        int type = p_indexTable2[1250 + index];
                        // Option and text index are read but discarded here, since
                        // emi_paintExtendedMenu takes the element number and reads what it needs.
                        _ = p_indexTable2[1250 + index + 1];
                        int flags = p_indexTable2[1250 + index + 2];
                        _ = p_indexTable2[1250 + index + 3];

                        if (flags != 1)
                        {
                            if (i == p_em_currentMenuPointer)
                            {
                                // Types 4 and 5 both map to softkey 8 in this layout, unlike the
                                // single-line menu where type 5 depends on its option value.
                                if (type == 4 || type == 5)
                                {
                                    selected = 8;
                                }
                                else
                                {
                                    selected = 6;
                                }
                            }
                        }
                        emi_paintExtendedMenu(y, index >> 2);
                        y += emi_getExtendedMenuHeight();
                    }
                    gfx_setClip(clip_x, clip_y, clip_w, clip_h);

                    scrollleft = p_em_scroll > 0;
                    scrollright = p_em_scroll < ((p_em_currentMenuLength - p_em_maxLines) * em_getCurrentMenuElementHeight() << 10) - 1;
                    em_paintScrollArrows(scrollleft, scrollright);

                    em_paintSoftkeys(selected, leftSoftkeyType);
                } // case
                break;
            case 1: // text box
                gfx_setColor(0xFFC83C);
                // The plain text box draws at x 42 and at the border top p_tbBorderY, not at
                // p_tbTextX and p_tbTextY as confirmation mode does.
                tb_drawEx(p_mainGroupsLoaded ? 3 : 0, 42, p_tbBorderY, p_tb_scroll >> 10);
                em_paintScrollArrows((p_tbCurrentLine > 0 || p_tb_scroll > 0), (p_tbCurrentLine < (p_tb_lineCount - 1)));
                em_paintSoftkeys(selected, leftSoftkeyType);
                break;
            case 2: // advanced game menu
                // The game menu draws itself from the element on top of the menu stack.
                emi_gameMenu_paint(p_em_menuStack[p_em_stackPos]);
                break;
            // Menu manager and item select menus draw nothing in this method.
            case 3: // menu manager
            case 4: // item select menu
                break;
        }
    }

    public bool p_em_paintSoftkeyIcon1(int textIndex)
    {
        // Thin wrappers choosing the left (Icon1) or right (Icon2) softkey corner.
        return p_em_paintSoftkeyIcon(true, textIndex);
    }

    public bool p_em_paintSoftkeyIcon2(int textIndex)
    {
        return p_em_paintSoftkeyIcon(false, textIndex);
    }

    /// <summary>
    /// Draws the softkey image for a text index. When p_em_getSoftkeyTextIcon gives -1 it draws
    /// nothing and returns false; otherwise it returns true after drawing.
    /// </summary>
    public bool p_em_paintSoftkeyIcon(bool isLeftSoftkey, int textIndex)
    {
        int type = p_em_getSoftkeyTextIcon(textIndex);
        if (type == -1)
        {
            return false;
        }

        int align;

        if (isLeftSoftkey)
        {
            align = TalteVan.ANCHOR_LEFT | TalteVan.ANCHOR_BOTTOM;
        }
        else
        {
            align = TalteVan.ANCHOR_RIGHT | TalteVan.ANCHOR_BOTTOM;
        }

        int pressedType = p_em_getSoftkeyTextIconPressed(textIndex);

        bool pressed = false;
        // The pressed image is used only while the pointer is held down and the last touch's up
        // point lies inside the softkey hit region.
        if (cyrerio_isKey(CYRERIO_POINTER_DOWN)) // pointer
        {
            pressed = p_em_isPointerOnSoftkeyIcon(align);
        }

        // The corner offset starts at -10: a left-bottom icon gets x = -10 and y = 500 - (-10) =
        // 510, and a right anchor gives x = 310; the anchor flags decide which edge of the image
        // lands there.
        int x = 0 - 10;
        int y = 0 - 10;
        if ((align & (ANCHOR_HCENTER | ANCHOR_LEFT | ANCHOR_RIGHT)) == ANCHOR_RIGHT)
        {
            x = 300 - x;
        }

        if ((align & (ANCHOR_VCENTER | ANCHOR_TOP | ANCHOR_BOTTOM)) == ANCHOR_BOTTOM)
        {
            y = 500 - y;
        }

        // If no pressed variant exists (-1), the normal image is drawn even while pressed.
        gfx_drawImage(pressed && pressedType != -1 ? pressedType : type, x, y, align, 0);

        return true;
    }

    public bool p_em_isPointerOnSoftkeyIcon(int align)
    {
        // Hit region size comes from font 3's height h: width 150 - 2h and height h + 1. With h =
        // 20 that is 110 × 21, at x 0 to 109 for left and 190 to 299 for right.
        int width = 150 - (gfx_getFontHeight(3) << 1);
        int height = 500 - (500 - 1 - gfx_getFontHeight(3));

        // decide x
        int x;
        // Any anchor other than exactly ANCHOR_LEFT is tested as the right corner, and any other
        // than ANCHOR_TOP as the bottom, so a bottom-left icon gets y from 479 with h = 20.
        if ((align & (ANCHOR_HCENTER | ANCHOR_LEFT | ANCHOR_RIGHT)) == ANCHOR_LEFT)
        {
            x = 0;
        }
        else
        {
            x = 300 - width; // right
        }

        // decide y
        int y;
        if ((align & (ANCHOR_VCENTER | ANCHOR_TOP | ANCHOR_BOTTOM)) == ANCHOR_TOP)
        {
            y = 0;
        }
        else
        {
            y = 500 - height; // bottom
        }

        // Tests the up point of the most recent touch, p_touchdata[p_mt_last]; left and top edges
        // are inclusive, right and bottom edges exclusive.
        return (p_touchdata[p_mt_last].upx >= x && p_touchdata[p_mt_last].upy >= y && p_touchdata[p_mt_last].upx < x + width && p_touchdata[p_mt_last].upy < y + height);
    }

    // Return true, if textblock is currently scrolling.
    public bool p_tb_isScrolling()
    {
        // True until smoothtime passes changeTime + scrollTime; after p_tb_initSmoothScroll with
        // time 0 it is false at once.
        return (p_tb_changeTime + p_tb_scrollTime > smoothtime);
    }

    public void p_tb_initSmoothScroll(int time, int scrollHeight)
    {
        // Records the start value and start time of a timed scroll. scrollHeight is the distance
        // in fixed point, and velocity is cleared so the timed easing drives the scroll alone.
        // Time 0 makes the next update jump straight to start plus distance.
        p_tb_origScroll = p_tb_scroll;
        p_tb_changeTime = smoothtime;
        p_tb_scrollHeight = scrollHeight;
        p_tb_scrollTime = time;
        p_tb_scrollVelocity = 0;
    }

    // Add velocity from current scroll.
    public void p_tb_addVelocity(int velocity)
    {
        // Clearing the distance matters: once velocity dies out, the update's rest branch keeps
        // the scroll at the origin, which each velocity step moves along to the current position.
        p_tb_scrollVelocity += velocity;
        p_tb_scrollHeight = 0;
    }

    // Immediately set scroll value.
    public void p_tb_setScroll(int scroll)
    {
        // Clamping first and then copying to the origin, with zero distance, makes the next update
        // leave the scroll where it was set.
        p_tb_scroll = scroll;
        p_tb_clampScroll();
        p_tb_origScroll = p_tb_scroll;
        p_tb_scrollHeight = 0;
    }

    // Clamp scroll value in textblock range.
    public void p_tb_clampScroll()
    {
        // The upper bound is the top of the last scroll stop in fixed point. With line tops
        // 0,15,30,45,60,75 and p_tb_lineCount 4, scroll stays within 45 << 10 = 46080. An empty
        // block (lineCount 0) only gets the lower bound.
        if (p_tb_scroll < 0)
        {
            p_tb_scroll = 0;
        }
        else if (p_tb_lineCount > 0 && p_tb_scroll > (p_tb_lines[p_tb_lineCount - 1] << 10))
        {
            p_tb_scroll = p_tb_lines[p_tb_lineCount - 1] << 10;
        }
    }

    // Current scroll height of textblock.
    public int p_tb_getScrollHeight()
    {
        // Same bound as the clamp above, in fixed point; it reads p_tb_lines[p_tb_lineCount - 1],
        // so at least one scroll stop must exist.
        int height = p_tb_lines[p_tb_lineCount - 1] << 10;
        return height;
    }

    // Perform scrolling when needed.
    public void p_tb_updateSmoothScroll()
    {
        if (p_tb_text == null) // important for multiple overlapping boxes
        {
            return;
        }

        // Smooth scrolling
        if (p_tb_changeTime + p_tb_scrollTime > smoothtime && p_tb_scrollTime != 0)
        {
            // Quadratic ease-in-out over duration T with half h = T/2: progress is h - (h - |t -
            // h|)² / h, mirrored around h. With T = 400 and elapsed t = 100 the progress is 50, so
            // a quarter of the time covers an eighth of the distance.
            int scroll = smoothtime - p_tb_changeTime;
            scroll -= p_tb_scrollTime >> 1;
            int abs = (scroll < 0) ? -scroll : scroll;
            abs = (p_tb_scrollTime >> 1) - abs;
            abs = abs * abs / (p_tb_scrollTime >> 1);
            abs = (p_tb_scrollTime >> 1) - abs;
            if (scroll < 0)
            {
                abs = -abs;
            }
            scroll = abs + (p_tb_scrollTime >> 1);
            // Multiplying before dividing keeps precision: progress 50 of 400 over a distance of
            // 40960 (40 px) adds 5120, 5 px.
            p_tb_scroll = p_tb_origScroll + scroll * (p_tb_scrollHeight) / p_tb_scrollTime;
            // Returns early, so the clamp and current-line search below run only after velocity
            // scrolling or the rest jump, not while easing.
            return;
        }
        else // Velocity scrolling
        {
            if (p_tb_scrollVelocity != 0)
            {
                // Time builds up in timeLeft and is spent in fixed steps of 10, so friction per
                // unit of time does not depend on frame length; any remainder of 10 or less is
                // carried to the next update.
                p_tb_timeLeft += timedelta;
                while (p_tb_timeLeft > 10)
                {
                    p_tb_scroll += p_tb_scrollVelocity;
                    p_tb_origScroll = p_tb_scroll;
                    // Each step keeps 920/1024 of the velocity, about 90 percent (1000 becomes
                    // 898, then 806), and a value between -10 and 10 snaps to 0 to end the fling.
                    p_tb_scrollVelocity = p_tb_scrollVelocity * 920 >> 10;
                    if (p_tb_scrollVelocity > -10 && p_tb_scrollVelocity < 10)
                    {
                        p_tb_scrollVelocity = 0;
                    }
                    p_tb_clampScroll();
                    p_tb_timeLeft -= 10;
                }
            }
            else
            {
                // With neither animation nor velocity the scroll rests at origin plus distance:
                // the target of a finished ease, or the origin itself after setScroll or
                // addVelocity.
                p_tb_scroll = p_tb_origScroll + p_tb_scrollHeight;
            }
        }
        p_tb_clampScroll();

        // Finds the line i whose top is at or above the pixel scroll and whose next top is below
        // it; this reads p_tb_lines[i + 1], the entry after the last stop, which layout also
        // fills.
        for (int i = 0; i < (p_tb_lineCount); ++i)
        {
            if ((p_tb_lines[i]) <= p_tb_scroll >> 10 && p_tb_lines[i + 1] > p_tb_scroll >> 10)
            {
                p_tbCurrentLine = i;
                break;
            }
        }
    }

    public void tb_skipSmoothScroll()
    {
        // A zero duration fails the easing test, so the update takes the velocity or rest branch
        // and lands on the eased target at once unless velocity is still set.
        p_tb_scrollTime = 0;
        p_tb_updateSmoothScroll();
    }

    // Handle input for textblock, use before call to p_tb_keyPressed().
    // backup sldelays backing up inputs until some other input is fully handled.
    public void p_tb_handleInput(int flags, bool backup)
    {
        // Flag bits: 1 enables key scrolling, 2 pointer scrolling, 4 the pointer scroll arrows.
        // The backup copy is stored separately and does not affect the live flags.
        if (backup)
        {
            p_tbBackupHandleFlags = flags;
        }
        p_tb_inputHandleFlags = flags;
    }

    // Not for use outside p_tb_keyPressed.
    public void p_tb_inputHandlerLogic()
    {
        // Normal 2-key scrolling
        if ((p_tb_inputHandleFlags & 1) != 0)
        {
            // Key 68 scrolls up and key 69 down while held, each adding timedelta × 48 of
            // fixed-point velocity per call, so longer frames push harder. Both are ignored during
            // a timed scroll and at the matching end of the text.
            if (cyrerio_isKey(68))
            {
                if (!p_tb_isScrolling())
                {
                    if (p_tbCurrentLine > 0 || p_tb_scroll > 0)
                    {
                        p_tb_addVelocity(-timedelta * 48);
                    }
                }
            }
            if (cyrerio_isKey(69))
            {
                if (!p_tb_isScrolling())
                {
                    if (p_tbCurrentLine < (p_tb_lineCount - 1))
                    {
                        p_tb_addVelocity(timedelta * 48);
                    }
                }
            }
        }
        // Pointer
        if ((p_tb_inputHandleFlags & 2) != 0)
        {
            // Pointer normal input
            if ((p_tb_inputHandleFlags & 4) != 0)
            {
                if (cyrerio_isKey(CYRERIO_POINTER_DOWN))
                {
                    // While the pointer is held on an arrow without a drag in progress, the arrow
                    // acts like the matching key and the method returns, skipping drag and release
                    // handling for this call.
                    if (emi_isPointerOnUpArrow() || emi_isPointerOnDownArrow())
                    {
                        if (!p_tb_pointerPressedInside)
                        {
                            if (emi_isPointerOnUpArrow())
                            {
                                if (p_tbCurrentLine > 0 || p_tb_scroll > 0)
                                {
                                    p_tb_addVelocity(-timedelta * 48);
                                }
                            }
                            if (emi_isPointerOnDownArrow())
                            {
                                if (p_tbCurrentLine < (p_tb_lineCount - 1))
                                {
                                    p_tb_addVelocity(timedelta * 48);
                                }
                            }
                            p_tb_pointerPressedInside = false;
                            return;
                        }
                    }
                }
            }
            // Dragging sets the scroll directly from the press origin: pressed at y 300 and now at
            // 260, the scroll moves 40 px down the text (40 << 10 added). The per-call movement is
            // kept for the release fling.
            if (cyrerio_isKey(CYRERIO_POINTER_DOWN) && p_tb_pointerPressedInside) // pointer
            {
                // Drag -> scroll
                p_tb_setScroll(p_tb_pointerOrigScroll + (((p_touchdata[p_mt_last].dny - p_touchdata[p_mt_last].upy)) << 10));
                // Speed is positive while the finger moves up the screen, matching the direction
                // that increases the scroll.
                p_tb_pointerLastYSpeed = p_tb_pointerLastY - p_touchdata[p_mt_last].upy;
                p_tb_pointerLastY = p_touchdata[p_mt_last].upy;
                p_tb_pointerHandleRelease = true; // handle release
            }
            else // released
            {
                if (p_tb_pointerHandleRelease)
                {
                    // On release the last per-call pixel movement becomes fixed-point velocity
                    // once, then decays in p_tb_updateSmoothScroll.
                    p_tb_addVelocity(p_tb_pointerLastYSpeed << 10);
                    p_tb_pointerHandleRelease = false;
                }
            }
        }
    }

    // Handle key presses for scrolling textblock, returns true when handled and
    // doesn't return keys bound with p_tb_handleInput.
    public bool p_tb_keyPressed(int keyCode)
    {
        if ((p_tb_inputHandleFlags & 1) == 1)
        {
            // Key presses with flag bit 1 move by lines through p_tb_changeLine (+4 for key 68, +2
            // for key 69) and are reported as handled.
            if (cyrerio_isKey(keyCode, 68))
            {
                p_tb_changeLine(+4);
                return true;
            }
            if (cyrerio_isKey(keyCode, 69))
            {
                p_tb_changeLine(+2);
                return true;
            }
        }
        if ((p_tb_inputHandleFlags & 2) == 2)
        {
            if (cyrerio_isKey(keyCode, CYRERIO_POINTER_DOWN)) // pointer
            {
                // Every pointer press clears the drag state first, so a press outside the text
                // border never drags. The border test uses strict bounds, so its edge pixels do
                // not count.
                p_tb_pointerPressedInside = false;
                // Pointer drag
                if (p_touchdata[p_mt_last].upx > p_tbBorderX && p_touchdata[p_mt_last].upy > p_tbBorderY && p_touchdata[p_mt_last].upx < p_tbBorderX + p_tbBorderWidth && p_touchdata[p_mt_last].upy < p_tbBorderY + p_tbBorderHeight)
                {
                    // A press on a scroll arrow records the origin but does not start a drag; the
                    // arrows are handled in p_tb_inputHandlerLogic. Pointer presses always return
                    // false, so other handlers still see them.
                    if (!(emi_isPointerOnDownArrow() || emi_isPointerOnUpArrow()))
                    {
                        p_tb_pointerPressedInside = true;
                    }
                    // Take original scroll and last registred mouse position
                    p_tb_pointerOrigScroll = p_tb_scroll;
                    p_tb_pointerLastY = p_touchdata[p_mt_last].upy;
                }
            }
        }
        return false;
    }
    
    /// <summary>
    /// Creates a textblock with given font and text.
    /// Use the backup on false when box doesn't need to be recreated after lost device context.
    /// tb_maxLines contains the maximum amount of lines that fit to boxHeight.
    /// </summary>
    public void p_tb_make(int font, CyrerioString text, int boxWidth, int boxHeight, bool backup)
    {
        // Lays out with no textblock id (-1), the box 2 px narrower and old-style behaviour, which
        // starts centered.
        p_tb2_make(-1, font, text, boxWidth - 2, boxHeight, backup, true);

        // How many lines of the base font fit: box 100 px with 16 px lines gives 6, never less
        // than 1.
        tb_maxLines = boxHeight / gfx_getFontHeight(font);
        if (tb_maxLines < 1)
        {
            tb_maxLines = 1;
        }

        tb_numLines = p_tb_realLineCount;
        tb_numPages = 1;
        for (int i = 1; i < p_tb_realLineCount; ++i)
        {
            if (p_tb_lines[i] - p_tb_lines[p_tbCurrentLine] >= p_tb_boxSizeHeight)
            {
                p_tbCurrentLine = i - 1;
                ++tb_numPages;
            }
        }
        // tb_lScrollLine is the last scroll stop that p_tb2_make computed.
        tb_lScrollLine = p_tb_lineCount - 1;
    }

    // Create text for one block
    public void p_tb2_make(int id, int font, CyrerioString text, int boxWidth, int boxHeight, bool backup, bool emulateOld)
    {
        // Reset
        p_tbCurrentLine = 0;
        // Resets scroll state and cancels any timed scroll or fling before the new layout replaces
        // the arrays.
        p_tb_realLineCount = 0;
        p_tb_scroll = 0;
        p_tb_initSmoothScroll(0, 0);
        // While no game display is up, a loading box is drawn whenever layout has run for more
        // than 250 ms since the last one.
        int loadingTime = p_xna_getCurrentMS();
        bool isShown = false;
        // Drawing is blocked by tb_loadFinished until the new layout is complete.
        tb_loadFinished = false;

        // backup
        if (backup)
        {
            p_tbBackupId = id;
            p_tbBackupFont = font;
            p_tbBackupWidth = boxWidth;
            p_tbBackupHeight = boxHeight;
            p_tbBackupString = text;
            p_tbBackupEmulateOld = emulateOld;
        }

        // id - textblock id for images / colors / fonts, fonts and colors can be used
        // with id < 0 or it can contain first font and first color which gets overwritten
        // by live commands.
        p_tb_currenBoxId = id;
        p_tb_oldBehavior = emulateOld;

        p_tb_text = null;
        p_tb_text = text;
        p_tb_boxSizeHeight = boxHeight;
        p_tb_stuffCount = 0; // No strings & images created yet
        p_tb_lineCount = 0;

        p_tbMaxLineWidth = 0; // Width of line with longest width
        int stuffIndex = 0; // Index to p_tb_stuff
        int textIndex = 0; // Index to textstring
        int stuffX = 0; // x of the current string or image
        int y = 0; // current y
        // Strings are stored in p_tb_stuff as
        // text start index, text length, xpos, ypos, width, height.
        // Font and color changes are stored as negative values.
        // One line may contain multiple stuff!

        int fontheight = gfx_getFontHeight(font);
        int spacewidth = gfx_stringWidth(font, " "); // spacebar
        int tempy = 0; // maximum stuff height on current line
        // The old behaviour starts centered; otherwise text starts left-aligned, with codes 20 to
        // 22 switching later.
        int text_align = emulateOld ? 2 : 0; // 0 = left, 1 = right, 2 = center

        // p_tb_lines holds the top y of each line in pixels; these are the scroll stops used by
        // clamping, the current-line search and tb_draw.
        p_tb_lines[0] = 0; // 1. Line starts from zero
        int linepos = 1; // next line position
        bool pagebreak; // For getting the widths right
        int x = 0; // current x
        int tempWidth = boxWidth; // right limit of the current line
        int imageIndex = 0; // Index to p_tb_images
        int imageHeight = 0; // temp
        int imageWidth = 0; // temp
        int temp_x = x; // left limit of lines beside a wide image
        int temp_width = tempWidth; // right limit of lines beside a wide image
        int max_linewidth_auto = -1; // bottom of a wide image, -1 = none
        int saved_valign3 = 0; // first image of the line to center vertically
        int saved_align3 = 0; // first image of the line to align horizontally
        int wSize = 0; // width of the current string
        int saved_valign = 0; // first stuff of the line to center vertically
        bool resetWidth = false;
        int saved_align = 0; // first stuff of the line to align horizontally
        int tempx = 0; // x where the current line starts
        int temp_x_auto = 0; // x where the last stuff ends
        int saved_align2 = text_align; // alignment of the next line
        int temp_width_auto = 0;

        // Walks the string once; control codes change state, spaces advance x, other runs become
        // string records. A pagebreak closes the current line.
        int strSize = text.length();
        while (textIndex < strSize)
        {
            // if screen is dirty, load screen
            if (!p_inGame || (!p_gameDisplay && p_inGame))
            {
                if (p_xna_getCurrentMS() - loadingTime > 250 && !isShown)
                {
                    cyrerio_drawLoadingBox();
                    loadingTime = p_xna_getCurrentMS();
                }
            }

            int character = text.charAt(textIndex++);

            pagebreak = false;

            switch (character)
            {
                // Codes 19, 25, 27 and 28 take a decimal number ended by ':', so code 25 followed
                // by "12:" selects image 12 and the next word starts after the colon.
                case 19: // font
                case 25: // image
                case 27: // color
                case 28: // wide image
                    {
                        int pos = textIndex - 1;
                        int tempNum = 0;
                        while (text.charAt(textIndex) != ':')
                        {
                            tempNum *= 10;
                            tempNum += text.charAt(textIndex) - '0';
                            textIndex++;
                        }
                        textIndex++;
                        if (character == 25 || character == 28)
                        {
                            // The size packs the width in the high 16 bits and the height in the
                            // low 16 bits.
                            int sizes = tbi_getImageSize(id, tempNum);
                            imageWidth = sizes >> 16 & 0xffff;
                            imageHeight = sizes & 0xffff;
                            if (character == 25)
                            {
                                // Image into normal line
                                stuffX = x;
                                x += imageWidth;
                                // The image stays on this line if its right edge is within the
                                // limit, or if it is wider than the whole box and so could never
                                // fit on any line.
                                if (x <= tempWidth || boxWidth < imageWidth)
                                {
                                    p_tb_images[imageIndex++] = (short)(tempNum); // img index
                                    p_tb_images[imageIndex++] = (short)(stuffX);
                                    p_tb_images[imageIndex++] = (short)(y);
                                    p_tb_images[imageIndex++] = (short)imageHeight;

                                    if (tempy < imageHeight)
                                    {
                                        tempy = imageHeight;
                                    }

                                    temp_x_auto = x;

                                    if (textIndex == strSize)
                                    {
                                        pagebreak = true;
                                    }
                                }
                                else
                                {
                                    // Rewinding to the code makes the next loop pass read the
                                    // image again on a fresh line.
                                    textIndex = pos; // Next line
                                    pagebreak = true;
                                }
                            }
                            else // Wide image
                            {
                                // A wide image can only start a line; elsewhere the code is
                                // rewound to a new line like a normal image.
                                if (x == 0) // First line
                                {
                                    switch (text_align)
                                    {
                                        case 0: // left
                                            // Left: text flows to the right of the image from x =
                                            // imageWidth. Right: the right limit stops at the
                                            // image's left edge. Center: the image takes its own
                                            // rows.
                                            stuffX = 0;
                                            temp_x = imageWidth;
                                            x = temp_x;
                                            break;
                                        case 1: // right
                                            stuffX = boxWidth - imageWidth;
                                            temp_width = stuffX;
                                            tempWidth = temp_width;
                                            break;
                                        case 2: // center
                                            stuffX = (boxWidth - imageWidth) / 2;
                                            tempy = imageHeight;
                                            pagebreak = true;
                                            // Adds a scroll stop every font height inside the
                                            // image: fontheight 15 and image 40 at y 0 add tops 15
                                            // and 30, and the pagebreak then adds 40.
                                            for (int i = fontheight; i < imageHeight; i += fontheight)
                                            {
                                                p_tb_lines[linepos] = (short)(y + i);
                                                ++linepos;
                                            }
                                            break;
                                    }
                                    tempx = x;
                                    // Text keeps the narrowed limits until y passes the image
                                    // bottom plus 2.
                                    max_linewidth_auto = y + imageHeight + 2;
                                    p_tb_images[imageIndex++] = (short)(tempNum); // img index

                                    p_tb_images[imageIndex++] = (short)(stuffX);
                                    p_tb_images[imageIndex++] = (short)y;
                                    p_tb_images[imageIndex++] = (short)imageHeight;

                                    // Both alignment pointers move past the wide image, so later
                                    // line alignment and vertical centering never shift it.
                                    saved_valign3 = imageIndex;
                                    saved_align3 = imageIndex;
                                }
                                else
                                {
                                    pagebreak = true;
                                    textIndex = pos;
                                }
                            }
                        }

                        else if (character == 27)
                        {
                            // Add a fontcolor
                            p_tb_stuff[stuffIndex++] = (short)(-(tempNum + 1 + 16383));
                        }
                        else
                        {
                            // Add a fontchange
                            p_tb_stuff[stuffIndex++] = (short)(-(tempNum + 1));
                            // A font change swaps the metrics used for measuring from here on; the
                            // marker just stored lets tb_drawEx switch fonts at the same point.
                            font = tbi_getFont(id, tempNum);
                            spacewidth = gfx_stringWidth(font, " ");
                            fontheight = gfx_getFontHeight(font);

                            // At the start of a line the line height becomes the new font's height
                            // instead of the old one.
                            if (x == tempx)
                            {
                                tempy = fontheight;
                            }
                        }
                        break;
                    }
                case 10: // end of line \n
                    // Beside an open wide image a newline moves y on so the closed line ends at
                    // the image bottom plus 2: bottom 62 and line height 15 at y 15 give y 47,
                    // then 62.
                    if (y < max_linewidth_auto - tempy)
                    {
                        y = max_linewidth_auto - tempy;
                    }
                    max_linewidth_auto = -1;
                    pagebreak = true;
                    break;
                case 20: // align left
                case 21: // align right
                case 22: // align center

                    // Codes 20, 21 and 22 become left, right and center (0, 1, 2); the run so far
                    // is aligned now, and the new alignment applies from the next run.
                    resetWidth = true;
                    saved_align2 = character - 20;

                    // right to left alignment change starts a new line
                    if (emulateOld && text_align == 1 && saved_align2 == 0 && x > tempx)
                    {
                        // In old-style mode, switching from right to left after text on the line
                        // starts a new line.
                        pagebreak = true;
                    }

                    // leaving center alignment starts a new line
                    if (text_align == 2 && saved_align2 != 2 && x > tempx)
                    {
                        // Leaving center after text on the line starts a new line, so the centered
                        // run keeps its own row.
                        pagebreak = true;
                    }
                    break;
                // spacebar
                case 32: // space   

                    // don't draw space in the beginning (word wrapped, etc.)
                    if (x > tempx)
                    {
                        // A space adds width only after text on the line, so wrapped lines don't
                        // begin with a gap; any spaces that follow are skipped.
                        x += spacewidth;
                    }
                    // discard consequent blanks
                    while (textIndex < strSize && text.charAt(textIndex) == ' ')
                    {
                        ++textIndex;
                    }
                    break;

                // normal text
                default:
                    // Steps back to the first character of the run so it is part of the measured
                    // substring.
                    --textIndex;
                    int substrStart = textIndex;
                    int savedX = -1; // adjust this to last whitespace position
                    // Room left on this line, and width of a full line beside any wide image; the
                    // two decide between wrapping and cutting a word.
                    int maxWstringWidth = tempWidth - x; // how much room there is			
                    bool removespace = false; // used by center alignment
                    int avaiableWidth = temp_width - temp_x;

                    // Determinte string width
                    for (; textIndex <= strSize; ++textIndex)
                    {
                        int character2;
                        if (textIndex != strSize)
                            character2 = text.charAt(textIndex);
                        else
                            character2 = -1;
                        // Measuring happens at each word boundary: space, newline, tab, control
                        // codes 19 to 28, or end of text (-1).
                        if (character2 == 32 || character2 == 10 || character2 == 9 || character2 >= 19 && character2 <= 28 || character2 == -1)
                        {
                            // The substring runs from the run start to the boundary, so spaces
                            // between words count toward the width.
                            int newStringWidth = gfx_stringWidth(font, text.substring(substrStart, textIndex));
                            if (newStringWidth > maxWstringWidth)
                            {
                                // if string doesn't fit in line, 
                                // use the last whitespace position
                                if (savedX >= 0) // Normal line splitting
                                {
                                    // Too wide with an earlier fitting boundary: the run ends
                                    // there and the rest wraps.
                                    textIndex = savedX;
                                    // If this is space and string will fit in row, remove
                                    // spaces from the end. Mainly for center algnment
                                    if (character2 == 32 && newStringWidth - wSize < avaiableWidth)
                                    {
                                        // When the overflow happened at a space and the rest would
                                        // fit on a fresh line, the run is drawn and then forces a
                                        // line break.
                                        removespace = true;
                                    }
                                    break; // draw the string
                                }

                                // If remaining space is less than the line width, move the string to the next line

                                else if (maxWstringWidth < avaiableWidth && newStringWidth < avaiableWidth)
                                {
                                    // A single word too long for the room left but fitting a full
                                    // line moves to the next line whole.
                                    textIndex = substrStart;
                                    pagebreak = true;
                                    break;
                                }

                                // Otherwise cut the line within characters

                                else
                                {
                                    // Otherwise the word is cut: characters are added until the
                                    // width reaches the room, then one is taken back, so the part
                                    // drawn fits.
                                    textIndex = substrStart + 1;
                                    temp_width_auto = newStringWidth = gfx_stringWidth(font, text.substring(substrStart, textIndex));
                                    while (newStringWidth < maxWstringWidth)
                                    {
                                        ++textIndex;
                                        temp_width_auto = newStringWidth;
                                        newStringWidth = gfx_stringWidth(font, text.substring(substrStart, textIndex));
                                    }

                                    wSize = temp_width_auto;
                                    // If at least one character fits, it is drawn as a partial
                                    // word and the rest continues on the next line.
                                    --textIndex;
                                    if (substrStart != textIndex)
                                    {
                                        break;
                                    }

                                    // Move the first character to the next line if it fits there

                                    if (newStringWidth < avaiableWidth)
                                    {
                                        // Nothing fits here but the first character fits a fresh
                                        // line, so only a line break happens.
                                        pagebreak = true;
                                        break;
                                    }


                                    // Just draw the first character if the textblock is really small

                                    ++textIndex;
                                    // Even the first character is wider than a full line, so it is
                                    // drawn alone so that layout still moves forward.
                                    wSize = gfx_stringWidth(font, text.substring(substrStart, textIndex));
                                    break;
                                }
                            }

                            // -- String fits in row --
                            savedX = textIndex;
                            // The run so far fits, so this boundary becomes the fallback split
                            // point; at a space the scan goes on to try the next word.
                            wSize = newStringWidth;

                            if (character2 == 32)
                            {
                                // Continuing skips the trimming below, so the run can grow across
                                // words.
                                continue;
                            }

                            // remove extra spaces from end
                            while (text.charAt(textIndex - 1) == ' ')
                            {
                                // At any other boundary, trailing spaces are trimmed and the width
                                // is measured again; an empty run gets width 0.
                                --textIndex;
                            }
                            wSize = textIndex > substrStart ? gfx_stringWidth(font, text.substring(substrStart, textIndex)) : 0;
                            break;
                        }
                    }
                    // Draw all the string
                    if (!pagebreak)
                    {
                        // Six shorts per string: text start, length, x, y, width, height. x moves
                        // to the run's end.
                        stuffX = x;
                        x += wSize;
                        temp_x_auto = x;
                        p_tb_stuff[stuffIndex++] = (short)(substrStart);
                        p_tb_stuff[stuffIndex++] = (short)(textIndex - substrStart);
                        p_tb_stuff[stuffIndex++] = (short)(stuffX);
                        p_tb_stuff[stuffIndex++] = (short)(y);
                        p_tb_stuff[stuffIndex++] = (short)wSize;
                        p_tb_stuff[stuffIndex++] = (short)(fontheight);
                        if (removespace)
                        {
                            // The string is kept, then the line is closed as decided at the space
                            // above.
                            pagebreak = true;
                        }
                        if (tempy < fontheight)
                        {
                            tempy = fontheight;
                        }
                    }
                    break;
            }
            // handle pagebreak with \n also
            if (textIndex == strSize)
            {
                // The end of the text always closes the last line, so it gets aligned, centered
                // and its line top recorded.
                pagebreak = true;
            }

            if (resetWidth || pagebreak)
            {
                // p_tbMaxLineWidth tracks the widest line end, which p_tb_makeBordered uses for
                // horizontal cropping.
                if (p_tbMaxLineWidth < x)
                {
                    p_tbMaxLineWidth = x;
                }
                if (text_align != 0)
                {
                    // The shift is the gap between the right limit and the end of the last item:
                    // limit 200 and end 140 give 60 for right, and (60 + 1) / 2 = 30 for center.
                    int offset = tempWidth - temp_x_auto;
                    if (text_align == 2) // Center
                    {
                        offset = (offset + 1) / 2;
                    }

                    // Each record on the line moves by the shift: string records (non-negative
                    // first short) advance by 6, one-short font and colour markers by 1.
                    while (saved_align < stuffIndex) // changes line only
                    {
                        if (p_tb_stuff[saved_align] >= 0)
                        {
                            p_tb_stuff[saved_align + 2] += (short)(offset);
                            saved_align += 6;
                        }
                        else
                        {
                            ++saved_align;
                        }
                    }
                    while (saved_align3 < imageIndex)
                    {
                        p_tb_images[saved_align3 + 1] += (short)offset;
                        saved_align3 += 4;
                    }

                    // A right-aligned run counts as reaching the right limit. Later text on the
                    // same line starts at the run start and must end before the run's shifted left
                    // edge; on a line break these are reset below.
                    if (text_align == 1)
                    {
                        p_tbMaxLineWidth = tempWidth;
                        x = tempx;
                        tempWidth = x + offset;
                    }
                    else
                    {
                        // For center, a following right-aligned run continues from the centered
                        // run's unshifted end; any other run restarts at its start with the right
                        // limit reduced by that end.
                        if (saved_align2 == 1)
                        {
                            x = temp_x_auto;
                        }
                        else
                        {
                            x = tempx;
                            tempWidth -= temp_x_auto;
                        }
                    }
                }
                else
                {
                    // For left alignment nothing moves; the pointers just skip the records placed
                    // so far.
                    saved_align = stuffIndex;
                    saved_align3 = imageIndex;
                }
                tempx = x;
                resetWidth = false;
                text_align = saved_align2;
            }

            // on pagebreak, increase text box y
            if (pagebreak)
            {
                // center the line vertically
                while (saved_valign < stuffIndex)
                {
                    if (p_tb_stuff[saved_valign] >= 0)
                    {
                        // Items lower than the line are centered in it: a 24 px line with a 16 px
                        // string adds (24 - 16) / 2 = 4 to its y. Images are centered the same
                        // way.
                        p_tb_stuff[saved_valign + 3] += (short)((tempy - p_tb_stuff[saved_valign + 5]) / 2);
                        saved_valign += 6;
                    }
                    else
                    {
                        ++saved_valign;
                    }
                }
                while (saved_valign3 < imageIndex)
                {
                    p_tb_images[saved_valign3 + 2] += (short)((tempy - p_tb_images[saved_valign3 + 3]) / 2);
                    saved_valign3 += 4;
                }
                // The next line starts below the tallest item; its height resets to the current
                // font's height.
                y += tempy;
                tempy = fontheight;

                // Past a wide image's bottom the full box width returns; otherwise the narrowed
                // limits beside the image stay. With no wide image open the bound is -1, so width
                // always resets.
                if (y > max_linewidth_auto)
                {
                    x = 0;
                    tempWidth = boxWidth;
                    temp_x = 0;
                    temp_width = boxWidth;
                }
                else
                {
                    x = temp_x;
                    tempWidth = temp_width;
                }

                tempx = x;
                temp_x_auto = x;
                // Records the new line's top as a scroll stop; for the last line it is the bottom
                // of the text.
                p_tb_lines[linepos++] = (short)y;
            }
        }

        // add last lines only if a wide image is still open
        while (y <= max_linewidth_auto)
        {
            // Adds stops until y passes the image bottom: bottom 62, y 45 and fontheight 15 add 60
            // and 75.
            y += fontheight;
            p_tb_lines[linepos++] = (short)y;
        }

        debug_text("TEST TEST: " + y + " " + stuffIndex);
        // stuffHeight is the total laid-out height in pixels; realLineCount counts every line top,
        // including the first at 0.
        p_tb_stuffHeight = y;
        p_tb_stuffCount = stuffIndex;
        p_tb_imageCount = imageIndex;
        p_tb_realLineCount = linepos;
        
        // Average lines per page is the box height over the average line height: 150 px over 10
        // tops gives 15 px, so a 100 px box holds 6.
        p_tb_avgLinesPerPage = p_tb_stuffHeight > 0 ? boxHeight / (p_tb_stuffHeight / p_tb_realLineCount) : 0;
        // Walks back from the last top to find the first line from which the rest fits the box.
        // Tops 0,15,30,45,60,75 with a 40 px box stop at linepos 4, so p_tb_lineCount is 4 and the
        // last stop, top 45, leaves 30 px of text.
        while (linepos > 1)
        {
            --linepos;
            if (p_tb_lines[p_tb_realLineCount - 1] - p_tb_lines[linepos - 1] > boxHeight)
            {
                ++linepos;
                break;
            }
        }
        p_tb_lineCount = linepos;
        tb_loadFinished = true;

        // Fix some stuff
        p_lb_fillScreen = false;
    }

    public void tb_draw(int font, int boxX, int boxY, int firstLine)
    {
        // Turns a line number into its pixel top and draws from there.
        int scroll = p_tb_lines[firstLine];
        tb_drawEx(font, boxX, boxY, scroll);
    }

    /// <summary>
    /// Draw textblock. Inputs xy of the beginning of textblock,
    /// font and scroll.
    /// </summary>
    public void tb_drawEx(int font, int boxX, int boxY, int scroll)
    {
        // Nothing is drawn until a layout has finished, so partly built arrays are never read.
        if (!tb_loadFinished)
        {
            return;
        }

        // The caller's colour is saved as the meaning of colour marker 0 and restored at the end,
        // along with the clip.
        int savedcolor = gfx_getColor();
        int currentMainFont = font;
        int currentStuffIndex = 0;
        int currentColor = 0;

        int clip_x = gfx_getClipX();
        int clip_y = gfx_getClipY();
        int clip_w = gfx_getClipW();
        int clip_h = gfx_getClipH();

        int clip2_x = clip_x + clip_w;
        int clip2_y = clip_y + clip_h;

        // make borders
        int x1 = 0;
        int y1 = boxY - 1;
        int x2 = x1 + 300;
        // The clip spans x 0 to 300 and starts 1 px above boxY; its bottom is the border height
        // minus twice the text inset, plus 5: boxY 100, border 200 and inset 20 give 264. It is
        // then intersected with the current clip.
        int y2 = y1 + p_tbBorderHeight - ((p_tbTextY - p_tbBorderY) << 1) + 2 + 3;

        x1 = x1 > clip_x ? x1 : clip_x;
        y1 = y1 > clip_y ? y1 : clip_y;
        x2 = x2 < clip2_x ? x2 : clip2_x;
        y2 = y2 < clip2_y ? y2 : clip2_y;
        gfx_setClip(x1, y1, x2 - x1, y2 - y1); // keep drawing inside the border

        // Strings
        int tempLine = scroll;
        // Records are walked from the start, so font and colour markers above the visible area
        // still take effect for what follows.
        while (currentStuffIndex < p_tb_stuffCount)
        {
            if (p_tb_stuff[currentStuffIndex] >= 0)
            {
                int currentY = p_tb_stuff[currentStuffIndex + 3] - tempLine;
                // A string is drawn when its bottom is below the box top and its top is no lower
                // than the box height; y is relative to the pixel scroll.
                if (currentY > -p_tb_stuff[currentStuffIndex + 5] && currentY <= p_tb_boxSizeHeight)
                {
                    currentY += boxY;
                    int currentX = boxX + p_tb_stuff[currentStuffIndex + 2];
                    int beginPos = p_tb_stuff[currentStuffIndex];
                    CyrerioString infoString = p_tb_text.substring(beginPos, beginPos + p_tb_stuff[currentStuffIndex + 1]);
                    gfx_drawString(font, infoString, currentX, currentY, TalteVan.ANCHOR_LEFT | TalteVan.ANCHOR_TOP);
                    infoString = null;
                }
                else if (currentY >= 0)
                {
                    // The first string found below the box ends the loop, since layout appends
                    // strings line by line downward.
                    break;
                }

                currentStuffIndex += 6;
            }
            else
            {
                // Markers hold -(n + 1) for font n and -(n + 1 + 16383) for colour n, so
                // subtracting gives n or n + 16383. Font 0 means the base font and colour 0 the
                // saved colour.
                currentColor = -p_tb_stuff[currentStuffIndex] - 1;
                if (currentColor < 16383)
                {
                    font = (currentColor == 0) ? currentMainFont : tbi_getFont(p_tb_currenBoxId, currentColor);
                }
                else
                {
                    currentColor -= 16383;
                    gfx_setColor(currentColor == 0 ? savedcolor : tbi_getFontColor(p_tb_currenBoxId, currentColor));
                }
                ++currentStuffIndex;
            }
        }

        for (int i = 0; i < p_tb_imageCount; i += 4) // draw images
        {
            int imageY = p_tb_images[i + 2] - tempLine;
            // Images are culled the same way; the first image found below the box stops the loop.
            if (imageY >= -p_tb_images[i + 3] && imageY < p_tb_boxSizeHeight)
            {
                int imageX = boxX + p_tb_images[i + 1];
                tbi_drawImage(p_tb_currenBoxId, p_tb_images[i], imageX, imageY + boxY);
            }
            else if (imageY >= 0)
            {
                break;
            }
        }
        // Restores the caller's clip and colour, which the markers may have changed.
        gfx_setClip(clip_x, clip_y, clip_w, clip_h);
        gfx_setColor(savedcolor);
    }
    
    public void p_tb_makeBordered(int font, CyrerioString text, int x, int y, int width, int height, int borderWidth, int borderHeight, int crop, bool backup)
    {
        // Layout uses the inner size, the box minus a border on each side; the border fields then
        // start as the inner rectangle.
        p_tb_make(font, text, width - (borderWidth << 1), height - (borderHeight << 1), backup);
        p_tbBorderX = x + borderWidth;
        p_tbBorderY = y + borderHeight;
        p_tbBorderWidth = width - (borderWidth << 1);
        p_tbBorderHeight = height - (borderHeight << 1);
        p_tbTextX = p_tbBorderX;
        p_tbTextY = p_tbBorderY;

        debug_text("p_tbTextY right now 1: " + p_tbTextY);
        int textHeight = p_tb_stuffHeight;
        debug_text("border " + p_tbBorderHeight);
        debug_text("text " + textHeight);

        // Y align
        if (textHeight < p_tbBorderHeight)
        {
            // Text shorter than the inner box is centered vertically: inner 80 px with 50 px of
            // text moves the text down 15.
            p_tbTextY += ((p_tbBorderHeight - textHeight) >> 1);
        }
        debug_text("p_tbTextY right now 2: " + p_tbTextY);

        // Crop the box around the text
        if (crop != 0)
        {
            // Popup re-align
            if (tb_numPages == 1)
            {
                // Vertical crop applies only to single-page text. With inner 80 and text 50 the
                // spare is 30: bits 4 and 8 together shrink the box to 50 and move it down 15,
                // around the centered text.
                int extrabk = height - (borderHeight << 1) - textHeight;
                if ((crop & 4) > 0 && (crop & 8) > 0)
                {
                    p_tbBorderY += (extrabk >> 1);
                    p_tbBorderHeight -= extrabk;
                }
                else if ((crop & 4) > 0)
                {
                    // Bit 4 alone moves the text to the bottom of the inner box and shrinks the
                    // box to fit it.
                    p_tbTextY = (p_tbBorderY + p_tbBorderHeight - textHeight);
                    p_tbBorderY = p_tbTextY;
                    p_tbBorderHeight = textHeight;
                }
                else if ((crop & 8) > 0)
                {
                    // Bit 8 alone moves the text to the top and shrinks the box height to the text
                    // height.
                    p_tbTextY = p_tbBorderY;
                    p_tbBorderHeight = textHeight;
                }
            }

            // Horizontal crop uses the widest line: inner 180 and widest 120 leave 60. Bits 1 and
            // 2 move right by 30 and shrink to 120; bit 1 alone moves right 30 and shrinks to 150;
            // bit 2 alone shrinks to 150. p_tbTextX stays unchanged.
            int extraWidth = width - (borderWidth << 1) - p_tbMaxLineWidth;
            if ((crop & 1) > 0 && (crop & 2) > 0)
            {
                p_tbBorderX += (extraWidth >> 1);
                p_tbBorderWidth -= extraWidth;
            }
            else if ((crop & 1) > 0)
            {
                p_tbBorderX += (extraWidth >> 1);
                p_tbBorderWidth -= (extraWidth >> 1);
            }
            else if ((crop & 2) > 0)
            {
                p_tbBorderWidth -= (extraWidth >> 1);
            }
        }
        debug_text("p_tbTextY right now 3: " + p_tbTextY);
        // Adds the border back on every side, so the stored rectangle includes it: an inner width
        // of 120 with border 10 becomes 140.
        p_tbBorderX -= borderWidth;
        p_tbBorderY -= borderHeight;
        p_tbBorderWidth += (borderWidth << 1);
        p_tbBorderHeight += (borderHeight << 1);
        p_tbFont = font;

        // p_tb_make leaves p_tbCurrentLine at the last page start, so it is reset to show the text
        // from its first line.
        p_tbCurrentLine = 0;
        debug_text("p_tbTextY right now 4: " + p_tbTextY);
    }
}
