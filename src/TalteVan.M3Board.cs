/*
 * Runs the match-three board: each frame m3_paint moves falling tokens through updateTokens and
 * draws the grid tokens, the map tokens around the room, the exit animation, the cursor, the
 * power-up HUD, the score bar and the timer. The cursor-move methods shift a fixed-point cursor,
 * ask updateSelectorTXY to accept the new position, and then pull the camera after it. Water
 * spread is a per-cell state machine kept in Cell[].stat and Cell[].time: setWaterFlowDirections
 * marks neighbours, updateWaterFlow promotes them after 250 ms, and drawWaterFlow draws their
 * growing edges. A level must be filled into levelMap by decompressLevel before tileLayer_init
 * scans it, and tileLayer_setRenderSize does nothing until tileLayer_init has set the tile size.
 */
namespace TalteVan
{
    public partial class TalteVan
    {
        //-------------------------------------------------------------------------
        // Рисует жетон
        //-------------------------------------------------------------------------
        public void m3_drawGem(int type, int x, int y)
        {
            // если он не на экране
            if (!isRendered(x, y))
            {
                return;
            }

            // если жетон анимирован
            if ((type & 0x10000) != 0 || (type & 0x1E0000) != 0 || (type & 0x200000) != 0)
            {
                // Any of the tested high bits makes the token jitter by a random offset each
                // frame; these bits are tested before the mask below, so all of them affect the
                // jitter.
                x += NextRandom() % 2;
                y += NextRandom() % 2;
            }

            // The mask keeps bits 0..16, so bit 0x10000 survives and takes part in the case match,
            // while bits 0x20000 and above, used only for the jitter, are dropped.
            int _gem = type & 0x1FFFF;

            // Each token image has two case values 129 apart, meaning bits 128 and 1 are added;
            // for example 8 and 137 = 8|128|1 both draw the first token image. A value that
            // matches no case draws nothing here, though the bit-128 overlay at the end can still
            // be drawn.
            switch (_gem)
            {
                case 8:
                case 137:
                    gfx_drawImage(img_TOKEN_FIRST, x, y, ANCHOR_HVCENTER, 0);
                    break;

                case 16:
                case 145:
                    gfx_drawImage(img_TOKEN_FIRST + 1, x, y, ANCHOR_HVCENTER, 0);
                    break;

                case 32:
                case 161:
                    gfx_drawImage(img_TOKEN_FIRST + 2, x, y, ANCHOR_HVCENTER, 0);
                    break;

                case 64:
                case 193:
                    gfx_drawImage(img_TOKEN_FIRST + 3, x, y, ANCHOR_HVCENTER, 0);
                    break;

                // Values with bit 0x10000 set pick the second group of four images: 65544 = 65536
                // + 8 maps to image index 4.
                case 65544:
                case 65673:
                    gfx_drawImage(img_TOKEN_FIRST + 4, x, y, ANCHOR_HVCENTER, 0);
                    break;

                case 65552:
                case 65681:
                    gfx_drawImage(img_TOKEN_FIRST + 5, x, y, ANCHOR_HVCENTER, 0);
                    break;

                case 65568:
                case 65697:
                    gfx_drawImage(img_TOKEN_FIRST + 6, x, y, ANCHOR_HVCENTER, 0);
                    break;

                case 65600:
                case 65729:
                    gfx_drawImage(img_TOKEN_FIRST + 7, x, y, ANCHOR_HVCENTER, 0);
                    break;

                // Tile values 4 and 5 both draw the stone tile.
                case 4:
                case 5:
                    gfx_drawImage(img_TILE_STONE, x, y, ANCHOR_HVCENTER, 0);
                    break;

                // The cases from here on draw base image 1372 and then one overlay of image 1373
                // for each of bits 256, 512, 1024 and 2048 set above bit 1; 1025 = 1024|1 adds one
                // overlay.
                case 1025:
                    gfx_drawImage(1372, x, y, ANCHOR_HVCENTER, 0);
                    gfx_drawImage(1373, x, y, 10, 3);
                    break;

                case 2049:
                    gfx_drawImage(1372, x, y, ANCHOR_HVCENTER, 0);
                    gfx_drawImage(1373, x, y, 6, 1);
                    break;

                // 3073 = 1024|2048|1, so it draws both overlays used by 1025 and 2049.
                case 3073:
                    gfx_drawImage(1372, x, y, ANCHOR_HVCENTER, 0);
                    gfx_drawImage(1373, x, y, 10, 3);
                    gfx_drawImage(1373, x, y, 6, 1);
                    break;

                case 257:
                    gfx_drawImage(1372, x, y, ANCHOR_HVCENTER, 0);
                    gfx_drawImage(1373, x, y, 33, 0);
                    break;

                case 513:
                    gfx_drawImage(1372, x, y, ANCHOR_HVCENTER, 0);
                    gfx_drawImage(1373, x, y, 17, 2);
                    break;

                // 769 = 256|512|1 combines the overlays of cases 257 and 513.
                case 769:
                    gfx_drawImage(1372, x, y, ANCHOR_HVCENTER, 0);
                    gfx_drawImage(1373, x, y, 33, 0);
                    gfx_drawImage(1373, x, y, 17, 2);
                    break;

                // 3841 = 256|512|1024|2048|1 draws all four overlays.
                case 3841:
                    gfx_drawImage(1372, x, y, ANCHOR_HVCENTER, 0);
                    gfx_drawImage(1373, x, y, 33, 0);
                    gfx_drawImage(1373, x, y, 17, 2);
                    gfx_drawImage(1373, x, y, 10, 3);
                    gfx_drawImage(1373, x, y, 6, 1);
                    break;
            }

            // если жетон заморожен
            if ((type & 128) != 0)
            {
                // Drawn after the switch so that, when bit 128 is set, this image sits on top of
                // the token.
                gfx_drawImage(1185, x, y, ANCHOR_HVCENTER, 0);
            }
        }

