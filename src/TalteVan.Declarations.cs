using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.IO;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Tasks;
using TalteVan;
using Microsoft.Xna.Framework.Input.Touch;
using System.Windows;

using Color = Microsoft.Xna.Framework.Color;
using Matrix = Microsoft.Xna.Framework.Matrix;
#if NETFX_CORE
using TalteVan.Serialization;
#endif
namespace TalteVan
{
    public partial class TalteVan
    {
        public Game1 xnagame;

        public int dynamic_X_RES;
        public int dynamic_Y_RES;

        public int[][] p_globalPalettes;
        public bool p_gp_loaded;

        public int p_tempClipX;
        public int p_tempClipY;
        public int p_tempClipWidth;
        public int p_tempClipHeight;

        public int fgColor;
        public int p_blendmode;
        private Color cFgColor;

        public sbyte[] p_options;

        public sbyte[] p_indexTable1;
        public short[] p_indexTable2;
        public int[] p_indexTable3;
        public bool p_inDisabledOrientation;
        public bool mainTextLoaded;
        public bool p_mainGroupsLoaded;
        public bool p_sizeChangedBeforeMainGroupsLoaded;

        public long p_lastloadtime;
        public bool p_lb_fillScreen;
        public int p_loadingBoxCounter;

        public ByteInput p_data_istream;
        public ByteInput p_bytecodec_istream;

        private BinaryWriter p_binaryWriter;

        public int p_keyCounter;
        public bool p_newKeyEvent;

        public EmergeTouch[] p_touchdata;
        public int p_mt_first;
        public int p_mt_secondary;
        public int p_mt_last;
        public int p_mt_last_if_down;
        public int p_mt_count;
        public bool p_multitouch_initialized;

        public int p_optionSound;

        public bool p_inGame;
        public bool p_gameDisplay;
        public bool p_forcedPaint;
        public bool p_exitrunko;
        public bool repaintAll;
        public bool repaintScreen;
        public bool p_initializingState;

        public long p_startTimeMS;
        public int frameNum;
        public int smoothtime;
        public int gametime;
        public int timedelta;

        public bool cursorBlink;
        public int p_lastCursorBlink;

        public bool gametimePaused;

        public int p_realtime;
        public int p_lasttime;
        public int p_timebufferlen;
        public int p_mspf;
        public int p_starttime;

        public bool[] p_soundGroupLoaded;
        public bool p_xna_sfx_mediaPlayer_inUse;

        public int XBLA_LEADERBOARD_TIMESCOPE_ALL_TIME;
        public int XBLA_LEADERBOARD_TIMESCOPE_RECENT;
        public int XBLA_LEADERBOARD_VALUETYPE_SCORE;
        public int XBLA_LEADERBOARD_VALUETYPE_TIME;
        public int p_xbla_stub_pageStart;
        public int p_xbla_stub_pageSize;
        public int p_xbla_stub_loadStartTime;

        public int runko_state;

        public bool p_inputtingText;

        public bool p_isUnlocked;
        public bool p_em_selectLanguageActive;
        public int p_langID;
        public bool p_em_gotoGame;
        public bool p_em_introMode;
        public bool p_em_confirming;
        public bool p_gameIntroInited;
        public bool p_game_menuInited;
        public int p_em_confirmElement;
        public CyrerioString p_em_confirmText;
        public int p_em_stackPos;
        public int p_em_currentMenuPointer;
        public int p_em_currentMenuLength;
        public int p_em_currentMenuType;
        public int p_em_currentMenuTopic;
        public int p_em_currentMenuScroll;
        public int p_em_specialStartMenu;
        public int p_em_specialIngameMenu;
        public int p_em_textboxCurrentLine;
        public int p_em_maxLines;
        public int p_em_cursorY;
        public CyrerioString p_em_currentMenuTextboxString;

        public sbyte[] p_options_multioption;
        public int p_em_scroll;
        public int p_em_origScroll;
        public bool p_em_scrolled;
        public int p_em_scrollVelocity;
        public int p_em_scrollTimeLeft;
        public int p_confirmationPage;

