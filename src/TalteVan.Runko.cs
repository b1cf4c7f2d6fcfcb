/*
 * Runs the game's lifecycle and its menu engine on Windows Phone XNA, and wraps platform services
 * such as keyboard input, the marketplace, memory queries and trial mode. mrp_runkoMain feeds
 * mrp_runkoStep, a state machine that initializes subsystems, runs one frame at a time with either
 * game_logic or menu_logic, and tears everything down. Menu elements are described in
 * p_indexTable2 from index 1250 by four shorts each: type, parameter, a slot that must be 0 for
 * the row to be selectable, and a text index. menu_keyPressed turns keys into element actions
 * through em_doAction, em_confirm and p_em_runkoAction. Menu scroll values are pixels shifted left
 * by 10.
 */
using System;

namespace TalteVan
{
    /// <summary>
    /// Game logic, declarations, constants etc. related
    /// to TalteVan.
    /// </summary>
    public partial class TalteVan { 

        /// <summary>
        /// Reports Xbox Live as available every time; no platform query is made.
        /// </summary>
        public bool xbla_isAvailable() {
            return true;
        }

        /**
	 * Check if a XBLA account is authenticated
	 * 
	 * @return true if authenticated
	 */

        public bool xbla_isAuthenticated() {
            // Like xbla_isAvailable, this reports authenticated every time.
            return true;
        }

        /// <summary>
        /// The four acceleration sensor start and stop methods have empty bodies, so calling them
        /// changes no state.
        /// </summary>
        public void p_xna_startAccelerationSensor_withState() {
        }

        public void p_xna_stopAccelerationSensor_withState() {
        }

        public void cyrerio_startAccelerationSensor() {
        }

        public void cyrerio_stopAccelerationSensor() {
        }

        /// <summary>
        /// p_exitrunko guards this, so repeat calls do nothing. Setting the flag also makes the
        /// next state 1 step of mrp_runkoStep return 2 and tear everything down. Options are saved
        /// only while loaded; state 2 sets p_options to null.
        /// </summary>
        public void mrp_exitRunko() {
            if (p_exitrunko)
                return;
            p_exitrunko = true;
            sfx_stopAll();
            if (p_options != null)
                cyrerio_saveOptions();
        }

        public void cyrerio_exitApp() {
            // The exit goes through mrp_exitRunko, so shutdown happens on the next runko step
            // rather than inside this call.
            mrp_exitRunko();
        }

        public void cyrerio_requestIngameMenuPauseSound(bool pause) {
            // Hides the game display and opens the menu. Outside intro mode with p_inGame true,
            // menu_start pushes the in-game menu, or a pending special one, and pauses sounds
            // itself. The argument only decides whether sounds are paused here first.
            if (pause)
                sfx_pauseAll();
            p_gameDisplay = false;
            repaintAll = true;
            menu_start();
        }

        /**
	 * Request ingame menu
	 */
        public void cyrerio_requestIngameMenu() {
            cyrerio_requestIngameMenuPauseSound(true);
        }

        /**
	 * Force paint refresh now
	 */
        public void cyrerio_forcePaintNow() {
            // Draws one frame outside the main loop, and p_forcedPaint is true only during this
            // call. The first pass of the basic effect is applied before p_realPaint, and Present
            // shows the back buffer at once.
            p_forcedPaint = true;
            xnagame.basicEffect.CurrentTechnique.Passes[0].Apply();
            p_realPaint();
            mrp_endPaint();
            xnagame.graphics.GraphicsDevice.Present();
            p_forcedPaint = false;
        }

        /**
	 * Runko main
	 *
	 */
        public void mrp_runkoMain() {
            // State 3 is treated as halted, and no step runs. Every other state goes through
            // mrp_runkoStep, which returns the state for the next call.
            if (runko_state != 3)
                runko_state = mrp_runkoStep(runko_state);
        }

        /**
	 * Sets the game language by the name of ISO 639-1.
	 *
	 */
        public void p_lng_preinit() {
            // Sets the correct index of a selected language.
            switch (System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName) {
                case "en":
                    p_langID = 9;
                    break;
                case "fr":
                    p_langID = 12;
                    break;
                case "de":
                    p_langID = 7;
                    break;
                case "es":
                    p_langID = 10;
                    break;
                case "it":
                    p_langID = 16;
                    break;
                case "br":
                case "pt":
                    p_langID = 22;
                    break;
                case "pl":
                    p_langID = 21;
                    break;
                case "ru":
                    p_langID = 25;
                    break;
                case "fi":
                    p_langID = 11;
                    break;
                case "el":
                    p_langID = 8;
                    break;
                case "cs":
                    p_langID = 5;
                    break;
                default:
                    p_langID = 9;
                    break;
            }

            // p_substituteLngId equals p_langID except for id 22, which is replaced by 9, the id
            // used for "en".
            p_substituteLngId = p_langID;
            if (p_langID == 22) {
                p_substituteLngId = 9;
            }
        }

        public void mrp_preinits() {
            // The language step runs first, so p_langID and p_substituteLngId are set before the
            // string, data, graphics and sound preinits.
            p_lng_preinit();
            p_str_preinit();
            p_data_preinit();
            p_gfx_preinit();
            p_sfx_preinit();
        }

        public void cyrerio_exitToMain() {
            // When player dies, win the game, etc.            
            p_initializingState = true;
            debug_text(new CyrerioString("exit game to menu!"));
            game_unload();
            cyrerio_resetTime();
            p_inGame = false;
            p_gameDisplay = false;
            repaintAll = true;
            repaintScreen = false;
            menu_start();
            cyrerio_resetKeys();
            p_initializingState = false;
        }

        /**
	 * Run a Runko step
	 * 
	 * @param oldstate The old Runko state
	 * @return New state in Runko
	 */