        //-------------------------------------------------------------------------
        // Падение жетона сверху в пустую ячейку
        //-------------------------------------------------------------------------
        public int updateTokens(int x, int y)
        {
            // off is the cell's index in the row-major token grid, and j is the cell directly
            // above it.
            int off = y * gridWidthT + x;
            int i = off;
            int j = off - gridWidthT;

            // если текущий жетон - пустой
            if (tokenRoom[i] == 2)
            {
                // Scans upward from the cell above the empty one until one branch stops the scan
                // by setting h to 0, so index 0 is never itself examined.
                for (int h = j; h > 0; h -= gridWidthT)
                {
                    // если ячейка пустая, прекращаем поиск
                    if (tokenRoom[h] == 2)
                    {
                        // A gap above means there is nothing to pull down yet; a later frame
                        // handles it once the upper cell is refilled.
                        h = 0;
                    }
                    // если жетон уже падает
                    else if (tokenRoom[h] > 2 && tokenDelta[h] != 0)
                    {
                        // A token that is still sliding is left alone, so one cell never feeds two
                        // targets in the same frame.
                        h = 0;
                    }
                    // если это особая ячейка или жетон заморожен
                    else if ((tokenRoom[h] & 3840) != 0 || (tokenRoom[h] & 128) != 0)
                    {
                        // спавним новый жетон с анимацией
                        tokenRoom[i] = generateToken();
                        // A cell with any of bits 256..2048 (mask 3840) or bit 128 blocks the
                        // fall, so a fresh token is generated in the empty cell instead. The delta
                        // is stored in 8.8 fixed point: with tileHeight 40 it is -10240, so the
                        // token is drawn 40 pixels above its cell and slides down.
                        tokenDelta[i] = -(tileHeight << 8);
                        h = 0;
                    }
                    // если текущая ячейка не пустая
                    else if (tokenRoom[h] > 2 && (tokenRoom[h] & 1) == 0)
                    {
                        // переносим жетон в текущую пустую ячейку с анимацией
                        tokenRoom[i] = tokenRoom[h];
                        tokenDelta[i] = -(tileHeight << 8);
                        // A moved token of value 4 whose cell below holds 0 gets bit 1 added,
                        // which turns it into value 5; both values draw the stone image.
                        if (tokenRoom[i] == 4 && tokenRoom[i + gridWidthT] == 0)
                        {
                            tokenRoom[i] |= 1;
                        }

                        // делаем исходную ячейку пустой
                        tokenRoom[h] = 1;
                        // The vacated source gets value 1 with a full-tile negative delta; the
                        // falling branch below turns it into 2 (empty) once that delta has risen
                        // halfway.
                        tokenDelta[h] = -(tileHeight << 8);

                        // спавним новый жетон в верхнем ряду
                        if (h < gridWidthT)
                        {
                            // A source in the top row is refilled at once with a new token at
                            // rest, so the top row never stays empty.
                            tokenRoom[h] = generateToken();
                            tokenDelta[h] = 0;
                        }
                        h = 0;
                    }
                }
            }

            // если жетон падает
            if (tokenDelta[off] != 0)
            {
                // f_gemSpeed is added each frame, so the delta rises toward 0 and the token moves
                // down.
                tokenDelta[off] += f_gemSpeed;
                // если дошли до низа ячейки
                if (tokenRoom[off] == 1 && tileHeight + (tokenDelta[off] >> 8) >= tileHeight / 2)
                {
                    // For a vacated cell the test fires when the delta reaches -tileHeight/2; with
                    // tileHeight 40 that is delta >> 8 >= -20, and from then on the cell counts as
                    // empty.
                    tokenRoom[off] = 2;
                    tokenDelta[off] = 0;
                }
                // если жетон достиг своей ячейки
                else if (tokenDelta[off] >= 0)
                {
                    // Once a real token reaches or passes its cell the delta is cleared, so any
                    // overshoot is dropped.
                    tokenDelta[off] = 0;
                }

            }

            // Returns the cell index so the caller can draw tokenRoom and tokenDelta at that
            // position.
            return off;
        }

