/*
 * Paints and drives the book-and-level selection screens, the extended menu rows, scroll and side
 * arrows and framed text boxes, and records level progress. Painters such as menu_paintArrows and
 * emi_paintScrollArrows draw an arrow and also store its touch hotspot and set a bit in
 * menu_arrowsVisible (1 up, 2 down, 4 left, 8 right), which the menu_isPointerOn and
 * emi_isPointerOn methods test against the last touch in p_touchdata. menu_next and menu_previous
 * act on whichever menu is on top of p_em_menuStack; for the book screen each step takes two
 * calls, one to start the slide and one, made by menu_paintNextBookSelection when the slide ends,
 * to commit it. Progress lives in fields such as menu_lastUnlockedBook and menu_lastUnlockedLevel
 * and is copied into p_options before cyrerio_saveOptions.
 */
using TalteVan;

namespace TalteVan {
    public partial class TalteVan {
	    /**
	    * emi_paintExtendedMenu
	    */
	    public void emi_paintExtendedMenu(int y, int elementid) {
		    sbyte heightExMenu = (sbyte)((emi_getTextboxBottomLimit()-emi_getTextboxTopLimit())/emi_getExtendedMenuHeight());
		    menu_elementLastY = y;
		    int width = 42+em_getCurrentMenuWidth();
		    int height = menu_getButtonHeight();
		    // The row whose id matches the current pointer entry is painted with button state 1,
		    // every other row with state 0.
		    if (elementid == p_em_currentMenuElements[p_em_currentMenuPointer]) {
			    menu_paintButton(150-(width>>1), y, width, height, 1);
		    } else {
			    menu_paintButton(150-(width>>1), y, width, height, 0);
		    }
		    menu_firstVisibleElement = false;
		    // Rows 6 and 8 get a suffix showing an on/off option: row 6 reads p_options[0], row 8
		    // reads p_options[1], and text 12 is appended when the option is 0, text 11 otherwise.
		    if(elementid == 6 || elementid == 8){
			    int tree = 0;
			    CyrerioString tmpString="";
			    switch(elementid){
			    case 8:
				    tree=p_options[1];
				    tmpString+=": ";
				    if(tree==0)tmpString+=(p_allTexts[12]);
				    else tmpString+=(p_allTexts[11]);
				    break;
			    case 6:
				    tree=p_options[0];
				    tmpString+=": ";
				    if(tree==0)tmpString+=(p_allTexts[12]);
				    else tmpString+=(p_allTexts[11]);
				    break;
			    }
			    // Label index comes from p_indexTable2 at 1250 + elementid*4 + 3, e.g. row 6 reads
			    // entry 1277; the y expression centres the font inside the row height, (rowHeight
			    // - fontHeight)/2 below y.
			    gfx_drawString(3, p_allTexts[p_indexTable2[1250+(elementid<<2)+3]]+tmpString,
					    150, y+((emi_getExtendedMenuHeight()-gfx_getFontHeight(3))>>1),
					    17);
		    } else {
			    gfx_drawString(3, p_allTexts[p_indexTable2[1250+(elementid<<2)+3]],
					    150, y+((emi_getExtendedMenuHeight()-gfx_getFontHeight(3))>>1),
					    17);
		    }
	    }
	    public void menu_paintBookSelection(int menu_currentBook) {
		    // Runs before the first-view check so the bobbing offset menu_bookAnimAddY is current;
		    // on a frame without a slide menu_animBook runs again below, so the angle advances by
		    // twice timedelta.
		    menu_animBook();
		    if (!firstBookView) {
			    gfx_drawImage(1151, 0, 233, 36, 0);
			    gfx_drawImage(1151, 0, 267, ANCHOR_LHCENTER, 5);
			    gfx_drawImage(1151, 300, 233, 40, 4);
			    gfx_drawImage(1151, 300, 267, 24, 2);
			    // Four books, 0 to 3: the left arrow shows only past book 0 and the right arrow
			    // only before book 3.
			    menu_paintArrows(0, menu_currentBook>0, menu_currentBook<(4-1), 26, 250, 3, 300-26, 250, 3);
		    }
		    // State 1 means a slide to the neighbouring book is in progress; that painter draws
		    // both books, so this method returns without drawing the still book.
		    if (menu_bookState == 1) {
			    menu_paintNextBookSelection(menu_currentBook, menu_paintBookSelectionDirection);
			    return;
		    }
		    menu_animBook();
		    // menu_bookAnimAddY is fixed point; >>21 gives half of the >>20 offset applied to the
		    // book image itself, so the side pieces move half as far as the book.
		    gfx_drawImage(1149, 150+(menu_bookAnimAddY>>21)+97-171, 250-(menu_bookAnimAddY>>21)-119, 24, 0); /* right side of a book */
		    gfx_drawImage(1150, 150+(menu_bookAnimAddY>>21)+97, 250-(menu_bookAnimAddY>>21)-119+247, 40, 0); /* right side of a book bottom */
		    gfx_drawImage(1138+menu_currentBook, 150+(menu_bookAnimAddX>>20), 250+(menu_bookAnimAddY>>20), ANCHOR_HVCENTER, 0); /* current "magazine" */
		    // A lock is drawn on the first view, on any book past the last unlocked one, or on
		    // every book while nothing has been unlocked yet (book 0, level 0).
		    if(firstBookView || (menu_lastUnlockedBook<menu_currentBook || (menu_lastUnlockedBook==0&&menu_lastUnlockedLevel==0))){
			    gfx_drawImage(IMAGE_LOCK, 247+(menu_bookAnimAddX>>20), 191+(menu_bookAnimAddY>>20), 8, 0); /* "lock" image */
			    gfx_drawImage(1143, 247+(menu_bookAnimAddX>>20), 191+(menu_bookAnimAddY>>20), 4, 0);
		    }
	    }
	    public void menu_paintNextBookSelection(int menu_currentBook, bool right){
		    int aa, bb, cc, h;
		    menu_bookAnimTimer += timedelta;
		    if(firstBookView)menu_bookAnimAddY=0;
		    // Pixels moved this frame, timedelta*300000/2^18; e.g. timedelta 16 gives 4800000>>18
		    // = 18 pixels.
		    int speed=timedelta*300*1000>>10>>8;
		    aa=menu_bookAnimAddY>>20;
		    bb=0;
		    if(right)menu_bookAnim+=speed;
		    else menu_bookAnim-=speed;
		    cc=menu_currentBook;
		    h=cc+(right?1:-1);
		    // Once the slide passes 299 pixels the step is committed through menu_next or
		    // menu_previous, which with menu_bookState 1 set the state back to 0 and move
		    // menu_selectedBook; the animation values reset and cc/h are recomputed from the new
		    // book.
		    if((AbsoluteValue(menu_bookAnim))>299){
			    if(right)menu_next();
			    else menu_previous();
			    menu_bookAnimAngle=0;
			    aa=0;
			    menu_bookAnim=0;
			    menu_bookAnimTimer=0;
			    cc=menu_selectedBook;
			    h=cc+(right?1:-1);
		    }
		    // Wraps the neighbour index over the four books: 4 becomes 0 and -1 becomes 3.
		    if(h==4)h=0;
		    else if(h<0)h=3;
		    if ((31+gfx_getFontHeight(3))<131 && menu_bookNameLen<300) {
			    // The current name moves left or right with menu_bookAnim%300; since C# % keeps
			    // the dividend's sign the offset runs from -299 to 299.
			    gfx_drawString(3, p_allTexts[119+cc], 150-menu_bookAnim%300, 31, 17);
		    }
		    if ((31+gfx_getFontHeight(3))<131 && menu_bookNameLen<300) {
			    gfx_drawString(3, p_allTexts[119+h],
					    150-menu_bookAnim%300+((right?1:-1)*300), 31, 17);
		    }
		    // The current book uses aa, its bobbing offset, while the incoming book uses bb, fixed
		    // at 0, so only the outgoing book bobs.
		    gfx_drawImage(1149, 150-menu_bookAnim%300+(menu_bookAnimAddX>>20)+97-171, 250+aa-119, 24, 0);
		    gfx_drawImage(1150, 150-menu_bookAnim%300+(menu_bookAnimAddX>>20)+97, 250+aa-119+247, 40, 0);

		    gfx_drawImage(1149, 150-menu_bookAnim%300+((right?1:-1)*300)+(menu_bookAnimAddX>>20)+97-171, 250+bb-119, 24, 0);
		    gfx_drawImage(1150, 150-menu_bookAnim%300+((right?1:-1)*300)+(menu_bookAnimAddX>>20)+97, 250+bb-119+247, 40, 0);

		    gfx_drawImage(1138+cc, 150-menu_bookAnim%300+(menu_bookAnimAddX>>20), 250+aa, ANCHOR_HVCENTER, 0);
		    // The neighbour is drawn one full 300-pixel step to the side the slide comes from, so
		    // both books move together.
		    gfx_drawImage(1138+h, 150-menu_bookAnim%300+((right?1:-1)*300)+(menu_bookAnimAddX>>20), 250+bb, ANCHOR_HVCENTER, 0);
		    if(firstBookView || (menu_lastUnlockedBook<cc || (menu_lastUnlockedBook==0&&menu_lastUnlockedLevel==0))){
			    gfx_drawImage(IMAGE_LOCK, 247-menu_bookAnim%300+(menu_bookAnimAddX>>20), 250+aa-59, 8, 0);
			    gfx_drawImage(1143, 247-menu_bookAnim%300+(menu_bookAnimAddX>>20), 250+aa-59+87-87, 4, 0);
		    }
		    if(firstBookView || (menu_lastUnlockedBook<h || (menu_lastUnlockedBook==0&&menu_lastUnlockedLevel==0))){
			    gfx_drawImage(IMAGE_LOCK, 247-menu_bookAnim%300+((right?1:-1)*300)+(menu_bookAnimAddX>>20), 250+bb-59, 8, 0);
			    gfx_drawImage(1143, 247-menu_bookAnim%300+((right?1:-1)*300)+(menu_bookAnimAddX>>20), 250+bb-59+87-87, 4, 0);
		    }
	    }
	    public void menu_animBook(){
		    if(firstBookView)return;
		    // Angle grows by timedelta until it reaches 1000 and is then frozen, so the bob
		    // settles at one position instead of looping.
		    if(menu_bookAnimAngle<1000)menu_bookAnimAngle+=timedelta;
		    // Table index is angle*64/360 masked to 0..511, e.g. angle 360 gives 64; the negated
		    // sample is shifted left 8, and painters shift right 20 or 21, a net scale of 1/4096
		    // or 1/8192.
		    menu_bookAnimAddY=(-sinTbl[((menu_bookAnimAngle<<6)/360)&511])<<8;
	    }
	    public void menu_paintBook(int lpage, int rpage, int menu_currentPage) {

		    gfx_drawImage(1144, menu_paint_book_position, 250, ANCHOR_HVCENTER, 0); /*point*/

		    gfx_drawImage(1145, menu_paint_book_position-85, 250, 10, 0); /* left side of a book */

		    gfx_drawImage(1148, menu_paint_book_position, 365, 17, 0); /* left side of a book bottomr */

		    gfx_drawImage(1146, menu_paint_book_position-85-171, 135, 24, 0); /* right side of a book */

		    gfx_drawImage(1147, menu_paint_book_position-171, 365, 17, 0); /* right side of a book bottom */
		    int star_y=164;
		    // Levels below menu_lastUnlockedLevel are finished and get a star picture: 1135 for
		    // level 0, 1137 for levels 5 and 10, 1136 for the rest; the current or locked level
		    // gets 1152.
		    if (menu_selectedLevel < menu_lastUnlockedLevel) {
			    if (menu_selectedLevel == 0) {
				    gfx_drawImage(1135, menu_paint_book_position, star_y, 17, 0);
			    } else if (menu_selectedLevel == 10) {
				    gfx_drawImage(1137, menu_paint_book_position, star_y, 17, 0);
			    } else if (menu_selectedLevel == 5) {
				    gfx_drawImage(1137, menu_paint_book_position, star_y, 17, 0);
			    } else {
				    gfx_drawImage(1136, menu_paint_book_position, star_y, 17, 0);
			    }
			    return;
		    }
		    gfx_drawImage(1152, menu_paint_book_position, star_y, 17, 0);
		    return;
	    }
	    public void menu_paintBookLevelSelection(int current_Level) {
		    bool l = false;
		    bool r = false;
		    // Levels run 0 to 10, so the left arrow needs a level above 0 and the right arrow one
		    // below 10.
		    if (menu_selectedLevel > 0){
			    l = true;
		    }
		    if (menu_selectedLevel < 10) {
			    r = true;
		    }
		    // With the page centred the arrows sit outside the 300-pixel width (-30 and 330);
		    // otherwise 56 pixels inside each edge.
		    if(menu_paint_book_page_center){
			    menu_paintArrows(0, l, r, -30, 251, 10, 300+30, 251, 6);
		    }else{
			    menu_paintArrows(0, l, r, 56, 251, 10, 300-56, 251, 6);
		    }
	    }
	    public void menu_next() {
		    // Menu id on top of the stack, or 0 when the menu system is not set up or the stack is
		    // empty; the same expression recurs across this class.
		    int menu=p_game_menuInited&&p_em_stackPos>=0?p_em_menuStack[p_em_stackPos]:0;
		    switch (menu) {
		    case 9:
			    if (menu_selectedLevel < 10) {
				    menu_selectedLevel++;
				    // Scrolls the visible level window only while the selection is in the middle
				    // band; e.g. with menu_middleVisibleLevel 2, new levels 3 to 8 move the window
				    // and the ends do not.
				    if (menu_selectedLevel > menu_middleVisibleLevel
						    && menu_selectedLevel < (11 - menu_middleVisibleLevel)) {
					    menu_firstVisibleLevel++;
				    }
				    // Game type follows the level: level 0 gives 0, multiples of 5 give 2, other
				    // levels give 1.
				    if (menu_selectedLevel == 0) {
					    menu_lastUnlockedGame = 0;
				    } else if (menu_selectedLevel % 5 == 0) {
					    menu_lastUnlockedGame = 2;
				    } else {
					    menu_lastUnlockedGame = 1;
				    }
			    }
			    return;
		    case 18:
			    // First call only starts the slide animation; the second call, made when the slide
			    // ends, clears the state and advances the book, wrapping 3 to 0.
			    if (menu_bookState == 0) {
				    menu_bookState = 1;
				    return;
			    }
			    menu_bookState = 0;
			    menu_selectedBook = (menu_selectedBook + 1) % 4;
			    return;
		    case 13: /* fall */
		    case 14:
		    case 15:
		    case 16:
		    case 17:
			    // Five help pages, 0 to 4, wrapping; text 101+page becomes the body and 96+page
			    // the header.
			    menu_helpPage = (menu_helpPage + 1) % 5;
			    setTextboxWithHeader(p_allTexts[101+menu_helpPage], (96 + menu_helpPage));
			    break;
		    case 20:
			    // (page + 1) % 1 is always 0, so this menu shows only page 0; the outro below
			    // behaves the same.
			    menu_storyPage = (menu_storyPage + 1) % 1;
			    strHeader=p_allTexts[71+menu_storyPage];
			    setTextboxWithHeader(strHeader, 72+menu_storyPage);
			    break;
		    case 12:
			    menu_outroPage = (menu_outroPage + 1) % 1;
			    strHeader=p_allTexts[73+menu_outroPage];
			    setTextboxWithHeader(strHeader, (74+menu_outroPage));
			    break;
		    case 19:
			    // Fourteen trophies wrap 0 to 13; the header reads text 118 plus a counter such as
			    // "3/14", and bit n of int option 12 picks description 55+n when set and 41+n when
			    // clear.
			    menu_selectedTrophy = (menu_selectedTrophy + 1) % 14;
			    strHeader=(p_allTexts[118]+" "+""+(menu_selectedTrophy+1)+"/"+14);
			    if((cyrerio_getIntOption(12)&(1<<menu_selectedTrophy))==0){
				    setTextboxWithHeader(strHeader, (41+menu_selectedTrophy));
			    } else {
				    setTextboxWithHeader(strHeader, (55+menu_selectedTrophy));
			    }
			    break;
		    }
	    }