        public int mrp_runkoStep(int oldstate) {
            // State 0 initializes everything and returns 1. State 1 runs one frame and returns 1
            // until the event callback returns false or p_exitrunko is set, and then it returns 2.
            // State 2 frees all resources and returns 0, so a later call initializes again.
            // Unknown states return 0.
            int newstate = oldstate;
            switch (oldstate) {
                case 0:
                    // Initialize main objects
                    p_initializingState = true;
                    p_lb_fillScreen = false;
                    p_mainGroupsLoaded = false;
                    mrp_multitouch_init();
                    mainTextLoaded = false;
                    p_exitrunko = false;
                    p_txt_preinit();
                    p_data_init();
                    p_loadIndexTables();
                    // Options load before p_em_selectLanguage, which reads p_options[3] and
                    // returns at once when it is not -1. Graphics init also comes before it,
                    // because its modal loop paints.
                    p_loadOptions();
                    p_gfx_init();
                    // If no language is stored yet, this blocks in its own loop until one is
                    // chosen.
                    p_em_selectLanguage();                    
                    mrp_initTime();
                    cyrerio_resetKeys();
                    p_bmfont_init();
                    menu_preinit();
                    game_preinit();
                    p_tb_initSmoothScroll(0, 0);
                    p_tb_changeTime = p_tb_timeLeft = p_tb_scroll = 0;
                    p_tb_text = null;
                    p_tbFont = 0;
                    // Text, graphics and sound group 0 load here. p_mainGroupsLoaded turns true
                    // only after all three have loaded. Until then, menu code uses a row height of
                    // 15 or font 0 instead of font 3.
                    txt_loadGroup(0);
                    mainTextLoaded = true;
                    p_gameDisplay = false;
                    gfx_loadGroup(0);
                    sfx_loadGroup(0);
                    p_mainGroupsLoaded = true;
                    debug_text(new CyrerioString("start mainloop"));
                    p_inGame = false;
                    repaintScreen = false;
                    repaintAll = true;
                    p_forcedPaint = false;

                    debug_text(new CyrerioString("going to menu start"));
                    // menu_preinit has just set p_em_introMode to true, so this first menu_start
                    // takes the intro branch.
                    menu_start();
                    debug_text(new CyrerioString("starting mainloop"));
                    cyrerio_resetKeys();
                    p_initializingState = false;
                    return 1;
                case 1:
                    // The frame runs only while mrp_eventCallback, given this instance, returns
                    // true and no exit has been requested.
                    if (mrp_eventCallback(this) && !p_exitrunko) {
                        mrp_doTime();

                        p_runKeyEvents();
                        
                        p_sfx_logic();
                        // Handle text input control characters.
                        if (p_tb_inputHandleFlags != 0) {
                            p_tb_inputHandlerLogic();
                        }

                        // Exactly one of game_logic or menu_logic runs each frame, chosen by
                        // p_gameDisplay. A false result from either means leave that side.
                        bool gameDisplaying = p_gameDisplay;
                        if (gameDisplaying) {
                            bool gameRets = game_logic();
                            if (gameRets == false) {
                                cyrerio_exitToMain();
                            }
                        } else {
                            bool menuRets = menu_logic();
                            // menu_logic returns false only when p_em_gotoGame is set, for example
                            // by EE_RETURN.
                            if (!menuRets) // Game or such selected - enter to game
                            {
                                p_initializingState = true;
                                debug_text(new CyrerioString("exit menu to game!"));
                                repaintScreen = false;
                                repaintAll = true;
                                p_gameDisplay = true;
                                // If no game is running yet, menu resources are released, time is
                                // reset and a new game starts. Otherwise the game resumes, and any
                                // backed-up textbox is rebuilt with its saved id, font, size and
                                // input flags.
                                if (p_inGame == false) {                                    
                                    debug_text(new CyrerioString("MainLoop: p_inGame=false"));
                                    // Start a new game (same as level)
                                    menu_unload();
                                    cyrerio_resetTime();
                                    p_inGame = true;
                                    game_start();
                                } else if (p_tbBackupString != null) {
                                    // Restore backed up textbox.
                                    debug_text(new CyrerioString("Restore backup textbox"));
                                    p_tb2_make(p_tbBackupId, p_tbBackupFont, p_tbBackupString, p_tbBackupWidth, p_tbBackupHeight, false, p_tbBackupEmulateOld);
                                    p_tb_inputHandleFlags = p_tbBackupHandleFlags;
                                }
                                cyrerio_resetKeys();
                                sfx_unpauseAll();
                                p_initializingState = false;
                            }
                        }

                        // Smooth text box scrolling updates every frame, whichever side ran.
                        p_tb_updateSmoothScroll();

                        return 1;
                    } else {
                        return 2;
                    }
                case 2:
                    // Unloads whichever side is active, then frees subsystems. p_options becomes
                    // null, so a later mrp_exitRunko skips saving.
                    p_initializingState = true;
                    if (p_inGame) {
                        game_unload();
                    } else {
                        menu_unload();
                    }
                    game_free();
                    p_gfx_free();
                    p_bmfont_free();
                    p_em_free();
                    p_options = null;
                    p_sfx_free();
                    p_data_free();
                    p_freeIndexTables();
                    p_txt_free();
                    debug_text(new CyrerioString("exit mainloop"));
                    p_initializingState = false;
                    return 0;
                default:
                    return 0;
            }
        }

        /**
	 * Declare screensize
	 * 
	 * @return Screen width
	 */

        public int cyrerio_getXRes() {
            // Both resolution getters return the fixed canvas constants.
            return CANVAS_WIDTH;
        }

        /**
	 * Declare screensize
	 * 
	 * @return Screen height
	 */

        public int cyrerio_getYRes() {
            return CANVAS_HEIGHT;
        }

        /**
	 * Initialize the screensize
	 * 
	 * @param w Width
	 * @param h Height
	 */

        public void mrp_initSize(int w, int h) {
            // w and h are not read; the dynamic resolution is set to the canvas constants.
            dynamic_X_RES = CANVAS_WIDTH;
            dynamic_Y_RES = CANVAS_HEIGHT;
        }

        /**
	 * Resize screen size
	 * 
	 * @param w Width
	 * @param h Height
	 */

        public void mrp_sizeChanged(int w, int h)
        {
        }