        //-------------------------------------------------------------------------
        // Отрисовка
        //-------------------------------------------------------------------------
        public void m3_paint()
        {
            // игровое окно
            gfx_setClip(wndX, wndY, wndWidth, wndHeight);

            // фон
            tileLayer_drawLayer(wndX, wndY);

            // водопад
            drawWaterFlow();

            // All board drawing below happens inside the game window clip set above, until the
            // clip is reset before the exit area is drawn.
            int off = 0;

            // f_gemSpeed is set on the next line from frame time: (timedelta * f_gem_speed) >> 5,
            // since * binds tighter than >>. With timedelta 16 and f_gem_speed 200 it is 3200/32 =
            // 100 fixed-point units per frame.
            int x, ty, ey;
            int xx;

            // импульс
            f_gemSpeed = timedelta * f_gem_speed >> 5;

            // сетка
            for (x = 1, xx = wndX + dynaX + (tileWidth / 2) - levelX + roomX + tileWidth; x < gridWidthT - 1; ++x, xx += tileWidth)
            {
                // Rows are walked from bottom to top, so a cell is filled from the cell above
                // before that upper cell is itself updated in the same pass; the outer loop skips
                // the first and last columns.
                for (ty = gridHeightT - 1, ey = (wndY + dynaY + ((gridHeightT - 1) * tileHeight) + (tileHeight / 2)) - levelY + roomY; ty >= 0; --ty, ey -= tileHeight)
                {
                    // updateTokens both moves the cell and returns its index, so the token state
                    // is advanced once per frame only because paint runs once per frame.
                    off = updateTokens(x, ty);

                    // Row 0 is updated but not drawn; only rows from 1 down are visible.
                    if (off >= gridWidthT)
                    {
                        // The fixed-point fall delta is shifted by 8 to turn it into a pixel
                        // offset above the cell's centre.
                        m3_drawGem(tokenRoom[off], xx, ey + (tokenDelta[off] >> 8));
                    }
                }
            }

            // стрелки
            for (x = 1, xx = wndX + dynaX + (tileWidth / 2) - levelX + roomX + tileWidth; x < gridWidthT; ++x, xx += tileWidth)
            {
                // Arrows are drawn in a second pass, after all tokens, so no token covers them;
                // this loop also covers the last column.
                for (ty = 0, ey = wndY + dynaY + (tileHeight / 2) - levelY + roomY; ty < gridHeightT; ++ty, ey += tileHeight)
                {
                    // The cell's raw token value is passed so m3_drawArrowSel can decide what to
                    // draw for it.
                    m3_drawArrowSel(xx, ey, tokenRoom[ty * gridWidthT + x]);
                }
            }

            int tx, sx, sy, y;
            int startLeftX, endRightX, startTopY, endBottomY;

            // Pixel bounds of the room, taken at tile centres, used to draw map tokens outside the
            // room on each side.
            startLeftX = getScrPosFromTX(0) + tileWidth / 2;
            endRightX = getScrPosFromTX(gridWidthT) + tileWidth / 2;
            startTopY = layerY + tileHeight / 2;
            endBottomY = getScrPosFromTY(gridHeightT) + tileHeight / 2;

            y = layerTY;
            // Row by row from layerTY, the map tokens left and right of the room are drawn; sy
            // limits the walk to 500 pixels of rows.
            for (sy = 0; sy < 500 && y <= levelHeightT; ++y)
            {
                // влево-вправо
                for (x = startLeftX, tx = roomTX; x > 0 && tx >= 0; )
                {
                    // Steps one tile left before drawing, so the first tile drawn lies just
                    // outside the room's left edge; the loop stops at screen x 0 or map column 0.
                    x -= tileWidth;
                    --tx;
                    off = m3_getOffset(tx, y);
                    m3_drawGem(tokenMap[off], x, startTopY);
                    tileLayer_animUpdate(off);
                }
                // Mirror of the left pass: starts past the room's right edge and runs until x
                // reaches 300 or the map's last column.
                for (x = endRightX, tx = roomTX + gridWidthT; x < 300 && tx < levelWidthT;)
                {
                    x += tileWidth;
                    ++tx;
                    off = m3_getOffset(tx, y);
                    m3_drawGem(tokenMap[off], x, startTopY);
                    tileLayer_animUpdate(off);
                }
                startTopY += tileHeight;
                sy += tileHeight;
            }

            // Second pass, column by column across the room width, drawing map tokens above and
            // below the room.
            tx = roomTX;
            startTopY = getScrPosFromTY(0) + tileHeight / 2;
            for (x = 0; x <= gridWidth; x += tileWidth, ++tx)
            {
                // вверх-вниз
                for (sx = startTopY, ty = roomTY; sx > wndY && ty >= 0;)
                {
                    // Walks up from the room's top until the window's top edge or map row 0 is
                    // reached.
                    sx -= tileHeight;
                    --ty;
                    off = m3_getOffset(tx, ty);
                    m3_drawGem(tokenMap[off], startLeftX, sx);
                    tileLayer_animUpdate(off);
                }
                // Walks down from the room's bottom until the window's bottom edge or the map's
                // last row.
                for (sx = endBottomY, ty = roomTY + gridHeightT; sx < (wndY + wndHeight) && ty < levelHeightT;)
                {
                    sx += tileHeight;
                    ++ty;
                    off = m3_getOffset(tx, ty);
                    m3_drawGem(tokenMap[off], startLeftX, sx);
                    tileLayer_animUpdate(off);
                }

                startLeftX += tileWidth;
            }

            // Drawn after the tokens so it appears on top of the board.
            drawTokenExpTab();

            // закончена горизонталь/вертикаль
            if (isExplodeShine)
            {
                // A random offset makes the shine image shake each frame while the flag is set.
                gfx_drawImage(explodeShineImg, explodeShineX + NextRandom() % 4, explodeShineY + NextRandom() % 4, ANCHOR_HVCENTER, 0);
            }

            // выход с уровня
            gfx_setClip(0, 0, 300, 500);
            // The clip is widened to the full 300x500 area here, so the exit and everything after
            // it can draw outside the game window. The visibility result is kept in
            // isRenderedEndToken for the browse-arrow test further down.
            if (isRenderedEndToken = isRendered(el_minX, el_maxX, el_minY, el_maxY))
            {
                gfx_drawImage(img_END_AREA, endTokenX, endTokenY, ANCHOR_HVCENTER, 0);

                if (isAnimEnd)
                {
                    // Operator order gives ((max - start + 1) << 1), the index of the x,y pair
                    // just past the last frame; endAnimOffset holds x,y pairs per frame. With
                    // start 100, max 103 and frame 102: tx = 8 and off = 4, so pairs 4,5 and 8,9
                    // are used.
                    tx = animEndFrameMax - animEndFrameStart + 1 << 1;
                    off = animEndFrame - animEndFrameStart << 1;
                    // The sprite is placed at the current frame's offset taken relative to the
                    // offset stored after the last frame.
                    sx = endTokenX + endAnimOffset[off] - endAnimOffset[tx];
                    sy = endTokenY + endAnimOffset[off + 1] - endAnimOffset[tx + 1];
                    gfx_drawImage(animEndFrame, sx, sy, 4 | 16, 0);
                }
            }

            // курсор
            if (!isMoveToNextRoom)
            {
                // The cursor image is hidden while the end animation plays or the camera is
                // moving.
                if (!isAnimEnd && !cameraMove)
                {
                    gfx_drawImage(cursorImage, cursorX + tileWidth / 2, cursorY + tileHeight / 2, ANCHOR_HVCENTER, 0);
                }

                // Marker position over tokenEndX/Y with up to a pixel of random shake.
                x = getScrPosFromTX(tokenEndX) + (tileWidth / 2) + (NextRandom() % 2);
                ty = getScrPosFromTY(tokenEndY) + (tileHeight / 2) + (NextRandom() % 2);

                // комбинатор
                if (getChainPower(chainLen) > 0 && getChainPower(chainLen) < 4)
                {
                    // Chain power 1..3 selects one of three consecutive images starting at 1352;
                    // other values draw nothing.
                    gfx_drawImage(1352 + (getChainPower(chainLen) - 1), x, ty, ANCHOR_HVCENTER, 0);
                }
                if (isPowerSpade)
                {
                    gfx_drawImage(1392, cursorX + tileWidth / 2, cursorY, ANCHOR_HVCENTER, 0);
                }
                else if (isPowerBomb)
                {
                    gfx_drawImage(1393, cursorX + tileWidth / 2, cursorY + tileHeight / 2, ANCHOR_HVCENTER, 0);
                }
                else if (isPowerSwap)
                {
                    gfx_drawImage(1394, cursorX + tileWidth / 2, cursorY + tileHeight / 2, ANCHOR_HVCENTER, 0);
                }


                // стрелка у выхода с уровня
                if (!isRenderedEndToken && !cameraMove)
                {
                    // Only when the exit is off screen: the arrow bobs by sine-table values
                    // shifted right by 13, with the index wrapped to 0..511.
                    gfx_drawImage(browseArrowImage, browseArrowX + (sinTbl[browseArrowAddX & 0x1FF] >> 13), browseArrowY + (sinTbl[browseArrowAddY & 0x1FF] >> 13), ANCHOR_HVCENTER, browseArrowRotate);
                }
            }

            // Effect particles are drawn under the HUD; the notification set is drawn near the end
            // of this method.
            particles_setActiveParticles(effectParticles);
            particles_paint();

            drawArrowPower();

            // Each of the four power-up slots draws one of two images depending on
            // isPowerupAvailable for its bit.
            game_drawHUD();

            // HUD
            if (isPowerupAvailable(8192))
            {
                gfx_drawImage(1361, powerupHudPosX1, powerupHudPosY, ANCHOR_HVCENTER, 0);
            }
            else
            {
                gfx_drawImage(1363, powerupHudPosX1, powerupHudPosY, ANCHOR_HVCENTER, 0);
            }

            if (isPowerupAvailable(16384))
            {
                gfx_drawImage(1364, powerupHudPosX2, powerupHudPosY, ANCHOR_HVCENTER, 0);
            }
            else
            {
                gfx_drawImage(1366, powerupHudPosX2, powerupHudPosY, ANCHOR_HVCENTER, 0);
            }

            if (isPowerupAvailable(32768))
            {
                gfx_drawImage(1367, powerupHudPosX3, powerupHudPosY, ANCHOR_HVCENTER, 0);
            }
            else
            {
                gfx_drawImage(1369, powerupHudPosX3, powerupHudPosY, ANCHOR_HVCENTER, 0);
            }

            if (isPowerupAvailable(65536))
            {
                gfx_drawImage(1358, powerupHudPosX4, powerupHudPosY, ANCHOR_HVCENTER, 0);
            }
            else
            {
                gfx_drawImage(1360, powerupHudPosX4, powerupHudPosY, ANCHOR_HVCENTER, 0);
            }

            // Toggles powerupHudAnimEnabled every 300 ms of game time, which drives the blinking
            // below.
            if (gametime - powerupHudAnimTime > 300)
            {
                powerupHudAnimTime = gametime;
                powerupHudAnimEnabled = !powerupHudAnimEnabled;
            }

            int halfSizeW = 26;
            int halfSizeH = 26;
            int sinR;

            // Fill height of the slot, scaled from a count of 20 to 53 pixels and capped at 53; a
            // count of 10 gives 10*53/20 = 26.
            sinR = powerSpadeNum * 53 / 20;
            sinR = sinR > 53 ? 53 : sinR;

            // The y shift and the last argument are both 53 - sinR, so only the bottom sinR rows
            // are drawn and the slot fills upward as the count grows.
            gfx_drawSubImage(1362, powerupHudPosX1 - halfSizeW, powerupHudPosY - halfSizeH + (53 - sinR), 4 | 16, 53, sinR, 0, 53 - sinR);

            sinR = powerBombNum * 53 / 20;
            sinR = sinR > 53 ? 53 : sinR;

            gfx_drawSubImage(1365, powerupHudPosX2 - halfSizeW, powerupHudPosY - halfSizeH + (53 - sinR), 4 | 16, 53, sinR, 0, 53 - sinR);

            sinR = powerSwapNum * 53 / 20;
            sinR = sinR > 53 ? 53 : sinR;

            gfx_drawSubImage(1368, powerupHudPosX3 - halfSizeW, powerupHudPosY - halfSizeH + (53 - sinR), 4 | 16, 53, sinR, 0, 53 - sinR);

            sinR = powerReshuffleNum * 53 / 20;
            sinR = sinR > 53 ? 53 : sinR;

            gfx_drawSubImage(1359, powerupHudPosX4 - halfSizeW, powerupHudPosY - halfSizeH + (53 - sinR), 4 | 16, 53, sinR, 0, 53 - sinR);

            // During the blink-on phase the active power-up gets a full icon, and each slot whose
            // count reached 20 gets the ready image 1370.
            if (powerupHudAnimEnabled)
            {
                if (isPowerSpade)
                {
                    gfx_drawImage(1362, powerupHudPosX1, powerupHudPosY, ANCHOR_HVCENTER, 0);
                }
                else if (isPowerBomb)
                {
                    gfx_drawImage(1365, powerupHudPosX2, powerupHudPosY, ANCHOR_HVCENTER, 0);
                }
                else if (isPowerSwap)
                {
                    gfx_drawImage(1368, powerupHudPosX3, powerupHudPosY, ANCHOR_HVCENTER, 0);
                }

                if (powerupHudAnimReady)
                {
                    if (powerSpadeNum >= 20)
                    {
                        gfx_drawImage(1370, powerupHudPosX1, powerupHudPosY, ANCHOR_HVCENTER, 0);
                    }

                    if (powerBombNum >= 20)
                    {
                        gfx_drawImage(1370, powerupHudPosX2, powerupHudPosY, ANCHOR_HVCENTER, 0);
                    }

                    if (powerSwapNum >= 20)
                    {
                        gfx_drawImage(1370, powerupHudPosX3, powerupHudPosY, ANCHOR_HVCENTER, 0);
                    }

                    if (powerReshuffleNum >= 20)
                    {
                        gfx_drawImage(1370, powerupHudPosX4, powerupHudPosY, ANCHOR_HVCENTER, 0);
                    }
                }
            }

            // The selector image is drawn only when powerupSelector is above zero.
            if (powerupSelector > 0)
            {
                gfx_drawImage(1371, powerupSelectorX, powerupHudPosY, ANCHOR_HVCENTER, 0);
            }
            // end HUD

            int powerpoint;
            int dy;
            int valueX;

            // Score bar: 15 middle pieces from x 75 to 215 in steps of 10, then end caps at 75 and
            // 225.
            for (valueX = 75; valueX < 225; valueX += 10)
            {
                gfx_drawImage(1357, valueX, 500, 1 | 32, 0);
            }

            gfx_drawImage(1355, 75, 500, 1 | 32, 0);
            gfx_drawImage(1356, 225, 500, 1 | 32, 0);

            // Places the score text so that its vertical centre sits at 489, whatever the font
            // height.
            dy = 486 - (gfx_getFontHeight(4) >> 1) + 3;

            gfx_drawString(4, txt_addThousandSeparator_s(statsScoreNum, p_allTexts[94]), 150, dy, 17);

            // TIMER
            powerpoint = wndX + (wndCenX >> 1);
            // Timer bar starts a quarter of the window width in (half of wndCenX) and is drawn at
            // a fixed y of 402.
            dy = 402;

            gfx_drawImage(1374, powerpoint - 20, dy, 2 | 4, 0);

            // One 2-pixel segment per step, wndCenX/2 + 1 steps; with wndCenX 100 there are 51
            // segments.
            for (off = 0; off <= wndCenX; off += 2)
            {
                gfx_drawImage(1376, powerpoint, dy, 2 | 4, 0);

                // The fill image is drawn only on segments below timerSize, and the whole fill
                // vanishes while isBlinkingTimer is set.
                if (off < timerSize && !isBlinkingTimer)
                {
                    gfx_drawImage(1377, powerpoint, dy, 2 | 4, 0);
                }
                powerpoint += 2;
            }

            gfx_drawImage(1375, powerpoint, dy, 2 | 4, 0);
            // end TIMER

            // частицы для анимации в игре
            particles_setActiveParticles(notificationParticles);
            // Notification particles are painted after the HUD so they appear on top of it.
            particles_paint();

            // оповещения на фэнтези-игре в центре экрана
            if (isWobble)
            {
                // The wobble text is drawn last, over everything else.
                m3_drawWobble(strWobble, 250 - gfx_getFontHeight(3) * 3 / 2 - gfx_getFontHeight(3) / 2);
            }
        }