        public int p_tb_no_dragLine;
        public int customization_menuid;
        public short customization_initialStartElementTextIndex;

        public int p_tb_scroll;
        public int p_tb_origScroll;
        public int p_tb_scrollTime;
        public int p_tb_changeTime;
        public int p_tb_scrollHeight;
        public int p_tb_scrollVelocity;
        public int p_tb_timeLeft;
        public int p_tb_inputHandleFlags;
        public int p_tb_backupConfirmHandleFlags;
        public int p_tbBackupHandleFlags;
        public bool p_tb_pointerPressedInside;
        public int p_tb_pointerOrigScroll;
        public int p_tb_pointerLastY;
        public int p_tb_pointerLastYSpeed;
        public bool p_tb_pointerHandleRelease;

        public CyrerioString p_tb_text;

        public int p_tb_stuffCount;
        public int p_tb_imageCount;
        public int p_tb_lineCount;
        public int p_tb_anchorCount;
        public int p_tb_realLineCount;
        public int p_tb_boxSizeHeight;
        public int p_tb_stuffHeight;
        public int p_tb_avgLinesPerPage;
        public int p_tb_currenBoxId;
        public bool p_tb_oldBehavior;
        public int p_tbBackupId;
        public int tb_maxLines;
        public int tb_numLines;
        public int tb_numPages;
        public int tb_lScrollLine;
        public int p_tbBackupFont;
        public int p_tbBackupWidth;
        public int p_tbBackupHeight;
        public CyrerioString p_tbBackupString;
        public bool p_tbBackupEmulateOld;
        public int p_tbBorderX;
        public int p_tbBorderY;
        public int p_tbBorderWidth;
        public int p_tbBorderHeight;
        public int p_tbTextX;
        public int p_tbTextY;
        public int p_tbMaxLineWidth;
        public int p_tbFont;
        public int p_tbCurrentLine;
        public bool tb_loadFinished;

        public int[] p_bmfont_charindextbl;

        private System.Random rand_randomi;

        public int menu_selectedBook;
        public int menu_selectedLevel;
        public int menu_selectedGame;
        public int menu_selectedTrophy;

        public int menu_helpPage;
        public int menu_storyPage;
        public int menu_outroPage;

        public int menu_lastUnlockedBook;
        public int menu_lastUnlockedLevel;
        public int menu_lastUnlockedGame;
        public int menu_firstVisibleLevel;
        public int menu_middleVisibleLevel;

        public int intro_state;
        public int intro_timer;
        public int[] introAnimData;
        public int introClipX;
        public int introClipDelta;
        public int introMove;

        public int menu_gameEvent;

        public int menu_frame_TOP;

        public int menu_button_height;
        public int menu_popupX;
        public int menu_popupY;
        public int menu_popupWidth;
        public int menu_popupHeight;

        public int menu_elementLastY;

        public int menu_bookAnim;
        public int menu_bookAnimTimer;

        public int menu_lastDragX;
        public int menu_bookState;
        public int menu_arrowLeftPosX;
        public int menu_arrowLeftPosY;
        public int menu_arrowRightPosX;
        public int menu_arrowRightPosY;
        public int menu_arrowUpPosX;
        public int menu_arrowUpPosY;
        public int menu_arrowDownPosX;
        public int menu_arrowDownPosY;
        public bool menu_pointerOnArrowUp;
        public bool menu_pointerOnArrowDown;
        public bool menu_paintBookSelectionDirection;
        public bool menu_firstVisibleElement;

        public int menu_arrowsVisible;
        public int menu_playtime;
        public int menu_playtimeStart;
        public int menu_alignOffsetY;
        public int menu_visibleLevelsNum;
        public int menu_selected_page;
        public bool menu_paint_book_page_center;
        public int menu_paint_book_position;
        public int menu_bookAnimAddX;
        public int menu_bookAnimAddY;
        public int menu_bookAnimAngle;