	    public void menu_previous() {
		    int menu=p_game_menuInited&&p_em_stackPos>=0?p_em_menuStack[p_em_stackPos]:0;
		    switch (menu) {
		    case 9:
			    if (menu_selectedLevel > 0) {
				    menu_selectedLevel--;
				    // Mirror of the band in menu_next: with menu_middleVisibleLevel 2, moving down
				    // to levels 2 to 7 scrolls the window back, undoing each earlier increment.
				    if (menu_selectedLevel >= menu_middleVisibleLevel
						    && menu_selectedLevel < (11 - menu_middleVisibleLevel-1)) {
					    menu_firstVisibleLevel--;
				    }
				    if (menu_selectedLevel == 0) {
					    menu_lastUnlockedGame = 0;
				    } else if (menu_selectedLevel % 5 == 0) {
					    menu_lastUnlockedGame = 2;
				    } else {
					    menu_lastUnlockedGame = 1;
				    }
			    }
			    return;
		    case 18:
			    if (menu_bookState == 0) {
				    menu_bookState = 1;
				    return;
			    }
			    menu_bookState = 0;
			    // Same two-call slide as menu_next; going below 0 wraps to book 3.
			    menu_selectedBook = --menu_selectedBook < 0 ? (4-1) : menu_selectedBook;
			    return;
		    case 13: /* fall */
		    case 14:
		    case 15:
		    case 16:
		    case 17:
			    menu_helpPage = --menu_helpPage < 0 ? 4 : menu_helpPage;
			    setTextboxWithHeader(p_allTexts[101+menu_helpPage], 96 + menu_helpPage);
			    break;
		    case 20:
			    menu_storyPage = --menu_storyPage < 0 ? 0 : menu_storyPage;
			    strHeader=p_allTexts[71+menu_storyPage];
			    setTextboxWithHeader(strHeader, 72+menu_storyPage);
			    break;
		    case 12:
			    menu_outroPage = --menu_outroPage < 0 ? 0 : menu_outroPage;
			    strHeader=p_allTexts[73+menu_outroPage];
			    setTextboxWithHeader(strHeader, 74+menu_outroPage);
			    break;
		    case 19:
			    menu_selectedTrophy = --menu_selectedTrophy < 0 ? (14-1) : menu_selectedTrophy;
			    strHeader=(p_allTexts[118]+" "+""+(menu_selectedTrophy+1)+"/"+14);
			    if((cyrerio_getIntOption(12)&(1<<menu_selectedTrophy))==0){
				    setTextboxWithHeader(strHeader, 41+menu_selectedTrophy);
			    } else {
				    setTextboxWithHeader(strHeader, 55+menu_selectedTrophy);
			    }
			    break;
		    }
	    }
	    public void intro_stateSetState(int state) {
		    intro_state = state;
		    // States 0 to 2 restart intro_timer; 2 also starts the text box scrolling in, and 3
		    // starts it scrolling out from position 0 while leaving intro_timer alone. Other
		    // values are stored with no side effect.
		    switch (intro_state) {
		    case 0:
			    intro_timer = 0;
			    break;
		    case 1:
			    intro_timer = 0;
			    break;
		    case 2:
			    intro_timer = 0;
			    menu_textboxAnim = true;
			    menu_textboxScrollin = true;
			    break;
		    case 3:
			    menu_textboxAnim = true;
			    menu_textboxScrollin = false;
			    menu_textboxAnimPos = 0;
			    menu_textboxAnimTimer = 0;
			    break;
		    }
	    }
	    public void menu_saveProgress() {
		    // The highscore is written only for levels isM3Level accepts and only when game_score
		    // beats the stored score.
		    if (isM3Level(menu_selectedLevel) && game_score>getLevelHighscore(menu_selectedBook, menu_selectedLevel)) {
			    setLevelHighscore(menu_selectedBook, getNumM3Level(menu_selectedLevel), game_score);
		    }
		    menu_gameEvent = 0;
		    // Only finishing the furthest unlocked level unlocks the next one; replaying an
		    // earlier level changes nothing but the score.
		    if (menu_selectedLevel == menu_lastUnlockedLevel) {
			    menu_lastUnlockedLevel++;
			    if(menu_lastUnlockedLevel==0){
				    menu_lastUnlockedGame=0;
			    }else if(menu_lastUnlockedLevel%5==0){
				    menu_lastUnlockedGame=2;
			    }else{
				    menu_lastUnlockedGame=1;
			    }
			    // A book holds 11 levels; e.g. finishing level 10 raises menu_lastUnlockedLevel to
			    // 11, which opens the next book from level 0 and sets event 1.
			    if(menu_lastUnlockedLevel+1>11){
				    menu_lastUnlockedBook++;
				    menu_lastUnlockedLevel=0;
				    menu_selectedLevel=0;
				    menu_firstVisibleLevel=0;
				    menu_lastUnlockedGame=0;
				    menu_gameEvent = 1;
				    // The book count stops at 4, with event 2 marking that all books are done.
				    if(menu_lastUnlockedBook+1>4){
					    menu_lastUnlockedBook=4;
					    menu_gameEvent = 2;
				    }
			    }
			    p_options[5]=(sbyte)menu_lastUnlockedBook;
			    p_options[6]=(sbyte)menu_lastUnlockedLevel;
			    p_options[9]=(sbyte)menu_lastUnlockedGame;
		    }
		    // Options are saved on every call, whether or not anything was unlocked.
		    cyrerio_saveOptions();
	    }