        /// <summary>
        /// Sets the wobble flag each update; the text shows for 2000 ms after m3_initWobble, except
        /// in game states 10, 11 and 13.
        /// </summary>
        public void updateWobble()
        {
            isWobble = gameState != 10 && gameState != 11 && gameState != 13 && gametime - wobbleshowtime < 2000;
        }

        public void m3_initWobble(CyrerioString s, bool move)
        {
            // The start time stored here is what updateWobble measures the 2000 ms display from.
            strWobble = s;
            wobbleshowtime = gametime;
            isWobble = true;
        }

        // оповещения на фэнтези-игре в центре экрана
        public void m3_drawWobble(CyrerioString str, int y)
        {
            // Centres the string on x = 150 using the width of the whole string.
            int left = 150 - (gfx_stringWidth(3, str) / 2);
            int strYoffset = gfx_getFontHeight(3);
            for (int c = 0; c < str.length(); c++)
            {
                CyrerioString _s = str.substring(c, c + 1);
                // Each character is shifted by a sine wave scaled by the font height (value *
                // height >> 15); adding 16 to the index per character makes the wave travel along
                // the text, and &511 wraps the index.
                int height = y + (sinTbl[((smoothtime >> 1) + (c * 16)) & 511] * strYoffset >> 15);
                gfx_drawString(3, _s, left, height, 4 | 16);

                // Advances by each character's own width, so the total spacing matches the centred
                // width.
                left += gfx_stringWidth(3, _s);
            }
        }