        //ingame---->
        public bool playing;

        public int charWidth;
        public int headerWidthAdd;
        public int headerHeightAdd;
        public CyrerioString strHeader;
        public bool isTextboxWithHeader;
        public bool isBookBackground;
        public bool firstBookView;

        public int statsAnimTimer;
        public int statsAnimCurr;
        public int[] game_trophies;

        public bool menu_textboxAnim;
        public int menu_textboxAnimTimer;
        public int menu_textboxAnimPos;

        public int menu_scrolloutPos;
        public int menu_scrollinPos;
        public int menu_scrollPos;
        public bool menu_textboxScrollin;
        public bool menu_scrollLeft;

        public int menu_bookNameLen;
        public CyrerioString strMessage;

        public int gameState;
        public int gamePrevState;
        public int activeMinigame;

        public int cameraX;
        public int cameraY;
        public int positionX;
        public int positionY;
        public int cursorX;
        public int cursorY;
        public int screenX;
        public int screenY;

        public int f_cameraMaxX;
        public int f_cameraMaxY;
        public int f_cameraMinX;
        public int f_cameraMinY;
        public int f_cursorMaxX;
        public int f_cursorMaxY;
        public int f_cursorMinX;
        public int f_cursorMinY;
        public int f_cameraX;
        public int f_cameraY;
        public int f_cameraSpeed;
        public int f_cameraAccX;
        public int f_cameraAccY;
        public int f_cameraAcc;
        public int f_cursorX;
        public int f_cursorY;

        public int wndWidth;
        public int wndHeight;
        public int wndX;
        public int wndY;
        public int wndCenX;
        public int wndCenY;

        public int frame_TOP;

        public int popupX;
        public int popupY;
        public int popupWidth;
        public int popupHeight;
        public int popupCatH;
        public int popupCatV;

        public int textBoxTextId;
        public bool textBoxVisible;
        public bool isLandscapeMode;
        public bool isIngame;

        public int game_longestChain;
        public int game_score;
        public int game_time;
        public int game_tiles;
        public int game_stoneNum;
        public int game_frozenNum;
        public int game_timeBonus;

        public short[] sinTbl;
        public int game_currentTrophyIndex;

        public int lastLoadingTime;
        public int loadingBarX;

        public int txtBody;
        public int pathMax;
        public int pathCurrent;

        public int cameraPathSize;

        public int reschuffletime;

        public int messageTime;
        public int messageTimeInit;

        public int leftSoftkeyIndex;
        public int rightSoftkeyIndex;

        public int pCos;
        public int pSin;
        public int[] particles;
        public int[] effectParticles;
        public int[] notificationParticles;
        public int nextParticleEff;
        public int nextParticleNot;

        public int rel_ExplodeRange;
        public int rel_Gravity;
        public int timeEffectRotate;
        public int timeEffectCircle;
        public int addGemDelay;
        public int addExpDelay;
        public int moveBezierDT;

        public int moveBezierX1;
        public int moveBezierY1;
        public int moveBezierX2;
        public int moveBezierY2;
        public int moveBezierX3;
        public int moveBezierY3;
        public int moveBezierX;
        public int moveBezierY;

        public int imgIndexBezier;
        public bool isBezier;

        public int rotX;
        public int rotY;
        public int transX;
        public int transY;
        public int for_direction;
        public int frameBrSize;
        public int imgCursorEnv;
        public int hintX;
        public int hintY;
        public int hintRX;
        public int hintRY;
        public int hintAngle;
        public bool isHintVisible;
        public bool isHiddenObject;
        public int mgState;
        public int imgCurId;
        public int imgCursorEnvSel;
        public int objectCount;
        public int elementLeft;
        public int elementIdLast;
        public bool isGameOver;
        public bool isCursorOnRegion;
        public int imgIndexBg;
        public int endtime;
        public int border;
        public int hudSize;
        public int frameBrSizeHalf;
        public int txtTitle;
        public int dragStartX;
        public int dragStartY;
        public int blinktime;
        public bool blinking;
        public int[] elementPos;
        public int[] hudPosition;
        public Element[] objElement;
        public int selectorTX;
        public int selectorTY;
        public int tokenStartX;
        public int tokenStartY;
        public int tokenEndX;
        public int tokenEndY;
        public int chainLen;
        public int chainType;

