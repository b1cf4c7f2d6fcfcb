/*
 * Holds the TalteVan class's shared layout, input, font, text, image, sound, state, menu and
 * option constants, plus two readers of a ByteInput buffer. Many names share one value, so code
 * that compares ids compares values, whichever name it uses. Both readers move bi.pos forward
 * before checking it against bi.limit, call p_bi_fillbuf_rev when the buffered bytes run out, and
 * give -1 when that call returns false. bi_read16 reads the high byte first, the order in which
 * the data builder's BigEndianWriter.Short writes.
 */
namespace TalteVan
{
    public partial class TalteVan
    {
        //	layout: anchors (J2ME Graphics bits, read by gfx_getAlignX/Y)
        public const int ANCHOR_HCENTER = 1;
        public const int ANCHOR_VCENTER = 2;
        public const int ANCHOR_LEFT = 4;
        public const int ANCHOR_RIGHT = 8;
        public const int ANCHOR_TOP = 16;
        public const int ANCHOR_BOTTOM = 32;
        /// <summary>
        /// The anchor values are separate bits, so a horizontal and a vertical one combine with |;
        /// HVCENTER is 1 | 2 = 3.
        /// </summary>
        public const int ANCHOR_HVCENTER = ANCHOR_HCENTER | ANCHOR_VCENTER;
        /// <summary>
        /// LHCENTER is LEFT | TOP = 4 | 16 = 20, a top-left anchor.
        /// </summary>
        public const int ANCHOR_LHCENTER = ANCHOR_LEFT | ANCHOR_TOP;
        /// <summary>
        /// The TA_ text alignments repeat the anchor bit values, so TA_LEFT and ANCHOR_LEFT are
        /// both 4.
        /// </summary>
        public const int TA_HCENTER = 1;
        public const int TA_LEFT = 4;
        public const int TA_RIGHT = 8;
        public const int TA_TOP = 16;
        public const int TA_BOTTOM = 32;

        //	layout: screen, frames and buttons
        public const int CANVAS_WIDTH = 300;
        public const int CANVAS_HEIGHT = 500;
        /// <summary>
        /// The frame and the paragraph area start at the same point; 21 + 258 = 279 leaves a
        /// 21-pixel margin on each side of the 300-wide canvas.
        /// </summary>
        public const int FRAME_START_X = 21;
        public const int FRAME_START_Y = 63;
        public const int FRAME_WIDTH = 258;
        /// <summary>
        /// 63 + 377 = 440, so the frame ends 60 pixels above the bottom of the 500-high canvas.
        /// </summary>
        public const int FRAME_HEIGHT = 377;
        public const int PARAG_START_X = 21;
        public const int PARAG_START_Y = 63;
        public const int PARAG_WIDTH = 258;
        public const int PARAG_UP_DOWN_PADDING = 9;
        public const int PARAG_RIGHT_LEFT_PADDING = 9;
        public const int PARAG_UP_DOWN_STROKE_TROPHY = 77;
        public const int TXT_HEADER_WIDTH = 153;
        public const int TXT_HEADER_WIDTH_LIMIT = 300;
        public const int BUTTON_MIDDLE_PART_TITLE_HEIGHT = 36;
        public const int BUTTON_TOP_BOTTOM = 29;
        public const int BUTTON_MIDDLE_PART_HEIGHT = 58;
        public const int BUTTON_MIDDLE_PART_HEIGHT_DIFF = 10;
        public const int BUTTON_PART_LEFT = 21;
        public const int BUTTON_MIDDLE_PART_WIDTH = 21;
        public const int MENU_BUTTON_STATE_INACTIVE = 0;
        public const int MENU_BUTTON_STATE_TOUCHDOWN = 1;
        public const int MENU_BUTTON_STATE_ACTIVE = 2;
        /// <summary>
        /// 150 is half of CANVAS_WIDTH, and the fade's 250 is half of CANVAS_HEIGHT, the centre of
        /// the screen.
        /// </summary>
        public const int CENTRAL_POINT_XPOS = 150;
        public const int CENTRAL_POINT_YPOS_MAP_NAME = 31;
        public const int CENTRAL_POINT_YPOS_MAP_SELECTION_FADE = 250;
        public const int MENU_MAP_NAME_WIDTH_LIMIT = 300;
        public const int BG_COLOR_SCOREBOARD_PROGRESS = 0x755837;
        public const int STATUSBAR_ANIM_STEP_1 = 4;
        public const int STATUSBAR_ANIM_STEP_2 = 7;
        public const int ANIM_DURATION = 1000;
        public const int loadBarL = 75;
        public const int loadBarT = 250;