	    public void menu_paintArrows(int type, bool left, bool right, int x1, int y1, int anchor1, int x2, int y2, int anchor2) {
		    // Type 1 uses image 77 with 9-pixel hotspot shifts; other types use image 2 with
		    // 15-pixel shifts, except the left arrow with anchor 6, which shifts by 9. The stored
		    // positions are what the pointer tests compare against.
		    if (type == 1) {
			    if (left) {
				    gfx_drawImage(77, x1, y1, anchor1, 0);
				    menu_arrowLeftPosX = x1;
				    menu_arrowLeftPosY = y1;
				    if(anchor1==6) {
					    menu_arrowLeftPosX+=9;
				    } else if(anchor1==10){
					    menu_arrowLeftPosX-=9;
				    }
				    menu_arrowsVisible |= 4;
			    }
			    if (right) {
				    gfx_drawImage(77, x2, y2, anchor2, 2);
				    menu_arrowRightPosX = x2;
				    menu_arrowRightPosY = y2;
				    if(anchor2==10) {
					    menu_arrowRightPosX-=9;
				    } else if(anchor2==6){
					    menu_arrowRightPosX+=9;
				    }
				    menu_arrowsVisible |= 8;
			    }
		    } else {
			    if (left) {
				    gfx_drawImage(2, x1, y1, anchor1, 0);
				    menu_arrowLeftPosX = x1;
				    menu_arrowLeftPosY = y1;
				    if(anchor1==6) {
					    menu_arrowLeftPosX+=9;
				    } else if(anchor1==10){
					    menu_arrowLeftPosX-=15;
				    }
				    menu_arrowsVisible |= 4;
			    }
			    if (right) {
				    gfx_drawImage(2, x2, y2, anchor2, 2);
				    menu_arrowRightPosX = x2;
				    menu_arrowRightPosY = y2;
				    if(anchor2==10) {
					    menu_arrowRightPosX-=15;
				    } else if(anchor2==6){
					    menu_arrowRightPosX+=15;
				    }
				    menu_arrowsVisible |= 8;
			    }
		    }
	    }