        public int roomX;
        public int roomY;
        public int roomMaxX;
        public int roomMaxY;
        public int roomId;
        public int roomTX;
        public int roomTY;

        public int velocityX;
        public int velocityY;
        public int screenHalfX;
        public int screenHalfY;

        public int f_delta;
        public int f_screenHalfX;
        public int f_screenHalfY;
        public int f_gemSpeed;
        public int f_levelDistX;
        public int f_levelDistY;
        public int f_levelMoveX;

        public int currentLevel;

        public sbyte[] endAnimOffset;

        public sbyte[] levelMap;
        public sbyte[] levelMapEdge;
        public short[] tokenMap;
        public int[] tokenRoom;
        public int[] levelAnim;
        public int[] levelTimes;

        public int[] tokenDelta;
        public sbyte[] pathData;
        public int[] roomList;

        public sbyte[] pathGrid;
        public sbyte[] chainOrder;
        public sbyte[] schuffleMap;

        public int imgGemIndex;
        public bool isTokenSelected;
        public bool isMoveToNextRoom;
        public bool isWaterFlowing;

        public int globalOffset;

        public int f_moveX;
        public int f_moveY;

        public int dynaX;
        public int dynaY;

        public int pressTime;

        public int gridWidth;
        public int gridHeight;
        public int gridWidthT;
        public int gridHeightT;

        public int tokenExpTabLen;
        public int moveSelector;
        public int gameOver;

        public int selectorCenX;
        public int selectorCenY;
        public int pathTX;
        public int pathTY;

        public int browseArrowAddX;
        public int browseArrowAddY;
        public int browseArrowRotate;
        public bool isBrowseH;
        public bool isBrowseV;
        public int browseArrowX;
        public int browseArrowY;
        public int browseArrowImage;
        public int f_arrowPowerSpeed;

        public int timerMapConst;
        public int timerMap;
        public int timerSize;
        public int deltaT;
        public int animEndFrameStart;
        public int animEndFrameTime;
        public int animEndTime;
        public int animEndFrame;
        public int animEndFrameMax;
        public bool isAnimEnd;
        public bool isAnimFinished;

        public int arrowtime;
        public int powerSpadeNum;
        public int powerBombNum;
        public int powerSwapNum;
        public int powerReshuffleNum;
        public int waitBeforeAutoshuffle;
        public bool isPowerSpade;
        public bool isPowerBomb;
        public bool isPowerSwap;

        public bool powerupHudAnimReady;
        public int prevX;
        public int prevY;
        public int powerupHudPosX1;
        public int powerupHudPosX2;
        public int powerupHudPosX3;
        public int powerupHudPosX4;
        public int powerupHudPosY;
        public int powerupHudAnimTime;
        public bool powerupHudAnimEnabled;

        public int powerupSelector;
        public int powerupSelectorX;

        public int statsLevelNum;
        public int statsScoreNum;
        public int statsTokenNum;
        public int statsSpadeNum;
        public int statsBombNum;
        public int statsSwapNum;
        public int StatsReshuffleNum;
        public int statsFrozenNum;
        public int statsStoneNum;
        public int statsLongestChain;
        public int statsGroundsMax;
        public int statsGroundsNum;

        public int wobbleshowtime;
        public bool isWobble;
        public CyrerioString strWobble;

        public int cursorImage;
        public int timeDoNothing;
        public int cursorAnimtime;
        public int cursorAnimFrame;

        public int startPosX;
        public int startPosY;

        public int notifyHudPowerup;

        public bool isBlinkingTimer;
        public int BlinkingTimerMs;

        public int longestTempChain;
        public bool isPossibleChain;
        public int timeDoNotChain;