        //-------------------------------------------------------------------------
        // окно с сообщением о результате игры в историях
        //-------------------------------------------------------------------------
        public void m3_drawCompleteLevel(CyrerioString str)
        {
            // Dims the background, then draws the current wobble string one font height above the
            // result string.
            game_drawAlphaBg();
            m3_drawWobble(strWobble, 250 - gfx_getFontHeight(3) * 3 / 2 - gfx_getFontHeight(3));
            m3_drawWobble(str, 250 - gfx_getFontHeight(3) * 3 / 2);
        }

        //-------------------------------------------------------------------------
        // двигаем курсор
        //-------------------------------------------------------------------------
        // влево
        public void moveLeft(bool force)
        {
            // Force moves exactly one tile (tileWidth << 8 in 8.8 fixed point); otherwise the step
            // is half of camera speed plus the accumulated acceleration.
            setDefaultCursor();

            int tempTX = selectorTX;
            int dx = f_cursorX;
            f_cursorX -= force ? tileWidth << 8 : (f_cameraSpeed + f_cameraAccX) >> 1;
            // если курсор уперся в стену
            f_cursorX = f_cursorX < f_cursorMinX ? f_cursorMinX : f_cursorX;

            // If the selector can't take the new position, the cursor is restored to its old value
            // and nothing else changes.
            if (!updateSelectorTXY())
            {
                f_cursorX = dx;
                return;
            }

            // The camera follows only an accepted cursor position, and the acceleration grows on
            // each accepted step.
            tileLayer_setCameraFromCursorFX(f_cursorX);

            updateCursor();
            f_cameraAccX += f_cameraAcc;

            // selectorToFX runs only when the selector tile actually moved in this direction.
            if (tempTX - selectorTX > 0)
            {
                selectorToFX();
            }
            updateBrowseArrow();
            updatePowerBomb();
        }

        // вправо
        public void moveRight(bool force)
        {
            setDefaultCursor();

            int tempTX = selectorTX;
            int dx = f_cursorX;
            // Right and down clamp to one tile less than the maximum, so the cursor's tile stays
            // fully inside the bound.
            f_cursorX += force ? tileWidth << 8 : (f_cameraSpeed + f_cameraAccX) >> 1;
            // если курсор уперся в стену
            f_cursorX = f_cursorX >= f_cursorMaxX ? f_cursorMaxX - (tileWidth << 8) : f_cursorX;

            // Same rollback and camera-follow steps as moveLeft, applied on the x axis.
            if (!updateSelectorTXY())
            {
                f_cursorX = dx;
                return;
            }

            tileLayer_setCameraFromCursorFX(f_cursorX);

            updateCursor();
            f_cameraAccX += f_cameraAcc;

            if (selectorTX - tempTX > 0)
            {
                selectorToFX();
            }
            updateBrowseArrow();
            updatePowerBomb();
        }

        // вверх
        public void moveUp(bool force)
        {
            setDefaultCursor();

            int tempTY = selectorTY;
            int dy = f_cursorY;
            // Vertical versions use f_cameraAccY and tileHeight but otherwise follow moveLeft and
            // moveRight.
            f_cursorY -= force ? tileHeight << 8 : (f_cameraSpeed + f_cameraAccY) >> 1;
            // если курсор уперся в стену
            f_cursorY = f_cursorY < f_cursorMinY ? f_cursorMinY : f_cursorY;

            if (!updateSelectorTXY())
            {
                f_cursorY = dy;
                return;
            }

            tileLayer_setCameraFromCursorFY(f_cursorY);

            updateCursor();
            f_cameraAccY += f_cameraAcc;

            // Runs when the selector row moved up.
            if (tempTY - selectorTY > 0)
            {
                selectorToFX();
            }
            updateBrowseArrow();
            updatePowerBomb();
        }

        // вниз
        public void moveDown(bool force)
        {
            setDefaultCursor();

            int tempTY = selectorTY;
            int dy = f_cursorY;
            f_cursorY += force ? tileHeight << 8 : (f_cameraSpeed + f_cameraAccY) >> 1;
            // если курсор уперся в стену
            f_cursorY = f_cursorY >= f_cursorMaxY ? f_cursorMaxY - (tileHeight << 8) : f_cursorY;

            if (!updateSelectorTXY())
            {
                f_cursorY = dy;
                return;
            }

            tileLayer_setCameraFromCursorFY(f_cursorY);

            updateCursor();
            f_cameraAccY += f_cameraAcc;

            // Runs when the selector row moved down.
            if (selectorTY - tempTY > 0)
            {
                selectorToFX();
            }
            updateBrowseArrow();
            updatePowerBomb();
        }

        /// <summary>
        /// Dispatches direction codes 70, 71, 68 and 69 to left, right, up and down; any other code
        /// does nothing.
        /// </summary>
        public void for_move(int moveDirection, bool force)
        {
            if (moveDirection == 70)
            {
                moveLeft(force);
            }
            else if (moveDirection == 71)
            {
                moveRight(force);
            }
            else if (moveDirection == 68)
            {
                moveUp(force);
            }
            else if (moveDirection == 69)
            {
                moveDown(force);
            }
        }

        public void updateCamera()
        {
            // Both axes are updated before the test, so the y update still runs when x has moved.
            bool isMovedX = tileLayer_updateCameraX();
            bool isMovedY = tileLayer_updateCameraY();

            // The cursor and the browse arrow are recomputed only when the camera actually moved.
            if (isMovedX || isMovedY)
            {
                updateCursor();
                updateBrowseArrow();
            }
        }