	    public bool menu_isPointerOnLeftArrow() {
		    // Hit when the touch starts within 15 pixels across and 17 down of the left arrow's
		    // hotspot; a rightward swipe of more than 14 pixels (upx - dnx) also counts, even with
		    // no arrow shown.
		    if(((menu_arrowsVisible&4))!=0 && AbsoluteValue(p_touchdata[p_mt_last].dnx-menu_arrowLeftPosX)<15 && AbsoluteValue(p_touchdata[p_mt_last].dny-menu_arrowLeftPosY)<17){
			    return true;
		    }
		    if ((p_touchdata[p_mt_last].upx - p_touchdata[p_mt_last].dnx) >14){
			    return true;
		    }
		    return false;
	    }

	    public bool menu_isPointerOnRightArrow() {
		    if((( (menu_arrowsVisible)&8))!=0 && AbsoluteValue(p_touchdata[p_mt_last].dnx-menu_arrowRightPosX)<15 && AbsoluteValue(p_touchdata[p_mt_last].dny-menu_arrowRightPosY)<17){
			    return true;
		    }
		    // A leftward swipe of more than 14 pixels counts as the right arrow, e.g. down at 200
		    // and up at 180.
		    if ((p_touchdata[p_mt_last].dnx - p_touchdata[p_mt_last].upx) >14){
			    return true;
		    }
		    return false;
	    }