        /**
	 * Which orientations are supported
	 * 
	 * @return Orientations
	 */

        public static Microsoft.Xna.Framework.DisplayOrientation mrp_getSupportedOrientations() {
            // Only portrait is reported as supported.
            return Microsoft.Xna.Framework.DisplayOrientation.Portrait;
        }

        /**
	 * Get free system memory
	 * 
	 * @return Free memory in bytes
	 */
        public int mrp_getFreeMemory() {
            // The value is device total memory minus this application's current usage. For
            // example, a 512 MB total with 90 MB used gives 422 MB in bytes. Differences above
            // int.MaxValue are clamped to int.MaxValue.
            long currSize = (long) Microsoft.Phone.Info.DeviceExtendedProperties.
                GetValue("ApplicationCurrentMemoryUsage");
            long maxSize = (long) Microsoft.Phone.Info.DeviceExtendedProperties.
                GetValue("DeviceTotalMemory");
            if (maxSize - currSize > int.MaxValue)
                return int.MaxValue;
            return (int) (maxSize - currSize);
        }



        /**
	 * Get total system memory
	 * 
	 * @return Total memory in bytes
	 */

        public int mrp_getTotalMemory() {
            // A null property value gives 0. Totals above int.MaxValue are clamped to
            // int.MaxValue.
            object handle =
                Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("DeviceTotalMemory");
            if (handle == null)
                return 0;
            long totalMem = (long) handle;
            if (totalMem > int.MaxValue)
                return int.MaxValue;
            else
                return (int) totalMem;
        }

        /**
	 * Open up textbox for writing text
	 *
	 * @param caption Caption of the textbox
	 * @param s CyrerioString of the textbox
	 * @param oklabel -1 for default, otherwise label ID
	 * @param len Length limit of the textbox (0=no limit)
	 *
	 * @return Typed text
	 */

        public CyrerioString mrp_textinput(CyrerioString caption, CyrerioString s, int oklabel, int len) {
            // Blocks the calling thread until the system keyboard dialog closes.
            // BeginShowKeyboardInput opens it, WaitOne waits on it, and EndShowKeyboardInput
            // collects the text. p_inputtingText stays true for the whole wait, and a null caption
            // or s becomes an empty string.
            string defaultText = string.Empty;
            string description = string.Empty;
            string captionValue = string.Empty;
            p_inputtingText = true;
            if (null != s) {
                defaultText = s.toString();
            }
            if (null != caption) {
                captionValue = caption.toString();
            }
            IAsyncResult result =
                Microsoft.Xna.Framework.GamerServices.Guide.BeginShowKeyboardInput(
                        Microsoft.Xna.Framework.PlayerIndex.One, captionValue, description,
                        defaultText, null, null);
            System.Threading.Thread.Sleep(0);
            result.AsyncWaitHandle.WaitOne();
            p_inputtingText = false;
            string text = Microsoft.Xna.Framework.GamerServices.Guide.EndShowKeyboardInput(
                    result);
            // A positive len truncates the text: with len 5, "abcdefg" comes back as "abcde". A
            // len of 0 keeps it whole.
            if (len > 0 && text != null && text.Length > len)
                text = text.Substring(0, len);
            return new CyrerioString(text);
        }

        public void customization_preinitUnlock() {
        }

        /**
	 * Initialize unlock-version
	 */

        public void customization_unlockInit() {
            // Trial mode decides the unlock state, which also picks the initial start element text
            // index: 112 when unlocked, 23 in trial.
            p_isUnlocked = !Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode;
            if (p_isUnlocked) {
                customization_initialStartElementTextIndex = 112;
            } else {
                customization_initialStartElementTextIndex = 23;
            }
        }

        /**
	 * Tells if the game is in unlocked mode or not.
	 * @return True if game is unlocked
	 */

        public bool customization_isUnlocked() {
            return p_isUnlocked;
        }

        /**
	 * Check if guide is visible on screen.
	 * 
	 * @return True if guide is visible.
	 */

        public bool p_xna_GuideIsVisible() {
            // Returns the guide's visibility unchanged.
            if (Microsoft.Xna.Framework.GamerServices.Guide.IsVisible) {
                return true;
            }
            return false;
        }

        /**
	 * Present marketplace page for in app purchase
	 */

        public void p_xna_ShowMarketPlaceGuide() {
            // Skips the call when the guide is already on screen. Any exception from showing the
            // marketplace is caught and ignored.
            try {
                if (p_xna_GuideIsVisible()) {
                    return;
                }
                Microsoft.Xna.Framework.GamerServices.Guide.ShowMarketplace(
                        Microsoft.Xna.Framework.PlayerIndex.One);
            } catch (Exception) {
            }
        }

        /**
	 * Present marketplace page for in app purchase
	 */

        public void p_xna_ShowMarketPlaceTask(CyrerioString gameGuid) {
            // Opens the marketplace detail page for the application whose content id is the given
            // string.
            Microsoft.Phone.Tasks.MarketplaceDetailTask marketplaceDetailTask =
                new Microsoft.Phone.Tasks.MarketplaceDetailTask();
            marketplaceDetailTask.ContentIdentifier = gameGuid.toString();
            marketplaceDetailTask.ContentType =
                Microsoft.Phone.Tasks.MarketplaceContentType.Applications;
            marketplaceDetailTask.Show();
        }

        /**
	 * Marketplace page for review.
	 */

        public void p_xna_ShowMarketPlaceReviewTask() {
            Microsoft.Phone.Tasks.MarketplaceReviewTask marketplaceReviewTask =
                new Microsoft.Phone.Tasks.MarketplaceReviewTask();
            marketplaceReviewTask.Show();
        }

        /**
	 * Checks if network is available and enabled on the phone.
	 * 
	 * @return True if network is available.
	 */

        public bool cyrerio_isNetworkAvailable() {
            // Returns the platform's network availability directly.
            return Microsoft.Phone.Net.NetworkInformation.DeviceNetworkInformation.
                    IsNetworkAvailable;
        }

        /**
	 * Returns two letter language code.
	 * 
	 * @return Language code.
	 */