        //-------------------------------------------------------------------------
        // Распространяет воду
        //-------------------------------------------------------------------------
        public void updateWaterFlow()
        {
            // Cleared first and set again by any cell still mid-spread, so after the pass it tells
            // whether water is still moving.
            isWaterFlowing = false;
            for (int i = 0; i < levelMaxOff; i++)
            {
                short stat = Cell[i].stat;
                // Stats 255 and 511 are settled cells and are skipped.
                if (stat == 255 || stat == 511)
                {
                    continue;
                }

                // A cell in state 1023 settles to 255 and then marks its neighbours, so water
                // spreads one ring per update step. Neighbours at higher indices may be reached
                // again later in this same pass.
                if (stat == 1023)
                {
                    Cell[i].stat = 255;
                    setWaterFlowDirections(i);
                }
                else if (Cell[i].stat > 0)
                {
                    isWaterFlowing = true;
                    // A marked cell becomes 1023 after 250 ms, matching the time drawWaterFlow
                    // takes to fill a tile; setWater is called at that moment.
                    if (gametime - Cell[i].time > 250)
                    {
                        Cell[i].stat = 1023;
                        setWater(i);
                    }
                }
            }
        }

        //-------------------------------------------------------------------------
        // Отрисовывает растекающуюся воду
        //-------------------------------------------------------------------------
        public void drawWaterFlow()
        {
            // Draws every cell in the level with no culling; only cells whose stat is a nonzero
            // direction mask (not 255, 511 or 1023) are drawn.
            int off = 0;
            int x = 0;
            int y = 0;
            int w = 0;
            // All cells share the current water animation frame.
            int img = img_TILE_WATTER + animframe;
            for (; off < levelMaxOff; off++)
            {
                x = wndX + dynaX + ((off % levelWidthT) * tileWidth) - levelX;
                y = wndY + dynaY + ((off / levelWidthT) * tileHeight) - levelY;
                // The fill width grows linearly over 250 ms; with tileWidth 40, after 125 ms w =
                // 20. It is capped at one tile below.
                w = ((gametime - Cell[off].time) * tileWidth) / 250;
                if (Cell[off].stat != 255 && Cell[off].stat != 511 && Cell[off].stat != 1023 && Cell[off].stat != 0)
                {
                    w = w > tileWidth ? tileWidth : w;
                    // Bits 4, 8, 1 and 2 grow a full-width or full-height strip from the top,
                    // bottom, left or right edge; bits 16, 32, 64 and 128 grow a w-by-w square
                    // from a corner.
                    if ((Cell[off].stat & 4) != 0)
                    {
                        gfx_drawSubImage(img, x, y, 4 | 16, tileWidth, w, 0, 0);
                    }
                    if ((Cell[off].stat & 8) != 0)
                    {
                        gfx_drawSubImage(img, x, y + tileHeight, 4 | 32, tileWidth, w, 0, tileHeight - w);
                    }
                    if ((Cell[off].stat & 1) != 0)
                    {
                        gfx_drawSubImage(img, x, y, 4 | 16, w, tileHeight, 0, 0);
                    }
                    if ((Cell[off].stat & 2) != 0)
                    {
                        gfx_drawSubImage(img, x + tileWidth, y, 8 | 16, w, tileHeight, tileWidth - w, 0);
                    }
                    if ((Cell[off].stat & 16) != 0)
                    {
                        gfx_drawSubImage(img, x, y, 4 | 16, w, w, 0, 0);
                    }
                    if ((Cell[off].stat & 64) != 0)
                    {
                        gfx_drawSubImage(img, x + tileWidth, y + tileHeight, 8 | 32, w, w, tileWidth - w, tileHeight - w);
                    }
                    if ((Cell[off].stat & 32) != 0)
                    {
                        gfx_drawSubImage(img, x + tileWidth, y, 8 | 16, w, w, tileWidth - w, 0);
                    }
                    if ((Cell[off].stat & 128) != 0)
                    {
                        gfx_drawSubImage(img, x, y + tileHeight, 4 | 32, w, w, 0, tileHeight - w);
                    }
                }
            }
        }

        //-------------------------------------------------------------------------
        // Проверяем соседей // с кем сталкиваюсь
        //-------------------------------------------------------------------------
        public bool checkWaterFlowDirections(int off)
        {
            // сохраняем статус ячейки
            int lastStat = Cell[off].stat;
            // Each side whose neighbour in levelMap is 2 adds one edge bit to this cell: left 1,
            // right 2, bottom 8, top 4.
            int temp = off - 1; // левая часть

            if (temp >= 0 && levelMap[temp] == 2)
            {
                Cell[off].stat |= 1;
            }

            temp = off + 1; // правая часть
            if (temp < levelMaxOff && levelMap[temp] == 2)
            {
                Cell[off].stat |= 2;
            }

            temp = off + levelWidthT; // нижняя часть
            if (temp < levelMaxOff && levelMap[temp] == 2)
            {
                Cell[off].stat |= 8;
            }

            temp = off - levelWidthT; // верхняя
            if (temp >= 0 && levelMap[temp] == 2)
            {
                Cell[off].stat |= 4;
            }

            temp = off - 1 - levelWidthT; // левая верхняя
            if (temp >= 0 && levelMap[temp] == 2)
            {
                // A diagonal neighbour counts only if at least one of the two cells between it and
                // this cell allows water, so water doesn't pass diagonally between two blocked
                // cells.
                if (isAllowedWater(off - 1) || isAllowedWater(off - levelWidthT))
                {
                    Cell[off].stat |= 16;
                }
            }

            temp = off + 1 - levelWidthT; // правая верхняя
            if (temp >= 0 && levelMap[temp] == 2)
            {
                if (isAllowedWater(off + 1) || isAllowedWater(off - levelWidthT))
                {
                    Cell[off].stat |= 32;
                }
            }

            temp = off - 1 + levelWidthT; // левая нижняя
            if (temp < levelMaxOff && levelMap[temp] == 2)
            {
                if (isAllowedWater(off - 1) || isAllowedWater(off + levelWidthT))
                {
                    Cell[off].stat |= 128;
                }
            }
            temp = off + 1 + levelWidthT; // правая нижняя
            if (temp < levelMaxOff && levelMap[temp] == 2)
            {
                if (isAllowedWater(off + 1) || isAllowedWater(off + levelWidthT))
                {
                    Cell[off].stat |= 64;
                }
            }

            // The start time is reset only when a new bit was added, so the fill animation
            // restarts just for changed cells.
            Cell[off].time = lastStat != Cell[off].stat ? gametime : Cell[off].time;

            // Returns true when any new direction bit was added.
            return !(lastStat == Cell[off].stat);
        }