	    public bool emi_isPointerOnUpArrow() {
		    // Unlike the side arrows this tests the release point, within 17 by 10 pixels, and
		    // clears the other arrow's pressed flag so only one arrow looks pressed.
		    if((((menu_arrowsVisible)&1))!=0 && AbsoluteValue(p_touchdata[p_mt_last].upx-menu_arrowUpPosX)<17 && AbsoluteValue(p_touchdata[p_mt_last].upy-menu_arrowUpPosY)<10){
			    menu_pointerOnArrowDown = false;
			    return true;
		    }
		    return false;
	    }

	    public bool emi_isPointerOnDownArrow() {
		    if((((menu_arrowsVisible)&2))!=0 && AbsoluteValue(p_touchdata[p_mt_last].upx-menu_arrowDownPosX)<17 && AbsoluteValue(p_touchdata[p_mt_last].upy-menu_arrowDownPosY)<10){
			    menu_pointerOnArrowUp = false;
			    return true;
		    }
		    return false;
	    }

	    public bool menu_isPointerOnBook() {
		    // Matches the book picture: 97 pixels either side of x 150 and 119 above or below y
		    // 250.
		    if(AbsoluteValue(p_touchdata[p_mt_last].dnx-150)<97 && AbsoluteValue(p_touchdata[p_mt_last].dny-(250))<119){
			    return true;
		    }
		    return false;
	    }