        public int explodeShineImg;
        public int explodeShinetime;
        public int explodeShineX;
        public int explodeShineY;
        public bool isExplodeShine;
        public int selectedArrowsAngle;
        public bool isRenderedEndToken;

        public int f_gem_speed;
        public int f_selector_speed;
        public int f_selector_acceleration;
        public int f_camera_speed;
        public int f_camera_acceleration;
        public int f_camera_speed_max;
        public int f_arrow_power_speed;
        public int f_arrow_power_acceleration;
        public int f_camera_catmullrom_dt;

        public int moveDelta;
        public int timegentail;
        public bool isParticleRotation;

        public int path_index;
        public int map_index;

        public TokenExp[] tokenExpTab;
        public ArrowPower[] arrowPowerObj;

        public GRID[] Cell;

        public int tileWidth;
        public int tileHeight;
        public int tileWidthHalf;
        public int tileHeightHalf;
        public int levelWidthT;
        public int levelHeightT;
        public int levelMaxOff;
        public int levelWidth;
        public int levelHeight;
        public int levelX;
        public int levelY;
        public int renderX;
        public int renderY;
        public int screenWidth;
        public int screenHeight;
        public int screenWidthT;
        public int screenHeightT;
        public int startX;
        public int startY;
        public int endLevelTX;
        public int endLevelTY;
        public int layerX;
        public int layerY;
        public int layerTX;
        public int layerTY;
        public int endTokenX;
        public int endTokenY;
        public int animframe;
        public int animtime;

        public int cameraDeltaT;
        public int cameraMaxDeltaT;
        public bool cameraMove;
        public int cameraX1;
        public int cameraX2;
        public int cameraY1;
        public int cameraY2;
        public int cameraTolerance;
        public bool cameraUpdateX;
        public bool cameraUpdateY;
        public int cameraDeltaTX;
        public int cameraMaxDeltaTX;
        public int cameraDeltaTY;
        public int cameraMaxDeltaTY;
        public int nextPosX;
        public int nextPosY;
        public int cameraSpeedX;
        public int cameraSpeedY;

        public int img_TILE_FIRST;
        public int img_TILE_WALL;
        public int img_TILE_WATTER;
        public int img_TILE_STONE;
        public int img_TILE_SPACE_1;
        public int img_TOKEN_FIRST;
        public int img_PARTICLE_GROUND;
        public int img_PARTICLE_GROUND2;
        public int img_END_AREA;

        public int el_maxX;
        public int el_minX;
        public int el_maxY;
        public int el_minY;

        public int gfx_getAlignX(int bits, int xsize)
        {
            if ((bits & (1)) != 0)
                return (xsize >> 1);
            if ((bits & (8)) != 0)
                return (xsize);

            return (0);
        }

        public int gfx_getAlignY(int bits, int ysize)
        {
            if ((bits & (2)) != 0) return (ysize >> 1);
            if ((bits & (32)) != 0) return (ysize);

            return (0);
        }

        public void p_loadGlobalPalettes()
        {
            if (p_gp_loaded)
                return;

            p_data_istream = (p_bi_free(p_data_istream) != null) ? null : data_createFileInput("p", 0);

            int count = bi_read8(p_data_istream);
            p_globalPalettes = new int[count][];

            for (int i = 0; i < count; i++)
            {
                int len = bi_read8(p_data_istream);

                p_globalPalettes[i] = new int[len];

                for (int c = 1; c < len; c++)
                {
                    short rgb565 = bi_read16(p_data_istream);
                    uint c565 = (uint)rgb565;
                    uint r = c565 & 0x1F;
                    uint ret = (uint)((r << 3) + (r >> 2));
                    ret <<= 8;
                    r = (c565 >> 5) & 0x3F;
                    ret |= (uint)((r << 2) + (r >> 4));
                    ret <<= 8;
                    r = (c565 >> 11) & 0x1F;
                    ret |= (uint)((r << 3) + (r >> 2));
                    p_globalPalettes[i][c] = (int)(ret | 0xFF000000);
                }
            }

            p_gp_loaded = true;
        }