        //-------------------------------------------------------------------------
        // Задаем ячейки под воду
        //-------------------------------------------------------------------------
        public void setWaterFlowDirections(int off)
        {
            // Each neighbour that allows water gets the bit of the side facing the source: the
            // left neighbour gets 2 (its right edge), the cell above gets 8 (its bottom edge), and
            // so on. The flags record which sides were reached.
            bool leftCell = false;
            bool rightCell = false;
            bool upCell = false;
            bool downCell = false;

            int temp = off - 1;
            if (temp >= 0 && isAllowedWater(temp))
            {
                // Setting time to now starts that neighbour's 250 ms fill, after which
                // updateWaterFlow promotes it.
                Cell[temp].stat |= 2;
                Cell[temp].time = gametime;
                leftCell = true;
            }
            temp = off + 1;
            if (temp < levelMaxOff && isAllowedWater(temp))
            {
                Cell[temp].stat |= 1;
                Cell[temp].time = gametime;
                rightCell = true;
            }
            temp = off + levelWidthT;
            if (temp < levelMaxOff && isAllowedWater(temp))
            {
                Cell[temp].stat |= 4;
                Cell[temp].time = gametime;
                downCell = true;
            }
            temp = off - levelWidthT;
            if (temp >= 0 && isAllowedWater(temp))
            {
                Cell[temp].stat |= 8;
                Cell[temp].time = gametime;
                upCell = true;
            }
            temp = off - 1 - levelWidthT;
            if (temp >= 0 && isAllowedWater(temp))
            {
                // Diagonals are marked only when one of the two sides next to that diagonal was
                // reached; the upper-left cell gets 64, its lower-right corner.
                if (leftCell || upCell)
                {
                    Cell[temp].stat |= 64;
                    Cell[temp].time = gametime;
                }
            }
            temp = off + 1 - levelWidthT;
            if (temp >= 0 && isAllowedWater(temp))
            {
                if (rightCell || upCell)
                {
                    Cell[temp].stat |= 128;
                    Cell[temp].time = gametime;
                }
            }
            temp = off - 1 + levelWidthT; // левая нижняя
            if (temp < levelMaxOff && isAllowedWater(temp))
            {
                if (leftCell || downCell)
                {
                    Cell[temp].stat |= 32;
                    Cell[temp].time = gametime;
                }
            }
            temp = off + 1 + levelWidthT; // правая нижняя
            if (temp < levelMaxOff && isAllowedWater(temp))
            {
                if (rightCell || downCell)
                {
                    Cell[temp].stat |= 16;
                    Cell[temp].time = gametime;
                }
            }
        }

        /// <summary>
        /// Steps the exit animation in fixed frame intervals, catching up several frames in one
        /// call if the game time has jumped.
        /// </summary>
        public void endLevelAnimUpdate()
        {
            while (gametime - animEndTime > animEndFrameTime)
            {
                animEndTime += animEndFrameTime;
                ++animEndFrame;
                // Past the last frame: if p_options[OPT_LVL] is 0 it holds on the last frame;
                // otherwise it drops back 4, so with max 20 the frame goes 21 to 17 and then loops
                // over 17..20.
                if (animEndFrame > animEndFrameMax)
                {
                    animEndFrame = p_options[OPT_LVL] == 0 ? animEndFrameMax : animEndFrame - 4;
                    isAnimFinished = true;
                }

                // Radial particles are emitted once per frame step only before the first wrap, and
                // not while the camera moves.
                if (isAnimEnd && !isAnimFinished && !cameraMove)
                {
                    particle_addRadial(endTokenX - (NextRandom() % (tileWidthHalf)), endTokenY, 1163);
                }
            }
        }

        //-------------------------------------------------------------------------
        // Флаг видимости заданной области
        // NOTE: можно использовать, когда нужно проверить видимость определенного
        // элемента до совершения действий с ним
        //-------------------------------------------------------------------------
        public bool isRendered(int minX, int maxX, int minY, int maxY)
        {
            // по горизонтали
            if ((maxX + dynaX + wndX < levelX || minX + dynaX + wndX > (levelX + screenWidth)))
            {
                // The area is hidden only when it lies fully left or right of the visible span
                // levelX..levelX+screenWidth; touching an edge still counts as visible.
                return false;
            }

            // по вертикали
            if ((maxY + dynaY + wndY < levelY || minY + dynaY + wndY > (levelY + screenHeight)))
            {
                return false;
            }

            // Both axes overlap the screen, so the area is at least partly visible.
            return true;
        }

        /// <summary>
        /// Run-length decoder into levelMap: a byte with the top bit set holds a repeat count in
        /// its low 7 bits and is followed by a type byte; any other byte is one tile of that type.
        /// For example 0x85 0x02 writes five tiles of type 2.
        /// </summary>
        public void decompressLevel(sbyte[] mapCompressed, int startOff, int sizeData)
        {
            int offCompress = 0;
            int offDecompress = 0;

            while (offCompress < sizeData)
            {
                // Masking with 0xFF turns the signed byte into 0..255 so the top-bit test works on
                // negative sbytes.
                int t = mapCompressed[startOff + offCompress] & 0xFF;
                offCompress++;

                int tSize = 1;
                int tType = t;

                // если старшый бит битовой маски равен 1 (максимальное кол-во повторений <= 127)
                if ((t & 128) == 128)
                {
                    // A count byte of 0x80 gives a run of 0: it writes nothing but still consumes
                    // the following type byte.
                    tSize = t & 127;
                    tType = mapCompressed[startOff + offCompress];
                    offCompress++;
                }

                // записываем в массив типа блока - tType размером tSize
                while (tSize > 0 && offDecompress < 10000)
                {
                    // Output stops at 10000 entries, the 100x100 level size set in tileLayer_init;
                    // input that would go past this is read but dropped.
                    levelMap[offDecompress] = (sbyte)tType;
                    ++offDecompress;
                    --tSize;
                }
            }
        }