	    public void emi_paintScrollArrows(bool up, bool down) {
		    int im1 = 1;
		    int im2 = 1;
		    // Image 3 is the pressed look, shown while key 68 or 69 is held or the pointer flag
		    // for that arrow is set; image 1 otherwise.
		    if (cyrerio_isKey(68) || menu_pointerOnArrowUp) {
			    im1 = 3;
		    }
		    if (cyrerio_isKey(69) || menu_pointerOnArrowDown) {
			    im2 = 3;
		    }
		    // Three layouts: inside a popup text box, tight to the text limits for menus 0, 1, 2
		    // and 4, or 10 pixels outside the limits for the rest. Each stored hotspot sits 10
		    // pixels beyond the drawn anchor, away from the text.
		    if (textBoxVisible && (p_gameDisplay || !p_inGame)) {
			    if (up) {
				    gfx_drawImage(im1, 150, (popupY + 34), 33, 0);
				    menu_arrowUpPosX = 150;
				    menu_arrowUpPosY = popupY + 34-10;
				    menu_arrowsVisible |= 1;
			    }
			    if (down) {
				    gfx_drawImage(im2, 150, (popupY + popupHeight - 34), 17, 2);
				    menu_arrowDownPosX = 150;
				    menu_arrowDownPosY = popupY + popupHeight - 34+10;
				    menu_arrowsVisible |= 2;
			    }
		    } else if ((p_game_menuInited&&p_em_stackPos>=0?p_em_menuStack[p_em_stackPos]:0) == 0 ||
				    (p_game_menuInited&&p_em_stackPos>=0?p_em_menuStack[p_em_stackPos]:0) == 1 ||
				    (p_game_menuInited&&p_em_stackPos>=0?p_em_menuStack[p_em_stackPos]:0) == 2 || (p_game_menuInited&&p_em_stackPos>=0?p_em_menuStack[p_em_stackPos]:0) == 4) {
			    if (up) {
				    gfx_drawImage(im1, 150, emi_getTextboxTopLimit() - 7+menu_alignOffsetY, 33, 0);
				    menu_arrowUpPosX = 150;
				    menu_arrowUpPosY = emi_getTextboxTopLimit() - 10 - 7+menu_alignOffsetY;
				    menu_arrowsVisible |= 1;
			    }
			    if (down) {
				    gfx_drawImage(im2, 150, emi_getTextboxBottomLimit(), 17, 2);
				    menu_arrowDownPosX = 150;
				    menu_arrowDownPosY = emi_getTextboxBottomLimit()+10;
				    menu_arrowsVisible |= 2;
			    }
		    } else {
			    if (up) {
				    gfx_drawImage(im1, 150, (emi_getTextboxTopLimit()-10), 33, 0);
				    menu_arrowUpPosX = 150;
				    menu_arrowUpPosY = emi_getTextboxTopLimit() - 10-10;
				    menu_arrowsVisible |= 1;
			    }
			    if (down) {
				    gfx_drawImage(im2, 150, (emi_getTextboxBottomLimit()+10), 17, 2);
				    menu_arrowDownPosX = 150;
				    menu_arrowDownPosY = emi_getTextboxBottomLimit()+10+10;
				    menu_arrowsVisible |= 2;
			    }
		    }
	    }

	    /// <summary>
	    /// Maps a softkey text index to its icon image, or -1 when the text has no icon; the
	    /// pressed variant below uses the same keys.
	    /// </summary>
	    public int emi_getSoftkeyTextIcon(int textIndex) {
		    switch (textIndex) {
		    case 3:
		    case 6:
		    case 8:
		    case 11:
		    case 12:
			    return 19;

		    case 7:
		    case 10:
		    case 28:
			    return 16;
		    case 4:
		    case 9:
			    return 17;
		    case 127:
			    return 20;
		    case 126:
			    return 18;
		    case 108:
		    case 128:
			    return 21;
		    case 95:
			    return 15;
		    }
		    return -1;
	    }
	    public int emi_getSoftkeyTextIconPressed(int textIndex) {
		    switch (textIndex) {
		    case 3:
		    case 6:
		    case 8:
		    case 11:
		    case 12:
			    return 26;
		    case 7:
		    case 10:
		    case 28:
			    return 23;
		    case 4:
		    case 9:
			    return 24;
		    case 127:
			    return 27;
		    case 126:
			    return 25;
		    case 108:
		    case 128:
			    return 28;
		    case 95:
			    // Index 95 gives image 15 in both the normal and pressed tables.
			    return 15;
		    }
		    return -1;
	    }