        //	keys: internal codes (raw + 10); 74 is the phone's Back key
        public const int CYRERIO_POINTER_DOWN = 57;
        public const int CYRERIO_KEY1 = 74;

        /// <summary>
        /// Two of these codes repeat the constants above: FIRE equals CYRERIO_POINTER_DOWN (57),
        /// and END equals CYRERIO_KEY1 (74), the Back key.
        /// </summary>
        public static class GameCanvas
        {
            public const int FIRE = 57;
            public const int LEFT = 70;
            public const int RIGHT = 71;
            public const int END = 74;
        }

        //	fonts
        public const int FONT_MENU_BOOK_LEVEL = 3;
        /// <summary>
        /// Every font id here lies in 3..6, the four fonts that WriteFonts builds; names that share
        /// a value draw with the same font, e.g. FONT_MENU_TITLE and FONT_NORMAL_RED both use font
        /// 5.
        /// </summary>
        public const int FONT_COMIC_SANDS_40 = 3;
        public const int FONT_NORMAL_BLUE = 3;
        public const int FONT_NORMAL_WHITE = 4;
        public const int FONT_MENU_MSG = 4;
        public const int FONT_MAP_LOCKED = 4;
        public const int FONT_MENU_TITLE = 5;
        public const int FONT_NORMAL_RED = 5;
        public const int FONT_COMIC_SANDS_30 = 6;
        public const int FONT_POINT = 6;

        //	texts
        public const int TEXT_LOADING = 20;
        public const int IMG_BTN_SOFTKEY_BACK = 28;
        public const int TEXT_LVL_COMP = 30;
        public const int TEXT_LVL_COMP_ANIM = 31;
        /// <summary>
        /// TEXT_COMMA and SCORE_PERCENT name the same text id, 94.
        /// </summary>
        public const int TEXT_COMMA = 94;
        public const int SCORE_PERCENT = 94;
        public const int MSG_LOCKED_CHALLENGE = 113;
        public const int SCORE = 114;
        public const int AVAILABLE_LATER = 115;
        public const int BONUS_LEVEL = 116;
        public const int LEVEL_NAME_STORY_2 = 119;

        //	trophies: text ids of the won texts; bit = id - TROPHY_START
        public const int TROPHY_START = 55;
        /// <summary>
        /// The fourteen ids 55..68 give bits 0..13; for instance TROPHY_WOW 64 - 55 is bit 9, mask
        /// 512.
        /// </summary>
        public const int TROPHY_LEVEL_FOSSIL = 55;
        public const int TROPHY_LEVEL_MUSEUM = 56;
        public const int TROPHY_HIDDEN_STEP_1 = 57;
        public const int TROPHY_HIDDEN_STEP_2 = 58;
        public const int TROPHY_MASTER_MIND = 59;
        public const int TROPHY_SCOOBY_SPADE = 60;
        public const int TROPHY_SCOOBY_BOMB = 61;
        public const int TROPHY_SCOOBY_SWAP = 62;
        public const int TROPHY_SCOOBY_RESHUFFLE = 63;
        public const int TROPHY_WOW = 64;
        public const int TROPHY_LOW_TIDE = 65;
        public const int TROPHY_INDY = 66;
        public const int TROPHY_KRYO = 67;
        public const int TROPHY_SPEED_RUNNER = 68;

        //	tutorial flags (int option 16)
        public const int TUTORIAL_GETING_STARTED = 1;
        /// <summary>
        /// TUTORIAL_MENU_SCROLLING and TUTORIAL_GETING_STARTED are the same bit, 1, so setting
        /// either sets both.
        /// </summary>
        public const int TUTORIAL_MENU_SCROLLING = 1;
        public const int TUTORIAL_M1 = 2;
        public const int TUTORIAL_M3_1 = 16;
        public const int TUTORIAL_LVL_6 = 32;
        public const int TUTORIAL_LVL_7 = 64;
        public const int TUTORIAL_LVL_8 = 128;
        public const int TUTORIAL_LVL_9 = 256;
        /// <summary>
        /// 4194307 is (1 &lt;&lt; 22) | 2 | 1, so as a mask it also covers the bits of TUTORIAL_M1
        /// and TUTORIAL_GETING_STARTED.
        /// </summary>
        public const int TUTORIAL_M3_SSR = 4194307;