        /// <summary>
        /// Resets animation state, sets a fixed 100x100-tile level and converts special tiles in
        /// levelMap into start, exit and room data, so levelMap must already be decoded.
        /// </summary>
        public void tileLayer_init(int aTileWidth, int aTileHeight)
        {
            // задаем параметры для завсивающих от тайла элементов
            animframe = 0;
            animtime = gametime;

            tileWidth = aTileWidth;
            tileHeight = aTileHeight;

            tileWidthHalf = tileWidth >> 1;
            tileHeightHalf = tileHeight >> 1;

            levelWidthT = 100;
            levelHeightT = 100;
            levelWidth = levelWidthT * tileWidth;
            levelHeight = levelHeightT * tileHeight;

            // levelMaxOff bounds every per-cell loop over the level.
            levelMaxOff = levelWidthT * levelHeightT;

            levelX = 0;
            levelY = 0;

            // обход карты
            for (int i = 0; i < levelMap.Length; i++)
            {
                // обнуляем анимацию и границы
                levelAnim[i] = 0;
                levelMapEdge[i] = 0;

                // если блок с водой, то ставим анимацию
                if (levelMap[i] == 2)
                {
                    // Water tiles get an animation stamp so they animate with the shared frame
                    // counter.
                    tileLayer_animSet(i);
                }

                // если ключевой блок - старт, то задаем координаты
                if (levelMap[i] == 15)
                {
                    // Start tile index converted to pixel coordinates; the start tile itself then
                    // becomes water and animates like one.
                    startX = i % levelWidthT * tileWidth; // высчитываем координаты в пикселах
                    startY = i / levelHeightT * tileHeight; // высчитываем координаты в пикселах
                    levelMap[i] = 2; // заменяем блок на блок с водой
                    tileLayer_animSet(i);
                }

                // координаты выхода с уровня
                if (levelMap[i] == 16)
                {
                    // Exit tile position; the el_ bounds below enclose one tile on every side and
                    // are what m3_paint tests for visibility.
                    endLevelTX = i % levelWidthT;
                    endLevelTY = i / levelHeightT;

                    el_maxX = (endLevelTX + 1) * tileWidth;
                    el_minX = (endLevelTX - 1) * tileWidth;
                    el_maxY = (endLevelTY + 1) * tileHeight;
                    el_minY = (endLevelTY - 1) * tileHeight;

                    tileLayer_animSet(i);

                    // выход: по границам блок = 1
                    int y = 0;
                    // Starts at the top-left of the 3x3 block around the exit and walks it row by
                    // row, giving each neighbour whose map value is 1 a token value of 1.
                    int off = i - levelWidthT - 1;
                    while (y < 3)
                    {
                        for (int x = 0; x < 3; x++)
                        {
                            if (levelMap[off + x] == 1 && off + x != i)
                            {
                                tokenMap[off + x] = 1;
                            }
                        }
                        y++;
                        off += levelWidthT;
                    }
                }

                // конвертнем комнаты в координаты
                if (levelMap[i] >= 18 && levelMap[i] < 34)
                {
                    // Room tiles 18..33 map to roomList slots 0..15; a room tile next to tile 17
                    // gets its Cell stat cleared instead.
                    if (!isTileNeighbour(i, 17))
                    {
                        // создаем комнату и стираем блок 34
                        int tx = 0;
                        int ty = 0;
                        int mx = 0;
                        int my = 0;
                        int y = 0;
                        int roomOff = 0;

                        // Searches the 14x14 area from the room tile for its end marker 34, which
                        // becomes tile 5; setting x and y to 14 ends both loops at the first
                        // match.
                        for (; y < 14; y++)
                        {
                            for (int x = 0; x < 14; x++)
                            {
                                roomOff = i + (y * levelWidthT) + x;
                                if (levelMap[roomOff] == 34)
                                {
                                    levelMap[roomOff] = 5;
                                    mx = roomOff % levelWidthT;
                                    my = roomOff / levelWidthT;
                                    x = 14;
                                    y = 14;
                                }
                            }
                        }
                        tx = i % levelWidthT;
                        ty = i / levelWidthT;
                        mx = mx - tx + 1;
                        my = my - ty + 1;
                        // Packs origin and size into one int, one byte each: the origin is under
                        // 100 and the size is at most 14. With the room at (10,20) and its marker
                        // at (19,27), the size is 10x8 and the value is 0x0A140A08.
                        roomList[levelMap[i] - 18] = tx << 24 | ty << 16 | mx << 8 | my;
                        levelMap[i] = 5;
                    }
                    else
                    {
                        // This branch clears the water stat of the room tile.
                        Cell[i].stat = 0;
                    }
                }

                // Map edges are recomputed for every tile after any changes made to it above.
                tileLayer_updateMapEdge(i);
            }
        }

        /// <summary>
        /// The stamp combines the current game time shifted left by 5 with the current frame and
        /// bit 1 set, so an animated tile is never 0, the value reset in tileLayer_init.
        /// </summary>
        public void tileLayer_animSet(int off)
        {
            levelAnim[off] = gametime << 5 | animframe | 0x1;
        }

        /// <summary>
        /// The off argument is not used: it advances the shared frame counter every 100 ms,
        /// wrapping at 16. Many calls in one frame are harmless because each one only catches up
        /// the time that has passed.
        /// </summary>
        public void tileLayer_animUpdate(int off)
        {
            while (gametime - animtime > 100)
            {
                animtime += 100;
                ++animframe;
                animframe &= 0xF;
            }
        }

        /// <summary>
        /// Rounds the render area up to whole tiles and then adds one more tile, so a partly
        /// scrolled view is still fully covered.
        /// </summary>
        public void tileLayer_setRenderSize(int aWidth, int aHeight)
        {
            // Returns early before tileLayer_init has set a tile size, which also avoids dividing
            // by zero.
            if (tileWidth == 0 || tileHeight == 0)
            {
                return;
            }

            // With width 300 and tile 40: 7 tiles make 280, which is less than 300, so it becomes
            // 8 tiles (320); the extra tile gives 9 tiles and 360 pixels.
            screenWidthT = aWidth / tileWidth;
            screenWidth = screenWidthT * tileWidth;
            if (screenWidth < aWidth)
            {
                screenWidth += tileWidth;
                ++screenWidthT;
            }
            screenWidth += tileWidth;
            ++screenWidthT;

            screenHeightT = aHeight / tileHeight;
            screenHeight = screenHeightT * tileHeight;
            if (screenHeight < aHeight)
            {
                screenHeight += tileHeight;
                ++screenHeightT;
            }
            screenHeight += tileHeight;
            ++screenHeightT;
        }

        /// <summary>
        /// Scrolls the camera and keeps levelX within 0..levelWidth - screenWidth; it returns the
        /// part of the delta that was cut off (negative on the left, positive on the right) or 0.
        /// </summary>
        public int tileLayer_moveHorizontal(int aDelta)
        {
            int retVal = 0;
            levelX += aDelta;

            if (aDelta < 0)
            {
                if (levelX < 0)
                {
                    retVal = levelX;
                    levelX = 0;
                }
            }
            else
            {
                // Example: levelWidth 4000, screenWidth 360 and levelX moved to 3700 gives ax =
                // 60, so levelX becomes 3640 and 60 is returned.
                int ax = levelX - (levelWidth - screenWidth);
                if (ax > 0)
                {
                    levelX = levelWidth - screenWidth;
                    retVal = ax;
                }
            }
            return retVal;
        }
    }
}