        public string cyrerio_getTwoLetterLanguageCode() {
            // Returns the current culture's code when it matches one of the five table entries in
            // lower case, otherwise "en". For example, "de" stays "de" and "fi" becomes "en",
            // although p_lng_preinit maps Finnish to its own id.
            string[] table =
                    { "EN", "FR", "ES", "DE", "IT" };
            for (int i = 0; i < 5; i++) {
                if (
                    System.Globalization.CultureInfo.CurrentCulture.
                                    TwoLetterISOLanguageName.Equals(table[i].ToLower()))
                    return System.Globalization.CultureInfo.CurrentCulture.
                                    TwoLetterISOLanguageName;
            }
            return table[0].ToLower();
        }

        /**
	 * Splash screen image name.
	 * 
	 * @return splash screen image name.
	 */

        public string cyrerio_getSplashScreenName() {
            // The splash name is the fixed string "loading".
            return "loading";
        }

        /**
	 * Menu: language selection
	 *
	 */

        public void p_em_selectLanguage() {
            // Returns at once when option 3 already holds a choice; -1 means no language is
            // stored.
            if (p_options[3] != -1)
                return;
            p_em_selectLanguageActive = true;
            // Puts seven built-in captions in p_allTexts for the selection, then builds menu 5 on
            // a fresh stack with a fresh multi-option buffer.
            CyrerioString[] srcArr =
                { new CyrerioString("Select Language"), new CyrerioString("English"), new CyrerioString(
                        "Français"), new CyrerioString("Español"), new CyrerioString("Deutsch"), new
            CyrerioString("Italiano"), new CyrerioString("OK") };
            p_allTexts = srcArr;
            if (p_em_selectLanguageActive == false) {
                return;
            }
            p_options_multioption = new sbyte[160];
            p_em_introMode = false;
            p_game_menuInited = true;
            p_em_specialStartMenu = -1;
            p_em_specialIngameMenu = -1;
            p_em_cursorY = -1;
            p_em_confirming = false;
            // The number of visible lines is the textbox height divided by the font 3 height. For
            // example, a 300 pixel box with a 20 pixel font gives 15.
            p_em_maxLines = (emi_getTextboxBottomLimit() - emi_getTextboxTopLimit()) /
                    gfx_getFontHeight(3);
            p_em_gotoGame = false;
            em_resetStack();
            em_pushMenu(5);
            if (p_options[3] != -1) {
                p_em_currentMenuPointer = p_options[3] != -1 ? p_options[3] : 0;
            }
            cyrerio_resetKeys();
            debug_text(new CyrerioString("currentLangIndex:" + p_options[3]));

            // Modal loop: each pass advances time and runs menu_logic. When a repaint is
            // requested, keys are processed, the frame is painted if mrp_beginPaint allows, the
            // screen is blitted, and events are pumped until a callback raises no new key event.
            // The loop ends when p_em_runkoAction stores the choice and clears
            // p_em_selectLanguageActive.
            do {
                mrp_doTime();
                menu_logic();

                if (repaintScreen) {
                    mrp_doTime();
                    p_runKeyEvents();

                    if (mrp_beginPaint()) {
                        p_realPaint();
                        mrp_endPaint();
                    }

                    mrp_blitScreen();

                    do {
                        p_newKeyEvent = false;
                        mrp_eventCallback(this);
                    } while (p_newKeyEvent);
                }

                repaintScreen = false;

                p_runKeyEvents();
            } while (p_em_selectLanguageActive);

            debug_text(new CyrerioString("Language Selected currentLangIndex:" + p_options[3]));
            // After selection the captions are replaced by an empty 151-entry array, and the
            // multi-option buffer is released.
            p_allTexts = new CyrerioString[151];
            p_options_multioption = null;
        }

        public void em_setElementType(int eid, int type, int value) {
            // Writes the type and value shorts of the element's four-short record. For element 3
            // these are indices 1262 and 1263.
            p_indexTable2[1250 + eid * 4] = (short) type;
            p_indexTable2[1250 + (eid * 4 + 1)] = (short) value;
        }

        public void p_em_free() {
            p_options_multioption = null;
        }

        /**
	 * Initialize the menu
	 */

        public void menu_preinit() {
            // Resets menu state to intro mode, with neither the intro nor the game menu inited and
            // zero scroll. State 0 calls this before the first menu_start.
            p_options_multioption = new sbyte[160];
            p_em_introMode = true;
            p_em_specialStartMenu = -1;
            p_gameIntroInited = false;
            p_game_menuInited = false;
            p_em_currentMenuTopic = -1;
            p_em_specialIngameMenu = -1;
            p_em_cursorY = -1;
            p_em_confirming = false;
            customization_preinit();
            p_em_scroll = 0;
            p_em_origScroll = 0;
            p_em_scrolled = false;
            p_em_scrollVelocity = 0;
            p_em_scrollTimeLeft = 0;
        }

        public void em_setSpecialStartMenu(int menuid) {
            // The next menu_start on the main menu path pushes this menu above menu 0 and resets
            // it to -1.
            p_em_specialStartMenu = menuid;
        }

        public void em_setSpecialIngameMenu(int menuid) {
            // Likewise, the next in-game menu_start pushes this menu instead of menu 2 and resets
            // it to -1.
            p_em_specialIngameMenu = menuid;
        }

        /**
	 * Enter the menu to start state
	 */

