/*
 * Handles text-box scrolling, bitmap-font text, sine/cosine tables, number formatting and the
 * intro and menu screens. Text-box line and page moves compare entries of p_tb_lines, shifted left
 * by 10, with p_tb_scroll, and hand the distance to p_tb_initSmoothScroll. The bitmap-font methods
 * read glyph lists, widths, offsets and image ids from the packed arrays p_indexTable1 and
 * p_indexTable2. p_bmfont_init must run first, because the lookups for characters below 128 read
 * the table it builds. emi_introStart loads the animation triples that the intro paint states
 * later draw.
 */
namespace TalteVan {
	using System;

	public partial class TalteVan {
		/// <summary>
		/// Direction 4 moves up one line and 2 moves down one line. Any other value scrolls back to
		/// the current line. The method returns false only when the line index is clamped at either
		/// end, and then it starts no scroll.
		/// </summary>
		public bool p_tb_changeLine(int direction) {
			// When moving up while the position sits inside a line, with bits below 1024 set and
			// no scroll running, it first snaps back to that line's start. Example: line start 5
			// and scroll 5*1024+300 give an offset of 300 and a scroll of -300.
			if (direction == 4 && (p_tb_scroll & 1023) != 0 && !p_tb_isScrolling()) {
				int offset = p_tb_scroll - (p_tb_lines[p_tbCurrentLine] << 10);
				p_tb_initSmoothScroll(250, -offset);
				return true;
			}

			if (direction == 2) {
				// tb_lScrollLine is the highest line index allowed. Going past it restores that
				// index and reports that nothing moved.
				if (++p_tbCurrentLine > tb_lScrollLine) {
					p_tbCurrentLine = tb_lScrollLine;
					return false;
				}
			}

			if (direction == 4) {
				if (--p_tbCurrentLine < 0) {
					p_tbCurrentLine = 0;
					return false;
				}
			}

			// The distance is the target minus the current position, both in 1024ths.
			p_tb_initSmoothScroll(250, (p_tb_lines[p_tbCurrentLine] << 10) - p_tb_scroll);

			return true;
		}