        //	images (group 0)
        public const int IMG_LOADSCREEN = 4;
        /// <summary>
        /// The corners run top-left, top-right, bottom-left, bottom-right; each cave corner id is
        /// its menu corner id + 4.
        /// </summary>
        public const int IMAGE_MENU_CORNER_TOP_LEFT = 7;
        public const int IMAGE_MENU_CORNER_TOP_RIGHT = 8;
        public const int IMAGE_MENU_CORNER_BOTTOM_LEFT = 9;
        public const int IMAGE_MENU_CORNER_BOTTOM_RIGHT = 10;
        public const int IMAGE_CAVE_CORNER_TOP_LEFT = 11;
        public const int IMAGE_CAVE_CORNER_TOP_RIGHT = 12;
        public const int IMAGE_CAVE_CORNER_BOTTOM_LEFT = 13;
        public const int IMAGE_CAVE_CORNER_BOTTOM_RIGHT = 14;
        public const int SCP_CAT_USERINTERFACE = 29;
        public const int IMG_FRAME = 30;
        /// <summary>
        /// Each button state has nine pieces in the same order, so a touchdown id is its inactive
        /// id + 9, e.g. top-left corner 43 -&gt; 52.
        /// </summary>
        public const int IMAGE_MENU_BUTTON_TOP_LEFT_CORNER_INACTIVE = 43;
        public const int IMAGE_MENU_BUTTON_TOP_MIDDLE_PART_INACTIVE = 44;
        public const int IMAGE_MENU_BUTTON_TOP_RIGHT_CORNER_INACTIVE = 45;
        public const int IMAGE_MENU_BUTTON_MIDDLE_LEFT_INACTIVE = 46;
        public const int IMAGE_MENU_BUTTON_MIDDLE_MIDDLE_INACTIVE = 47;
        public const int IMAGE_MENU_BUTTON_MIDDLE_RIGHT_INACTIVE = 48;
        public const int IMAGE_MENU_BUTTON_BOTTOM_LEFT_CORNER_INACTIVE = 49;
        public const int IMAGE_MENU_BUTTON_BOTTOM_MIDDLE_INACTIVE = 50;
        public const int IMAGE_MENU_BUTTON_BOTTOM_RIGHT_CORNER_INACTIVE = 51;
        public const int IMAGE_MENU_BUTTON_TOP_LEFT_CORNER_TOUCHDOWN = 52;
        public const int IMAGE_MENU_BUTTON_TOP_MIDDLE_PART_TOUCHDOWN = 53;
        public const int IMAGE_MENU_BUTTON_TOP_RIGHT_CORNER_TOUCHDOWN = 54;
        public const int IMAGE_MENU_BUTTON_MIDDLE_LEFT_TOUCHDOWN = 55;
        public const int IMAGE_MENU_BUTTON_MIDDLE_MIDDLE_TOUCHDOWN = 56;
        public const int IMAGE_MENU_BUTTON_MIDDLE_RIGHT_TOUCHDOWN = 57;
        public const int IMAGE_MENU_BUTTON_BOTTOM_LEFT_CORNER_TOUCHDOWN = 58;
        public const int IMAGE_MENU_BUTTON_BOTTOM_MIDDLE_TOUCHDOWN = 59;
        public const int IMAGE_MENU_BUTTON_BOTTOM_RIGHT_CORNER_TOUCHDOWN = 60;
        public const int IMG_LOADBAR_ROUND_START = 78;
        public const int IMG_LOADBAR_ROUND_MID = 79;
        public const int IMG_LOADBAR_ROUND_END = 80;
        public const int IMAGE_MENU_BUTTON_TOP_LEFT_CORNER_ACTIVE = 81;
        public const int IMAGE_MENU_BUTTON_MIDDLE_PART_FIRST_LEFT_ACTIVE = 84;
        public const int IMAGE_MENU_BUTTON_MIDDLE_PART_LAST_LEFT_ACTIVE = 87;

        //	images (intro, menu books and in-game groups)
        public const int IMG_INTRO_DORTMUND = 1123;
        public const int IMAGE_LOCK = 1142;
        public const int IMG_HUD_LB = 1170;
        public const int IMG_HUD_RB = 1171;
        public const int IMG_HUD_CENTER = 1172;
        public const int IMG_HUD_VMID = 1173;
        public const int IMG_HUD_VMID_R = 1174;
        public const int IMG_HUD_LT = 1175;
        public const int IMG_HUD_RT = 1176;
        public const int IMG_GRAS = 1177;
        public const int SCP_BUTTON_SCHADOW = 1178;
        public const int IMG_AMBIENT = 1179;

        //	groups: text 3, gfx 3, sfx 1; table2 slot 1288 = state of element 9 (Reset progress)
        public const int APP_GROUP_ID_DATA_MAIN = 3;
        public const int APP_GROUP_ID_GFX_MAIN = 3;
        public const int APP_GROUP_ID_SFX_MAIN = 1;
        public const int APP_GROUP_ID_DATA_APP_LOAD_0 = 1288;