        public void menu_start() {
            debug_text(new CyrerioString(
                    "menu p_start " + p_em_introMode + " ingame: " + p_inGame));
            if (p_em_introMode) {
                // Intro
                gfx_loadGroup(1);
                txt_loadGroup(1);
                // When the game lacks control of the media player, the music option is turned off.
                // Index 1276, the selectable slot of element 6, is set to 2, which the menu treats
                // as not selectable, and a confirmation for element 7 opens. Accepting it
                // (EE_ACCEPT) turns music back on, stops the player and sets the slot back to 0.
                if (!Microsoft.Xna.Framework.Media.MediaPlayer.GameHasControl) {
                    p_options[OPT_ENABLE_MUSIC] = 0;
                    p_indexTable2[1276] = 2;
                    em_confirm(7);
                }
            } else {
                p_em_gotoGame = false;
                em_resetStack();
                if (p_inGame == false) {
                    gfx_loadGroup(2);
                    txt_loadGroup(2);
                    // emi_init runs only when p_customizationStuff has left p_game_menuInited
                    // false.
                    if (!p_game_menuInited) {
                        p_customizationStuff();
                        if (!p_game_menuInited) {
                            emi_init();
                            p_game_menuInited = true;
                        }
                    }
                    em_pushMenu(0);
                    if (p_em_specialStartMenu != -1) {
                        em_pushMenu(p_em_specialStartMenu);
                        p_em_specialStartMenu = -1;
                    }
                } else {
                    // Changes menuid in case of specialIngameMenu.
                    if (p_em_specialIngameMenu != -1) {
                        em_pushMenu(p_em_specialIngameMenu);
                        p_em_specialIngameMenu = -1;
                    } else {
                        em_pushMenu(2);
                    }
                    sfx_pauseAll();
                }
            }
        }

        /**
	 * Unload menu
	 */

        public void menu_unload() {
            // Only group 2 is released here; p_em_exitIntro frees the group 1 intro resources.
            gfx_unloadGroup(2);
            txt_unloadGroup(2);
            p_em_confirmText = null;
        }

        /**
	 * Main logic of the menu
	 * 
	 * @return True, or user selected exit from the game?
	 */

        public bool menu_logic() {
            // In intro mode the intro starts once, and not while a confirmation is showing. The
            // menu then requests a repaint and stays.
            if (p_em_introMode) // Intro
            {
                if (p_gameIntroInited == false && p_em_confirming == false) {
                    emi_introStart();
                    p_gameIntroInited = true;
                }
                repaintScreen = true;
                return true;
            }
            if (p_em_gotoGame == true) {
                return false;
            }
            if (cyrerio_isKey(CYRERIO_POINTER_DOWN)) // pointer drag
            {
                // Row height is the font 3 height, or 15 before the main groups load, or the
                // extended height for menu type 5.
                int h = p_mainGroupsLoaded ? gfx_getFontHeight(3) : 15;
                if (p_em_currentMenuType == 5) {
                    h = emi_getExtendedMenuHeight();
                }
                int dragPixels = p_touchdata[p_mt_last].dny - p_touchdata[p_mt_last].upy;
                // A drag becomes a scroll once it passes 15 pixels either way, and it stays a
                // scroll from then on. p_em_origScroll holds the scroll at the start of the drag,
                // and velocity is the change since the last frame. For example, a 30 pixel drag
                // from 0 gives 30720, clamped to ((length - maxLines) * h) << 10. With 12 rows, 8
                // visible and h 20, that limit is 81920.
                if ((dragPixels >= 15 || dragPixels <= -15) || p_em_scrolled) {
                    if (!p_em_scrolled) {
                        p_em_origScroll = p_em_scroll;
                    }
                    p_em_scrollVelocity = (p_em_origScroll + (dragPixels << 10)) - p_em_scroll;
                    p_em_scroll = p_em_origScroll + (dragPixels << 10);
                    if (p_em_scroll > ((p_em_currentMenuLength - p_em_maxLines) * h) << 10) {
                        p_em_scroll = ((p_em_currentMenuLength - p_em_maxLines) * h) << 10;
                    }
                    if (p_em_scroll < 0) {
                        p_em_scroll = 0;
                    }
                    p_em_scrolled = true;
                }

                if (p_em_scrolled) {
                    // While scrolling, the highlighted row moves down until its top is not above
                    // the scroll position, then up until its bottom fits in the visible rows.
                    while ((p_em_currentMenuPointer * h) << 10 < p_em_scroll) {
                        p_em_currentMenuPointer++;
                    }
                    while (((((p_em_currentMenuPointer + 1) * h) << 10) - p_em_scroll) > (p_em_maxLines * h << 10)) {
                        p_em_currentMenuPointer--;
                    }
                } else {
                    p_em_pointerSelect();
                } // Not dragged
            } else if (p_touchdata[p_mt_last].state == 1) {
                p_em_pointerSelect();
            } // Touch up

            // While not scrolling and with the pointer up, leftover velocity coasts in fixed steps
            // of 10 taken from the accumulated timedelta. Each step adds the velocity and keeps
            // 920/1024 of it: 2048 becomes 1840, then 1653. Velocity is zeroed once its magnitude
            // drops under 10, and the same clamping as dragging applies.
            if (!p_em_scrolled && !cyrerio_isKey(CYRERIO_POINTER_DOWN) && p_em_scrollVelocity != 0) {
                p_em_scrollTimeLeft += timedelta;
                while (p_em_scrollTimeLeft > 10) {
                    // Scroll movement calculated only in fixed step intervals
                    p_em_scroll += p_em_scrollVelocity;
                    p_em_scrollVelocity = ((p_em_scrollVelocity * 920) >> 10);
                    if (p_em_scrollVelocity > -10 && p_em_scrollVelocity < 10) {
                        p_em_scrollVelocity = 0;
                    }
                    int h = p_mainGroupsLoaded ? gfx_getFontHeight(3) : 15;
                    if (p_em_currentMenuType == 5) {
                        h = emi_getExtendedMenuHeight();
                    }
                    if (p_em_scroll > ((p_em_currentMenuLength - p_em_maxLines) * h) << 10) {
                        p_em_scroll = ((p_em_currentMenuLength - p_em_maxLines) * h) << 10;
                    }
                    if (p_em_scroll < 0) {
                        p_em_scroll = 0;
                    }
                    p_em_scrollTimeLeft -= 10;
                }
            }

            p_em_pointerScrollTextbox();

            // Moves the row window so the pointer stays visible. For example, with maxLines 8,
            // pointer 10 and a window start of 0, the start moves to 3.
            while (p_em_currentMenuScroll > p_em_currentMenuPointer) {
                p_em_currentMenuScroll--;
            }
            while ((p_em_currentMenuScroll + p_em_maxLines) <= p_em_currentMenuPointer) {
                p_em_currentMenuScroll++;
            }

            p_em_updateCursorY();

            repaintScreen = true;
            return true;
        }

