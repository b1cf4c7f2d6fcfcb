/*
 * Scrolls, clamps and animates a pixel camera over a tile map, draws the visible tiles, and
 * defines helper types for images, buffered byte input, strings and sounds. The camera position is
 * levelX/levelY; the setPos methods clamp it to the whole level or to the current room
 * (roomX..roomMaxX, roomY..roomMaxY) and add the dynaX/dynaY offset. Animated moves store a start,
 * a target and a fixed-point time counter, and per-frame update methods interpolate with
 * tileLayer_catmullrom until the counter reaches its range. tileLayer_drawLayer turns the camera
 * position into a first tile and a sub-tile shift, then walks levelMap and dispatches each cell
 * through tileLayer_drawTile. Sound decodes its whole clip in its constructor, either from packed
 * 4-bit samples or from a WAV layout, and then tracks one SoundEffectInstance per Play call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

namespace TalteVan
{
    public partial class TalteVan
    {
        /// <summary>
        /// Static, so every instance shares one UTC instant; DateTimeKind.Utc keeps subtractions
        /// from UTC times free of local-offset shifts.
        /// </summary>
        private static DateTime p_Jan1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        #region tileLayer

        /// <summary>
        /// Moves levelY by aDelta, clamps it to 0..levelHeight-screenHeight, and returns the part
        /// of the move that could not be applied (negative at the top, positive at the bottom,
        /// otherwise 0). Only the side matching the direction is checked. Example: levelY 10,
        /// aDelta -25 gives levelY -15, so the method returns -15 and sets levelY to 0.
        /// </summary>
        public int tileLayer_moveVertical(int aDelta)
        {
            int retDelta = 0;
            levelY += aDelta;
            if (aDelta < 0)
            {
                if (levelY < 0)
                {
                    retDelta = levelY;
                    levelY = 0;
                }
            }
            else
            {
                // bottomDelta is how far the move overshot the lowest scroll position; with
                // levelHeight 800, screenHeight 480 and levelY 330 it is 10, so levelY becomes 320
                // and 10 is returned.
                int bottomDelta = levelY - (levelHeight - screenHeight);
                if (bottomDelta > 0)
                {
                    levelY = levelHeight - screenHeight;
                    retDelta = bottomDelta;
                }
            }
            return retDelta;
        }

        /// <summary>
        /// Clamps to a minimum of 0 and a maximum of level size minus screen size plus tileWidth-1
        /// (or tileHeight-1), then stores the position. Example: levelWidth 640, screenWidth 480,
        /// tileWidth 32 allow levelX up to 191.
        /// </summary>
        public void tileLayer_setPos(int aX, int aY)
        {
            if (aX < 0)
            {
                aX = 0;
            }
            if (aY < 0)
            {
                aY = 0;
            }
            if (aX > levelWidth - screenWidth + tileWidth - 1)
            {
                aX = levelWidth - screenWidth + tileWidth - 1;
            }
            if (aY > levelHeight - screenHeight + tileHeight - 1)
            {
                aY = levelHeight - screenHeight + tileHeight - 1;
            }
            levelX = aX;
            levelY = aY;
        }

        /// <summary>
        /// Turns tile row aY into the camera top that puts that tile's middle at the window centre
        /// (aY*tileHeight + tileHeightHalf - wndCenY), clamps it into the room, then adds dynaY.
        /// Example: tileHeight 32, wndCenY 160, row 10 gives 320+16-160 = 176 before clamping. The
        /// upper clamp runs last, so it wins when the room is shorter than the window.
        /// </summary>
        public int tileLayer_setPosRoomTY(int aY)
        {
            aY = aY * tileHeight - wndCenY + tileHeightHalf;
            if (aY < roomY)
            {
                aY = roomY;
            }
            if (aY > roomMaxY - wndHeight)
            {
                aY = roomMaxY - wndHeight;
            }
            return aY + dynaY;
        }

        /// <summary>
        /// Same centring and room clamp as tileLayer_setPosRoomTY, along X with tileWidth, wndCenX
        /// and roomX..roomMaxX-wndWidth.
        /// </summary>
        public int tileLayer_setPosRoomTX(int aX)
        {
            aX = aX * tileWidth - wndCenX + tileWidthHalf;
            if (aX < roomX)
            {
                aX = roomX;
            }
            if (aX > roomMaxX - wndWidth)
            {
                aX = roomMaxX - wndWidth;
            }
            return aX + dynaX;
        }

        /// <summary>
        /// Centres tile column aX in the window and clamps to the whole level
        /// (0..levelWidth-wndWidth) rather than the room; the upper clamp runs last, so a level
        /// narrower than the window yields a negative value.
        /// </summary>
        public int tileLayer_setPosMapTX(int aX)
        {
            aX = aX * tileWidth - wndCenX + tileWidthHalf;
            if (aX < 0)
            {
                aX = 0;
            }
            if (aX > levelWidth - wndWidth)
            {
                aX = levelWidth - wndWidth;
            }
            return aX + dynaX;
        }

        /// <summary>
        /// Row counterpart of tileLayer_setPosMapTX, clamped to 0..levelHeight-wndHeight.
        /// </summary>
        public int tileLayer_setPosMapTY(int aY)
        {
            aY = aY * tileHeight - wndCenY + tileHeightHalf;
            if (aY < 0)
            {
                aY = 0;
            }
            if (aY > levelHeight - wndHeight)
            {
                aY = levelHeight - wndHeight;
            }
            return aY + dynaY;
        }

        /// <summary>
        /// Jumps the camera with no animation; the helpers' results already include dynaX/dynaY.
        /// </summary>
        public void tileLayer_setPosMapTXY(int aX, int aY)
        {
            levelX = tileLayer_setPosMapTX(aX);
            levelY = tileLayer_setPosMapTY(aY);
        }

        /// <summary>
        /// Jumps the camera with no animation to the room-clamped position for tile (aX, aY).
        /// </summary>
        public void tileLayer_setPosRoomTXY(int aX, int aY)
        {
            levelX = tileLayer_setPosRoomTX(aX) + dynaX;
            levelY = tileLayer_setPosRoomTY(aY) + dynaY;
        }

        /// <summary>
        /// Returns the row-major levelMap index of the tile under the window centre: each axis
        /// takes levelX (or levelY) plus the window centre plus half a tile, divides by the tile
        /// size, and the row is scaled by levelWidthT. Example: levelX 0, wndCenX 160,
        /// tileWidthHalf 16, tileWidth 32 give column 176/32 = 5.
        /// </summary>
        public int tileLayer_getCameraMapOffset()
        {
            int y = (levelY + wndCenY + tileHeightHalf)/tileHeight;
            int x = (levelX + wndCenX + tileWidthHalf)/tileWidth;
            return y*levelWidthT + x;
        }

        /// <summary>
        /// Advances the move prepared by tileLayer_setMapMoveCameraTXY by one frame and returns
        /// true while it is still running. cameraDeltaT is elapsed distance with 8 fractional bits;
        /// updateBrowseArrow runs in the frame where the move ends.
        /// </summary>
        public bool tileLayer_updateMapMoveCamera()
        {
            if (!cameraMove)
            {
                return false;
            }
            // Clamps the counter to the range so the curve never overshoots. Example:
            // cameraMaxDeltaT 200 and cameraDeltaT 52000 (203 whole units) give 51200.
            cameraDeltaT = (cameraDeltaT >> 8) > cameraMaxDeltaT ? (cameraMaxDeltaT << 8) : cameraDeltaT;
            // The move counts as finished once t is within cameraTolerance (1% of the range) of
            // the end; with range 200 and tolerance 2 it stops at t of 198 or more. This frame's
            // position is still written below.
            cameraMove = (cameraDeltaT >> 8) < cameraMaxDeltaT - cameraTolerance ? 
                true : false;
            // With p0=p1=A and p2=p3=B the curve is A + (B-A)(u + 3u² - 2u³)/2 for u = t/range: it
            // starts at A and ends at B, and at both ends it moves at half its average speed.
            levelX = tileLayer_catmullrom(cameraX1, cameraX1, cameraX2, cameraX2, cameraMaxDeltaT, cameraDeltaT >> 8);
            levelY = tileLayer_catmullrom(cameraY1, cameraY1, cameraY2, cameraY2, cameraMaxDeltaT, cameraDeltaT >> 8);
            // The step is timedelta*f_camera_catmullrom_dt/32 in the 8-fractional-bit units, and
            // it is added after the position is computed.
            cameraDeltaT += (timedelta*f_camera_catmullrom_dt >> 5);
            if (!cameraMove)
            {
                updateBrowseArrow();
            }
            return cameraMove;
        }

        /// <summary>
        /// Sets up an animated move from the current levelX/levelY to tile (x2, y2), centred and
        /// clamped either to the room or to the whole map. The range is roughly the pixel distance,
        /// so the time a move takes grows with its length. Example: a 300 by 400 pixel move gives
        /// range 506 (see dist), tolerance 5, and a counter starting at 5&lt;&lt;8.
        /// </summary>
        public void tileLayer_setMapMoveCameraTXY(int x2, int y2, bool isRoomBorder)
        {
            cameraX1 = levelX;
            cameraY1 = levelY;
            if (isRoomBorder)
            {
                cameraX2 = tileLayer_setPosRoomTX(x2) + dynaX;
                cameraY2 = tileLayer_setPosRoomTY(y2) + dynaY;
            }
            else
            {
                cameraX2 = tileLayer_setPosMapTX(x2);
                cameraY2 = tileLayer_setPosMapTY(y2);
            }
            // Shifting the differences up 16 bits keeps precision after dist drops 10 bits, and
            // shifting the result down 16 bits gives pixels; each difference must stay within
            // ±32767 for the shift to fit in an int.
            cameraMaxDeltaT = (dist(cameraX1 - cameraX2 << 16 , cameraY1 - cameraY2 << 16) >> 16);
            cameraTolerance = cameraMaxDeltaT/100;
            cameraDeltaT = cameraTolerance << 8;
            // A zero distance means there is nothing to animate, and it also keeps
            // tileLayer_catmullrom from dividing by zero.
            cameraMove = cameraMaxDeltaT == 0 ? false : true;
        }

        /// <summary>
        /// Draws the visible map grid starting at screen origin (aX, aY). levelX-dynaX is the
        /// scroll in map pixels: the remainder shifts the grid by the partial tile and the quotient
        /// gives the first tile. Example: scroll 70 and tileWidth 32 give first column 2 and a
        /// shift of 6 pixels left. C# % and / truncate toward zero, so a negative scroll shifts the
        /// grid right, and the extra column or row drawn just outside fills the gap.
        /// </summary>
        public void tileLayer_drawLayer(int aX, int aY)
        {
            aX -= (levelX - dynaX)%tileWidth;
            aY -= (levelY - dynaY)%tileHeight;
            layerX = aX;
            layerY = aY;
            layerTX = (levelX - dynaX)/tileWidth;
            layerTY = (levelY - dynaY)/tileHeight;
            if (levelX < dynaX)
            {
                // In this loop curX steps down the screen in y while offX is the fixed x of the
                // extra column; every cell draws the type stored at levelMap[0].
                int curX = aY;
                int offX = aX - tileWidth;
                while (curX < screenHeight)
                {
                    tileLayer_drawTile(0, offX, curX);
                    curX += tileHeight;
                }
            }
            if (levelY < dynaY)
            {
                int curY = aX;
                int offY = aY - tileHeight;
                while (curY < screenWidth)
                {
                    tileLayer_drawTile(0, curY, offY);
                    curY += tileWidth;
                }
            }
            // Fills the screen row by row and column by column, each cell taking its map index
            // from m3_getOffset(column, row); cells that isRendered rejects are skipped but still
            // advance the tile counters.
            int curTY = layerTY;
            while (aY < screenHeight)
            {
                int curX = aX;
                int curTX = layerTX;
                while (curX < screenWidth)
                {
                    if (isRendered(curX, aY))
                    {
                        tileLayer_drawTile(m3_getOffset(curTX, curTY), curX, aY);
                    }
                    curX += tileWidth;
                    curTX++;
                }
                aY += tileHeight;
                curTY++;
            }
            // Converts the end tile's map position into screen pixels: window origin plus dyna
            // offset plus the tile's pixel position plus tileHeightHalf, minus the camera scroll.
            endTokenX = (wndX + dynaX) + (endLevelTX*tileWidth + tileHeightHalf) - levelX;
            endTokenY = (wndY + dynaY) + (endLevelTY*tileHeight + tileHeightHalf) - levelY;
        }

        /// <summary>
        /// Chooses images by the sbyte type stored at levelMap[offset] and passes x, y straight to
        /// gfx_drawImage with ANCHOR_LHCENTER. Types 2 and 16 share the animated water image, 3
        /// uses the four-image pattern, 3 and 4 add edge overlays, 36–48 map to consecutive images,
        /// 1 and 17–25 share one image, and any other value falls to the default.
        /// </summary>
        public void tileLayer_drawTile(int offset, int x, int y)
        {
            switch (levelMap[offset])
            {
                case 5:
                    gfx_drawImage(img_TILE_WALL, x, y, ANCHOR_LHCENTER, 0);
                    break;

                case 2:
                    tileLayer_drawWaterTile(offset, x, y);
                    break;

                case 16:
                    tileLayer_drawWaterTile(offset, x, y);
                    break;

                case 3:
                    tileLayer_draw4T(x, y, offset, img_TILE_FIRST + 7);
                    tileLayer_drawEdge(offset, x, y);
                    break;

                case 4:
                    gfx_drawImage(img_TILE_FIRST + 6, x, y, ANCHOR_LHCENTER, 0);
                    tileLayer_drawEdge(offset, x, y);
                    break;

                case 36:
                case 37:
                case 38:
                case 39:
                case 40:
                case 41:
                case 42:
                case 43:
                case 44:
                case 45:
                case 46:
                case 47:
                case 48:
                    // Offsets from img_TILE_SPACE_1 by type-36; for example type 40 draws
                    // img_TILE_SPACE_1+4.
                    gfx_drawImage(img_TILE_SPACE_1 + levelMap[offset] - 36, x, y, ANCHOR_LHCENTER, 0);
                    break;

                case 1:
                case 17:
                case 18:
                case 19:
                case 20:
                case 21:
                case 22:
                case 23:
                case 24:
                case 25:
                    gfx_drawImage(img_TILE_FIRST + 4, x, y, ANCHOR_LHCENTER, 0);
                    break;

                default:
                    gfx_drawImage(img_TILE_FIRST + 5, x, y, ANCHOR_LHCENTER, 0);
                    break;
            }
        }

        /// <summary>
        /// Adds the global animframe to the base image, so every water tile on screen shows the
        /// same frame.
        /// </summary>
        public void tileLayer_drawWaterTile(int offset, int x, int y)
        {
            gfx_drawImage(img_TILE_WATTER + animframe, x, y, ANCHOR_LHCENTER, 0);
        }

        /// <summary>
        /// Writes the type through m3_getOffset's (x, y) mapping; levelMapEdge is left as it is,
        /// since tileLayer_updateMapEdge is the method that sets those bits.
        /// </summary>
        public void tileLayer_setTileType(int x, int y, sbyte type)
        {
            int off = m3_getOffset(x, y);
            levelMap[off] = type;
        }

        /// <summary>
        /// Picks one of four consecutive images from the parity of the tile's column and row (ro =
        /// rx + 2*ry), so neighbouring tiles of this type cycle in a 2×2 pattern. Example: offset
        /// 13 with levelWidthT 10 is column 3, row 1, which gives ro 3.
        /// </summary>
        public void tileLayer_draw4T(int x, int y, int offset, int img)
        {
            int rx = (offset%levelWidthT)%2;
            int ry = (offset/levelWidthT)%2;
            int ro = 0;
            if (rx == 1 && ry == 0)
            {
                ro = 1;
            }
            else if (rx == 0 && ry == 1)
            {
                ro = 2;
            }
            else if (rx == 1 && ry == 1)
            {
                ro = 3;
            }
            gfx_drawImage(img + ro, x, y, ANCHOR_LHCENTER, 0);
        }

        /// <summary>
        /// Moves to the tile centre, then for each bit set by tileLayer_updateMapEdge draws an
        /// image centred on the middle of one side: 1 is top, 4 is bottom, 8 is left and 2 is
        /// right.
        /// </summary>
        public void tileLayer_drawEdge(int off, int x, int y)
        {
            x += tileWidthHalf;
            y += tileHeightHalf;
            if ((levelMapEdge[off] & 1) != 0)
            {
                gfx_drawImage(img_TILE_FIRST, x, y - tileHeightHalf, ANCHOR_HVCENTER, 0);
            }
            if ((levelMapEdge[off] & 4) != 0)
            {
                gfx_drawImage(img_TILE_FIRST + 1, x, y + tileHeightHalf, ANCHOR_HVCENTER, 0);
            }
            if ((levelMapEdge[off] & 8) != 0)
            {
                gfx_drawImage(img_TILE_FIRST + 3, x - tileWidthHalf, y, ANCHOR_HVCENTER, 0);
            }
            if ((levelMapEdge[off] & 2) != 0)
            {
                gfx_drawImage(img_TILE_FIRST + 2, x + tileWidthHalf, y, ANCHOR_HVCENTER, 0);
            }
        }

        /// <summary>
        /// ORs in one bit for each orthogonal neighbour whose type is 1 or 2, checking the index
        /// against 0 and levelMaxOff. It only sets bits and never clears them.
        /// </summary>
        public void tileLayer_updateMapEdge(int off)
        {
            int next = off;
            next = off - 1;
            if (next >= 0 && (levelMap[next] == 1 || levelMap[next] == 2))
            {
                levelMapEdge[off] |= 8;
            }
            next = off + 1;
            if (next < levelMaxOff && (levelMap[next] == 1 || levelMap[next] == 2))
            {
                levelMapEdge[off] |= 2;
            }
            next = off + levelWidthT;
            if (next < levelMaxOff && (levelMap[next] == 1 || levelMap[next] == 2))
            {
                levelMapEdge[off] |= 4;
            }
            next = off - levelWidthT;
            if (next >= 0 && (levelMap[next] == 1 || levelMap[next] == 2))
            {
                levelMapEdge[off] |= 1;
            }
        }

        /// <summary>
        /// Ends the map move, so the next tileLayer_updateMapMoveCamera returns false without
        /// moving or calling updateBrowseArrow; cameraUpdateX/Y are not touched.
        /// </summary>
        public void tileLayer_setStopCamera()
        {
            cameraMove = false;
        }

        /// <summary>
        /// Pixel version of the room clamp: there is no tile conversion, the upper bound is applied
        /// last, and dynaX is added to the result.
        /// </summary>
        public int tileLayer_setPosRoomX(int aX)
        {
            if (aX < roomX)
            {
                aX = roomX;
            }
            if (aX > roomMaxX - wndWidth)
            {
                aX = roomMaxX - wndWidth;
            }
            return aX + dynaX;
        }

        public int tileLayer_setPosRoomY(int aY)
        {
            if (aY < roomY)
            {
                aY = roomY;
            }
            if (aY > roomMaxY - wndHeight)
            {
                aY = roomMaxY - wndHeight;
            }
            return aY + dynaY;
        }

        /// <summary>
        /// fx is a pixel offset with 8 fractional bits; it is turned into whole tiles (truncating
        /// toward zero) and added to roomTX to get a room-clamped target. Example: fx 20480 is 80
        /// pixels, which is 2 tiles at width 32. A target equal to the last nextPosX returns false
        /// and leaves any running move alone.
        /// </summary>
        public bool tileLayer_setCameraFromCursorFX(int fx)
        {
            int deltax = (fx >> 8)/tileWidth;
            int x2 = tileLayer_setPosRoomTX(roomTX + deltax) + dynaX;
            if (x2 == nextPosX)
            {
                return false;
            }
            nextPosX = x2;
            cameraX1 = levelX;
            cameraX2 = x2;
            cameraMaxDeltaTX = AbsoluteValue(cameraX1 - cameraX2) << 8;
            // A range of at least one tile width makes a move shorter than one tile take as long
            // as a one-tile move.
            cameraMaxDeltaTX = cameraMaxDeltaTX < tileWidth << 8 ? tileWidth << 8 : cameraMaxDeltaTX;
            cameraDeltaTX = 0;
            // When timedelta is 160 or more the camera snaps straight to the target, and the
            // method returns false.
            if (timedelta >= 160)
            {
                levelX = x2;
                cameraDeltaTX = cameraMaxDeltaTX;
            }
            return cameraUpdateX = cameraDeltaTX < cameraMaxDeltaTX;
        }

        /// <summary>
        /// Y counterpart of tileLayer_setCameraFromCursorFX, using roomTY, tileHeight and nextPosY.
        /// </summary>
        public bool tileLayer_setCameraFromCursorFY(int fy)
        {
            int deltay = (fy >> 8)/tileHeight;
            int y2 = tileLayer_setPosRoomTY(roomTY + deltay) + dynaY;
            if (y2 == nextPosY)
            {
                return false;
            }
            nextPosY = y2;
            cameraY1 = levelY;
            cameraY2 = y2;
            cameraMaxDeltaTY = AbsoluteValue(cameraY1 - cameraY2) << 8;
            cameraMaxDeltaTY = cameraMaxDeltaTY < tileHeight << 8 ? tileHeight << 8 : cameraMaxDeltaTY;
            cameraDeltaTY = 0;
            if (timedelta >= 160)
            {
                levelY = y2;
                cameraDeltaTY = cameraMaxDeltaTY;
            }
            return cameraUpdateY = cameraDeltaTY < cameraMaxDeltaTY;
        }

        /// <summary>
        /// Per-frame step for the X move set up by tileLayer_setCameraFromCursorFX. It interpolates
        /// with range cameraMaxDeltaTX&gt;&gt;8 and parameter cameraDeltaTX&gt;&gt;8, then adds
        /// timedelta*f_camera_speed/32, and returns whether the move is still running.
        /// </summary>
        public bool tileLayer_updateCameraX()
        {
            if (!cameraUpdateX)
            {
                return false;
            }
            levelX = tileLayer_catmullrom(cameraX1, cameraX1, cameraX2, cameraX2, cameraMaxDeltaTX >> 8, cameraDeltaTX >> 8);
            cameraDeltaTX += (timedelta*f_camera_speed >> 5);
            return cameraUpdateX = cameraDeltaTX < cameraMaxDeltaTX;
        }

        public bool tileLayer_updateCameraY()
        {
            if (!cameraUpdateY)
            {
                return false;
            }
            levelY = tileLayer_catmullrom(cameraY1, cameraY1, cameraY2, cameraY2, cameraMaxDeltaTY >> 8, cameraDeltaTY >> 8);
            cameraDeltaTY += (timedelta*f_camera_speed >> 5);
            return cameraUpdateY = cameraDeltaTY < cameraMaxDeltaTY;
        }

        /// <summary>
        /// Evaluates a Catmull-Rom segment between p1 and p2 with u = t/delta in fixed point, using
        /// 0.5*(2p1 + (p2-p0)u + (2p0-5p1+4p2-p3)u² + (-p0+3p1-3p2+p3)u³). delta must be nonzero,
        /// and above 65536 it makes dt 0. The truncated dt leaves u just under 1 at t=delta: delta
        /// 200 gives dt 327 and tt 65400. With p0=p1 and p2=p3, t3 is three times the distance, so
        /// t3*tt fits in an int only for distances under about 10900.
        /// </summary>
        public int tileLayer_catmullrom(int p0, int p1, int p2, int p3, int delta, int t)
        {
            // bits is 16 fractional bits, so fixone (65536) is u = 1.0.
            const int bits = 1 << 4;
            const int fixone = 1 << bits;
            int dt = (fixone)/(delta);
            int tt = dt*t;
            int t1 = 2*p1;
            int t2 = (-p0 + p2);
            int t3 = 2*p0 - 5*p1 + 4*p2 - p3;
            int t4 = -p0 + 3*p1 - 3*p2 + p3;
            // Each product with tt is shifted right by bits to bring it back to 16 fractional bits
            // before the next multiply. The 2p1 term is not pre-scaled, so after the shifts it
            // adds only p1/65536, and the final p1 supplies the base position.
            int ret = t1 + t2*tt + (((t3*tt) >> bits)*tt) + ((((t4*tt) >> bits)*tt) >> bits)*tt;
            ret = ret >> 1; 
            return p1 + (ret >> bits);
        }

        /// <summary>
        /// Approximates the length of (dx, dy) without a square root, returning it in the input's
        /// scale: it drops 10 bits from each absolute value and computes min*441 + max*1007, less
        /// max*40 when the sides are closer than 16 to 1. Example: dx = dy = 102400 gives
        /// 44100+100700-4000 = 140800 against a true length of about 144815; dx alone of 102400
        /// gives 100700.
        /// </summary>
        public int dist(int dx, int dy)
        {
            int kx = ((dx < 0 ? -dx : dx) >> 10);
            int ky = ((dy < 0 ? -dy : dy) >> 10);
            int x = kx < ky ? kx : ky;
            int y = (kx < ky ? ky : kx);
            int len =  x*441 + y*1007;
            if (y < x << 4)
            {
                len -= y*40;
            }
            return len;
        }
        #endregion

        public bool p_pow2_texture = true;

        /// <summary>
        /// One slot per image id, valid for ids 0 to 1724.
        /// </summary>
        public Image[] p_allImages = new Image[1725];

        /// <summary>
        /// The string literals become CyrerioString through its implicit conversion from string.
        /// </summary>
        public CyrerioString[] p_localelist = new CyrerioString[]

		{
			"EN",
			"FR",
			"ES",
			"DE",
			"IT"
		};

        public CyrerioString[] p_allTexts = new CyrerioString[151];

        public int[] p_keyBuffer = new int[20];

        public bool[] p_keys = new bool[80];

        public bool[] p_keyTypeBuffer = new bool[20];

        public int[] p_timebuffer = new int[4];

        private Sound[] p_soundEffects = new Sound[24];

        public int[] p_em_menuStack = new int[5];

        public int[] p_em_pointerStack = new int[5];

        public int[] p_em_currentMenuElements = new int[12];

        public short[] p_tb_stuff = new short[1500];

        public short[] p_tb_lines = new short[250];

        public short[] p_tb_images = new short[80];

        /// <summary>
        /// Holds one image's size, position, pixels, texture and two texture-coordinate vectors.
        /// CompareTo returns other.height - this.height, so sorting puts the tallest first; a null
        /// or non-Image argument throws ArgumentException.
        /// </summary>
        public class Image: IComparable
        {
            public int width;

            public int height;

            public int x;

            public int y;

            public int size;

            public uint[] data;

            public Texture2D tex;

            public bool gp;

            public Vector2 t1;

            public Vector2 t2;

            public int CompareTo(object obj)
            {
                if (obj is Image)
                {
                    Image temp = (Image)obj;
                    return temp.height - this.height;
                }
                throw new ArgumentException("Object is not an Image");
            }
        }

        /// <summary>
        /// Buffer state for reading bytes: buf holds the data, pos is the read position and limit
        /// is the count of valid bytes. This base class's fillbuf and close do nothing.
        /// </summary>
        public class ByteInput
        {
            public sbyte[] buf;

            public int pos;

            public int limit;

            public int flags;

            public virtual void fillbuf(int bytesneeded)
            {
            }

            public virtual ByteInput close()
            {
                return this;
            }
        }

        public class DataByteInput:ByteInput
        {
            /// <summary>
            /// Refills buf from stream. If pos has passed limit, the stream is first moved forward
            /// by the gap, and the unread bytes from pos to limit slide to the front. One Read then
            /// fills as much of the free tail as it returns. Example: buffer length 1024, pos 1000,
            /// limit 1024 moves 24 bytes to 0..23 and requests 1000 more.
            /// </summary>
            public override void fillbuf(int readahead)
            {
                if (pos > limit)
                {
                    stream.Seek(pos - limit, SeekOrigin.Current);
                    pos = limit;
                }
                // Array.Copy handles the overlapping source and destination within one array
                // correctly.
                Array.Copy(buf, pos, buf, 0, limit - pos);
                limit -= pos;
                pos = 0;
                // buf is sbyte[] but Stream.Read takes byte[], so the bytes land in a temporary
                // array and BlockCopy copies the raw bit patterns across.
                byte[] readBuf = new byte[buf.Length - limit];
                int len = stream.Read(readBuf, 0, readBuf.Length);
                System.Buffer.BlockCopy(readBuf, 0, buf, limit, len);
                limit += len;
            }

            public override ByteInput close()
            {
                stream.Close();
                return this;
            }

            public Stream stream;
        }

        public class EmergeTouch
        {
            public int dnx;
            public int dny;
            public int upx;
            public int upy;
            public long dnt;
            public long upt;
            public int state;
            public int tid;
        }

        /// <summary>
        /// Wraps a string with Java-style method names; its constructors never store null. ==
        /// counts null and empty as equal, while equals(CyrerioString) does not.
        /// </summary>
        public class CyrerioString
        {
            private string str;

            public CyrerioString()
            {
                this.str = string.Empty;
            }

            public CyrerioString(string s)
            {
                if (s == null)
                {
                    this.str = string.Empty;
                    return;
                }
                this.str = s;
            }

            /// <summary>
            /// The third argument is a length, not an end index: "hello" with 1, 3 gives "ell". A
            /// length of 0 or less, or any exception from the range or a null array, gives an empty
            /// string.
            /// </summary>
            public CyrerioString(char[] a, int s, int e)
            {
                try
                {
                    if (0 < e)
                    {
                        this.str = new string(a, s, e);
                    }
                    else
                    {
                        this.str = string.Empty;
                    }
                }
                catch 
                {
                    this.str = string.Empty;
                }

            }

            public static implicit operator CyrerioString(string s)
            {
                return new CyrerioString(s);
            }

            public static implicit operator CyrerioString(char c)
            {
                return new CyrerioString(string.Empty + c);
            }

            public static implicit operator CyrerioString(short i)
            {
                return new CyrerioString(string.Empty + i);
            }

            public static implicit operator CyrerioString(int i)
            {
                return new CyrerioString(string.Empty + i);
            }

            public static implicit operator CyrerioString(long i)
            {
                return new CyrerioString(string.Empty + i);
            }

            /// <summary>
            /// Null and empty are equal to each other; otherwise the underlying strings are
            /// compared ordinally. Example: null == "" is true, and "a" == null is false.
            /// </summary>
            public static bool operator ==(CyrerioString a, CyrerioString b)
            {
                if (Object.Equals(a, null) || a.length() == 0)
                {
                    if (Object.Equals(b, null) || b.length() == 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if(Object.Equals(b, null) || b.length() == 0)
                {
                    return false;
                }
                else if(Object.Equals(a.str, b.str))
                {
                    return true;
                }
                return false;
            }

            public static bool operator !=(CyrerioString a, CyrerioString b)
            {
                return !(a == b);
            }

            /// <summary>
            /// Reads a.str and b.str directly, so a null operand throws NullReferenceException.
            /// </summary>
            public static CyrerioString operator +(CyrerioString a, CyrerioString b)
            {
                return new CyrerioString(a.str + b.str);
            }

            public char this[int key]
            {
                get
                {
                    return this.str[key];
                }
            }

            public string toString()
            {
                return this.str;
            }

            /// <summary>
            /// Because of the as cast, an o that is not a CyrerioString becomes null, which equals
            /// this string only when this string is empty.
            /// </summary>
            public override bool Equals(object o)
            {
                return this == o as CyrerioString;
            }

            public override int GetHashCode()
            {
                if (str == null)
                {
                    return 0;
                }
                return str.GetHashCode();
            }
            #region String implementation
            public char charAt(int index)
            {
                return str[index];
            }

            /// <summary>
            /// Unlike ==, an empty string here does not equal null.
            /// </summary>
            public bool equals(CyrerioString another)
            {
                return !Object.Equals(another, null) && str == another.str;
            }

            public bool equals(string another)
            {
                return str == another;
            }

            public int indexOf(char needle)
            {
                return str.IndexOf(needle);
            }

            public int indexOf(CyrerioString needle)
            {
                return str.IndexOf(needle.str);
            }

            public int lastIndexOf(char needle)
            {
                return str.LastIndexOf(needle);
            }

            public int lastIndexOf(char needle, int start)
            {
                return str.LastIndexOf(needle, start);
            }

            public int length()
            {
                return str.Length;
            }

            public int len
            {
                get { return str.Length; }
            }

            public bool startsWith(CyrerioString what)
            {
                return this.str.StartsWith(what.str);
            }

            public CyrerioString substring(int from)
            {
                return new CyrerioString(this.str.Substring(from));
            }

            /// <summary>
            /// to is an exclusive end index turned into a length, so "hello".substring(1, 3) gives
            /// "el".
            /// </summary>
            public CyrerioString substring(int from, int to)
            {
                return new CyrerioString(this.str.Substring(from, to - from));
            }

            /// <summary>
            /// string.ToLower and ToUpper use the current culture.
            /// </summary>
            public CyrerioString toLowerCase()
            { 
                return new CyrerioString(this.str.ToLower());
            }

            public CyrerioString toUpperCase()
            {
                return new CyrerioString(this.str.ToUpper());
            }
            #endregion
        }

        /// <summary>
        /// Builds text by string concatenation, so each append makes a new string. Appending a null
        /// object adds nothing, because string + null object yields the string.
        /// </summary>
        public class StringBuffer
        {
            public void append(object c)
            {
                this.str += c;
            }

            public CyrerioString toString()
            {
                return new CyrerioString(str);
            }

            public void append(char c)
            {
                this.str += c;
            }

            public void append(string s)
            {
                this.str += s;
            }

            /// <summary>
            /// The overloaded == also sends an empty CyrerioString to the string.Empty branch; the
            /// result is the same.
            /// </summary>
            public void append(CyrerioString s)
            {
                this.str += (s == null) ? string.Empty : s.toString();
            }

            public void append(int i)
            {
                this.str += i;
            }

            private string str = string.Empty;
        }

        /// <summary>
        /// One sound decoded completely in its constructor from a byte range of a stream; the
        /// stream reference is dropped afterwards. Each Play creates its own instance in clips,
        /// Logic disposes the finished ones, and Stop and Close clear them all.
        /// </summary>
        public class Sound
        {
            private static int[] adpcm_steptbl;

            private static int[] adpcm_indtbl;

            private static int[] adpcm_prec_deltas;

            private Stream stream;

            private int start;

            private int end;

            private int pos;

            private int mBufferSize;

            private int mSampleRate;

            private AudioChannels mChannels;
            
            private SoundEffect sndResource;

            private List<SoundEffectInstance> clips = new List<SoundEffectInstance>();

            private int adpcmstate;

            /// <summary>
            /// Format 19 decodes packed 4-bit samples to 16-bit mono at 44100 Hz, 4 output bytes
            /// per input byte, hence (end-start)*4. Format 3 reads the rate and channel count from
            /// the WAV layout. Any other format leaves sndResource null.
            /// </summary>
            public Sound(Stream stream, int start, int end, int audioFormat)
            {
                this.start = start;
                this.end = end;
                this.pos = start;
                this.mSampleRate = 44100;
                this.mChannels = AudioChannels.Mono;
                this.stream = stream;
                this.adpcmstate = 0;
                if (audioFormat == 19)
                {
                    this.sndResource = new SoundEffect(GetADPCMData(), 0, (end - start) * 4, this.mSampleRate, this.mChannels, 0, 0);
                }
                else if (audioFormat == 3)
                {
                    this.sndResource = new SoundEffect(GetWaveData(), 0, this.mBufferSize, this.mSampleRate, this.mChannels, 0, 0);
                }
                this.stream = null;
            }

            public int Length()
            {
                return (int)sndResource.Duration.TotalMilliseconds;
            }

            private byte[] GetADPCMData()
            {
                int lenData = end - start;
                stream.Seek(start, SeekOrigin.Begin);
                // The buffer holds 4 output bytes per input byte plus the raw bytes at its tail,
                // rounded up to even, so decoding runs in place and never writes over a raw byte
                // before reading it. Example: lenData 3 gives 16 bytes, with the raw bytes at
                // 13..15 and the output at 0..11.
                byte[] adpcmdata = new byte[(lenData * 5 + 1) & -2];
                stream.Read(adpcmdata, adpcmdata.Length - lenData, lenData);
                this.adpcmstate = decodeadpcm(adpcmdata, adpcmdata.Length - lenData, adpcmdata, 0, lenData, this.adpcmstate);
                return adpcmdata;
            }

            /// <summary>
            /// Reads the standard RIFF/WAVE header starting at start: it skips four ints (RIFF id,
            /// size, WAVE id, fmt id), reads the fmt size, skips the format tag, keeps channels and
            /// sample rate, and skips byte rate, block align and bits per sample.
            /// </summary>
            private byte[] GetWaveData()
            {
                stream.Seek(start, SeekOrigin.Begin);
                BinaryReader streamreader = new BinaryReader(stream);

                streamreader.ReadInt32();
                streamreader.ReadInt32();
                streamreader.ReadInt32();
                streamreader.ReadInt32();

                int fmtSize = streamreader.ReadInt32();
                streamreader.ReadInt16();
                int Channels = streamreader.ReadInt16();

                mSampleRate = streamreader.ReadInt32();

                streamreader.ReadInt32();
                streamreader.ReadInt16();
                streamreader.ReadInt16();

                if (1 == Channels)
                {
                    mChannels = AudioChannels.Mono;
                }
                else
                {
                    mChannels = AudioChannels.Stereo;
                }

                // An 18-byte fmt chunk ends with an extra-size field, and that many bytes are
                // skipped.
                if (fmtSize == 18)
                {
                    int fmtExtraSize = streamreader.ReadInt16();
                    streamreader.ReadBytes(fmtExtraSize);
                }

                int chk = streamreader.ReadInt32();
                int  lenData = streamreader.ReadInt32();

                while (chk != 1635017060) // data chunk id
                {
                    // Chunks before the data chunk are skipped by their declared length.
                    streamreader.ReadBytes(lenData);
                    chk = streamreader.ReadInt32();
                    lenData = streamreader.ReadInt32();
                }
                // Rounds the length down to a whole number of 2-byte units, for example 1001 to
                // 1000.
                lenData &= -2;
                byte[] data = streamreader.ReadBytes(lenData);
                mBufferSize = data.Length;
                return data;
            }

            /// <summary>
            /// loops == 0 loops forever, and any other value plays once. Each call plays a separate
            /// overlapping instance, and exceptions are swallowed, so a failed play is silent.
            /// </summary>
            public void Play(int loops)
            { 
                try
                {
                    SoundEffectInstance clip = sndResource.CreateInstance();
                    if (0 == loops)
                    {
                        clip.IsLooped = true;
                    }
                    clips.Add(clip);
                    clip.Play();
                }
                catch
                { 
                }
            }

            /// <summary>
            /// Stops and disposes every instance; if one throws, the rest are skipped and the list
            /// is not cleared.
            /// </summary>
            public void Stop()
            {
                try
                {
                    for (int i = 0; i < clips.Count; i++)
                    {
                        clips[i].Stop();
                        clips[i].Dispose();
                    }
                    clips.Clear();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Only instances that are playing are paused, so Resume restarts just those.
            /// </summary>
            public void Pause()
            {
                for (int i = 0; i < clips.Count; i++)
                {
                    if (SoundState.Playing == clips[i].State)
                    {
                        clips[i].Pause();
                    }
                }
            }

            public void Resume()
            {
                try
                {
                    for (int i = 0; i < clips.Count; i++)
                    {
                        if (SoundState.Paused == clips[i].State)
                        {
                            clips[i].Resume();
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Disposes and removes stopped instances. The i-- after RemoveAt keeps the element
            /// that slides into slot i from being skipped. Looping instances never stop on their
            /// own and stay until Stop or Close.
            /// </summary>
            public void Logic()
            {
                try
                {
                    for (int i = 0; i < clips.Count; i++)
                    {
                        if (SoundState.Stopped == clips[i].State)
                        {
                            clips[i].Dispose();
                            clips.RemoveAt(i);
                            i--;
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Also disposes sndResource, so a later Play throws inside its catch and plays
            /// nothing.
            /// </summary>
            public void Close()
            {
                try
                {
                    for (int i = 0; i < clips.Count; i++)
                    {
                        if (!clips[i].IsDisposed)
                        {
                            clips[i].Stop();
                            clips[i].Dispose();
                        }
                    }
                    clips.Clear();
                    sndResource.Dispose();
                }
                catch
                { 
                }
            }

            /// <summary>
            /// Builds the lookup tables once per type. Entry [i*16 + d] of adpcm_prec_deltas (89
            /// steps × 16 nibbles = 1424) packs the sample change for step i and nibble d in its
            /// low bits and the step-index change (ni - i) from bit 24 up, so one addition updates
            /// both.
            /// </summary>
            static Sound()
            {
                Sound.adpcm_steptbl = new int[]
				{
					7,
					8,
					9,
					10,
					11,
					12,
					13,
					14,
					16,
					17,
					19,
					21,
					23,
					25,
					28,
					31,
					34,
					37,
					41,
					45,
					50,
					55,
					60,
					66,
					73,
					80,
					88,
					97,
					107,
					118,
					130,
					143,
					157,
					173,
					190,
					209,
					230,
					253,
					279,
					307,
					337,
					371,
					408,
					449,
					494,
					544,
					598,
					658,
					724,
					796,
					876,
					963,
					1060,
					1166,
					1282,
					1411,
					1552,
					1707,
					1878,
					2066,
					2272,
					2499,
					2749,
					3024,
					3327,
					3660,
					4026,
					4428,
					4871,
					5358,
					5894,
					6484,
					7132,
					7845,
					8630,
					9493,
					10442,
					11487,
					12635,
					13899,
					15289,
					16818,
					18500,
					20350,
					22385,
					24623,
					27086,
					29794,
					32767
				};
                Sound.adpcm_indtbl = new int[]
				{
					-1,
					-1,
					-1,
					-1,
					2,
					4,
					6,
					8,
					-1,
					-1,
					-1,
					-1,
					2,
					4,
					6,
					8
				};
                Sound.adpcm_prec_deltas = new int[1424];
                for (int i = 0; i < 89; i++)
                {
                    int step = Sound.adpcm_steptbl[i];
                    for (int d = 0; d < 16; d++)
                    {
                        // The delta starts at step/8; bit 0 adds step/4, bit 1 adds step/2, bit 2
                        // adds step, and bit 3 negates the sum. Example: step 16 with d=5 gives
                        // 2+4+16 = 22, and d=13 gives -22.
                        int delta = step >> 3;
                        if ((d & 1) != 0)
                        {
                            delta += step >> 2;
                        }
                        if ((d & 2) != 0)
                        {
                            delta += step >> 1;
                        }
                        if ((d & 4) != 0)
                        {
                            delta += step;
                        }
                        if ((d & 8) != 0)
                        {
                            delta = -delta;
                        }
                        // adpcm_indtbl gives nibbles d and d+8 the same change; clamping to 0..88
                        // keeps the packed index inside the step table.
                        int ni = i + Sound.adpcm_indtbl[d];
                        if (ni < 0)
                        {
                            ni = 0;
                        }
                        if (ni > 88)
                        {
                            ni = 88;
                        }
                        Sound.adpcm_prec_deltas[i * 16 + d] = (ni - i << 24) + delta;
                    }
                }
            }

            /// <summary>
            /// Decodes the given number of input bytes, low nibble first, each nibble becoming one
            /// little-endian 16-bit sample. state carries the step index in bits 24–31 and the
            /// sample in the low 16 bits between calls, and the updated state is returned.
            /// </summary>
            private static int decodeadpcm(byte[] source, int si, byte[] dest, int di, int bytes, int state)
            {
                // Keeps the index byte, sign-extends the low 16 bits as the sample and adds a
                // 524288 bias. While the sample stays within ±524288, bits 20–23 are clear, so
                // state >> 20 is index*16. Example: index 10 and sample 0 give 160, and nibble 5
                // selects entry 165.
                state = (state & -16777216) + 524288 + (short)state;
                for (; bytes > 0; bytes--)
                {
                    int code = source[si++];
                    // One addition moves both the sample and the step index. The bias is bit 19,
                    // so it does not change the two bytes written.
                    state += Sound.adpcm_prec_deltas[state >> 20 | (code & 15)];
                    dest[di++] = (byte)state;
                    dest[di++] = (byte)(state >> 8);

                    state += Sound.adpcm_prec_deltas[state >> 20 | (code >> 4 & 15)];
                    dest[di++] = (byte)state;
                    dest[di++] = (byte)(state >> 8);
                }
                // The mask 0xFF00FFFF keeps the index byte and the low 16 sample bits and clears
                // the bias.
                return state & -16711681;
            }
        }

        public class Element
        {
            public int x;

            public int y;

            public int width;

            public int height;

            public int id;

            public bool isFound;

            public bool isVisible;
        }

        public class TokenExp
        {
            public short x;

            public short y;

            public int time;

            public sbyte type;
        }

        #region Vars
        public class ArrowPower
        {
            public int x;

            public int y;

            public int power;

            public int acc;

            public short type;
        }

        public class GRID
        {
            public short stat;

            public int time;
        }

        #endregion
    }
}