        public void p_freeGlobalPalettes()
        {
            p_globalPalettes = null;
            p_gp_loaded = false;
        }
        
        public int gfx_getImageHeight(int imageindex)
        {
            int im = imageindex;
            return p_allImages[im].height;
        }

        public int gfx_getImageWidth(int imageindex)
        {
            int im = imageindex;
            return p_allImages[im].width;
        }

        public void gfx_loadGroup(int index)
        {
            p_loadGlobalPalettes();
            debug_text("gfx_loadGroup " + index);

            int img = p_indexTable2[1090 + index];
            int group = p_indexTable2[1090 + index + 1] - img;
            try
            {
                p_data_istream = (p_bi_free(p_data_istream) != null) ? null : data_createFileInput("g" + index, 0);
                for (int i = 0; i < group; ++i)
                {
                    cyrerio_loading(2, img);
                    loadImage(img++);
                }
                p_data_istream = p_bi_free(p_data_istream);
            }
            catch (System.Exception)
            {
            }

            Image[] arr = new Image[group];
            System.Array.Copy(p_allImages, p_indexTable2[1090 + index], arr, 0, arr.Length);
            System.Array.Sort(arr);

            int[] cols = new int[2048];
            bool ok = false;

            do
            {
                int w = 0;
                int h = 0;

                System.Array.Clear(cols, 0, cols.Length);

                foreach (Image im in arr)
                {
                    if (im == null) continue;
                    int im_w = im.width + 2;
                    int im_h = im.height + 2;

                    int x = 0;
                    int y = 1;
                    int w2 = 2048 - im_w;

                    while (y < 2046)
                    {
                        x = cols[y];

                        if (x < w2)
                        {
                            bool diff = false;

                            for (int i = 1; i < im_h; ++i)
                            {
                                int yy = y + i;

                                if (yy >= 2046 || cols[yy] != x)
                                {
                                    y = yy;
                                    diff = true;
                                    break;
                                }
                            }

                            if (diff) continue;

                            im.x = x;
                            im.y = y;
                            im.gp = true;

                            x += im_w;

                            for (int i = 0; i < im_h; ++i) cols[y + i] = x;
                            if (w < x) w = x;
                            if (h < y + im_h) h = y + im_h;

                            break;
                        }
                        ++y;
                    }
                }

                h += 2;

                p_pow2_texture = true;
                Texture2D tex = new Texture2D(xnagame.graphics.GraphicsDevice, w, h);
                {
                    uint[] corner = new[]{
                        uint.MaxValue,uint.MaxValue,
                        uint.MaxValue,uint.MaxValue};
                    tex.SetData(0, new Rectangle
                    {
                        X = w - 2,
                        Y = h - 2,
                        Width = 2,
                        Height = 2
                    }, corner, 0, corner.Length);
                }

                ok = true;
                for (int j = 0; j < arr.Length; ++j)
                {
                    Image im = arr[j];
                    if (im == null) continue;
                    if (!im.gp)
                    {
                        ok = false;
                        continue;
                    }

                    cyrerio_loading(2, img);
                    tex.SetData(0, new Rectangle
                    {
                        X = im.x + 1,
                        Y = im.y + 1,
                        Width = im.width,
                        Height = im.height
                    }, im.data, 0, im.data.Length);
                    tex.SetData(0, new Rectangle
                    {
                        X = im.x + 1,
                        Y = im.y,
                        Width = im.width,
                        Height = 1
                    }, im.data, 0, im.width);
                    tex.SetData(0, new Rectangle
                    {
                        X = im.x + 1,
                        Y = im.y + 1 + im.height,
                        Width = im.width,
                        Height = 1
                    }, im.data, im.width * (im.height - 1), im.width);

                    uint[] data = new uint[im.height + 2];
                    for (int i = 1, c = 0; i <= im.height; ++i, c += im.width)
                        data[i] = im.data[c];
                    data[0] = data[1]; data[data.Length - 1] = data[data.Length - 2];
                    tex.SetData(0, new Rectangle
                    {
                        X = im.x,
                        Y = im.y,
                        Width = 1,
                        Height = im.height + 2,
                    }, data, 0, data.Length);
                    for (int i = 1, c = im.width - 1; i <= im.height; ++i, c += im.width)
                        data[i] = im.data[c];
                    data[0] = data[1]; data[data.Length - 1] = data[data.Length - 2];
                    tex.SetData(0, new Rectangle
                    {
                        X = im.x + im.width + 1,
                        Y = im.y,
                        Width = 1,
                        Height = im.height + 2,
                    }, data, 0, data.Length);

                    im.tex = tex;

                    im.t1 = new Vector2(
                        (float)(im.x + 1) / w,
                        (float)(im.y + 1) / h);
                    im.t2 = new Vector2(
                        (float)im.width / w,
                        (float)im.height / h);
                    im.t2 += im.t1;

                    im.data = null;
                    arr[j] = null;
                }
            } while (!ok);
            System.GC.Collect();
        }

