/*
 * Runs a stack-based menu system whose layout lives in the flat table p_indexTable2. Menu records
 * sit at 1154 plus an offset that is looked up at 1229 plus the menu id, and element records take
 * four entries each, starting at 1250. em_pushMenu and em_popMenu move along p_em_menuStack and
 * keep each level's cursor in p_em_pointerStack. Each move calls p_em_initCurrentMenu, which
 * rebuilds the visible elements, line count, scroll and cursor y for the menu on top.
 * menu_keyReleased turns touch releases into key presses, using the same bottom strip that
 * em_paintSoftkeys highlights and the hit tests in p_em_isPointerOnArrow. The customization
 * methods show or hide table elements depending on the marketplace unlock state.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace TalteVan
{
    public partial class TalteVan
    {
        //	functions
        public void menu_keyReleased(int k)
        {
            // Game-type menus (type 2) get every released key first, keyed by the menu id on top
            // of the stack; the pointer handling below still runs afterwards.
            if (p_em_currentMenuType == 2 && p_em_stackPos >= 0)
            {
                emi_gameMenu_keyReleased(k, p_em_menuStack[p_em_stackPos]);
            }
            // Only a tap counts: a release that follows a drag finds p_em_scrolled set, and the
            // flag is cleared at the end of this method so the next release is judged fresh.
            if (!p_em_scrolled && cyrerio_isKey(k, CYRERIO_POINTER_DOWN))
            {
                debug_text("POINTER RELEASED");
                // Up and down arrows are checked first for list menus (types 0 and 5) while no
                // textbox input mode is active. Each one sends a full press and release and then
                // returns, so the same tap can't also select an item.
                if (p_tb_inputHandleFlags == 0 && (p_em_currentMenuType == 0 || p_em_currentMenuType == 5) && p_em_currentMenuType != 2)
                {
                    if (emi_isPointerOnUpArrow())
                    {
                        debug_text("TRIGGER 5z");
                        mrp_keyPressed(58);
                        mrp_keyReleased(58);
                        return;
                    }
                    if (emi_isPointerOnDownArrow())
                    {
                        debug_text("TRIGGER 6z");
                        mrp_keyPressed(59);
                        mrp_keyReleased(59);
                        return;
                    }
                }
                // The bottom strip starts one font height above y 499. A tap there is handled as a
                // softkey tap when it isn't on a menu item, or when a confirmation is showing.
                if (p_touchdata[p_mt_last].upy > 499 - gfx_getFontHeight(3) && (!p_em_pointerSelect() || p_em_confirming))
                {
                    // A tap more than a font height left of CENTRAL_POINT_XPOS presses one code
                    // and a tap more than a font height right of it presses the other; a tap in
                    // between presses neither. Example: centre 160 and font height 20 leave 140 to
                    // 180 dead.
                    if (p_touchdata[p_mt_last].upx < CENTRAL_POINT_XPOS - gfx_getFontHeight(3))
                    {
                        debug_text("TRIGGER 1d");
                        mrp_keyPressed(62);
                    }
                    else if (p_touchdata[p_mt_last].upx > CENTRAL_POINT_XPOS + gfx_getFontHeight(3))
                    {
                        debug_text("TRIGGER 2d");
                        mrp_keyPressed(63);
                    }
                    if (p_tb_inputHandleFlags == 0 && p_em_currentMenuType != 2)
                    {
                        if (p_em_isPointerOnArrow(1))
                        {
                            debug_text("TRIGGER 3e");
                            mrp_keyPressed(61);
                        }
                        if (p_em_isPointerOnArrow(0))
                        {
                            debug_text("TRIGGER 4e");
                            mrp_keyPressed(60);
                        }
                    }
                }
                else if (p_em_isPointerOnArrow(1))
                {
                    debug_text("TRIGGER 3f");
                    mrp_keyPressed(61);
                }
                else if (p_em_isPointerOnArrow(0))
                {
                    debug_text("TRIGGER 4f");
                    mrp_keyPressed(60);
                }
                else if (!p_em_confirming)
                {
                    // A tap on an item of a list menu, as p_em_pointerSelect reports it, presses
                    // the code held in table entry 8 less 10 and returns, so the type-4 check
                    // below can't press it a second time.
                    if ((p_em_currentMenuType == 0 || p_em_currentMenuType == 5) && p_em_pointerSelect())
                    {
                        mrp_keyPressed(p_indexTable2[8] - 10);
                        return;
                    }
                }
                // Type 4 menus press that same code on any tap that gets this far, wherever it
                // lands.
                if (p_em_currentMenuType == 4)
                {
                    mrp_keyPressed(p_indexTable2[8] - 10);
                }
            }
            p_em_scrolled = false;
        }

        public void em_resetStack()
        {
            // -1 means an empty stack; em_isCustomizationActive and em_storeActiveElement treat a
            // negative position as no current menu.
            p_em_stackPos = -1;
        }

        public int em_getMenuType(int menuId)
        {
            // The table at 1229 maps a menu id to an offset into the menu records at 1154.
            int menuOffset = this.p_indexTable2[1229 + menuId];
            // Bit 15 (32768) of the type word is the customization flag that
            // em_isCustomizationActive reads; masking with -32769 clears it. Example: a stored
            // 32773 yields type 5.
            return (short)(this.p_indexTable2[1154 + menuOffset] & -32769);
        }

        public bool em_isCustomizationActive()
        {
            // Uses menu 0 until the game menu is inited, and also while the stack is empty.
            int num = this.p_indexTable2[1229 + ((!this.p_game_menuInited || this.p_em_stackPos < 0) ? 0 : p_em_menuStack[p_em_stackPos])];
            return (this.p_indexTable2[1154 + num] & 32768) != 0;
        }

        public TalteVan.CyrerioString em_getCurrentMenuText()
        {
            return p_em_currentMenuTextboxString;
        }

        public int em_getMenuLength(int menuId)
        {
            int menuOffset = this.p_indexTable2[1229 + menuId];
            int menuType = this.p_indexTable2[1154 + menuOffset];
            // Only list menus (types 0 and 5) have selectable elements; every other type reports
            // length 0.
            if (menuType != 5 && menuType != 0)
            {
                return 0;
            }
            int visibleCount = 0;
            // The record's third entry is the slot count, and the slots follow from index 3. A
            // slot counts unless it is -1 (empty) or its element's state entry, offset 2 of the
            // element record at 1250, equals 2.
            for (int i = 3; i < this.p_indexTable2[1154 + (menuOffset + 2)] + 3; i++)
            {
                int elementId = this.p_indexTable2[1154 + (menuOffset + i)];
                if (elementId != -1 && this.p_indexTable2[1250 + (elementId * 4 + 2)] != 2)
                {
                    visibleCount++;
                }
            }
            return visibleCount;
        }

        public int em_getMenuTopic(int menuId)
        {
            int menuOffset = this.p_indexTable2[1229 + menuId];
            // The record's second entry is the topic, a p_allTexts index that em_drawTopic draws;
            // p_em_isPointerOnArrow skips side hits when the topic is -1.
            return this.p_indexTable2[1154 + (menuOffset + 1)];
        }

        public int em_getMenuElementFromMenu(int menuId, int n)
        {
            int menuOffset = this.p_indexTable2[1229 + menuId];
            int menuType = this.p_indexTable2[1154 + menuOffset];
            int visibleCount = 0;
            for (int i = 3; i < this.p_indexTable2[1154 + (menuOffset + 2)] + 3; i++)
            {
                int elementId = this.p_indexTable2[1154 + (menuOffset + i)];
                if (elementId != -1 && this.p_indexTable2[1250 + (elementId * 4 + 2)] != 2)
                {
                    // n counts only the slots that em_getMenuLength counts, so it runs from 0 to
                    // length minus 1. Example: with slots [7, -1, 9 with state 2, 4], n 1 returns
                    // 4 and n 2 returns -1.
                    if (visibleCount == n)
                    {
                        return elementId;
                    }
                    visibleCount++;
                }
            }
            return -1;
        }

        public void p_em_initCurrentMenu()
        {
            // Reads the top of the stack, so p_em_stackPos must already point at a valid entry.
            int menuId = p_em_menuStack[p_em_stackPos];
            int menuOffset = this.p_indexTable2[1229 + menuId];
            this.p_em_currentMenuType = (short)(this.p_indexTable2[1154 + menuOffset] & -32769);
            this.p_em_currentMenuTopic = this.p_indexTable2[1154 + (menuOffset + 1)];
            this.p_em_currentMenuLength = 0;
            this.p_em_currentMenuScroll = 0;
            debug_text("init 0");
            p_tb_handleInput(0, false);
            // Line height is 15 until the main groups load, then the height of font 3; extended
            // menus (type 5) use their own row height. The zero check guards the division.
            int h = (!this.p_mainGroupsLoaded) ? 15 : gfx_getFontHeight(3);
            if (this.p_em_currentMenuType == 5) {
                h = emi_getExtendedMenuHeight();
            }
            if (h != 0) {
                this.p_em_maxLines = (emi_getTextboxBottomLimit() - emi_getTextboxTopLimit()) / h;
            }
            this.p_em_scroll = (this.p_em_origScroll = 0);
            this.p_em_scrolled = false;
            if (this.p_em_currentMenuPointer >= this.p_em_maxLines) {
                int h2 = (!this.p_mainGroupsLoaded) ? 15 : gfx_getFontHeight(3);
                if (this.p_em_currentMenuType == 5) {
                    h2 = emi_getExtendedMenuHeight();
                }
                // When the restored pointer lies below the first page, the pixel scroll is set so
                // the pointer sits on the last visible line, multiplied by 1024 through the 10-bit
                // shift. Example: pointer 10, 8 lines and height 20 give (10-8+1)*20<<10 = 61440.
                this.p_em_scroll = (this.p_em_currentMenuPointer - this.p_em_maxLines + 1) * h2 << 10;
            }
            while (this.p_em_currentMenuScroll > this.p_em_currentMenuPointer) {
                this.p_em_currentMenuScroll--;
            }
            while (this.p_em_currentMenuScroll + this.p_em_maxLines <= this.p_em_currentMenuPointer) {
                this.p_em_currentMenuScroll++;
            }
            // 1252 is element 0's state entry (1250 + 0*4 + 2). While the game is locked and menu
            // 0 is showing, it is set to 2, which leaves element 0 out of the list built below.
            if (!customization_isUnlocked()) {
                int num2 = (!this.p_game_menuInited || this.p_em_stackPos < 0) ? 0 : p_em_menuStack[p_em_stackPos];
                if (num2 == 0) {
                    this.p_indexTable2[1252] = 2;
                }
            }
            // 1332 is the state entry of element 20 (1250 + 20*4 + 2), the element that
            // customization_doAction turns into a purchase. It is hidden once the game is unlocked
            // and enabled while it is locked.
            if (customization_isUnlocked()) {
                this.p_indexTable2[1332] = 2;
            }
            else {
                this.p_indexTable2[1332] = 0;
            }
            // customization_isMakeSplash stores the menu id in customization_menuid before the
            // check.
            if (this.customization_isMakeSplash(menuId)) {
                return;
            }
            if (this.p_em_currentMenuType == 5) {
                this.p_em_maxLines = (emi_getTextboxBottomLimit() - emi_getTextboxTopLimit()) / emi_getExtendedMenuHeight();
            }
            else {
                this.p_em_maxLines = (emi_getTextboxBottomLimit() - emi_getTextboxTopLimit()) / ((!this.p_mainGroupsLoaded) ? 15 : gfx_getFontHeight(3));
            }
            debug_text("initcurrentmenu: menuid=" + menuId + ", index=" + menuOffset);
            // Visible elements are copied into p_em_currentMenuElements. The first one with state
            // 0 is remembered, so a pointer resting on an element with any other state can be
            // moved onto it.
            if (this.p_em_currentMenuType == 0 || this.p_em_currentMenuType == 5)
            {
                int firstEnabled = -1;
                for (int i = 3; i < this.p_indexTable2[1154 + (menuOffset + 2)] + 3; i++)
                {
                    int elementId = this.p_indexTable2[1154 + (menuOffset + i)];
                    if (elementId != -1 && this.p_indexTable2[1250 + (elementId * 4 + 2)] != 2)
                    {
                        this.p_em_currentMenuElements[this.p_em_currentMenuLength] = elementId;
                        if (firstEnabled == -1 && this.p_indexTable2[1250 + (elementId * 4 + 2)] == 0)
                        {
                            firstEnabled = this.p_em_currentMenuLength;
                        }
                        this.p_em_currentMenuLength++;
                    }
                }
                // If no visible element has state 0, firstEnabled stays -1 and the pointer is left
                // where it is.
                if (this.p_indexTable2[1250 + (this.p_em_currentMenuElements[this.p_em_currentMenuPointer] * 4 + 2)] != 0 && firstEnabled > -1)
                {
                    this.p_em_currentMenuPointer = firstEnabled;
                }
            }
            else if (this.p_em_currentMenuType == 1)
            {
                TalteVan.CyrerioString menuText = "";
                int elementCount = this.p_indexTable2[1154 + (menuOffset + 2)];
                int textIndex = this.p_indexTable2[1154 + (menuOffset + 3)];

                // Text menus take their text from the first slot, read as a p_allTexts index. Only
                // a one-slot record shows any text, and menu 3 gets text 111 appended after a
                // blank line.
                if (elementCount == 1)
                {
                    menuText = this.p_allTexts[textIndex];

                    if (menuId == 3)
                    {
                        menuText = menuText + "\n\n" + this.p_allTexts[111];
                    }
                }
                // The whole text goes into one bordered textbox between the textbox limits. The
                // menu length goes from 0 to 1, so the menu counts as a single entry.
                p_tb_makeBordered((p_mainGroupsLoaded ? 3 : 0), menuText, 42, emi_getTextboxTopLimit(), 216, emi_getTextboxBottomLimit() - emi_getTextboxTopLimit(), 0, 0, 12, false);
                p_tb_handleInput(-1, false);
                this.p_em_textboxCurrentLine = 0;
                this.p_em_currentMenuLength++;
            }
            else if (this.p_em_currentMenuType == 2)
            {
                emi_gameMenu_init(menuId);
            }
            // The cursor y is recomputed last, after the length, scroll and pointer are final.
            p_em_updateCursorY();
        }

        public void em_storeActiveElement(int id)
        {
            // Writes only while a menu is on the stack; em_popMenu restores the stored value when
            // it returns to this level.
            if (this.p_em_stackPos >= 0)
            {
                this.p_em_pointerStack[this.p_em_stackPos] = id;
            }
        }
        
        public void em_pushMenu(int menuid)
        {
            debug_text("push menu: " + menuid);
            if (this.p_em_stackPos >= 0)
            {
                // The cursor of the menu being covered is saved before the stack grows, so
                // em_popMenu can bring it back.
                this.p_em_pointerStack[this.p_em_stackPos] = this.p_em_currentMenuPointer;
            }
            this.p_em_stackPos++;
            this.p_em_menuStack[this.p_em_stackPos] = menuid;
            this.p_em_currentMenuPointer = 0;
            p_em_initCurrentMenu();
            // After init, all 160 options are copied into p_options_multioption, the working copy
            // that em_getSelectWidth and p_em_isPointerOnArrow read multi-option labels from.
            for (int i = 0; i < 160; i++)
            {
                this.p_options_multioption[i] = this.p_options[i];
            }
        }

        public void em_selectItem(int elId)
        {
            em_doAction(elId, 1);
        }
        public void em_back()
        {
            // Above the root the menu is popped. At the root, the element 5 action runs when
            // outside a game; inside a game only p_em_gotoGame is set.
            if (this.p_em_stackPos > 0)
            {
                em_popMenu();
                return;
            }
            if (!p_inGame)
            {
                em_doAction(5, 1);
                return;
            }
            p_em_gotoGame = true;
        }

        public void em_popMenu()
        {
            debug_text("********************* em_popMenu()");
            // Restores the pointer that em_pushMenu or em_storeActiveElement saved for the level
            // below, then rebuilds that menu.
            this.p_em_stackPos--;
            this.p_em_currentMenuPointer = this.p_em_pointerStack[this.p_em_stackPos];
            p_em_initCurrentMenu();
        }
        public int em_getElementPosition(int menuid, int elementid)
        {
            int menuOffset = this.p_indexTable2[1229 + menuid];
            // Positions are raw slot indexes that count empty and hidden slots, unlike the visible
            // index em_getMenuElementFromMenu takes. Returns -1 when the id isn't in the menu.
            for (int i = 0; i < p_indexTable2[1154 + (menuOffset + 2)]; i++)
            {
                if (p_indexTable2[1154 + (menuOffset + 3 + i)] == elementid)
                {
                    return i;
                }
            }
            debug_text("error menuelement " + elementid + " not found from menu " + menuid);
            return -1;
        }

        public int em_getElementAmount(int menuid)
        {
            int menuOffset = this.p_indexTable2[1229 + menuid];
            // Returns the raw slot count, including empty and hidden slots.
            return this.p_indexTable2[1154 + (menuOffset + 2)];
        }
        public int em_getElementIdAtPos(int menuid, int pos)
        {
            int menuOffset = this.p_indexTable2[1229 + menuid];
            // pos is a raw slot index, as em_getElementPosition returns it.
            return p_indexTable2[1154 + (menuOffset + pos + 3)];
        }

        public void em_insertElementToPosition(int menuid, int elementid, int pos)
        {
            debug_text("*******em_insertElementAtPosition:" + menuid + "," + elementid + "," + pos);
            int menuOffset = this.p_indexTable2[1229 + menuid];
            // Entries from pos onward shift one slot right, working from the end so nothing is
            // overwritten before it is copied. The slot count doesn't change, so the previous
            // content of the last slot is dropped. Example: slots [a, b, c, -1] and pos 1 give [a,
            // x, b, c].
            for (int i = this.p_indexTable2[1154 + (menuOffset + 2)] - 1; i > pos; i--)
            {
                this.p_indexTable2[1154 + (menuOffset + i + 3)] = this.p_indexTable2[1154 + (menuOffset + i + 2)];
            }
            this.p_indexTable2[1154 + (menuOffset + pos + 3)] = (short)elementid;
        }

        public void em_insertElement(int menuid, int elementid, int beforeElement)
        {
            debug_text("*******em_insertElement:" + menuid + "," + elementid + "," + beforeElement);
            // The new element takes beforeElement's position, and beforeElement moves one slot
            // right.
            this.em_insertElementToPosition(menuid, elementid, this.em_getElementPosition(menuid, beforeElement));
        }
        public void em_addElement(int menuid, int elementid, int afterElement)
        {
            debug_text("*******em_addElement:" + menuid + "," + elementid + "," + afterElement);
            int elementPosition = this.em_getElementPosition(menuid, afterElement);
            int menuOffset = this.p_indexTable2[1229 + menuid];
            debug_text("*******new beforeElement pos:" + (menuOffset + 4 + elementPosition));
            // The entry read is the slot just after afterElement (3 plus its position plus 1).
            // Inserting before it puts the new element right after afterElement. Example: slots
            // [a, b, c, -1] with afterElement a read b and give [a, x, b, c].
            this.em_insertElement(menuid, elementid, this.p_indexTable2[1154 + (menuOffset + 4 + elementPosition)]);
        }
        public void em_replaceElement(int menuId, int newId, int oldId)
        {
            int elementPosition = this.em_getElementPosition(menuId, oldId);
            int menuOffset = this.p_indexTable2[1229 + menuId];
            // The new id takes the old one's slot, so the order and count of the other elements
            // don't change.
            p_indexTable2[1154 + (menuOffset + 3 + elementPosition)] = (short)newId;
        }
        public void em_removeElement(int menuid, int elementid)
        {
            int elementPosition = this.em_getElementPosition(menuid, elementid);
            int menuOffset = this.p_indexTable2[1229 + menuid];
            int elementCount = this.p_indexTable2[1154 + (menuOffset + 2)];
            // Later entries shift one slot left and the freed last slot is set to -1. The count
            // entry doesn't change, so readers skip that slot as empty.
            for (int i = elementPosition; i < elementCount - 1; i++)
            {
                this.p_indexTable2[1154 + (menuOffset + i + 3)] = this.p_indexTable2[1154 + (menuOffset + i + 4)];
            }
            this.p_indexTable2[1154 + (menuOffset + elementCount + 3 - 1)] = -1;
        }
        public int em_getCurrentMenuElementHeight()
        {
            if (this.p_em_currentMenuType != 0 && this.p_em_currentMenuType != 5)
            {
                return 0;
            }
            int lineHeight = (!this.p_mainGroupsLoaded) ? 15 : gfx_getFontHeight(3);
            if (this.p_em_currentMenuType == 5) {
                lineHeight = emi_getExtendedMenuHeight();
            }
            return lineHeight;
        }

        public int em_getCurrentMenuHeight()
        {
            if (this.p_em_currentMenuType != 0 && this.p_em_currentMenuType != 5)
            {
                return 0;
            }
            int lineHeight = (!this.p_mainGroupsLoaded) ? 15 : gfx_getFontHeight(3);
            if (this.p_em_currentMenuType == 5) {
                lineHeight = emi_getExtendedMenuHeight();
            }
            // The height is the full list height, capped at the textbox area. Example: 12 lines of
            // 20 in a 200-pixel box give 200.
            int menuHeight = this.p_em_currentMenuLength * lineHeight;
            if (menuHeight > emi_getTextboxBottomLimit() - emi_getTextboxTopLimit())
            {
                menuHeight = emi_getTextboxBottomLimit() - emi_getTextboxTopLimit();
            }
            return menuHeight;
        }
        public int em_getCurrentMenuWidth()
        {
            if (this.p_em_currentMenuType != 0 && this.p_em_currentMenuType != 5)
            {
                return 0;
            }
            // em_getSelectWidth measures the element under p_em_currentMenuPointer, so the pointer
            // is stepped through every entry and then put back.
            int savedPointer = this.p_em_currentMenuPointer;
            int maxWidth = 0;
            for (int i = 0; i < this.p_em_currentMenuLength; i++)
            {
                this.p_em_currentMenuPointer = i;
                int itemWidth = this.em_getSelectWidth(3);
                if (itemWidth > maxWidth)
                {
                    maxWidth = itemWidth;
                }
            }
            this.p_em_currentMenuPointer = savedPointer;
            return maxWidth;
        }
        public int em_getSelectWidth(int font)
        {
            int result = 0;
            // An element record holds four entries from 1250: type, option index, state and text
            // index. The label comes from the text index entry.
            int elementOffset = this.p_em_currentMenuElements[p_em_currentMenuPointer] * 4;
            int optionIndex = this.p_indexTable2[1250 + (elementOffset + 1)];
            TalteVan.StringBuffer stringBuffer = new TalteVan.StringBuffer();
            stringBuffer.append(p_allTexts[p_indexTable2[1250 + (elementOffset + 3)]]);
            // Type 4 elements append text 11 or text 12, depending on whether their option is
            // non-zero. Type 6 elements append the multi-option text for the working copy of their
            // option.
            if (p_indexTable2[1250 + elementOffset] == 4)
            {
                stringBuffer.append(" : ");
                stringBuffer.append((p_options[optionIndex] != 0 ? p_allTexts[11] : p_allTexts[12]));
                result = gfx_stringWidth(font, stringBuffer.toString());
            }
            else if (p_indexTable2[1250 + elementOffset] == 6)
            {
                stringBuffer.append(" : ");
                stringBuffer.append(p_em_getMultiOptionText(p_em_currentMenuElements[p_em_currentMenuPointer], p_options_multioption[optionIndex]));
                result = gfx_stringWidth(font, stringBuffer.toString());
            }
            else
            {
                result = gfx_stringWidth(font, stringBuffer.toString());
            }
            stringBuffer = null;
            return result;
        }

        public TalteVan.CyrerioString p_em_getMultiOptionText(int elementid, int value)
        {
            return "";

        }
        public void p_em_setMultiOption(int elementid, int optionIndex, int value)
        {
        }
        public bool p_em_isPointerOnArrow(int n)
        {
            bool pointingLeft = false;
            bool pointingRight = false;
            bool pointingUp = false;
            bool pointingDown = false;
            // Side hits are tested only when the menu has a topic other than -1, the tap is above
            // the bottom strip and the current element is type 5 or 6.
            if (this.p_em_currentMenuTopic != -1)
            {
                int elementId = this.p_em_currentMenuElements[this.p_em_currentMenuPointer];
                int elementType = this.p_indexTable2[1250 + elementId * 4];
                int optionIndex = this.p_indexTable2[1250 + (elementId * 4 + 1)];
                if (this.p_touchdata[this.p_mt_last].upy <= 499 - gfx_getFontHeight(3))
                {
                    if (elementType == 5 || elementType == 6)
                    {
                        // halfWidth is half of the label width plus 7 pixels, because + binds
                        // tighter than >>. Example: a label 93 pixels wide gives 50.
                        int halfWidth = gfx_stringWidth(3, this.p_allTexts[this.p_indexTable2[1250 + (elementId * 4 + 3)]] + ((elementType == 6) ? (" : " + this.p_em_getMultiOptionText(elementId, this.p_options_multioption[optionIndex])) : "")) + ((elementType == 6) ? 1 : 1) + 2 + 4 >> 1;
                        int upx = this.p_touchdata[this.p_mt_last].upx;
                        // A left hit lies within half a font height, rounded up, outside the
                        // label's left edge; anything farther left misses. Example: centre 160,
                        // halfWidth 50 and font height 20 give the band 100 to 109.
                        pointingLeft = ((upx < CENTRAL_POINT_XPOS - halfWidth || upx < gfx_getFontHeight(3) + 1 >> 1) && !(upx < CENTRAL_POINT_XPOS - halfWidth - (gfx_getFontHeight(3) + 1 >> 1)));
                        // The right band mirrors the left one: 211 to 220 with the same numbers.
                        pointingRight = ((upx > CENTRAL_POINT_XPOS + halfWidth || upx > CANVAS_WIDTH - (gfx_getFontHeight(3) + 1 >> 1)) && !(upx > CENTRAL_POINT_XPOS + halfWidth + (gfx_getFontHeight(3) + 1 >> 1)));
                    }
                }
            }
            // Up and down hits lie in the bottom strip within half a line height of
            // CENTRAL_POINT_XPOS. They are split at the strip's midpoint, (CANVAS_HEIGHT + 499 -
            // font height) >> 1, and a tap exactly on that line counts as neither.
            if (this.p_touchdata[this.p_mt_last].upy > 499 - gfx_getFontHeight(3) && this.p_touchdata[this.p_mt_last].upx > CENTRAL_POINT_XPOS - (((!this.p_mainGroupsLoaded) ? 15 : gfx_getFontHeight(3)) >> 1) && this.p_touchdata[this.p_mt_last].upx < CENTRAL_POINT_XPOS + (((!this.p_mainGroupsLoaded) ? 15 : gfx_getFontHeight(3)) >> 1))
            {
                if (this.p_touchdata[this.p_mt_last].upy < CANVAS_HEIGHT + (499 - gfx_getFontHeight(3)) >> 1)
                {
                    pointingUp = true;
                }
                if (this.p_touchdata[this.p_mt_last].upy > CANVAS_HEIGHT + (499 - gfx_getFontHeight(3)) >> 1)
                {
                    pointingDown = true;
                }
            }
            // n picks the direction: 0 left, 1 right, 2 up, 3 down.
            if (n == 0 && pointingLeft)
            {
                return true;
            }
            if (n == 1 && pointingRight)
            {
                return true;
            }
            if (n == 2 && pointingUp)
            {
                return true;
            }
            if (n == 3 && pointingDown)
            {
                return true;
            }
            return false;
        }
        public void customization_preinit()
        {
            this.customization_menuid = -1;
            this.customization_initialStartElementTextIndex = -1;
            customization_preinitUnlock();
        }
        public bool customization_isKeyPressed(int k, int menuid)
        {
            return false;
        }
        public bool customization_doAction(int elementid, int action)
        {
            if (action == 1)
            {
                int num = elementid;
                if (num == 20)
                {
                    // Selecting element 20 opens the marketplace for the current menu (menu 0
                    // before the game menu is inited or while the stack is empty) and returns
                    // false. Every other element and action returns true.
                    customization_launchPurchase((this.p_game_menuInited && this.p_em_stackPos >= 0) ? p_em_menuStack[p_em_stackPos] : 0);
                    return false;
                }
                return true;
            }
            return true;
        }
        public void customization_keyPressedPurchaseSplash(int k, int menuId)
        {
            debug_text((TalteVan.CyrerioString)("customization_keyPressedPurchaseSplash k:" + k));
            // Key 69 scrolls down a line unless the textbox is on its last line, and key 68
            // scrolls up unless it is at the top; either key at its limit does nothing else.
            if (cyrerio_isKey(k, 69))
            {
                if (this.p_tbCurrentLine < this.p_tb_lineCount - 1)
                {
                    p_tb_changeLine(2);
                    return;
                }
            }
            else if (cyrerio_isKey(k, 68))
            {
                if (this.p_tbCurrentLine > 0 || this.p_tb_scroll > 0)
                {
                    p_tb_changeLine(4);
                    return;
                }
            }
            else
            {
                // Key 262155 is ignored and key 196616 opens the marketplace.
                if (cyrerio_isKey(k, 262155))
                {
                    return;
                }
                if (cyrerio_isKey(k, 196616))
                {
                    customization_launchPurchase(menuId);
                }
            }
        }
        public void customization_launchPurchase(int menuId)
        {
            // The thread polls Guide.IsVisible every 500 ms until the marketplace overlay closes,
            // and only then reads Guide.IsTrialMode for the unlock state.
            Guide.ShowMarketplace(PlayerIndex.One);
            while (Guide.IsVisible)
            {
                System.Threading.Thread.Sleep(500);
            }
            p_isUnlocked = !Guide.IsTrialMode;
            // The menu is rebuilt before customization_gameUnlocked runs, so the element states
            // that p_em_initCurrentMenu sets already match the new unlock state.
            this.p_em_initCurrentMenu();

            if (this.p_isUnlocked) {
                customization_gameUnlocked();
            }
        }
        public void customization_init()
        {
        }
        public bool customization_isMakeSplash(int menuid)
        {
            this.customization_menuid = menuid;
            return false;
        }
        public bool customization_isDrawSplash(int menuid)
        {
            return false;
        }
        public TalteVan.CyrerioString customization_stripQuotes(TalteVan.CyrerioString url)
        {
            // After a quote is removed the index steps back, because the next character has moved
            // into position i. Example: a""b becomes ab.
            for (int i = 0; i < url.length(); i++)
            {
                if (url.charAt(i) == '"')
                {
                    url = url.substring(0, i) + url.substring(i + 1);
                    i--;
                }
            }
            return url;
        }
        public bool customization_isCustomizationMenu(int currentMenuId)
        {
            return false;
        }
        public void p_customizationStuff()
        {
            debug_text((TalteVan.CyrerioString)"******************* p_customizationStuff()");
            customization_unlockInit();
            // 1257 is element 1's text index entry (1250 + 1*4 + 3). While the game is locked it
            // shows text 23; once unlocked, the label stored in
            // customization_initialStartElementTextIndex is put back.
            if (!customization_isUnlocked())
            {
                this.p_indexTable2[1257] = 23;
            }
            else
            {
                debug_text((TalteVan.CyrerioString)"******************* resetting start element label");
                this.p_indexTable2[1257] = this.customization_initialStartElementTextIndex;
            }
            customization_init();
            if (!customization_isUnlocked())
            {
                return;
            }
            debug_text((TalteVan.CyrerioString)"******************* activating disabled start element");
            // 1256 is element 1's state entry; setting it to 0 enables the element, and that
            // happens only once the game is unlocked.
            this.p_indexTable2[1256] = 0;
        }
        public void p_customizationUnlockMenus()
        {
            // Restores element 1's label without touching its state.
            this.p_indexTable2[1257] = this.customization_initialStartElementTextIndex;
        }

        public void p_em_updateCursorY()
        {
            if (this.p_em_currentMenuType == 0 || this.p_em_currentMenuType == 5)
            {
                int lineHeight = (!this.p_mainGroupsLoaded) ? 15 : gfx_getFontHeight(3);
                if (this.p_em_currentMenuType == 5)
                {
                    lineHeight = emi_getExtendedMenuHeight();
                }
                // The cursor y is the textbox top plus the pointer's row in the scrolled window,
                // and a list shorter than the box is centred. Example: top 100, pointer 5, scroll
                // 2 and height 20 give 160; with 3 lines in a 200-pixel box, 70 more is added.
                this.p_em_cursorY = emi_getTextboxTopLimit() + (this.p_em_currentMenuPointer - this.p_em_currentMenuScroll) * lineHeight;
                int menuHeight = this.p_em_currentMenuLength * lineHeight;
                if (menuHeight < emi_getTextboxBottomLimit() - emi_getTextboxTopLimit())
                {
                    this.p_em_cursorY += (emi_getTextboxBottomLimit() - emi_getTextboxTopLimit() - menuHeight >> 1);
                }
            }
            else
            {
                // -1 means no cursor; it is used for menus other than lists and while a
                // confirmation is showing.
                this.p_em_cursorY = -1;
            }
            if (this.p_em_confirming)
            {
                this.p_em_cursorY = -1;
            }
        }

        public void em_paintScrollArrows(bool up, bool down)
        {
            if (p_lb_fillScreen)
            {
                return;
            }
            emi_paintScrollArrows(up, down);
        }
        public void em_paintSideScrollArrows(bool left, bool right, int gap, int y)
        {
            if (p_lb_fillScreen)
            {
                return;
            }
            // The arrows are centred on the line that starts at y, and their width is half the
            // line height made odd. Example: a 20-pixel line gives halfHeight 10 and width 11.
            int centerY = y + (((!this.p_mainGroupsLoaded) ? 15 : gfx_getFontHeight(3)) >> 1);
            int halfHeight = (((!this.p_mainGroupsLoaded) ? 15 : gfx_getFontHeight(3)) >> 1);
            int halfGap = gap >> 1;
            int leftX = CENTRAL_POINT_XPOS - halfGap;
            int rightX = CENTRAL_POINT_XPOS + halfGap;
            int arrowWidth = ((halfHeight & 1) != 0) ? halfHeight : (halfHeight + 1);
            bool clamped = false;
            // An arrow that would leave the canvas is pulled inside the edge. Clamped arrows are
            // drawn only on cursorBlink frames, so they flash.
            if (leftX - arrowWidth < 0)
            {
                leftX = arrowWidth;
                clamped = true;
            }
            if (rightX + arrowWidth >= CANVAS_WIDTH)
            {
                rightX = CANVAS_WIDTH - arrowWidth;
                clamped = true;
            }
            if (!clamped || this.cursorBlink)
            {
                // Each arrow takes the pressed colour when the last touch is on it, by the same
                // test menu_keyReleased uses.
                gfx_setColor(this.p_em_isPointerOnArrow(0) ? 14725967 : 16762940);
                if (left)
                {
                    gfx_fillTriangle(leftX - 1, centerY - halfHeight, leftX - arrowWidth, centerY, leftX - 1, centerY + halfHeight);
                }
                gfx_setColor(this.p_em_isPointerOnArrow(1) ? 14725967 : 16762940);
                if (right)
                {
                    gfx_fillTriangle(rightX + 1, centerY - halfHeight, rightX + arrowWidth, centerY, rightX + 1, centerY + halfHeight);
                }
            }
        }
        public int p_em_getSoftkeyTextIconPressed(int textIndex)
        {
            return emi_getSoftkeyTextIconPressed(textIndex);
        }
        public int p_em_getSoftkeyTextIcon(int textIndex)
        {
            // Returns -1 (no icon) until the main groups are loaded, and otherwise whatever
            // emi_getSoftkeyTextIcon gives.
            if (!this.p_mainGroupsLoaded)
            {
                return -1;
            }
            int result = emi_getSoftkeyTextIcon(textIndex);
            if (result != -1)
            {
                return result;
            }
            return -1;
        }

        public void em_paintSoftkeys(int back_text_index, int select_text_index)
        {
            if (p_lb_fillScreen)
            {
                return;
            }
            // A softkey drawn as an icon has its text index set to -1, so its text isn't drawn as
            // well.
            if (p_em_paintSoftkeyIcon1(select_text_index))
            {
                select_text_index = -1;
            }
            if (p_em_paintSoftkeyIcon2(back_text_index))
            {
                back_text_index = -1;
            }
            gfx_setBackgroundColor(0);
            bool selectPressed = false;
            bool backPressed = false;
            // The highlight follows the last touch in the bottom strip, split a font height either
            // side of centre as in menu_keyReleased: the left side lights the select label and the
            // right side lights the back label.
            if (this.p_touchdata[this.p_mt_last].upy > 499 - gfx_getFontHeight(3) && this.p_touchdata[this.p_mt_last].upy < CANVAS_HEIGHT)
            {
                if (this.p_touchdata[this.p_mt_last].upx < CENTRAL_POINT_XPOS - gfx_getFontHeight(3))
                {
                    selectPressed = true;
                }
                else if (this.p_touchdata[this.p_mt_last].upx > CENTRAL_POINT_XPOS + gfx_getFontHeight(3))
                {
                    backPressed = true;
                }
            }
            gfx_setColor(16762940);
            if (selectPressed)
            {
                gfx_setColor(14725967);
            }
            if (select_text_index != -1)
            {
                // Labels use font 0 until the main groups load and font 3 after; select is drawn
                // at x 4 and back at x 296, both on y 499.
                gfx_drawString((!this.p_mainGroupsLoaded) ? 0 : 3, this.p_allTexts[select_text_index], 4, 499, 36);
            }
            gfx_setColor(16762940);
            if (backPressed)
            {
                gfx_setColor(14725967);
            }
            if (back_text_index != -1)
            {
                gfx_drawString((!this.p_mainGroupsLoaded) ? 0 : 3, this.p_allTexts[back_text_index], 296, 499, 40);
            }
        }
        public void em_drawTopic()
        {
            gfx_setBackgroundColor(0);
            gfx_setColor(15709851);
            // Draws the current topic text at CENTRAL_POINT_XPOS, y 16, using font 0 until the
            // main groups load.
            gfx_drawString((!this.p_mainGroupsLoaded) ? 0 : FONT_MENU_TITLE, this.p_allTexts[this.p_em_currentMenuTopic], CENTRAL_POINT_XPOS, 16, 17);
        }
    }
}