	    public void menu_drawFrame(int x, int y, int width, int height, bool useVingette){
		    gfx_setColor(0x755837);
		    // Fills the inside, inset on each side by the size of image 32, before the border
		    // pieces are drawn over it.
		    gfx_fillRect(x+gfx_getImageWidth(32), y+gfx_getImageHeight(32), width-(gfx_getImageWidth(32)<<1), height-(gfx_getImageHeight(32)<<1));
		    int xx = 0;
		    int xx2 = 0;
		    /* top bar */
		    int endx = x + (width>>1) + gfx_getImageWidth(menu_frame_TOP);
		    // Top and bottom tiles are laid from both ends toward the middle until the left run
		    // passes the centre by one tile, so the two runs meet or overlap instead of needing
		    // the width to be a whole number of tiles.
		    for(xx = x+gfx_getImageWidth(menu_frame_TOP+4), xx2 = x + (width)-gfx_getImageWidth(menu_frame_TOP+5);
			    xx <= (endx); xx+=gfx_getImageWidth(menu_frame_TOP), xx2-=gfx_getImageWidth(menu_frame_TOP)) {
			    gfx_drawImage(menu_frame_TOP, xx, y, ANCHOR_LHCENTER, 0);
			    gfx_drawImage(menu_frame_TOP, xx2, y, ANCHOR_LHCENTER, 0);
			    gfx_drawImage(menu_frame_TOP+1, xx, y + height- gfx_getImageHeight(menu_frame_TOP+1), ANCHOR_LHCENTER, 0);
			    gfx_drawImage(menu_frame_TOP+1,  xx2, y + height- gfx_getImageHeight(menu_frame_TOP+1), ANCHOR_LHCENTER, 0);
		    }

		    /* side bar */
		    int yy=0;
		    int yy2=0;
		    int centery = y+(height>>1)+gfx_getImageHeight(menu_frame_TOP+2);
		    // Side tiles follow the same two-ended scheme vertically.
		    for(yy=y+gfx_getImageHeight(menu_frame_TOP+4), yy2 = (y + height- gfx_getImageHeight(menu_frame_TOP+5));
				    yy <= (centery); yy+=gfx_getImageHeight(menu_frame_TOP+2), yy2 -= gfx_getImageHeight(menu_frame_TOP+2)) {
			    gfx_drawImage(menu_frame_TOP+2, x, yy, ANCHOR_LHCENTER, 0);
			    gfx_drawImage(menu_frame_TOP+2, x, yy2, ANCHOR_LHCENTER, 0);
			    gfx_drawImage(menu_frame_TOP+3, x+width-gfx_getImageWidth(menu_frame_TOP+3), yy, ANCHOR_LHCENTER, 0);
			    gfx_drawImage(menu_frame_TOP+3, x+width-gfx_getImageWidth(menu_frame_TOP+3), yy2, ANCHOR_LHCENTER, 0);
		    }
		    // Corners go last so they cover the ends of the tiled runs.
		    gfx_drawImage(menu_frame_TOP+4,  x, y, ANCHOR_LHCENTER, 0);
		    gfx_drawImage(menu_frame_TOP+5,  x+width-gfx_getImageWidth(menu_frame_TOP+5), y, ANCHOR_LHCENTER, 0);
		    gfx_drawImage(menu_frame_TOP+6,  x,  y + height- gfx_getImageHeight(menu_frame_TOP+6), ANCHOR_LHCENTER, 0);
		    gfx_drawImage(menu_frame_TOP+7,  x+width-gfx_getImageWidth(menu_frame_TOP+7), y + height- gfx_getImageHeight(menu_frame_TOP+7), ANCHOR_LHCENTER, 0);

		    if(useVingette){
			    gfx_drawImage(SCP_CAT_USERINTERFACE,
					    x-9+width,y+9, 24, 1);
			    gfx_drawImage(SCP_CAT_USERINTERFACE,
					    x+9, (y-9+height), 36, 3);
			    // Two vignette corners are always drawn; the other two only on frames taller than
			    // 170 pixels.
			    if (height>170){
				    gfx_drawImage(SCP_CAT_USERINTERFACE,
						    x+9,(y+9), ANCHOR_LHCENTER, 0);
				    gfx_drawImage(SCP_CAT_USERINTERFACE,
						    (x-9+width), (y-9+height), 40, 2);
			    }
		    }
	    }
	    public void menu_setTextBox(CyrerioString text, int x, int y, int width, int height) {
		    debug_text("menu_setTextbox "+x+" " + y + " " + width + " " + height);
		    menu_popupWidth = width;
		    menu_popupHeight = height;
		    this.menu_popupX = x;
		    this.menu_popupY = y;
		    // Geometry is stored in the menu_popup fields first, since the bordered box is built
		    // from those fields.
		    p_tb_makeBordered(4, text, menu_popupX, menu_popupY, menu_popupWidth, menu_popupHeight, 9, 9,
				    12, true);
		    p_tb_handleInput(-1, true);
	    }