        //	sounds
        public const int SND_BG = 3;
        public const int SND_MG_M3 = 7;
        public const int SND_SUCCESS = 21;
        public const int SND_MG_HOF = 22;
        public const int SND_MG_FLIP = 23;

        //	game states and modes (GAME_* = the p_options[4] codes)
        public const int STATE_BOOTLOADER = 0;
        public const int STATE_HOF = 1;
        public const int STATE_M3 = 2;
        public const int STATE_FLIPGAME = 3;
        public const int STATE_GO_TO_GAME_MODE = 4;
        public const int STATE_M3_LOST = 8;
        public const int STATE_QUIT_GAME = 9;
        public const int STATE_M3_WIN = 10;
        public const int STATE_HOF_WIN = 11;
        public const int STATE_MESSAGE = 12;
        public const int STATE_FLIPGAME_WIN = 13;
        public const int STATE_M3_SWAP_REJECT = 15;
        public const int GAME_HOF = 5;
        public const int GAME_M3 = 6;
        public const int GAME_FLIP = 7;
        /// <summary>
        /// The tile modes are distinct bits, 2, 4 and 8, so they can be joined with | and tested
        /// with &amp;.
        /// </summary>
        public const int TILE_MODE_SPADE = 2;
        public const int TILE_MODE_BOMB = 4;
        public const int TILE_MODE_SWAP = 8;
        /// <summary>
        /// M3_BOOK_ID_1 is 1 and M3_BOOK_ID_2 is 0, while books 3 and 4 keep 2 and 3.
        /// </summary>
        public const int M3_BOOK_ID_1 = 1;
        public const int M3_BOOK_ID_2 = 0;
        public const int M3_BOOK_ID_3 = 2;
        public const int M3_BOOK_ID_4 = 3;

        //	menus
        public const int MENU_HIGHSCORE = 6;
        public const int MENU_TROPHIES = 7;
        public const int MENU_BUYTILLER = 10;
        /// <summary>
        /// Level-select ids are zero-based: level n is n - 1, so levels 1, 6 and 11 are 0, 5 and
        /// 10.
        /// </summary>
        public const int MENU_LSELECT_LVL_M3_1 = 0;
        public const int MENU_LSELECT_LVL_M3_6 = 5;
        public const int MENU_LSELECT_LVL_M3_11 = 10;

        //	options (p_options indexes)
        public const int OPT_ENABLE_MUSIC = 0;
        public const int OPT_MENU_SAVE_GAMES_LAYER = 4;
        public const int OPT_LVL = 7;
        public const int OPT_MAX_BOOK_LEVEL = 8;
        public const int OPT_MENU_TUTORIAL = 19;
        /// <summary>
        /// These four counters run in the trophy order spade, bomb, swap, reshuffle: adding 36 to
        /// an index gives the matching TROPHY_SCOOBY_* id, e.g. 25 -&gt; 61.
        /// </summary>
        public const int OPT_USED_SCOOBY_SPADE_ON_TOTAL = 24;
        public const int OPT_USED_SCOOBY_BOMB_ON_TOTAL = 25;
        public const int OPT_USED_SCOOBY_SWAP_ON_TOTAL = 26;
        public const int OPT_USED_SCOOBY_RESHUFFLE_ON_TOTAL = 27;

        public int p_substituteLngId;

        /// <summary>
        /// Steps bi.pos past the byte first; if that stays within bi.limit, the byte comes straight
        /// from bi.buf, else p_bi_fillbuf_rev(bi, 1) is asked to supply it. The &amp; 0xFF gives
        /// 0..255, so the -1 of a failed refill cannot be mistaken for data; bi.pos is not stepped
        /// back here.
        /// </summary>
        public int bi_read8(ByteInput bi)
        {
            return ((++bi.pos <= bi.limit || p_bi_fillbuf_rev(bi, 1)) ? (bi.buf[bi.pos - 1] & 0xFF) : (-1));
        }
        /// <summary>
        /// Steps bi.pos by 2, then joins buf[pos - 2] as the high byte with buf[pos - 1] as the low
        /// one and keeps 16 bits: bytes 12 34 hex give 4660, and FF FE give -2. On a failed
        /// p_bi_fillbuf_rev(bi, 2) the result is -1, the same value that bytes FF FF give.
        /// </summary>
        public short bi_read16(ByteInput bi)
        {
            return (short)(((bi.pos += 2) <= bi.limit || p_bi_fillbuf_rev(bi, 2)) ? ((bi.buf[bi.pos - 2] << 8) | (bi.buf[bi.pos - 1] & 0xFF)) : (-1));
        }
    }
}