        public void gfx_unloadGroup(int index)
        {
            int img = p_indexTable2[1090 + index];
            int group = p_indexTable2[1090 + index + 1] - img;
            for (int i = 0; i < group; ++i)
            {
                if (p_allImages[img] != null)
                {
                    if (p_allImages[img].tex != null)
                    {
                        p_allImages[img].tex.Dispose();
                        p_allImages[img].tex = null;
                    }
                    p_allImages[img] = null;
                }
                ++img;
            }
            System.GC.Collect();
        }

        public void loadImage(int index)
        {
            int w, h, pal, size;
            size = 0;
            bool ok = true;
            do
            {
                w = bi_read16(p_data_istream);
                h = bi_read16(p_data_istream);
                pal = bi_read8(p_data_istream);

                size = ((pal == 0xFF ? w << 2 : w)) * h;
            } while (!ok);

            sbyte[] im = new sbyte[size];
            bi_getBytes(p_data_istream, im, 0, size);

            Image img = p_getImage(im, w, h, pal);
            p_allImages[index] = img;

            ++p_data_istream.pos; //align
        }

        public Image p_getImage(sbyte[] data, int w, int h, int pal)
        {
            Image img = new Image();
            img.width = w;
            img.height = h;
            img.size = w * h;

            if (pal != 0xFF)
            {
                uint[] arr = new uint[data.Length];
                for (int i = 0; i < data.Length; ++i)
                    arr[i] = (uint)p_globalPalettes[pal][data[i] & 0xFF];
                img.data = arr;
            }
            if (pal == 0xFF)
            {
                uint[] arr = new uint[data.Length / 4];

                for (int i = 0, c = 0; i < arr.Length; ++i, c += 4)
                {
                    uint t_r = (uint)(data[c + 0] & 0xFF);
                    uint t_g = (uint)(data[c + 1] & 0xFF);
                    uint t_b = (uint)(data[c + 2] & 0xFF);
                    uint t_a = (uint)(data[c + 3] & 0xFF);
                    t_b = (t_b * t_a) / 0xFF;
                    t_g = (t_g * t_a) / 0xFF;
                    t_r = (t_r * t_a) / 0xFF;

                    arr[i] = (t_a << 24) |
                        (t_r << 16) |
                        (t_g << 8) |
                        (t_b << 0);
                }

                img.data = arr;
            }
            return img;
        }

        public void gfx_drawSubImage(int index, int x, int y,
             int align, int xsize, int ysize, int xp, int yp)
        {
            x -= gfx_getAlignX(align, xsize);
            y -= gfx_getAlignY(align, ysize);
            if (x < 300 && y < 500 && (x + xsize) >= 0 && (y + ysize) >= 0)
            {
                p_setSubClip(x, y, xsize, ysize);
                {
                    gfx_drawImage(index, x - xp, y - yp, 0, 0);
                }
                p_resumeClip();
            }
        }
    }
}
