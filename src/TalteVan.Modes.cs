/*
 * Runs and draws the picture-search mini-games and sets up, resets, unloads and takes touch input
 * for the tile-chain puzzle, all as members of one partial game class sharing its fields. mg_run
 * advances one frame: it moves particles and the Bezier flight of a found element, marks elements
 * found, and turns the last touch release into camera and cursor values kept in fixed point with 8
 * fraction bits. It then derives the integer screenX/screenY offsets that the mg_paint methods
 * draw with. For the puzzle, m3_setState picks file indices and image ids for the chosen book,
 * then calls m3_loadLevel and m3_restore, which calls m3_restoreResolution. m3_unload releases
 * what they create.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Input.Touch;
using System.Windows.Resources;
using System.Windows;
using Microsoft.Phone.Tasks;
using Microsoft.Devices.Sensors;

namespace TalteVan
{
    public partial class TalteVan
    {
        /// <summary>
        /// Returns false as soon as isGameOver is set and true on every other frame; the wobble
        /// still advances on the frame that returns false.
        /// </summary>
        public bool mg_run()
        {
            if(isWobble) {
                updateWobble();
            }

            if (isGameOver) {
                return false;
            }

            // Per-frame speed is timedelta times the base speed divided by 32 (>> 5), e.g.
            // timedelta 32 with f_camera_speed 1500 gives 1500, then capped at f_camera_speed_max.
            f_cameraSpeed = (timedelta * f_camera_speed) >> 5;
            f_cameraSpeed = f_cameraSpeed > f_camera_speed_max ? f_camera_speed_max : f_cameraSpeed;

            f_cameraAcc = (timedelta * f_camera_acceleration) >> 5;

            // While the hint is shown, only the notification particles advance; the flight,
            // game-over test and found-marking below all wait until it closes.
            if(isHintVisible)
            {
                particles_setActiveParticles(notificationParticles);
                particles_update(timedelta);

            } else {
                particles_setActiveParticles(effectParticles);
                particles_update(timedelta);

                // updateBezier returns false once its curve parameter reaches 256, so isBezier
                // stays true only while a flight is still under way.
                isBezier = updateBezier();
                if(isBezier)
                {
                    // One fairy-dust particle is emitted each frame at the curve's current point,
                    // leaving a trail behind the flight.
                    particles_addFairyDust(moveBezierX, moveBezierY, 1171 - 8); // Image - Frame = Start
                }

                if(!isBezier)
                {
                    // The end test runs only after a flight has landed, so the last element
                    // finishes its flight first; mode 1 ends when elementLeft goes below zero,
                    // mode 3 when it reaches zero.
                    if((mgState == 1 && elementLeft <= -1) || (mgState == 3 && elementLeft <= 0))
                    {
                        isGameOver = true;
                    }

                    // elementIdLast holds the element whose flight has just ended; it is marked
                    // found only now and reset to -1 so this runs once, and the HUD skips it until
                    // then.
                    if(elementIdLast != -1)
                    {
                        objElement[elementIdLast].isFound = true;
                        elementIdLast = -1;
                        if(elementLeft == 0)
                        {
                            setTutorial(8);
                        }
                    }
                }
            }
            
            // Once every element is found, the blink flag flips every 300 ms of gametime; the
            // assignment below also forces it off while a flight is under way.
            if(elementLeft == 0)
            {
                if(gametime - blinktime > 300)
                {
                    blinking = isBezier == false && blinking == false;
                    blinktime = gametime;
                }
            }
            
            // On a release, the camera is set to its drag-start value plus the down-minus-up
            // distance, so the picture follows the finger, and the cursor moves to the release
            // point.
            if (p_touchdata[p_mt_last].state == 1)
            { 
                // 1 mouse right up
                if (p_touchdata[p_mt_last].state == 1)
                {
                    if(isPointInWnd(p_touchdata[p_mt_last].upx, p_touchdata[p_mt_last].upy))
                    {
                        f_cameraX = (dragStartX + (p_touchdata[p_mt_last].dnx - p_touchdata[p_mt_last].upx)) << 8;
                        f_cameraY = (dragStartY + (p_touchdata[p_mt_last].dny - p_touchdata[p_mt_last].upy)) << 8;
                        f_cursorX = ((p_touchdata[p_mt_last].upx - wndX) << 8);
                        f_cursorY = ((p_touchdata[p_mt_last].upy - wndY) << 8);
                    } else if (isPointInWndTrans(p_touchdata[p_mt_last].upx, p_touchdata[p_mt_last].upy)) {
                        f_cameraX = (dragStartX + (p_touchdata[p_mt_last].dnx - p_touchdata[p_mt_last].upx)) << 8;
                        f_cameraY = (dragStartY + (p_touchdata[p_mt_last].dny - p_touchdata[p_mt_last].upy)) << 8;
                        f_cursorX = ((p_touchdata[p_mt_last].upx - wndX - transX) << 8);
                        f_cursorY = ((p_touchdata[p_mt_last].upy - wndY - transY) << 8);
                    }
                }
            }
            
            // Clamping in fixed point keeps the camera center at least half a window from each
            // level edge, using the limits set in m3_restoreResolution.
            f_cameraX = f_cameraX < f_cameraMinX ? f_cameraMinX : f_cameraX;
            f_cameraX = f_cameraX > f_cameraMaxX ? f_cameraMaxX : f_cameraX;

            f_cameraY = f_cameraY < f_cameraMinY ? f_cameraMinY : f_cameraY;
            f_cameraY = f_cameraY > f_cameraMaxY ? f_cameraMaxY : f_cameraY;

            // The >> 8 drops the 8 fraction bits of the fixed-point values, giving whole pixels.
            cameraX = f_cameraX >> 8;
            cameraY = f_cameraY >> 8;

            cursorX = (f_cursorX >> 8) + wndX;
            cursorY = (f_cursorY >> 8) + wndY;

            // screenX is where the level's left edge lands on screen, e.g. wndX 6, wndCenX 144 and
            // cameraX 200 give -50.
            screenX = wndX + wndCenX - cameraX;
            screenY = wndY + wndCenY - cameraY;

            // positionX/Y give the cursor in level coordinates, undoing the screen offset.
            positionX = cursorX - screenX;
            positionY = cursorY - screenY;

            if(isHiddenObject)
            {
                if(elementLeft == 0)
                {
                    // With no elements left, the range checked is objectCount + 2 to objectCount +
                    // 3, entries past the searched objects; a hit makes the paint code overlay the
                    // selection cursor.
                    if(checkCollisions(objectCount + 2 - elementLeft, objectCount + 3 - elementLeft) != -1)
                    {
                        isCursorOnRegion = true;
                    } else {
                        isCursorOnRegion = false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// direction_ is a bit mask (1 left, 2 right, 4 up, 8 down) so diagonals combine; the step
        /// is the frame speed plus a per-axis acceleration that grows each call while held and is
        /// cleared in m3_restore.
        /// </summary>
        public void move_cursor(int direction_)
        {
            // The step is taken before the acceleration grows below, so each increase takes effect
            // on the next call.
            int tempf_cameraSpeed = f_cameraSpeed + f_cameraAccX;
            int tempf_cameraSpeedy = f_cameraSpeed + f_cameraAccY;

            if ((direction_ & 1) != 0) // left
            {
                f_cursorX -= tempf_cameraSpeed;
                // The camera follows only when the cursor has passed the window center on that
                // side; the camera itself is clamped later in mg_run, the cursor right here.
                if(f_cursorX < wndCenX << 8)
                {
                    f_cameraX -= tempf_cameraSpeed;
                }
                f_cameraAccX += f_cameraAcc;

                f_cursorX = f_cursorX < f_cursorMinX ? f_cursorMinX : f_cursorX;
            }

            if ((direction_ & 2) != 0) // right
            {
                f_cursorX += tempf_cameraSpeed;
                if(f_cursorX > wndCenX << 8)
                {
                    f_cameraX += tempf_cameraSpeed;
                } 
                f_cameraAccX += f_cameraAcc;

                f_cursorX = f_cursorX > f_cursorMaxX ? f_cursorMaxX : f_cursorX;
            }

            if ((direction_ & 4) != 0) // up
            {
                f_cursorY -= tempf_cameraSpeedy;
                if(f_cursorY < wndCenY << 8)
                {
                    f_cameraY -= tempf_cameraSpeedy;
                }
                f_cameraAccY += f_cameraAcc;

                f_cursorY = f_cursorY < f_cursorMinY ? f_cursorMinY : f_cursorY;
            }

            if ((direction_ & 8) != 0) // down
            {
                f_cursorY += tempf_cameraSpeedy;
                if(f_cursorY > wndCenY << 8)
                {
                    f_cameraY += tempf_cameraSpeedy;
                }
                f_cameraAccY += f_cameraAcc;

                f_cursorY = f_cursorY > f_cursorMaxY ? f_cursorMaxY : f_cursorY;
            }
        }

        /// <summary>
        /// Draws the first count elements offset by px/py. Without force, only visible elements
        /// with a corner inside the window are drawn. With force, only found elements are drawn,
        /// with no window test.
        /// </summary>
        public void mg_drawElement(int px, int py, int count, bool force)
        {
            int i, sx1, sy1 = 0;

            for(i = 0; i < count; i++)
            {
                // && binds tighter than ||, so this reads as (not forced and visible) or (forced
                // and found).
                if(force == false && objElement[i].isVisible || force == true && objElement[i].isFound == true)
                {
                    sx1 = objElement[i].x + px;
                    sy1 = objElement[i].y + py;

                    if(force || isPointInWnd(sx1, sy1) || isPointInWnd(sx1 + objElement[i].width, sy1) || isPointInWnd(sx1, sy1 + objElement[i].height) || isPointInWnd(sx1 + objElement[i].width, sy1 + objElement[i].height))
                    {
                        gfx_drawImage(objElement[i].id, objElement[i].x + px, objElement[i].y + py, ANCHOR_LHCENTER, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Drawing order matters: book backdrop, then background, overlays and elements clipped to
        /// the window, then the clip is widened to the full 300x500 screen for the HUD, cursor,
        /// flight image and particles on top.
        /// </summary>
        public void mg_paint_hiddenObject()
        {
            menu_paintBookBackground();

            gfx_setClip(wndX, wndY, wndWidth, wndHeight);

            // Draw background image
            gfx_drawImage(imgIndexBg, screenX, screenY, ANCHOR_LHCENTER, 0);
            // Overlay objectCount is drawn while elementLeft is not negative; overlay objectCount
            // + 1 appears only on the blink-on phase after all elements are found.
            if(elementLeft >= 0)
            {
                gfx_drawImage(objElement[objectCount].id, objElement[objectCount].x + screenX, objElement[objectCount].y + screenY, ANCHOR_LHCENTER, 0);
            }
            if(elementLeft == 0 && blinking == true)
            {
                gfx_drawImage(objElement[objectCount + 1].id, objElement[objectCount + 1].x + screenX, objElement[objectCount + 1].y + screenY, ANCHOR_LHCENTER, 0);
            }

            // Draw objects in it
            mg_drawElement(screenX, screenY, objectCount, false);

            // Draw HUD
            gfx_setClip(0, 0, 300, 500);
            if(isWobble)
            {
                debug_text("*** mg wobble");
                m3_drawWobble(strWobble, wndY + wndHeight / 2);
            }

            game_drawHUD();

            gfx_drawImage(1187, 150, 440, ANCHOR_HVCENTER, 0);
            gfx_drawImage(1186, 150, 500, 33, 0);

            int pos_x = 88;
            int pos_y = 440;
            gfx_drawImage(1190, pos_x, pos_y, ANCHOR_HVCENTER, 0 | 4);
            gfx_drawImage(1190, 300 - pos_x, pos_y, ANCHOR_HVCENTER, 0);

            pos_x = 118;
            pos_y = 408;
            // hudPosition is a flat array of triples (image, x offset, y offset); triple 0 is
            // drawn always and triples 1 to 5 stand for elements 0 to 4.
            gfx_drawImage(hudPosition[0], pos_x + hudPosition[1], pos_y + hudPosition[2], ANCHOR_LHCENTER, 0);
            int i = 1;
            int p = 3;
            for(; i < 6; i++)
            {
                // A found element's HUD image is held back while its own flight is still under
                // way, so it appears when the flight lands.
                if(objElement[i - 1].isFound && elementIdLast != i - 1)
                {
                    gfx_drawImage(hudPosition[p], pos_x + hudPosition[p + 1], pos_y + hudPosition[p + 2], ANCHOR_LHCENTER, 0); 
                }
                p += 3;
            }

            if(elementLeft <= 0)
            {
                gfx_drawImage(1189, 150, 482, ANCHOR_HVCENTER, 0);
            } else {
                gfx_drawImage(1188, 150, 482, ANCHOR_HVCENTER, 0);
                // The count image is chosen by arithmetic on consecutive image ids: 1213 - 48 =
                // 1165, so elementLeft 3 draws image 1167.
                gfx_drawImage(1213 - 48 + elementLeft - 1, 150, 482, ANCHOR_HVCENTER, 0);
            }

            // Cursor
            if(imgCurId == imgCursorEnv)
            {
                gfx_drawImage(imgCurId, cursorX, cursorY, ANCHOR_HVCENTER, 0);
                if(isCursorOnRegion)
                {
                    gfx_drawImage(imgCursorEnvSel, cursorX, cursorY, ANCHOR_HVCENTER, 0);
                }
            } else {
                gfx_drawImage(imgCurId, cursorX, cursorY, ANCHOR_LHCENTER, 0);
            }
            

            // Draw Next search target
            if(isBezier)
            {
                gfx_drawImage(imgIndexBezier, moveBezierX, moveBezierY, ANCHOR_LHCENTER, 0);
            }

            particles_paint();
        }

        /// <summary>
        /// Shows the full picture centered on screen with every found element, framed, with the
        /// title centered in the space above it.
        /// </summary>
        public void mg_paintWholeImage()
        {
            gfx_setColor(0x8f7149);
            gfx_fillRect(0, 0, 300, 500);

            // Draw Frame for background image
            game_setFrame(1255);
            game_drawFrame(0, 0, 300, 500, false);

            // Subtraction binds before >>, so this is (300 - width) / 2, e.g. a 260-pixel-wide
            // image gives screenX 20.
            screenX = 300 - gfx_getImageWidth(imgIndexBg) >> 1;
            screenY = 500 - gfx_getImageHeight(imgIndexBg) >> 1;
            gfx_drawImage(imgIndexBg, screenX, screenY, ANCHOR_LHCENTER, 0);
            mg_drawElement(screenX, screenY, objectCount, true);

            // Draw frame around
            game_setFrame(1263);
            game_drawFrame(screenX - 10, screenY - 10, gfx_getImageWidth(imgIndexBg) + 20, gfx_getImageHeight(imgIndexBg) + 20, false);
            // The title is left out when the font is taller than the margin above the frame;
            // otherwise its y is half of (screenY - 10 - fontHeight).
            if(gfx_getFontHeight(5) > screenY - 10)
            {
                return;
            }
            gfx_drawString(5, p_allTexts[txtTitle], 150, screenY - 10 - gfx_getFontHeight(5) >> 1, 17);
        }
        /// <summary>
        /// Draws two copies of the picture side by side. The copy shifted by transX/transY shows
        /// found elements (force true); the unshifted one shows visible elements. Each is clipped
        /// inside its frame border by frameBrSizeHalf.
        /// </summary>
        public void mg_paint_findDifference()
        {
            gfx_setColor(0x8f7149);
            gfx_fillRect(0, 0, 300, 500);

            // Draw Frame for background image
            game_setFrame(1255);
            game_drawFrame(0, 0, 300 - popupCatH, 500 - popupCatV, false);

            // Draw without transition
            gfx_setClip(wndX + frameBrSizeHalf + transX, wndY + frameBrSizeHalf + transY, wndWidth - frameBrSize, wndHeight - frameBrSize);
            gfx_drawImage(imgIndexBg, screenX + transX, screenY + transY, ANCHOR_LHCENTER, 0);
            mg_drawElement(screenX + transX, screenY + transY, objectCount, true);

            // Draw with transition
            gfx_setClip(wndX + frameBrSizeHalf, wndY + frameBrSizeHalf, wndWidth - frameBrSize, wndHeight - frameBrSize);
            gfx_drawImage(imgIndexBg, screenX, screenY, ANCHOR_LHCENTER, 0);
            mg_drawElement(screenX, screenY, objectCount, false);

            // Hint particles are drawn inside the picture clip; otherwise the particles are
            // painted last, over the HUD and cursors.
            if(isHintVisible)
            {
                particles_paint();
            }

            // Draw Frames around
            gfx_setClip(0, 0, 300, 500);
            game_setFrame(1263);
            game_drawFrame(wndX + transX, wndY + transY, wndWidth, wndHeight, false);
            game_drawFrame(wndX, wndY, wndWidth, wndHeight, false);

            if(isBezier)
            {
                gfx_drawImage(imgIndexBezier, moveBezierX, moveBezierY, ANCHOR_LHCENTER, 0);
            }

            // Draw HUD
            int pos_x = 0;
            int pos_y = 0;
            int inc_x = 0;
            int inc_y = 0;
            // In landscape the HUD strip runs down the right edge and markers are spaced
            // vertically; in portrait it runs along the bottom and markers are spaced
            // horizontally, with one gap of screen size / (objectCount + 1).
            if(isLandscapeMode)
            {
                int l = 300 - hudSize;
                for(int j = 0; j < 500; j += 34 + 136)
                {
                    gfx_drawImage(1273, l, j, ANCHOR_LHCENTER, 0);
                }
                inc_x = 300 - (hudSize >> 1);
                inc_y = 500 / (objectCount + 1);
                pos_y = inc_y >> 1;
            } else {
                int k = 0;
                int i1 = 500 - hudSize;
                for(; k < 300; k += 34 + 136)
                {
                    gfx_drawImage(1274, k, i1, ANCHOR_LHCENTER, 0);
                }
                inc_x = 300 / (objectCount + 1);
                inc_y = 500 - (hudSize >> 1);
                pos_x = inc_x >> 1;
            }
            int j1 = 0;
            // In portrait pos_y is 0 and k1 steps left by pos_x; e.g. objectCount 5 gives inc_x 50
            // and pos_x 25, so markers at x 125, 100, 75, 50, 25.
            int k1 = inc_x + pos_x + (2 * pos_x);
            int l1 = inc_y + pos_y;
            while(j1 < objectCount)
            {
                // Markers with index below elementLeft use image 1272 and the rest 1271, so the
                // marker images change as elements are found.
                gfx_drawImage(j1 < elementLeft ? 1272 : 1271, k1, l1, ANCHOR_HVCENTER, 0);
                j1++;
                k1 -= pos_x;
                l1 += pos_y;
            }

            // Cursor
            gfx_drawImage(imgCurId, cursorX, cursorY, ANCHOR_LHCENTER, 0);
            gfx_drawImage(imgCurId, cursorX + transX, cursorY + transY, ANCHOR_LHCENTER, 0);

            if(!isHintVisible)
            {
                particles_paint();
            }
        }
        
        // Bezier
        public int getBezierFixed(int p0, int p1, int p2, int dt)
        {
            // Quadratic Bezier in fixed point with dt from 0 to 256 standing for t from 0 to 1;
            // e.g. p0 0, p1 100, p2 200, dt 128 gives 0 + 12800 + 12800 = 25600, and >> 8 returns
            // 100.
            int x1f = ((256 - dt) * ((256 - dt) * p0 >> 8)); // p0 * (1.0f - dt)^2;
            int x2f = (dt << 1) * ((256 - dt) * p1 >> 8);          // p1 * 2 * t * (1.0f - t)
            int x3f = (dt * (dt * p2 >> 8));                        // p2 * t^2;
            return (x1f + x2f + x3f) >> 8;
        }
        /// <summary>
        /// Flight that stays at x while y goes through a control point two tiles up and ends four
        /// tiles down; the curve parameter comes from time &gt;&gt; 8 and the advanced time is
        /// stored in moveBezierDT.
        /// </summary>
        public bool updateBezier(int x, int y, int time)
        {
            // moveBezierDT keeps t with 16 fraction bits, so >> 8 yields the 0 to 256 range
            // getBezierFixed uses.
            if((moveBezierDT >> 8) >= 256)
            {
                return false;
            }

            moveBezierX = getBezierFixed(x,                   x, x,                                  time >> 8);
            moveBezierY = getBezierFixed(y, y - (tileHeight << 1), y + (tileHeight << 2),                  time >> 8);

            int dT = (timedelta * 2000) >> 5;
            time += dT;
            moveBezierDT = time;
            return true;
        }
        /// <summary>
        /// Evaluates the stored three-point flight at the current parameter, then advances it; with
        /// timedelta 32 the step is 1500, so reaching 65536 (t = 1) takes 44 frames.
        /// </summary>
        public bool updateBezier()
        {
            if((moveBezierDT >> 8) >= 256)
            {
                return false;
            }

            moveBezierX = getBezierFixed(moveBezierX1, moveBezierX2, moveBezierX3, (moveBezierDT >> 8));
            moveBezierY = getBezierFixed(moveBezierY1, moveBezierY2, moveBezierY3, (moveBezierDT >> 8));

            moveBezierDT += ((timedelta * 1500) >> 5);
            return true;
        }

        /// <summary>
        /// Rotates (x, y) about (rx, ry) and leaves the result in rotX/rotY. Angles use 512 steps
        /// per turn, wrapped with &amp; 511; cosine is read from the sine table a quarter turn (128
        /// steps) ahead, and &gt;&gt; 14 removes the table's scale.
        /// </summary>
        public void rotate(int x, int y, int rx, int ry, int angle)
        {
            pSin = (angle) & 511;
            pCos = (pSin + 128) & 511;

            x -= rx;
            y -= ry;

            rotX = ((x * sinTbl[pCos]) - (y * sinTbl[pSin])) >> 14;
            rotY = ((x * sinTbl[pSin]) + (y * sinTbl[pCos])) >> 14;

            rotX += rx;
            rotY += ry;
        }

        public void m3_setState(int state)
        {
            // Levels are numbered eight per book: currentLevel = book * 8 + puzzle level, e.g.
            // book 2 puzzle 3 gives 19, which m3_loadLevel turns into file slot (19 - 1) % 8 = 2.
            int bookNumber = p_options[OPT_LVL];
            int puzzleLevel = p_options[8];

            currentLevel = (bookNumber << 3) + puzzleLevel;

            // The 25 TokenExp entries are created fresh on every start and dropped again in
            // m3_unload.
            tokenExpTab = new TokenExp[25];
            for(int i = 0; i < 25; i++)
            {
                tokenExpTab[i] = new TokenExp();
            }

            gfx_loadGroup(18);
            txt_loadGroup(12);
            sfx_loadGroup(2);

            // Load Level and its data
            loadLevelBinaries(bookNumber);

            // Each book loads its own graphics groups and sets the tile, token, particle and
            // end-animation image ids used later; a book number outside 0 to 3 leaves the previous
            // values.
            switch(bookNumber)
            {
                case 0: // Amazon Basin
                    gfx_loadGroup(20);
                    animEndFrameTime = 500;
                    animEndFrameStart = 1480;
                    endAnimOffset = p_getFile_byte(15, 0, 14, null);
                    animEndFrameMax = 1484;

                    img_TILE_WALL = 1430;
                    img_TILE_WATTER = 1431;
                    img_TILE_STONE = 1447;
                    img_TILE_FIRST = 1419;
                    img_TILE_SPACE_1 = 1448;
                    // Loading particles
                    gfx_loadGroup(19);
                    img_TOKEN_FIRST = 1407;
                    img_PARTICLE_GROUND = 1461;
                    img_PARTICLE_GROUND2 = 1470;
                    img_END_AREA = 1479;

                    break;
                case 2: // Persian Fortresss
                    gfx_loadGroup(24);
                    animEndFrameTime = 125;
                    animEndFrameStart = 1638;
                    endAnimOffset = p_getFile_byte(17, 0, 18, null);
                    animEndFrameMax = 1644;
                    img_TILE_WALL = 1588;
                    img_TILE_WATTER = 1589;
                    img_TILE_STONE = 1605;
                    img_TILE_FIRST = 1577;
                    img_TILE_SPACE_1 = 1606;

                    gfx_loadGroup(23);
                    img_TOKEN_FIRST = 1565;
                    img_PARTICLE_GROUND = 1619;
                    img_PARTICLE_GROUND2 = 1628;
                    img_END_AREA = 1637;
                    break;
                case 1: // Arabian Nights 
                    gfx_loadGroup(22);
                    animEndFrameTime = 125;
                    animEndFrameStart = 1558;
                    endAnimOffset = p_getFile_byte(16, 0, 18, null);
                    animEndFrameMax = 1564;
                    img_TILE_WALL = 1508;
                    img_TILE_WATTER = 1509;
                    img_TILE_STONE = 1525;
                    img_TILE_FIRST = 1497;
                    img_TILE_SPACE_1 = 1526;

                    gfx_loadGroup(21);
                    img_TOKEN_FIRST = 1485;
                    img_PARTICLE_GROUND = 1539;
                    img_PARTICLE_GROUND2 = 1548;
                    img_END_AREA = 1557;
                    break;
                case 3: // Moorish Palace
                    gfx_loadGroup(26);
                    animEndFrameTime = 125;
                    animEndFrameStart = 1718;
                    endAnimOffset = p_getFile_byte(18, 0, 18, null);
                    animEndFrameMax = 1724;
                    img_TILE_WALL = 1668;
                    img_TILE_WATTER = 1669;
                    img_TILE_STONE = 1685;
                    img_TILE_FIRST = 1657;
                    img_TILE_SPACE_1 = 1686;

                    gfx_loadGroup(25);
                    img_TOKEN_FIRST = 1645;
                    img_PARTICLE_GROUND = 1699;
                    img_PARTICLE_GROUND2 = 1708;
                    img_END_AREA = 1717;
                    break;
            }

           
            // Loading comes before m3_restore because restore reads the start position, room and
            // level sizes that loading sets.
            m3_loadLevel(currentLevel);
            m3_restore();

            p_playSound(5, 128, 1);
            p_playSound(SND_MG_M3, 0, 0);
        }

        /// <summary>
        /// Sets each book's first map slot; its eight path slots start eight entries later.
        /// m3_loadLevel adds (level - 1) % 8 to these slots.
        /// </summary>
        public void loadLevelBinaries(int book)
        {
            switch(book)
            {
                case 0: // Amazon Basin
                    path_index = 30;
                    map_index = 22;
                    break;
                case 1: // Arabian Nights
                    path_index = 46;
                    map_index = 38;
                    break;
                case 2: // Persian Fortress
                    path_index = 62;
                    map_index = 54;
                    break;
                case 3:
                    path_index = 78;
                    map_index = 70;
                    break;
            }
        }

        /// <summary>
        /// Frees all four books' graphics groups whatever book was loaded, and drops the level
        /// arrays.
        /// </summary>
        public void m3_unload()
        {
            sfx_unloadGroup(2);
            txt_unloadGroup(12);

            schuffleMap = null;
            pathGrid = null;
            chainOrder = null;

            pathData = null;
            endAnimOffset = null;
            levelMap = null;
            levelMapEdge = null;
            tokenMap = null;
            tokenRoom = null;
            tokenDelta = null;
            levelAnim = null;
            roomList = null;
            gfx_unloadGroup(18);
            levelTimes = null;
            // Unload special level grphs
            gfx_unloadGroup(20);
            gfx_unloadGroup(19);
            gfx_unloadGroup(24);
            gfx_unloadGroup(23);
            gfx_unloadGroup(22);
            gfx_unloadGroup(21);
            gfx_unloadGroup(26);
            gfx_unloadGroup(25);

            tokenExpTab = null;
            arrowPowerObj = null;
            Cell = null;
        }

        public void m3_loadLevel(int level)
        {
            // statsGroundsMax starts at 1 and grows by one for each ground cell found in the scan
            // below.
            statsLevelNum = level;
            statsGroundsMax = 1;

            debug_text("############################### LOAD LEVEL = " + level + "  //  timedelta = " + timedelta);

            // Inner path
            pathData = p_getFile_byte(p_indexTable3[137 + (path_index + ((level - 1) % 8)) * 3], p_indexTable3[137 + (path_index + ((level - 1) % 8)) * 3 + 1], p_indexTable3[137 + (path_index + ((level - 1) % 8)) * 3 + 2], null);

            // levelMap has a fixed 10000 cells, filled by decompressLevel; tokenMap, levelMapEdge,
            // levelAnim and Cell are sized to match it.
            levelMap = new sbyte[10000];
            sbyte[] mapData = p_getFile_byte(p_indexTable3[137 + (map_index + ((level - 1) % 8)) * 3], p_indexTable3[137 + (map_index + ((level - 1) % 8)) * 3 + 1], p_indexTable3[137 + (map_index + ((level - 1) % 8)) * 3 + 2], null);
            decompressLevel(mapData, 0, mapData.Length);
            mapData = null;
            // Reads 4 * 32 bytes of ints, one time per level, indexed below by level - 1.
            levelTimes = p_getFile_int(14, 0, 4 * 32, null);

            debug_text("######### timerMap = " + timerMap);

            schuffleMap = new sbyte[196];
            pathGrid = new sbyte[196];
            chainOrder = new sbyte[196];

            levelMapEdge = new sbyte[levelMap.Length];
            tokenMap = new short[levelMap.Length];

            tokenRoom = new int[196];
            tokenDelta = new int[196];
            levelAnim = new int[levelMap.Length];

            roomList = new int[32];
            Cell = new GRID[levelMap.Length];

            timerMap = levelTimes[level - 1];

            int countArrow = 0;
            int j, k, l = 0;

            // Turns each map code into a token and a cell state: playable cells get stat 0, all
            // others 511. Arrow cells become code 1 with bit 0 plus one bit per direction (256,
            // 512, 1024, 2048) in the token, and countArrow grows by one per set direction bit.
            for (j = 0; j < tokenMap.Length; j++)
            {
                l = 511;
                switch(levelMap[j])
                {
                    case 0:     //  Empty slot
                        tokenMap[j] = 0;
                        break;
                    case 3:
                    case 4:
                        statsGroundsMax++;
                        l = 0;
                        tokenMap[j] = generateToken();
                        break;
                    case 17:    //  End of stones
                        l = 0;
                        tokenMap[j] = 0;
                        break;
                    // A removable stone becomes plain ground (code 3) holding token 4; a frozen
                    // tile becomes ground holding a random token with bits 1 and 128 set.
                    case 6:     //  Removable Stone
                        l = 0;
                        tokenMap[j] = 4;
                        levelMap[j] = 3;
                        break;
                    case 7:     //  Frozen Tile
                        l = 0;
                        tokenMap[j] = (short)(generateToken() | 0x1 | 128);
                        levelMap[j] = 3;
                        break;
                    case 8:     // Right Arrow
                        tokenMap[j] = 257;
                        levelMap[j] = 1;
                        l = 0;
                        countArrow++;
                        break;
                    case 9:     // Down Arrow
                        tokenMap[j] = 513;
                        levelMap[j] = 1;
                        l = 0;
                        countArrow++;
                        break;
                    case 10:    // Left Arrow
                        tokenMap[j] = 1025;
                        levelMap[j] = 1;
                        l = 0;
                        countArrow++;
                        break;
                    case 11:    // Up Arrow
                        tokenMap[j] = 2049;
                        levelMap[j] = 1;
                        l = 0;
                        countArrow++;
                        break;
                    case 12:    // Right Arrow + Down Arrow
                        tokenMap[j] = 769;
                        levelMap[j] = 1;
                        l = 0;
                        countArrow += 2;
                        break;
                    case 13:    // Down Arrow + Left Arrow
                        tokenMap[j] = 3073;
                        levelMap[j] = 1;
                        l = 0;
                        countArrow += 2;
                        break;
                    case 14:    // Right + Down + Left Arrow
                        tokenMap[j] = 3841;
                        levelMap[j] = 1;
                        l = 0;
                        countArrow += 4;
                        break;
                    case 15:
                    case 1:     // Normal space
                    case 2:
                        l = 0;
                        tokenMap[j] = generateToken();
                        break;
                    case 5:     // Arrow space
                        tokenMap[j] = 0;
                        break;
                    default:
                        tokenMap[j] = 0;
                        break;
                }
                Cell[j] = new GRID();
                Cell[j].stat = (short)l;
            }
            // One ArrowPower per direction bit counted above, each starting at power 0 and type 0.
            arrowPowerObj = new ArrowPower[countArrow];
            for(k = 0; k < countArrow; k++)
            {
                arrowPowerObj[k] = new ArrowPower();
                arrowPowerObj[k].power = 0;
                arrowPowerObj[k].type = 0;
            }

            // Tile size is taken from the stone image, then movement speeds are scaled to it; e.g.
            // tileWidth 32 gives (2000 * 32) >> 5 = 2000 for gems.
            tileLayer_init(gfx_getImageWidth(img_TILE_STONE), gfx_getImageHeight(img_TILE_STONE));
            // Room ids start at 18, so this selects the first entry of roomList.
            m3_setRoomXY(18);

            f_gem_speed = (2000 * tileWidth) >> 5;
            f_arrow_power_speed = (800 * tileWidth) >> 5;
            f_arrow_power_acceleration = (1000 * tileWidth) >> 5;
            f_selector_speed = (1300 * tileWidth) >> 5;
            f_selector_acceleration = (10 * tileWidth) >> 5;
            f_camera_speed = (1500 * tileWidth) >> 5;
            f_camera_catmullrom_dt = (2000 * tileWidth) >> 5;
        }

        /// <summary>
        /// Portrait layout: a 288x396 window at (6, 6) with 98 pixels left for the bottom HUD.
        /// dynaX/dynaY center a grid smaller than the window. The camera limits keep its center
        /// half a window inside the level, e.g. wndCenY 198.
        /// </summary>
        public void m3_restoreResolution()
        {
            isLandscapeMode = false;
            wndX = 6;
            wndY = 6;
            wndWidth = 300 - 12;
            wndHeight = 500 - 104;
            frameBrSize = 6;

            popupCatH = 0;
            popupCatV = 98;

            wndCenX = wndWidth >> 1;
            wndCenY = wndHeight >> 1;

            dynaX = wndWidth > gridWidth ? (wndWidth - gridWidth) >> 1 : 0;
            dynaY = wndHeight > gridHeight ? (wndHeight - gridHeight) >> 1 : 0;

            f_cameraMaxX = (levelWidth - wndCenX) << 8;
            f_cameraMaxY = (levelHeight - wndCenY) << 8;
            f_cameraMinX = wndCenX << 8;
            f_cameraMinY = wndCenY << 8;

            f_cursorMinX = tileWidth << 8;
            f_cursorMinY = tileHeight << 8;
            f_screenHalfX = (wndCenX - tileWidth) << 8;
            f_screenHalfY = (wndCenY - tileHeight) << 8;

            selectorCenX = wndCenX;
            selectorCenY = wndCenY;

            // The cursor is placed on the selected tile; the fixed-point copy leaves out the
            // centering offset, matching the grid-relative limits set in m3_setRoomXY.
            cursorX = wndX + dynaX + ((selectorTX) * tileWidth);
            cursorY = wndY + dynaY + ((selectorTY) * tileHeight);

            f_cursorX = (cursorX - dynaX) << 8;
            f_cursorY = (cursorY - dynaY) << 8;

            // Set powerup hud pos
            int space = 60;
            int half = space >> 1;
            powerupHudPosX1 = 150 - space - half;
            powerupHudPosX2 = 150 - half;
            powerupHudPosX3 = 150 + half;
            powerupHudPosX4 = 150 + space + half;
            powerupHudPosY = 440;

            tileLayer_setRenderSize(wndWidth, wndHeight);
            updateBrowseArrow();
        }

        /// <summary>
        /// Resets the puzzle for a new attempt. It needs roomX/roomY from m3_setRoomXY for the
        /// start tile, and m3_restoreResolution's wndCenX/Y before placing the camera; the update
        /// calls at the end rely on all values set above.
        /// </summary>
        public void m3_restore()
        {
            selectorTX = getTilePosX(startX - roomX);
            selectorTY = getTilePosY(startY - roomY);
            m3_restoreResolution();
            cameraX = levelX + wndCenX;
            cameraY = levelY + wndCenY;
            f_cameraX = cameraX << 8;
            f_cameraY = cameraY << 8;
            f_cameraAccX = 0;
            f_cameraAccY = 0;
            f_levelDistX = 0;
            isTokenSelected = false;
            gameOver = 0;
            f_delta = 0;
            moveSelector = 0;

            powerSpadeNum = 0;
            powerBombNum = 0;
            powerSwapNum = 0;
            powerReshuffleNum = 0;
            powerupHudAnimReady = false;

            isPowerSpade = false;
            isPowerBomb = false;
            isPowerSwap = false;

            powerupSelector = 0;
            isAnimEnd = false;
            timerSize = wndCenY;
            notifyHudPowerup = 0;
            browseArrowRotate = 0;
            explodeShinetime = 0;
            isExplodeShine = false;
            isMoveToNextRoom = false;
            isAnimFinished = false;
            isBlinkingTimer = false;
            isRenderedEndToken = false;
            BlinkingTimerMs = 0;

            // Stats
            statsScoreNum = 0;
            statsTokenNum = 0;
            statsSpadeNum = 0;
            statsBombNum = 0;
            statsSwapNum = 0;
            StatsReshuffleNum = 0;
            statsFrozenNum = 0;
            statsStoneNum = 0;
            statsLongestChain = 0;
            statsGroundsNum = 0;

            setDefaultCursor();

            isPossibleChain = false;
            timeDoNotChain = 1;

            transX = 0;
            transY = 0;

            isWobble = false;

            screenX = 0;
            screenY = 0;

            waitBeforeAutoshuffle = 0;

            // INFO animation for star when getting new ground
            timegentail = 0;
            
            tileLayer_setPosRoomTXY(getMapTX(selectorTX), getMapTY(selectorTY));
            updateSelectorTXY();
            updateBrowseArrow();
            updateCursor();
            updatePowerUpNum(0);

            particles_clean();
        }
        public void setDefaultCursor()
        {
            timeDoNothing = 0;
            cursorAnimtime = gametime;
            cursorAnimFrame = 0;
            cursorImage = 1343;
        }

        /// <summary>
        /// Bounds are inclusive on all four sides, so a touch on the grid's right or bottom edge
        /// still counts.
        /// </summary>
        public bool isPointInGrid(int x, int y)
        {
            int gridPosX = wndX + dynaX + getScrPosX(roomX);
            int gridPosY = wndY + dynaY + getScrPosY(roomY);

            int gridsposx = gridPosX + gridWidth;
            int gridsposy = gridPosY + gridHeight;
            if(x >= gridPosX && x <= gridsposx && y >= gridPosY && y <= gridsposy)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each roomList entry packs four bytes: bits 0 to 7 height in tiles, 8 to 15 width, 16 to
        /// 23 tile Y and 24 to 31 tile X. For example 0x02030A08 gives height 8, width 10, roomTY 3
        /// and roomTX 2.
        /// </summary>
        public void m3_setRoomXY(int room)
        {
            gridHeightT = (roomList[room - 18] >> 0) & 0xff;
            gridWidthT = (roomList[room - 18] >> 8) & 0xff;
            roomTY = (roomList[room - 18] >> 16) & 0xff;
            roomTX = (roomList[room - 18] >> 24) & 0xff;

            gridWidth = gridWidthT * tileWidth;
            gridHeight = gridHeightT * tileHeight;

            f_cursorMaxX = (gridWidth - tileWidth) << 8;
            f_cursorMaxY = (gridHeight - tileHeight) << 8;

            roomX = roomTX * tileWidth;
            roomY = roomTY * tileHeight;
            roomMaxX = roomX + gridWidth;
            roomMaxY = roomY + gridHeight;
            roomId = room;
            updateRoomToken();
            resetArrowPower();
        }

        /// <summary>
        /// Ignored while the camera moves. A touch inside the grid, with no power-up chooser open,
        /// clears any earlier selection and converts the touch to a level tile. A single touch on a
        /// room tile moves the selector there and either aims the active power-up or starts a new
        /// chain.
        /// </summary>
        public void m3_keyPressed(int keyCode)
        {
            if(cameraMove)
            {
                return;
            }

            // SELECT BLOCK GESTURE FLICK -> Choose Token Sequence
            if (cyrerio_isKey(keyCode, CYRERIO_POINTER_DOWN))
            {
                if(isPointInGrid(p_touchdata[p_mt_last].upx, p_touchdata[p_mt_last].upy) && powerupSelector == 0)
                {
                    if (isTokenSelected)
                    {
                        resetToken();
                    }

                    int posx = (p_touchdata[p_mt_last].upx - wndX - dynaX + levelX) / tileWidth;
                    int posy = (p_touchdata[p_mt_last].upy - wndY - dynaY + levelY) / tileHeight;
                    setDefaultCursor();

                    if (p_mt_count < 2 //Single touch
                        && isRoom(posx, posy) == true)
                    {
                        selectorTX = getRoomTX(posx);
                        selectorTY = getRoomTY(posy);

                        selectorCenX = p_touchdata[p_mt_last].upx;
                        selectorCenY = p_touchdata[p_mt_last].upy;

                        selectorToFX();
                        updateCursor();

                        if (isPowerSpade | isPowerBomb | isPowerSwap)
                        {
                            updatePowerBomb();
                        } else
                        {
                            updateBrowseArrow();
                            m3_setStartChain();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On release, each check returns after its action. The order is: softkey opens the
        /// power-up chooser if any of the four flags (8192 + 16384 + 32768 + 65536 = 122880) may be
        /// used; a touch on one of the four HUD buttons starts that power-up; an active power-up
        /// swallows the release; otherwise a pending chain is acted on.
        /// </summary>
        public void m3_keyReleased(int keyCode)
        {
            if(cameraMove)
            {
                return;
            }

            if (cyrerio_isKey(keyCode, CYRERIO_POINTER_DOWN))
            {
                if (cyrerio_isPointerOnSoftkey1() && isPowerupAvailable(122880))
                {
                    m3_initPowerSelector();
                    return;
                }

                // Each button's hit box is a 53-pixel square with exclusive edges starting 26
                // pixels left of and above its center; e.g. the first spans x 34 to 87 and y 414
                // to 467.
                int psx1 = powerupHudPosX1 - 26;
                int psy1 = powerupHudPosY - 26;
                int psx2 = psx1 + 53;
                int psy2 = psy1 + 53;
                if (p_touchdata[p_mt_last].upx > psx1 && p_touchdata[p_mt_last].upx < psx2 && p_touchdata[p_mt_last].upy > psy1 && p_touchdata[p_mt_last].upy < psy2)
                {
                    initPowerUp(2);
                    return;
                }

                psx1 = powerupHudPosX2 - 26;
                psx2 = psx1 + 53;
                if (p_touchdata[p_mt_last].upx > psx1 && p_touchdata[p_mt_last].upx < psx2 && p_touchdata[p_mt_last].upy > psy1 && p_touchdata[p_mt_last].upy < psy2)
                {
                    initPowerUp(4);
                    return;
                }

                psx1 = powerupHudPosX3 - 26;
                psx2 = psx1 + 53;
                if (p_touchdata[p_mt_last].upx > psx1 && p_touchdata[p_mt_last].upx < psx2 && p_touchdata[p_mt_last].upy > psy1 && p_touchdata[p_mt_last].upy < psy2)
                {
                    initPowerUp(8);
                    return;
                }

                psx1 = powerupHudPosX4 - 26;
                psx2 = psx1 + 53;
                if (p_touchdata[p_mt_last].upx > psx1 && p_touchdata[p_mt_last].upx < psx2 && p_touchdata[p_mt_last].upy > psy1 && p_touchdata[p_mt_last].upy < psy2)
                {
                    initPowerUp(16);
                    return;
                }

                // Check powerup is selected. If so, ignore this part.
                if (isPowerUpSelected())
                {
                    return;
                }


                if (isTokenSelected)
                {
                    m3_action(true, false);
                }
            }
        }

        /// <summary>
        /// Returns false for any level below 5; flags 16384, 32768 and 65536 also need levels 6, 7
        /// and 8. Past that, the flag must be set in the bit mask held in option 16.
        /// </summary>
        public bool isPowerupAvailable(int powerup)
        {
            if(currentLevel < 5)
            {
                return false;
            }
            if (powerup == 8192 && currentLevel < 5)
            {
                return false;
            }
            if (powerup == 16384 && currentLevel < 6)
            {
                return false;
            }
            if (powerup == 32768 && currentLevel < 7)
            {
                return false;
            }
            if (powerup == 65536 && currentLevel < 8)
            {
                return false;
            }
            return ((cyrerio_getIntOption(16) & powerup) != 0);
        }
    }
}