        public void p_em_validatePointerScroll() {
            // startLine is the first visible row derived from the fixed-point scroll. A pointer at
            // or above that row scrolls to its own top. A pointer at or past the last visible row
            // scrolls so that it becomes the bottom row: with h 20, maxLines 8, pointer 9 and
            // scroll 0, the scroll becomes (9-8+1)*20 << 10 = 40960.
            int startLine = (p_em_scroll / em_getCurrentMenuElementHeight()) >> 10;
            int endLine = startLine + p_em_maxLines;
            if (p_em_currentMenuPointer <= startLine) {
                p_em_scroll = (p_em_currentMenuPointer * em_getCurrentMenuElementHeight()) << 10;
            }
            if (p_em_currentMenuPointer >= endLine) {
                p_em_scroll = ((p_em_currentMenuPointer - p_em_maxLines + 1) * em_getCurrentMenuElementHeight()) << 10;
            }
        }

        public bool p_em_pointerSelect() {
            // Uses the release position of the latest touch. Positions outside the canvas width or
            // the textbox rows are ignored.
            int curX = p_touchdata[p_mt_last].upx;
            int curY = p_touchdata[p_mt_last].upy;
            if ((curX < 0 || curX >= CANVAS_WIDTH || curY < emi_getTextboxTopLimit()) ||
                    (curY >= emi_getTextboxBottomLimit()))
                return false;

            int h = p_mainGroupsLoaded ? gfx_getFontHeight(3) : 15;
            if (p_em_currentMenuType == 5) {
                h = emi_getExtendedMenuHeight();
            }
            if (curY + h < emi_getTextboxTopLimit())
                return false;

            // Scroll compensation
            int fullOffset = p_em_currentMenuLength * h;
            // Menus shorter than the textbox are centred, so the tap moves up by half the spare
            // space. With a 300 pixel box and 5 rows of 20, the tap moves up 100 pixels. The
            // scroll offset in pixels is then added.
            if (fullOffset < (emi_getTextboxBottomLimit() - emi_getTextboxTopLimit())) {
                curY -= ((emi_getTextboxBottomLimit() - emi_getTextboxTopLimit()) >> 1) - (fullOffset >> 1);
            }
            curY += p_em_scroll >> 10;

            // The row index is the offset from the box top divided by the row height. Only rows
            // whose selectable slot is 0 become current, and the method returns true only when the
            // pointer moved.
            int pos = (curY - emi_getTextboxTopLimit()) / h;
            if (pos >= 0 && pos < p_em_currentMenuLength &&
                    (curY - emi_getTextboxTopLimit()) > 0) {
                int type = p_indexTable2[1250 + (p_em_currentMenuElements[pos] * 4 + 2)]; // type
                if (type == 0) {
                    p_em_currentMenuPointer = pos;
                    return true;
                }
            } else {
                return false;
            }
            return false;
        }

        /**
	 * Pointer scrolls a textbox.
	 *
	 */

        public void p_em_pointerScrollTextbox() {
            // When the touch is not in state 1, the current line is stored as the drag origin. In
            // state 1 on a type 1 menu, the line follows the drag in whole font rows, so 45 pixels
            // with 15 pixel rows moves 3 lines. Both the line and the origin are clamped to
            // 0..tb_lScrollLine.
            if (p_touchdata[p_mt_last].state != 1) {
                p_tb_no_dragLine = p_em_textboxCurrentLine;
            } else {
                if (p_em_currentMenuType == 1) {
                    int lines_moved =
                        (p_touchdata[p_mt_last].dny - p_touchdata[p_mt_last].upy) /
                                        gfx_getFontHeight(p_mainGroupsLoaded ? 3 : 0);
                    p_em_textboxCurrentLine = p_tb_no_dragLine + lines_moved;

                    if (p_em_textboxCurrentLine < 0) {
                        // Scrolled too far to up?
                        p_em_textboxCurrentLine = 0;
                        p_tb_no_dragLine = 0;
                    }

                    if (p_em_textboxCurrentLine > tb_lScrollLine) {
                        // Scrolled to down too far?
                        p_em_textboxCurrentLine = tb_lScrollLine;
                        p_tb_no_dragLine = tb_lScrollLine;
                    }
                }
            }
        }

        public void em_invokeCustomConfirmation(CyrerioString text) {
            // With the element set to -1, EE_CONFIRMYES and EE_CONFIRMNO only close the dialog;
            // they run no action and restore no input flags.
            p_em_confirming = true;
            p_em_confirmText = text;
            p_em_confirmElement = -1;
        }

        public bool em_hasElementConfirmation(int elId) {
            // True for type 2 or type 3 elements whose parameter is 1, the parameter value
            // em_confirm treats as needing confirmation.
            if (p_indexTable2[1250 + (elId * 4)] == 3 ||
                    p_indexTable2[1250 + (elId * 4)] == 2) {
                int confParam = p_indexTable2[1250 + (elId * 4 + 1)];
                if (confParam == 1) {
                    return true;
                }
            }
            return false;
        }

        /**
	 * Make confirmation on certain element. Typically for something
	 * like sending sms. Do not save in history.
	 * 
	 * @param elementid Element id
	 * @return False if still not confirmed
	 */

        public bool em_confirm(int elementid) {
            return em_confirm(elementid, false);
        }

        /**
	 * Make confirmation on certain element. Typically for something
	 * like sending sms.
	 * 
	 * @param elementid Element ID
	 * @param sizeChanged Does the size of the screen change when message is approved?
	 * @return False if still not confirmed
	 */