	    public int emi_getTextboxTopLimit() {
		    // A confirmation dialog overrides every menu with a fixed range, 166 to 334 with the
		    // bottom limit below.
		    if(p_em_confirming){
			    return 166;
		    }
		    switch ((p_game_menuInited&&p_em_stackPos>=0?p_em_menuStack[p_em_stackPos]:0)) {
		    case 3:
		    case 12:
		    case 13:
		    case 14:
		    case 15:
		    case 16:
		    case 17:
		    case 19:
		    case 20:
			    return (105+headerHeightAdd);
		    case 6:
		    case 7:
		    case 8:
			    return 105;
		    case 1:
		    case 4:
			    return (63+gfx_getFontHeight(5)+10);
		    }
		    // Outside the listed menus, being in game without the game display gives the lower
		    // in-game limit; otherwise the default is 31.
		    if(!p_gameDisplay && p_inGame) {
			    return (63+gfx_getFontHeight(5)+10);
		    }
		    return 31;
	    }

	    public int emi_getTextboxBottomLimit() {
		    if(p_em_confirming){
			    return 334;
		    }
		    switch ((p_game_menuInited&&p_em_stackPos>=0?p_em_menuStack[p_em_stackPos]:0)) {
		    case 3:
		    case 6:
		    case 7:
		    case 8:
		    case 12:
		    case 13:
		    case 14:
		    case 15:
		    case 16:
		    case 17:
		    case 19:
		    case 20:
			    return 398;
		    case 1:
		    case 4:
			    return 448;
		    }
		    if(!p_gameDisplay && p_inGame) {
			    return 461;
		    }
		    return 469;
	    }

	    public void menu_startPlaytime(){
		    menu_playtime = gametime;
	    }
	    public void menu_runGame(){
		    // Stores game type plus 5, the 1-based number getNumM3Level gives for the level, and
		    // the book, before any checks, so they change even when the launch is refused.
		    p_options[4] = (sbyte)(menu_lastUnlockedGame+5);
		    p_options[8] = (sbyte)(getNumM3Level(menu_selectedLevel)+1);
		    p_options[7] = (sbyte)(menu_selectedBook);
		    if(!customization_isUnlocked()){
			    // Without the unlock, book*8 + level number must not exceed 3; e.g. book 0 level
			    // number 4 gives 4 and is refused, and any book above 0 gives at least 8.
			    int id = (p_options[7]<<3)+p_options[8];
			    if(id>3){
				    initMessage(txt_stringParam(p_allTexts[117], ""+3, 1), -1);
				    return;
			    }
		    }
		    cyrerio_saveOptions();
		    p_em_gotoGame = true;
	    }

	    public void customization_gameUnlocked(){
		    // Entry 1257 is the label lookup paintExtendedMenu uses for row 1 (1250 + 1*4 + 3), so
		    // this swaps that row's text to 112.
		    p_indexTable2[1257] = 112;
	    }

	    public bool customization_isTrialCompleted(){
		    if(customization_isUnlocked()) {
			    return false;
		    }
		    // True only at exactly book*8 + level number 3, the last launch the check in
		    // menu_runGame allows.
		    if(((p_options[7]<<3)+p_options[8])==3){
			    return true;
		    }
		    return false;
	    }

	    public int tbi_getImageSize(int tbId, int id) {
		    // In menus 6 and 7 the size is the rendered width of a statistic in the 30 font; any
		    // other id leaves width 0.
		    if ((p_game_menuInited&&p_em_stackPos>=0?p_em_menuStack[p_em_stackPos]:0) == 6 ||
				    (p_game_menuInited&&p_em_stackPos>=0?p_em_menuStack[p_em_stackPos]:0) == 7) {
			    int width=0;
			    switch(id){
			    case 1:
				    // Int option 20 is divided by 1000 into seconds and shown as m:ss, e.g. 125000
				    // gives 125 and "2:05".
				    width = cyrerio_getIntOption(20)/1000;
				    width = gfx_stringWidth(FONT_COMIC_SANDS_30, width/60+":"+((width%60)<10 ? "0":"")+width%60 );
				    break;
			    case 2:
				    width = gfx_stringWidth(FONT_COMIC_SANDS_30, ""+game_longestChain);
				    break;
			    case 3:
				    width = gfx_stringWidth(FONT_COMIC_SANDS_30, txt_addThousandSeparator_s(game_timeBonus, p_allTexts[TEXT_COMMA]));
				    break;
			    case 4:
				    width = gfx_stringWidth(FONT_COMIC_SANDS_30, ""+game_tiles);
				    break;
			    case 5:
				    width = gfx_stringWidth(FONT_COMIC_SANDS_30, txt_addThousandSeparator_s(game_score, p_allTexts[TEXT_COMMA]));
				    break;
			    case 6:
				    width = gfx_stringWidth(FONT_COMIC_SANDS_30, txt_addThousandSeparator_s(getLevelHighscore(menu_selectedBook, menu_selectedLevel),p_allTexts[TEXT_COMMA]));
				    break;
			    }
			    // Width packed into the high 16 bits and height into the low 16; other menus get
			    // 65 by 64.
			    return (width<<16 | gfx_getFontHeight(FONT_COMIC_SANDS_30));
		    }
		    return ((65 << 16) | 64);
	    }
    }
}