		/// <summary>
		/// Direction 1 pages down and direction 3 pages up. A page is p_tb_boxSizeHeight in the
		/// units of p_tb_lines. Any other direction returns false.
		/// </summary>
		public bool p_tb_changePage(int direction) {
			if (direction == 1) {
				for (int i = p_tbCurrentLine + 1; i < p_tb_realLineCount; i++) {
					// The loop stops at the first line that lies more than a box height below the
					// current one, or past tb_lScrollLine, then steps back to the last line that
					// fits. Example: lines at 0,10,20,30 with box 25 and current 0 stop at i=3 and
					// land on 2. If the next line alone is too far, it advances one so the page
					// still moves. If every remaining line fits, the loop ends and false is
					// returned with no scroll.
					if (p_tb_lines[i] - p_tb_lines[p_tbCurrentLine] > p_tb_boxSizeHeight || +i > tb_lScrollLine) {
						--i;

						if (p_tbCurrentLine != i) {
							p_tbCurrentLine = i;
						} else {
							++p_tbCurrentLine;
						}

						p_tb_initSmoothScroll(500, (p_tb_lines[p_tbCurrentLine] << 10) - p_tb_scroll);

						return true;
					}
				}
			}

			if (direction == 3) {
				if (p_tbCurrentLine == 0) {
					return false;
				}

				// Walks back from startLine until a line is more than a box height above it. It
				// then steps forward to the earliest line that still fits, or back one more if
				// that is startLine itself.
				int startLine = p_tbCurrentLine;
				while (+p_tbCurrentLine > 0) {
					--p_tbCurrentLine;

					if (p_tb_lines[startLine] - p_tb_lines[p_tbCurrentLine] > p_tb_boxSizeHeight) {

						++p_tbCurrentLine;

						if (+startLine == p_tbCurrentLine) {
							p_tbCurrentLine--;
						}

						p_tb_initSmoothScroll(500, (p_tb_lines[p_tbCurrentLine] << 10) - p_tb_scroll);

						return true;
					}
				}

				// Every earlier line fit within one box, so the page snaps to the top.
				p_tbCurrentLine = 0;
				p_tb_initSmoothScroll(500, (p_tb_lines[p_tbCurrentLine] << 10) - p_tb_scroll);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Moves the text origin to (x, y) and shifts the border by the same delta, so the border
		/// keeps its offset from the text.
		/// </summary>
		public void tb_setBorderedLocation(int x, int y) {
			int calculatedX = x - p_tbTextX;
			int calculatedY = y - p_tbTextY;
			p_tbTextX = x;
			p_tbTextY = y;
			p_tbBorderX += calculatedX;
			p_tbBorderY += calculatedY;
		}

		/// <summary>
		/// Casting to uint turns negative values into large ones, so p_unsigned_lt(c, 128) tests 0
		/// &lt;= c &lt; 128 in one compare.
		/// </summary>
		public bool p_unsigned_lt(int a, int b) {
			return (uint)a < (uint)b;
		}

		public bool p_unsigned_lte(int a, int b) {
			return (uint)a <= (uint)b;
		}

		public bool p_unsigned_gt(int a, int b) {
			return (uint)a > (uint)b;
		}

		public bool p_unsigned_gte(int a, int b) {
			return (uint)a >= (uint)b;
		}

		/// <summary>
		/// Builds a 4x128 table for fonts 3..6. Entries 39+(font-3) and 39+(font-2) of
		/// p_indexTable2 give the start and end of that font's character list, which begins at
		/// index 44. The slot is (font-3)*128 + char, so font 4 'A' (65) lands at 193. Unlisted
		/// characters stay 0, and a duplicated character keeps its later position.
		/// </summary>
		public void p_bmfont_init() {
			p_bmfont_charindextbl = new int[512];

			for (int j = 3; j < 7; j++) {
				for (int i = 0; i < p_indexTable2[39 + (j + 1 - 3)] - p_indexTable2[39 + (j - 3)]; i++) {
					int cval = p_indexTable2[44 + (p_indexTable2[39 + (j - 3)] + i)];

					if (p_unsigned_lt(cval, 128)) {
						p_bmfont_charindextbl[((j - 3) * 128) + cval] = i;
					}
				}
			}
		}

		public void p_bmfont_free() {
			p_bmfont_charindextbl = null;
		}

		/// <summary>
		/// fnt must be 3..6. Characters of 128 and above use the linear search.
		/// </summary>
		public int p_bmfont_getCharacterIndex(int fnt, char c) {
			if (!p_unsigned_lt(c, 128)) {
				return p_bmfont_characterIndex_slow(fnt, c);
			}

			return p_bmfont_charindextbl[((fnt - 3) * 128) + c];
		}

		/// <summary>
		/// Scans the font's character list. It returns 0 when the character is absent, the same
		/// result as an unlisted ASCII entry.
		/// </summary>
		public int p_bmfont_characterIndex_slow(int font, char c) {
			for (int j = 0; j < p_indexTable2[39 + (font + 1 - 3)] - p_indexTable2[39 + (font - 3)]; j++) {
				if (p_indexTable2[44 + (p_indexTable2[39 + (font - 3)] + j)] == c) {
					return j;
				}
			}

			return 0;
		}

		/// <summary>
		/// Adds per-glyph advance widths from p_indexTable1 at the font base
		/// p_indexTable2[24+(font-3)]. A null string logs a message and returns 0.
		/// </summary>
		public int p_bmfont_stringWidth(int font, CyrerioString s) {
			int result = 0;
			if (null == s) {
				debug_text("BAD stuff here");
				return result;
			}

			for (int i = 0; i < s.length(); i++) {
				int charIndex;

				if (p_unsigned_lt(s.charAt(i), 128)) {
					charIndex = p_bmfont_charindextbl[((font - 3) * 128) + s.charAt(i)];
				} else {
					charIndex = p_bmfont_characterIndex_slow(font, s.charAt(i));
				}

				result += p_indexTable1[p_indexTable2[24 + (font - 3)] + charIndex];
			}

			return result;
		}

		/// <summary>
		/// X offsets start at 1032 in p_indexTable1, with the per-font base taken from
		/// p_indexTable2[29+(font-3)].
		/// </summary>
		public int p_bmfont_getxoff(int font, int ci) {
			return p_indexTable1[1032 + (p_indexTable2[29 + (font - 3)] + ci)];
		}

		/// <summary>
		/// Y offsets start at 2064, with the per-font base taken from p_indexTable2[34+(font-3)].
		/// </summary>
		public int p_bmfont_getyoff(int font, int ci) {
			return p_indexTable1[2064 + (p_indexTable2[34 + (font - 3)] + ci)];
		}

		public int p_bmfont_getImage(int font, int ci) {
			return p_indexTable2[1367 + (p_indexTable2[1362 + (font - 3)] + ci)];
		}

		/// <summary>
		/// Uses the same lookups inline. Stored image ids are 1-based, so a value of 0 or less
		/// draws nothing, but the pen still advances by the glyph width.
		/// </summary>
		public void p_bmfont_drawString(int font, CyrerioString s, int x, int y) {
			for (int i = 0; i < s.length(); i++) {
				char c = s.charAt(i);

				int charIndex;

				if (p_unsigned_lt(c, 128)) {
					charIndex = p_bmfont_charindextbl[((font - 3) * 128) + c];
				} else {
					charIndex = p_bmfont_characterIndex_slow(font, c);
				}

				int imageId = p_indexTable2[1367 + (p_indexTable2[1362 + (font - 3)] + charIndex)];

				if (imageId > 0) {
					gfx_drawImage(imageId - 1, x + p_indexTable1[1032 + (p_indexTable2[29 + (font - 3)] + charIndex)], y +
						p_indexTable1[2064 + (p_indexTable2[34 + (font - 3)] + charIndex)], ANCHOR_LHCENTER, 0);
				}

				x += p_indexTable1[p_indexTable2[24 + (font - 3)] + charIndex];
			}
		}

		public int AbsoluteValue(int value) {
			if (value < 0) {
				return -value;
			}

			return value;
		}

		/// <summary>
		/// Creates the generator on first use. The mask keeps the result within 0..int.MaxValue.
		/// </summary>
		private int NextRandom() {
			if (rand_randomi == null) {
				rand_randomi = new Random();
			}

			return rand_randomi.Next() & 2147483647;
		}

		/// <summary>
		/// Builds 512 entries over a full circle in fixed point. The precision argument becomes a
		/// right shift from 2^30, so precision 14 shifts by 16 and 1073741824 becomes 16384. A sine
		/// table starts at offset 128, a quarter turn later than a cosine table.
		/// </summary>
		public short[] allocSinCosTable(int precision, bool sintbl) {
			short[] table = new short[512];

			precision = 30 - precision;

			int offset = sintbl ? 128 : 0;
			long previous = 1073741824L;
			long current = 1073660973L;
			table[offset] = (short)(previous >> precision);
			table[offset + 1] = (short)(current >> precision);

			// The multiplier 2147321946 is exactly twice the second seed. Each step therefore
			// computes next = 2*c*current - previous in 2^30 units, with c that seed. This fills
			// the first 128 entries after the offset.
			for (int i = 2; i < 128; i++) {
				long next = (current * 2147321946L >> 30) - previous;
				table[((offset + i) & 511)] = (short)(next >> precision);
				previous = current;
				current = next;
			}

			// Fills the next quarter with negated mirror images of the first. This must run before
			// the following loop, which reads those entries.
			for (int j = 127; j >= 0; j--) {
				table[(offset + 256 - j) & 511] = (short)(-table[(offset + j) & 511]);
			}

			// Fills the second half with the negated first half. Masking with 511 wraps indices
			// past the end.
			for (int k = 255; k > 0; k--) {
				table[(offset + 256 + k) & 511] = (short)(-table[(offset + k) & 511]);
			}

			return table;
		}

		/// <summary>
		/// Expects an optional '-' followed by digits. The first group holds sign + (digits % 3)
		/// characters. Example: "-1234567" has length 8 and sign 1, so i=2 and the result is "-1",
		/// "234", "567" joined by separators. "123456" starts with an empty group, and the i &gt;
		/// sign test keeps a separator from leading.
		/// </summary>
		public CyrerioString txt_addThousandSeparator_s(CyrerioString text, CyrerioString separator) {
			StringBuffer stringBuffer = new StringBuffer();

			int length = text.length();

			int sign = text.startsWith("-") ? 1 : 0;
			int i = sign + (length - sign) % 3;

			stringBuffer.append(text.substring(0, i));
			for (; +i < length; i += 3) {
				if (i > sign) {
					stringBuffer.append(separator);
				}

				stringBuffer.append(text.substring(i, i + 3));
			}

			CyrerioString result = stringBuffer.toString();
			return result;
		}

		public CyrerioString txt_addThousandSeparator_s(int value, CyrerioString separator) {
			return txt_addThousandSeparator_s("" + value, separator);
		}

		/// <summary>
		/// headerHeightAdd is the title font height minus 59, with a minimum of 8.
		/// </summary>
		public void emi_init() {
			introAnimData = null;

			charWidth = gfx_stringWidth(3, "a");
			headerHeightAdd = gfx_getFontHeight(FONT_MENU_TITLE) - 17 - 42;
			headerHeightAdd = (headerHeightAdd < 8) ? 8 : headerHeightAdd;
		}

		/// <summary>
		/// Element 11 exits the game and element 21 resets the game state. Element 9 clears option
		/// slots 5..159 and the save-games layer, then saves the options. Any other id does
		/// nothing.
		/// </summary>
		public void emi_gameAction(int elementID) {
			if (elementID == 11) {
				p_em_gotoGame = true;
				game_exit();
				return;
			}

			if (elementID == 21) {
				game_setState(0);
				p_em_gotoGame = true;
				return;
			}

			if (elementID == 9) {
				if (gameState == STATE_MESSAGE) {
					hideMessage();
				}

				p_options[OPT_MENU_SAVE_GAMES_LAYER] = 0;

				for (int i = 5; i <= 159; i++) {
					p_options[i] = 0;
				}

				cyrerio_saveOptions();
			}
		}

		/// <summary>
		/// The animation data holds triples of image, dx and dy. The clip strip restarts at x 0,
		/// moving right.
		/// </summary>
		public void emi_introStart() {
			playing = false;

			playMainTrack();
			introAnimData = p_getFile_int(1, 0, 136, null);
			introClipX = 0;
			introMove = 1;
		}

		/// <summary>
		/// Shift binds looser than multiply. With timedelta 40 the timer gains 1600&gt;&gt;4 = 100,
		/// and the position gains (12000000&gt;&gt;10)&gt;&gt;8 = 45. Scroll-out runs from 0 to
		/// -299, and scroll-in from 300 down to 1.
		/// </summary>
		public void menu_textboxAnimation() {
			menu_textboxAnimTimer += timedelta * 40 >> 4;
			menu_textboxAnimPos += (timedelta * 300 * 1000 >> 10) >> 8;

			if (AbsoluteValue(menu_textboxAnimPos) >= 300) {
				menu_textboxAnim = false;
			}

			menu_scrolloutPos = -(menu_textboxAnimPos % 300);
			menu_scrollinPos = -(menu_textboxAnimPos % 300) + 300;
		}

		public void introPaintStateGame(int addPosX) {
			gfx_drawImage(1124, 150 + addPosX, 250, ANCHOR_HVCENTER, 0);
			gfx_drawImage(1134, 150 + addPosX, 389, ANCHOR_HVCENTER, 0);
			// Only the 32-pixel strip at introClipX shows the animation frames.
			gfx_setClip(introClipX + addPosX, 0, 32, 500);

			int frame = 1;
			int drawX = 0;
			int drawY = 0;
			int stride = 3;

			// Skips the first and last triples. Each frame is drawn at (150+dx-121, 250+dy-121).
			for (; frame < introAnimData.Length / 3 - 1; frame++) {
				drawX = 150 + introAnimData[frame * stride + 1];
				drawY = 250 + introAnimData[frame * stride + 2];
				drawX -= 121;
				drawY -= 121;
				gfx_drawImage(introAnimData[frame * stride], drawX + addPosX, drawY, ANCHOR_LHCENTER, 0);
			}

			gfx_setClip(0, 0, CANVAS_WIDTH, CANVAS_HEIGHT);
		}

		public void emi_introPaint() {
			menu_paintBackground();

			// States advance 0, 1, 2, 3. States 0 and 1 show a full-screen image until more than
			// 3000 of accumulated timedelta has passed.
			switch (intro_state) {
				case 1: {
						gfx_setColor(16777215);
						gfx_fillRect(0, 0, CANVAS_WIDTH, CANVAS_HEIGHT);
						gfx_drawImage(1122, 150, 250, ANCHOR_HVCENTER, 0);
						intro_timer += timedelta;

						if (intro_timer > 3000) {
							intro_stateSetState(2);
							return;
						}

						break;

					}
				case 0: {
						gfx_setColor(0);

						gfx_fillRect(0, 0, CANVAS_WIDTH, CANVAS_HEIGHT);
						gfx_drawImage(IMG_INTRO_DORTMUND, 150, 250, ANCHOR_HVCENTER, 0);
						intro_timer += timedelta;

						if (intro_timer > 3000) {
							intro_stateSetState(1);
							return;
						}

						break;

					}

				case 2: {
						intro_timer += timedelta;

						if (menu_textboxAnim) {
							introPaintStateGame(menu_scrollinPos);
							menu_textboxAnimation();
						} else {
							introPaintStateGame(0);
						}

						if (intro_timer > 3000) {
							intro_stateSetState(3);
						}

						// The strip moves timedelta*8/40 per call and reverses direction once it
						// passes 300.
						introClipDelta = timedelta * 8 / 40;
						introClipX += introClipDelta * introMove;

						if (introClipX > 300) {
							introMove = -introMove;
							return;
						}

						break;

					}

				// Waits for the scroll-out animation, then sends a key press with code
				// p_indexTable2[8]-10.
				case 3: {
						if (menu_textboxAnim) {
							introPaintStateGame(menu_scrolloutPos);
							menu_textboxAnimation();
							return;
						}

						mrp_keyPressed(p_indexTable2[8] - 10);
						break;

					}
			}
		}

		public void emi_paintBackground() {
			menu_arrowsVisible = 0;
			menu_firstVisibleElement = true;
			isBookBackground = false;
			if (!p_gameDisplay && p_inGame) {
				isIngame = false;

				menu_paintBookBackground();

				// The menu id is the top of the stack when the menu is initialised and the stack
				// is not empty, and 0 otherwise.
				int currentMenu = (p_game_menuInited && p_em_stackPos >= 0) ? p_em_menuStack[p_em_stackPos] : 0;

				if (currentMenu == 2) {
					if (gfx_stringWidth(FONT_MENU_TITLE, p_allTexts[129]) > TXT_HEADER_WIDTH) {
						headerWidthAdd = gfx_stringWidth(FONT_MENU_TITLE, p_allTexts[129]) - TXT_HEADER_WIDTH;
					}

					// The shift applies to the sum, which centres the widened button on x 150.
					// headerWidthAdd keeps its previous value unless the title is wider than
					// TXT_HEADER_WIDTH.
					menu_paintButton(150 - (em_getCurrentMenuWidth() + headerWidthAdd >> 1), PARAG_START_Y, TXT_HEADER_WIDTH + headerWidthAdd,
						gfx_getFontHeight(FONT_MENU_TITLE), MENU_BUTTON_STATE_ACTIVE);

					if (((p_game_menuInited && p_em_stackPos >= 0) ? p_em_menuStack[p_em_stackPos] : 0) != 4) {
						gfx_drawString(FONT_MENU_TITLE, p_allTexts[p_em_currentMenuTopic], 150, 27 + (headerHeightAdd >> 1), 17);
					}
				}

			} else {
				menu_paintBackground();
			}

			int menuId = (p_game_menuInited && p_em_stackPos >= 0) ? p_em_menuStack[p_em_stackPos] : 0;

			switch (menuId) {
				case 3: {
						paintCorners();
						// Menu 3 resets both header adjustments before drawing its framed panel.
						headerWidthAdd = 0;

						headerHeightAdd = gfx_getFontHeight(FONT_MENU_TITLE) - 17 - 42;
						headerHeightAdd = ((headerHeightAdd < 8) ? 8 : headerHeightAdd);
						menu_paintButton(150 - (em_getCurrentMenuWidth() >> 1), PARAG_START_Y, TXT_HEADER_WIDTH, gfx_getFontHeight(FONT_MENU_TITLE), MENU_BUTTON_STATE_ACTIVE);
						gfx_drawString(FONT_MENU_TITLE, p_allTexts[p_em_currentMenuTopic], 150, PARAG_START_Y - (BUTTON_MIDDLE_PART_TITLE_HEIGHT + gfx_getFontHeight(FONT_MENU_TITLE) >> 1) +
							(gfx_getFontHeight(FONT_MENU_TITLE) >> 3) + (headerHeightAdd >> 1), 17);
						game_drawShadowFrame(FRAME_START_X, PARAG_START_Y + headerHeightAdd, FRAME_WIDTH, FRAME_HEIGHT - headerHeightAdd);
						menu_drawFrame(FRAME_START_X, PARAG_START_Y + headerHeightAdd, FRAME_WIDTH, FRAME_HEIGHT - headerHeightAdd, true);
						break;
					}

				case 1: {
						paintCorners();

						if (gfx_stringWidth(FONT_MENU_TITLE, p_allTexts[13]) > TXT_HEADER_WIDTH) {
							headerWidthAdd = gfx_stringWidth(FONT_MENU_TITLE, p_allTexts[13]) - TXT_HEADER_WIDTH;
						}
						menu_paintButton(150 - (em_getCurrentMenuWidth() + headerWidthAdd >> 1), PARAG_START_Y, TXT_HEADER_WIDTH + headerWidthAdd, gfx_getFontHeight(FONT_MENU_TITLE), MENU_BUTTON_STATE_ACTIVE);
						gfx_drawString(FONT_MENU_TITLE, p_allTexts[p_em_currentMenuTopic], 150, 27 + (headerHeightAdd >> 1), 17);
						break;
					}

				case 4: {
						paintCorners();

						if (gfx_stringWidth(FONT_MENU_TITLE, p_allTexts[106]) > TXT_HEADER_WIDTH) {
							headerWidthAdd = gfx_stringWidth(FONT_MENU_TITLE, p_allTexts[106]) - TXT_HEADER_WIDTH;
						}

						menu_paintButton(150 - (em_getCurrentMenuWidth() + headerWidthAdd >> 1), PARAG_START_Y, TXT_HEADER_WIDTH + headerWidthAdd,
							gfx_getFontHeight(FONT_MENU_TITLE), MENU_BUTTON_STATE_ACTIVE);
						gfx_drawString(FONT_MENU_TITLE, p_allTexts[106], 150, 27 + (headerHeightAdd >> 1), 17);
						break;

					}
				case 18: {
						menu_paintBookBackground();
						if (menu_bookState != 1) {
							// The level name is drawn only when it ends above y 131 and the widest
							// book name is within the width limit.
							if (CENTRAL_POINT_YPOS_MAP_NAME + gfx_getFontHeight(FONT_MENU_BOOK_LEVEL) < 131 && menu_bookNameLen < MENU_MAP_NAME_WIDTH_LIMIT) {
								gfx_drawString(FONT_MENU_BOOK_LEVEL, p_allTexts[LEVEL_NAME_STORY_2 + menu_selectedBook], CENTRAL_POINT_XPOS, CENTRAL_POINT_YPOS_MAP_NAME, 17);
							}

							if (menu_selectedBook > menu_lastUnlockedBook && !firstBookView &&
								369 + (gfx_getFontHeight(3) >> 1) + gfx_getFontHeight(3) < 500) {
								gfx_drawString(3, p_allTexts[123], 150, 369 + (gfx_getFontHeight(3) >> 1), 17);
							}
						}

						break;

					}
				case 6:
				case 7:
				case 8:
				case 9:
				case 11: {
						menu_paintBookBackground();
						break;

					}
				default:
					paintCorners();
					break;
			}

			// The confirm frame is drawn last, so it sits on top of every menu.
			if (p_em_confirming) {
				game_drawShadowFrame(FRAME_START_X, 166, FRAME_WIDTH, 168);
				menu_drawFrame(FRAME_START_X, 166, FRAME_WIDTH, 168, true);
			}
		}

		public void menu_paintBookBackground() {
			isBookBackground = true;

			// Tiles image 6 in 128-pixel steps until it covers the canvas.
			for (int x = 0; x < CANVAS_WIDTH; x += 128) {
				for (int y = 0; y < CANVAS_HEIGHT; y += 128) {
					gfx_drawImage(6, x, y, ANCHOR_LHCENTER, 0);
				}
			}
		}

		public void menu_paintBackground() {
			gfx_drawImage(5, 150, 250, ANCHOR_HVCENTER, 0);
		}

		/// <summary>
		/// Cases that set bodyTextId get a header and body through setTextboxWithHeader at the end.
		/// The other cases set their text box directly.
		/// </summary>
		public void emi_gameMenu_init(int menuID) {
			CyrerioString levelText = "";

			isTextboxWithHeader = false;

			headerWidthAdd = 0;
			popupCatV = 0;
			popupCatH = 0;

			CyrerioString textToSet = "";

			int bodyTextId = -1;

			switch (menuID) {
				case 19: {
						strHeader = p_allTexts[118] + " " + "" + (menu_selectedTrophy + 1) + "/" + 14;

						// Bit menu_selectedTrophy of option 12 chooses the body text: 41+n when
						// the bit is clear and TROPHY_START+n when it is set.
						if ((cyrerio_getIntOption(12) & (1 << menu_selectedTrophy)) == 0) {
							textToSet = strHeader;
							bodyTextId = 41 + menu_selectedTrophy;
						} else {
							textToSet = strHeader;
							bodyTextId = TROPHY_START + menu_selectedTrophy;
						}

						break;
					}

				case 11: {
						menu_setTextBox(p_allTexts[35], FRAME_START_X, FRAME_START_Y, FRAME_WIDTH, FRAME_HEIGHT);
						break;
					}

				case 6: {
						if (statsAnimCurr < 3) {
							statsAnimCurr = 1;
							statsAnimTimer = smoothtime;
						}

						levelText = txt_stringParam(p_allTexts[33], "" + currentLevel, 1);

						menu_setTextBox(levelText, PARAG_START_X, 86, PARAG_WIDTH, 330);
						break;
					}

				case 7: {
						if (statsAnimCurr == 4) {
							statsAnimTimer = smoothtime;
						}

						menu_textboxAnim = true;
						levelText = txt_stringParam(p_allTexts[34], "" + currentLevel, 1);
						menu_setTextBox(levelText, PARAG_START_X, 86, PARAG_WIDTH, 330);
						break;
					}

				case 8: {
						menu_textboxAnim = true;

						menu_selectedTrophy = 0;
						menu_setTextBox(p_allTexts[game_trophies[menu_selectedTrophy]], 21, 86, 258, 330);

						break;
					}

				case 12: {
						playMainTrack();

						menu_outroPage = 0;

						textToSet = p_allTexts[73 + menu_outroPage];
						bodyTextId = 74 + menu_outroPage;

						break;
					}

				case 20: {
						menu_lastUnlockedBook = p_options[5];
						menu_lastUnlockedLevel = p_options[6];
						menu_lastUnlockedGame = p_options[9];
						menu_storyPage = 0;

						// Any saved progress replaces this menu with menu 18. Otherwise the first
						// story page is shown.
						if (menu_lastUnlockedBook != 0 || menu_lastUnlockedLevel != 0 || menu_lastUnlockedGame != 0) {
							em_popMenu();
							em_pushMenu(18);
						} else {
							textToSet = p_allTexts[71 + menu_storyPage];
							bodyTextId = 72 + menu_storyPage;
						}

						break;
					}

				case 13: {
						menu_helpPage = 0;

						textToSet = p_allTexts[101];
						bodyTextId = 96;

						break;
					}

				case 14: {
						menu_helpPage = 1;

						textToSet = p_allTexts[102];
						bodyTextId = 97;
						break;
					}

				case 15: {
						menu_helpPage = 2;

						textToSet = p_allTexts[103];
						bodyTextId = 98;
						break;
					}

				case 16: {
						menu_helpPage = 3;

						textToSet = p_allTexts[104];
						bodyTextId = 99;
						break;
					}

				case 17: {
						menu_helpPage = 4;

						textToSet = p_allTexts[105];
						bodyTextId = 100;
						break;
					}

				case 18: {
						playMainTrack();

						// Records the widest of the four book names in font 3. menu_bookNameLen
						// only grows here.
						for (int i = 0; i < 4; i++) {
							if (menu_bookNameLen < gfx_stringWidth(3, p_allTexts[119 + i])) {
								menu_bookNameLen = gfx_stringWidth(3, p_allTexts[119 + i]);
							}
						}

						firstBookView = isTutorial(1);

						if (firstBookView) {
							menu_selectedBook = 3;
							menu_paintBookSelectionDirection = false;
						} else {
							if (menu_gameEvent == 1) {
								em_setSpecialStartMenu(18);
								menu_paintBookSelectionDirection = true;
								menu_next();
								setTutorial(TUTORIAL_M3_SSR);
								menu_gameEvent = 0;
							}
						}

						break;
					}

				case 9: {
						playMainTrack();

						// Forces the count odd and caps it at 11. For example 6 becomes 7 with a
						// middle of 3.
						menu_visibleLevelsNum += (menu_visibleLevelsNum % 2 != 0) ? 0 : 1;

						if (menu_visibleLevelsNum > 11) {
							menu_visibleLevelsNum = 11;
						}

						menu_middleVisibleLevel = menu_visibleLevelsNum >> 1;

						// Books before the last unlocked one open all 11 levels and game 3. Other
						// books read their unlock state from options 6 and 9.
						if (menu_selectedBook < menu_lastUnlockedBook) {
							menu_lastUnlockedLevel = 11;
							menu_lastUnlockedGame = 3;
						} else {
							menu_lastUnlockedLevel = p_options[6];
							menu_lastUnlockedGame = p_options[9];
						}

						if (menu_lastUnlockedLevel == 1) {
							setTutorial(4);
						}

						menu_selectedLevel = 0;
						menu_firstVisibleLevel = 0;

						// Calls menu_next once per unlocked level, starting from level 0, to move
						// the selection.
						for (int j = 0; j < menu_lastUnlockedLevel; j++) {
							menu_next();
						}

						if (menu_selectedLevel == 0) {
							menu_lastUnlockedGame = 0;
						} else {
							// A selected level that is a multiple of 5 sets game 2, and any other
							// nonzero level sets game 1.
							if (menu_selectedLevel % 5 == 0) {
								menu_lastUnlockedGame = 2;
							} else {

								menu_lastUnlockedGame = 1;
							}
						}
						break;
					}
			}

			if (bodyTextId != -1) {
				setTextboxWithHeader(textToSet, bodyTextId);
				return;
			}
		}
	}
}