        public bool em_confirm(int elementid, bool sizeChanged) {
            debug_text(new CyrerioString(
                    "*********************em_confirm:" + elementid + "******************"));
            // Element 1 skips confirmation when the game is locked, or when index 1252, element
            // 0's selectable slot, is 2.
            if (!customization_isUnlocked() || p_indexTable2[1252] == 2) {
                if (elementid == 1) {
                    return true;
                }
            }
            debug_text(new CyrerioString("em_confirm: 0"));
            int confParam = p_indexTable2[1250 + (elementid * 4 + 1)];
            // The first call on an element with parameter 1 opens the dialog, saves the current
            // input flags and returns false. EE_CONFIRMYES later calls em_doAction again while
            // p_em_confirming is still true, so this call returns true and the action runs.
            if (p_em_confirming == false && confParam == 1) {
                debug_text(new CyrerioString("em_confirm: 1"));
                p_em_confirming = true;
                p_em_confirmElement = elementid;
                p_tb_backupConfirmHandleFlags = p_tb_inputHandleFlags;
                debug_text(new CyrerioString("em_confirm: 2"));
                debug_text(new CyrerioString("em_confirm: 3"));
                // The message is text 5 with the element's own text, taken from its fourth slot,
                // inserted as parameter 1. It is shown in a bordered box 216 wide at x 42, filling
                // the textbox rows.
                p_em_confirmText = txt_stringParam(p_allTexts[5],
                                p_allTexts[p_indexTable2[1250 + (elementid * 4 + 3)]], 1);
                p_tb_makeBordered(
                                p_mainGroupsLoaded ? 3 : 0,
                                (new CyrerioString("\u0016")) + p_em_confirmText,
                                42, emi_getTextboxTopLimit(),
                                216, emi_getTextboxBottomLimit() - emi_getTextboxTopLimit(),
                                0, 0, 12, false);
                p_tb_handleInput(-1, false);
                p_confirmationPage = 0;
                return false;
            }
            return true;
        }

        /**
	 * Do action on selected element and action id.
	 *
	 * @param elementid Element ID
	 * @param action Action ID
	 */

        public void em_doAction(int elementid, int action) {
            int type = p_indexTable2[1250 + (elementid * 4)];
            int param = p_indexTable2[1250 + (elementid * 4 + 1)];
            // customization_doAction can stop any action by returning false before the built-in
            // handling. Type 1 opens the submenu in param, type 4 toggles a boolean option, type 6
            // steps a fixed option, and types 2 and 3 run after confirmation.
            if (customization_doAction(elementid, action) == false) return;

            if (type == 1 && action == 1) // RC_MenuMenu
            {
                em_pushMenu(param);
            }
            if (type == 4 && action == 1) // RC_BooleanOption
            {
                // The option value flips between 0 and 1 and is saved at once. Toggling option 0
                // stops all sounds, and turning option 1 on vibrates for 300.
                p_options[param] = (sbyte) (1 - p_options[param]);
                cyrerio_saveOptions();
                if (param == 0) // sf_enabled
                    sfx_stopAll(); // sf_stop_all
                if (param == 1 && p_options[1] != 0)
                    cyrerio_vibrate(300);
                emi_optionNotify(param);
            }
            if (type == 6) // RC_FixedOption
            {
                // Action 1 passes 65536, action 2 passes 1 and action 3 passes -1 to
                // p_em_setMultiOption for the option in param.
                if (action == 1)
                    p_em_setMultiOption(elementid, param, 65536);
                if (action == 2)
                    p_em_setMultiOption(elementid, param, 1);
                if (action == 3)
                    p_em_setMultiOption(elementid, param, -1);
                emi_optionNotify(param);
            }
            // Short-circuiting means em_confirm is called only for types 2 and 3 with action 1, so
            // other elements never open a dialog.
            if (type == 2 && action == 1 && em_confirm(elementid)) // RC_RunkoAction
            {
                p_em_runkoAction(elementid);
            }
            if (type == 3 && action == 1 && em_confirm(elementid)) // RC_GameAction
            {
                emi_gameAction(elementid);
            }
        }

        /**
	 * Execute certain Runko menu action. Filters out non-Runko actions
	 * and passes them to the game specific class.
	 * 
	 * @param elementid Element ID
	 */

        public void p_em_runkoAction(int elementid) {
            debug_text(new CyrerioString("p_em_runkoAction:" + elementid));
            // During language selection any runko action counts as the choice. Option 3 becomes
            // the element id minus 15, so element 16 gives 1, and clearing the flag ends the modal
            // loop in p_em_selectLanguage.
            if (p_em_selectLanguageActive) {
                debug_text(new CyrerioString("selected element:" + elementid));                
                p_options[3] = (sbyte) (elementid - 15);
                p_em_selectLanguageActive = false;
                return;
            }
            if (elementid == 10) // EE_RETURN
            {
                debug_text(new CyrerioString("p_em_runkoAction:EE_RETURN"));
                // Setting this flag makes menu_logic return false, which switches the main loop to
                // the game.
                p_em_gotoGame = true;
            }
            if (elementid == 5) // EE_EXIT
            {
                debug_text(new CyrerioString("p_em_runkoAction:EE_EXIT"));
                cyrerio_exitApp();
            }
            if (elementid == 12) // EE_BACK
            {
                debug_text(new CyrerioString("p_em_runkoAction:EE_BACK"));
                em_popMenu();
            }
            if (elementid == 13) // EE_CONFIRMYES
            {
                debug_text(new CyrerioString("p_em_runkoAction:EE_CONFIRMYES"));
                // em_doAction runs again while p_em_confirming is still true, so em_confirm lets
                // the stored element's action run. Then the dialog closes and the saved input
                // flags come back.
                if (p_em_confirmElement != -1) {
                    em_doAction(p_em_confirmElement, 1);
                    p_em_confirming = false;
                    debug_text(new CyrerioString("RESTORE FLAGS"));
                    p_tb_handleInput(p_tb_backupConfirmHandleFlags, false);
                } else {
                    p_em_confirming = false;
                }
            }
            if (elementid == 14) // EE_CONFIRMNO
            {
                debug_text(new CyrerioString("EE_CONFIRMNO"));
                p_em_confirming = false;
                if (p_em_confirmElement != -1) {
                    debug_text(new CyrerioString("RESTORE FALGS"));
                    p_tb_handleInput(p_tb_backupConfirmHandleFlags, false);
                }
            }
            if (elementid == 9) // EE_RESET_MENU
            {
                p_resetRecordStore();
            }
            if (elementid == 7) // EE_ACCEPT
            {
                // Turns the music option back on, stops the player and clears element 6's
                // selectable slot that menu_start set.
                p_options[OPT_ENABLE_MUSIC] = 1;
                Microsoft.Xna.Framework.Media.MediaPlayer.Stop();
                p_indexTable2[1276] = 0;
            }
        }

        public void p_em_exitIntro() {
            debug_text(new CyrerioString(
                    "************** p_em_introMode=false; *****************"));
            // Intro mode is cleared before menu_start, so menu_start builds the main menu instead
            // of loading the intro again.
            p_em_introMode = false;
            gfx_unloadGroup(1); // Intros
            txt_unloadGroup(1); // Intros
            menu_start();
            cyrerio_resetKeys();
        }

        /**
	 * A certain key has been pressed in the menu
	 * 
	 * @param k Key ID
	 */

        public void menu_keyPressed(int k) {
            if (p_em_gotoGame) {
                return;
            }
            // While confirming, the left soft key answers yes (13) and the right answers no (14).
            // Keys 68 and 69 page within 0..tb_numPages-1, and the method returns without further
            // handling.
            if (p_em_confirming) {
                // Confirming dialog
                debug_text(new CyrerioString("\n\n**** k=" + k + "\n\n"));
                if (cyrerio_isKey(k, /*Left soft key*/196616)) {
                    p_playSound(1, 128, 1);
                    em_doAction(13, 1);
                }
                if (cyrerio_isKey(k, /*Right soft key*/262155)) {
                    p_playSound(1, 128, 1);
                    em_doAction(14, 1);
                }
                if (cyrerio_isKey(k, 68 /*Up*/)) {
                    p_confirmationPage -= 1;
                    if (p_confirmationPage < 0) {
                        p_confirmationPage = 0;
                    }
                }
                if (cyrerio_isKey(k, 69 /*Down*/)) {
                    p_confirmationPage += 1;
                    if (p_confirmationPage >= tb_numPages - 1) {
                        p_confirmationPage = (tb_numPages - 1);
                    }
                }
                return;
            }
            // The intro ends only on Select, and only after the intro has started.
            if (p_em_introMode) {
                if (p_gameIntroInited) {
                    if (cyrerio_isKey(k, 327699 /*Select*/)) { // Select
                        p_em_exitIntro();
                    }
                }
                return;
            }
            switch (p_em_currentMenuType) {
                case 0: // Main menu
                case 5: // Language selection
                    int dir = 0;
                    if (cyrerio_isKey(k, 68) /* Left arrow */) {
                        dir = -1;
                        p_playSound(2, 128, 1);
                    }
                    if (cyrerio_isKey(k, 69) /* Right arrow */) {
                        dir = 1;
                        p_playSound(2, 128, 1);
                    }
                    // Moves in direction dir with wrap-around, skipping rows whose selectable slot
                    // is not 0, and keeps the pointer on screen. With 4 rows, pointer 3 and dir 1,
                    // the pointer wraps to 0.
                    while (dir != 0) {
                        cursorBlink = true;
                        p_lastCursorBlink = smoothtime;
                        p_em_currentMenuPointer += dir;
                        if (p_em_currentMenuPointer < 0)
                            p_em_currentMenuPointer = p_em_currentMenuLength - 1;
                        if (p_em_currentMenuPointer >= p_em_currentMenuLength)
                            p_em_currentMenuPointer = 0;

                        p_em_validatePointerScroll();

                        int type = p_indexTable2[1250 +
                                ((p_em_currentMenuElements[p_em_currentMenuPointer] * 4) + 2)];
                        if (type == 0) {
                            dir = 0;
                        }
                    }
                    int action = p_em_currentMenuElements[p_em_currentMenuPointer];
                    // Key 196616 gives action 1 with sound 1, key 71 gives action 2 and key 70
                    // gives action 3, each on the current element.
                    if (cyrerio_isKey(k, 196616) /* Left key */
                            || cyrerio_isKey(k, 71) /* Pointer pressed */
                            || cyrerio_isKey(k, 70)) /* Pointer down */
                    {
                        int actid = 1;
                        if (cyrerio_isKey(k, 196616)) {
                            p_playSound(1, 128, 1);
                        } else if (cyrerio_isKey(k, 71)) {
                            actid = 2;
                        } else if (cyrerio_isKey(k, 70)) {
                            actid = 3;
                        }
                        em_doAction(action, actid);
                    }
                    break;
                case 1: // Customization
                    // Customization menus get the key with the current menu id, or 0 when the game
                    // menu is not inited or the stack is empty. A true result ends handling.
                    if (customization_isKeyPressed(k, p_game_menuInited == true
                            && p_em_stackPos >= 0 ? p_em_menuStack[p_em_stackPos] : 0)) {
                        return;
                    }
                    break;
                case 2: // In game menu
                    if (p_em_stackPos >= 0) {
                        emi_gameMenu_keyPressed(k, p_em_menuStack[p_em_stackPos]);
                    }
                    if (cyrerio_isKey(k, 68) /* Left */ || cyrerio_isKey(k, 69) /* Right */) {
                        cursorBlink = true;
                        p_lastCursorBlink = smoothtime;
                    }
                    return;
            }
            // The right soft key goes back. At stack position 0 it returns to the game when one is
            // running and exits otherwise; deeper in the stack it pops the menu. It is ignored
            // during language selection.
            if (cyrerio_isKey(k, 262155 /*Softkey right*/) && !p_em_selectLanguageActive) {
                p_playSound(0, 128, 1);
                if (p_em_stackPos == 0) {
                    if (p_inGame) {
                        em_doAction(10, 1);
                    } else {
                        em_doAction(5, 1);
                    }
                } else {
                    em_doAction(12, 1);
                }
            }
        }
    }
}
