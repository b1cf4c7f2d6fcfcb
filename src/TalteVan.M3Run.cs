/*
 * Runs the per-frame logic of the match-three board. Player input and touch drags grow or cut a
 * chain of same-type tokens. The chain lives as bit flags in tokenRoom: 65536 marks a chain cell,
 * and 131072, 262144, 524288 and 1048576 each point to the next cell to the left, right, up or
 * down. Explosions, vibration, hint search, reshuffle, timers and camera scrolling are all driven
 * from m3_run. Coordinates move between level tiles (levelWidthT wide), room tiles (gridWidthT
 * wide, offset by roomTX/roomTY) and screen pixels through the small helpers at the end.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace TalteVan
{
    public partial class TalteVan
    {
        /// <summary>
        /// Cuts the chain back to (x, y). It walks from that cell along the direction bits,
        /// clearing the chain flag, direction bits and chainOrder entry of every cell passed, and
        /// returns how many cells it visited. Then it re-flags (x, y) so it becomes the new chain
        /// end. For a chain A→B→C cut at B, the walk clears B and C, returns 2 and re-flags B.
        /// </summary>
        public int catChain(int x, int y)
        {
            int result;
            // Cutting at the current end would change nothing, so 0 is returned without touching
            // any flags.
            if (tokenEndX == x && tokenEndY == y)
            {
                result = 0;
            }
            else
            {
                int curX = x;
                int curY = y;
                int prevX = x;
                int prevY = y;
                int count = 0;
                // The last cell has the chain flag but no direction bit, so cur stays put.
                // Clearing prev then clears that same cell, and the loop exits on the next test.
                while (isTokenState(curX, curY, 65536))
                {
                    prevX = curX;
                    prevY = curY;
                    count++;
                    chainOrder[m3_getRoomOffset(curX, curY)] = 0;
                    if (isTokenState(curX, curY, 131072))
                    {
                        curX--;
                    }
                    else if (isTokenState(curX, curY, 262144))
                    {
                        curX++;
                    }
                    else if (isTokenState(curX, curY, 524288))
                    {
                        curY--;
                    }
                    else if (isTokenState(curX, curY, 1048576))
                    {
                        curY++;
                    }
                    // The ~65536 mask drops the chain flag and the ~1966080 mask drops all four
                    // direction bits of the cell just left.
                    setTokenState(prevX, prevY, -65537);
                    setTokenState(prevX, prevY, -1966081);
                }
                // Passes through setTokenState, which also moves tokenEndX/tokenEndY here, but
                // only if the cell still carries a token-type bit from 120.
                setTokenState(x, y, 65536);
                result = count;
            }
            return result;
        }

        /// <summary>
        /// Strict bounds leave out the outer ring of the room. With roomTX 10 and gridWidthT 8,
        /// only map columns 11 to 16 count.
        /// </summary>
        public bool isRoom(int x, int y)
        {
            return x > roomTX && x < roomTX + gridWidthT - 1 && y > roomTY && y < roomTY + gridHeightT - 1;
        }

        /// <summary>
        /// Coordinates are room tiles, clamped by m3_getRoomOffset, so an out-of-range neighbour
        /// reads the nearest edge cell. The result is true if any bit of the state mask is set.
        /// </summary>
        public bool isTokenState(int x, int y, int state)
        {
            return (tokenRoom[m3_getRoomOffset(x, y)] & state) != 0;
        }

        /// <summary>
        /// Takes level-tile coordinates and checks both the level map tile and the room's token
        /// bits.
        /// </summary>
        public bool isToken(int x, int y)
        {
            int offset = m3_getOffset(x, y);
            int roomOffset = m3_getRoomOffsetFromGlobal(x, y);
            bool result;
            // A cell with a nonzero tokenDelta entry never counts as a selectable token, whatever
            // its tile.
            if (tokenDelta[roomOffset] != 0)
            {
                result = false;
            }
            else
            {
                // The tile must not be 0 or 5 and must be below 35. The room cell must carry at
                // least one of the type bits 8, 16, 32 or 64 (mask 120).
                result = (levelMap[offset] != 5 && levelMap[offset] < 35 && levelMap[offset] != 0 && (tokenRoom[roomOffset] & 120) != 0);
            }
            return result;
        }

        /// <summary>
        /// Takes room-tile coordinates. Negative states are AND-masks that clear bits. 65536 adds
        /// the chain flag, and the four direction values replace whatever direction the cell had.
        /// </summary>
        public void setTokenState(int x, int y, int state)
        {
            int roomOffset = m3_getRoomOffset(x, y);
            // Cells with a nonzero tokenDelta, and every cell of room row 0 (offset below
            // gridWidthT), are left unchanged.
            if (tokenDelta[roomOffset] != 0 || roomOffset < gridWidthT)
            {
                return;
            }
            switch (state)
            {
                case -1966081:
                case -1048577:
                case -524289:
                case -262145:
                case -131073:
                case -65537:
                    tokenRoom[roomOffset] &= state;
                    break;
                // Only a cell with a token type gets the chain flag, and that cell becomes the
                // recorded chain end.
                case 65536:
                    if ((tokenRoom[roomOffset] & 120) != 0)
                    {
                        tokenRoom[roomOffset] |= state;
                        tokenEndX = x;
                        tokenEndY = y;
                    }
                    break;
                case 131072:
                case 262144:
                case 524288:
                case 1048576:
                    // While the power bomb is active, no direction links are written. Otherwise
                    // the old direction bits are cleared first, so a cell points one way only.
                    if (!isPowerBomb)
                    {
                        tokenRoom[roomOffset] &= -1966081;
                        tokenRoom[roomOffset] |= state;
                    }
                    break;
            }
        }

        /// <summary>
        /// Finds a neighbour that can be linked to (x, y). It must be a chain end (flag 65536, no
        /// direction bits) of the same type, using mask 124. Neighbours are checked left, right,
        /// up, down. The result is the direction bit toward that neighbour, or 0 if none qualifies.
        /// </summary>
        public int getNeighbourShineSide(int x, int y)
        {
            int tokenType = tokenRoom[m3_getRoomOffset(x, y)] & 124;
            int result;
            // 1966080 is the four direction bits together, so !isTokenState(..., 1966080) means no
            // outgoing link, which marks the chain end.
            if (isTokenState(x - 1, y, 65536) && !isTokenState(x - 1, y, 1966080) && (tokenRoom[m3_getRoomOffset(x - 1, y)] & 124) == tokenType)
            {
                result = 131072;
            }
            else if (isTokenState(x + 1, y, 65536) && !isTokenState(x + 1, y, 1966080) && (tokenRoom[m3_getRoomOffset(x + 1, y)] & 124) == tokenType)
            {
                result = 262144;
            }
            else if (isTokenState(x, y - 1, 65536) && !isTokenState(x, y - 1, 1966080) && (tokenRoom[m3_getRoomOffset(x, y - 1)] & 124) == tokenType)
            {
                result = 524288;
            }
            else if (isTokenState(x, y + 1, 65536) && !isTokenState(x, y + 1, 1966080) && (tokenRoom[m3_getRoomOffset(x, y + 1)] & 124) == tokenType)
            {
                result = 1048576;
            }
            else
            {
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Draws every flying token effect at its current Bezier position and stores the advanced
        /// time back into the entry.
        /// </summary>
        public void drawTokenExpTab()
        {
            if (tokenExpTabLen > 0)
            {
                for (int i = 0; i < tokenExpTabLen; i++)
                {
                    // When any entry's curve reports finished, all entries are zeroed and the
                    // length set to 0. That also ends the loop, so later entries are not drawn
                    // that frame.
                    if (updateBezier(tokenExpTab[i].x, tokenExpTab[i].y, tokenExpTab[i].time))
                    {
                        tokenExpTab[i].time = moveBezierDT;
                        // Each type bit selects one of the four images starting at
                        // img_TOKEN_FIRST. A value without exactly one of 8, 16, 32 or 64 draws
                        // nothing.
                        switch (tokenExpTab[i].type)
                        {
                            case 8:
                                gfx_drawImage(img_TOKEN_FIRST, moveBezierX, moveBezierY, ANCHOR_HVCENTER, 0);
                                break;
                            case 16:
                                gfx_drawImage(img_TOKEN_FIRST + 1, moveBezierX, moveBezierY, ANCHOR_HVCENTER, 0);
                                break;
                            case 32:
                                gfx_drawImage(img_TOKEN_FIRST + 2, moveBezierX, moveBezierY, ANCHOR_HVCENTER, 0);
                                break;
                            case 64:
                                gfx_drawImage(img_TOKEN_FIRST + 3, moveBezierX, moveBezierY, ANCHOR_HVCENTER, 0);
                                break;
                        }
                    }
                    else
                    {
                        for (int j = 0; j < tokenExpTabLen; j++)
                        {
                            tokenExpTab[j].x = 0;
                            tokenExpTab[j].y = 0;
                        }
                        tokenExpTabLen = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Appends a flying token effect. It holds at most 25 entries and never takes type 2.
        /// </summary>
        public void addTokenExpTab(short x, short y, sbyte type)
        {
            if (type != 2 && tokenExpTabLen < 25)
            {
                for (int i = 0; i < tokenExpTabLen; i++)
                {
                    // Arithmetic shift makes this zero only when stored minus new lies in 0..15 on
                    // both axes. Stored 108 with new 100 gives 8>>4 = 0 and skips; stored 95 gives
                    // -5>>4 = -1 and adds.
                    if ((tokenExpTab[i].x - x) >> 4 == 0 && (tokenExpTab[i].y - y) >> 4 == 0)
                    {
                        return;
                    }
                }
                // NextRandom() % 16 jitters the start point so effects from neighbouring cells do
                // not overlap exactly.
                tokenExpTab[tokenExpTabLen].x = (short)(x + NextRandom() % 16);
                tokenExpTab[tokenExpTabLen].y = (short)(y + NextRandom() % 16);
                tokenExpTab[tokenExpTabLen].time = 0;
                tokenExpTab[tokenExpTabLen].type = ((type == 2) ? tokenExpTab[tokenExpTabLen].type : type);
                tokenExpTabLen++;
            }
        }

        /// <summary>
        /// Blasts level offset off and, while power is nonzero, recurses to the four neighbours
        /// with power-1. That reaches every cell within a Manhattan distance of power. Offsets
        /// outside 0..levelMaxOff end the recursion for that branch.
        /// </summary>
        public void explode(int off, int power, bool destroy)
        {
            if (off >= 0 && off <= levelMaxOff)
            {
                // Turns the level offset into room coordinates: column is off % levelWidthT, row
                // is off / levelWidthT, each minus the room origin.
                int tx = off % levelWidthT - roomTX;
                int ty = off / levelWidthT - roomTY;
                int roomOffset = ty * gridWidthT + tx;
                // With destroy set, ground is dug one step per hit: tile 4 becomes 3, and 3
                // becomes 1. Only the 3→1 step counts toward statsGroundsNum.
                if (levelMap[off] == 4 && destroy)
                {
                    levelMap[off] = 3;
                    particles_addExplosion(getRoomTX2MapX(tx) + tileWidthHalf, getRoomTY2MapY(ty) + tileHeightHalf, img_PARTICLE_GROUND2, chainLen);
                }
                else if (levelMap[off] == 3 && destroy)
                {
                    levelMap[off] = 1;
                    particles_addExplosion(getRoomTX2MapX(tx) + tileWidthHalf, getRoomTY2MapY(ty) + tileHeightHalf, img_PARTICLE_GROUND, chainLen);
                    statsGroundsNum++;
                }
                // Only interior room cells touch the token grid. The border ring is skipped,
                // matching isRoom.
                if (tx > 0 && tx < gridWidthT - 1 && ty > 0 && ty < gridHeightT - 1)
                {
                    int value = 0;
                    value = getGemColor(roomOffset);
                    if (value != -1)
                    {
                        particles_addGemEffect(getRoomTX2MapX(tx) + tileWidthHalf, getRoomTY2MapY(ty) + tileHeightHalf, value, chainLen);
                    }
                    // The old cell value is kept in value so that stats, power-up counting and the
                    // frozen test all see the cell as it was before clearing.
                    value = tokenRoom[roomOffset];
                    statsStoneNum += ((tokenRoom[roomOffset] == 4) ? 1 : 0);
                    // A token cell, or a cell holding exactly 4 (counted as a stone just above),
                    // becomes 2. Later steps treat 2 as the cleared marker.
                    tokenRoom[roomOffset] = (isToken(tx + roomTX, ty + roomTY) || tokenRoom[roomOffset] == 4 ? 2 : tokenRoom[roomOffset]);
                    updatePowerUpNum(value);
                    if ((value & 128) != 0)
                    {
                        statsFrozenNum++;
                    }
                    // Bit 128 is the one counted by statsFrozenNum. For chains under 5 it
                    // overwrites the cleared marker: value & -2031746 drops bits 1, 128, 65536 and
                    // the direction bits, so the token stays and the tile becomes 3.
                    if (chainLen < 5 && (value & 128) != 0)
                    {
                        tokenRoom[roomOffset] = (value & -2031746);
                        levelMap[off] = 3;
                        particles_addExplosion(getRoomTX2MapX(tx) + tileWidthHalf, getRoomTY2MapY(ty) + tileHeightHalf, 1378, chainLen);
                        p_playSound(17, 128, 1);
                    }
                    else if (chainLen >= 5 && tokenRoom[roomOffset] == 2)
                    {
                        // Long chains (5 or more) send each cleared token flying. Resetting
                        // moveBezierDT gives the new effect a zero start time.
                        particle_addSingle(getRoomTX2MapX(tx) + tileWidthHalf, getRoomTY2MapY(ty) + tileHeightHalf, 1391, 32);
                        moveBezierDT = 0;
                        addTokenExpTab((short)(getScrPosFromTX(tx) + tileWidthHalf), (short)(getScrPosFromTY(ty) + tileHeightHalf), (sbyte)(value & 124));
                    }
                    // Scores only a real change to cleared. A cell that was already 2 gives no
                    // points, and each newly cleared token adds 50.
                    if (tokenRoom[roomOffset] == 2 && value != 2)
                    {
                        statsTokenNum++;
                        statsScoreNum += 50;
                    }
                }
                if (power != 0)
                {
                    explode(off - 1, power - 1, destroy);
                    explode(off + 1, power - 1, destroy);
                    explode(off - levelWidthT, power - 1, destroy);
                    explode(off + levelWidthT, power - 1, destroy);
                }
            }
        }

        /// <summary>
        /// Sets the vibrate bit 2097152 on cells within Manhattan distance power of level offset
        /// off. Recursion stops at the room boundary as well as the level bounds.
        /// </summary>
        public void setVibrate(int off, int power)
        {
            if (off >= 0 && off < levelMaxOff)
            {
                int tx = off % levelWidthT - roomTX;
                int ty = off / levelWidthT - roomTY;
                if (tx >= 0 && ty >= 0 && ty < gridHeightT && tx < gridWidthT)
                {
                    tokenRoom[ty * gridWidthT + tx] |= 2097152;
                    if (power != 0)
                    {
                        setVibrate(off - 1, power - 1);
                        setVibrate(off + 1, power - 1);
                        setVibrate(off - levelWidthT, power - 1);
                        setVibrate(off + levelWidthT, power - 1);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the vibrate bit on room rows 1 and up, then re-applies it around the chain end
        /// when the chain is long enough. Because of this order, only the current chain's area
        /// shakes.
        /// </summary>
        public void updateTokenVibrate()
        {
            for (int i = 0; i < gridWidthT; i++)
            {
                for (int j = gridHeightT - 1; j > 0; j--)
                {
                    tokenRoom[j * gridWidthT + i] &= -2097153;
                }
            }
            // getChainPower maps the chain length to the vibration radius, the same chain-length
            // threshold of 5 that explode uses for flying tokens.
            if (chainLen >= 5 && !isPowerBomb)
            {
                setVibrate(m3_getOffsetFromRoom(tokenEndX, tokenEndY), getChainPower(chainLen));
            }
        }

        /// <summary>
        /// Walks one greedy path from room offset off. At each step it takes the first neighbour
        /// getTokenNeighbourOff returns for directions 8 to 11, and stores the direction taken in
        /// pathGrid. The walk length goes into longestTempChain.
        /// </summary>
        public bool checkNeighbour(int off)
        {
            int current = off;
            longestTempChain++;
            // Four visited cells are enough to prove a move exists. The flag stays set until
            // resetPossibleChain clears it.
            if (longestTempChain > 3)
            {
                isPossibleChain = true;
            }
            bool result;
            for (int i = 8; i <= 11; i++)
            {
                // A nonzero pathGrid entry means this cell has already left by some direction.
                // Once a neighbour is found the method returns, so each call extends the path by
                // at most one branch.
                if (pathGrid[current] == 0)
                {
                    if ((off = getTokenNeighbourOff(current, i)) != -1)
                    {
                        pathGrid[current] = (sbyte)i;
                        checkNeighbour(off);
                        result = true;
                        return result;
                    }
                }
            }
            result = false;
            return result;
        }

        /// <summary>
        /// Once a possible chain has been found, this clears the chain flags and direction links on
        /// room rows 1 and up, so the next search starts from a clean board.
        /// </summary>
        public void resetPossibleChain()
        {
            if (isPossibleChain)
            {
                isPossibleChain = false;
                for (int i = 0; i < gridWidthT; i++)
                {
                    for (int j = gridHeightT - 1; j > 0; j--)
                    {
                        setTokenState(i, j, -1966081);
                        setTokenState(i, j, -65537);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cached walk length while a possible chain is known. Otherwise it searches
        /// every start cell for a path of 4 or more. If none exists and isReschufflePossible allows
        /// it, the board is logged and reshuffled.
        /// </summary>
        public int getPossibleChain()
        {
            int result;
            if (isPossibleChain)
            {
                result = longestTempChain;
            }
            else
            {
                timeDoNotChain = 0;
                isPossibleChain = false;
                int i;
                for (i = 0; i < gridHeightT; i++)
                {
                    for (int j = 0; j < gridWidthT; j++)
                    {
                        int offset = i * gridWidthT + j;
                        // While any cell still has a nonzero tokenDelta, the method returns 3
                        // without searching and without setting isPossibleChain.
                        if (tokenDelta[offset] != 0)
                        {
                            result = 3;
                            return result;
                        }
                    }
                }
                // Columns are scanned left to right and rows from the bottom up to row 1. pathGrid
                // is cleared before each start so walks do not block one another.
                for (i = 0; i < gridWidthT; i++)
                {
                    int k = gridHeightT - 1;
                    while (k > 0)
                    {
                        int j = 0;
                        while (j < pathGrid.Length)
                        {
                            pathGrid[j++] = 0;
                        }
                        int offset = k * gridWidthT + i;
                        longestTempChain = 0;
                        j = 0;
                        checkNeighbour(offset);
                        if (isPossibleChain)
                        {
                            result = longestTempChain;
                            return result;
                        }
                        k--;
                    }
                }
                // The board is written to the debug log as a comma-separated tokenRoom dump before
                // resetToken and reschuffle change it.
                if (isReschufflePossible())
                {
                    CyrerioString p_eventtext = "tab[] = {";
                    debug_text("AUTOSHUFFLE FOR DATA:");
                    int j = 0;
                    int offset = 0;
                    for (i = 0; i < gridHeightT; i++)
                    {
                        for (j = 0; j < gridWidthT; j++)
                        {
                            p_eventtext += tokenRoom[offset] + ",";
                            offset++;
                        }
                    }
                    debug_text(p_eventtext + "};");
                    resetToken();
                    reschuffle();
                    debug_text("EVENT: setAutoReschuffle = " + longestTempChain);
                }
                // With no chain found, this is the length of the last walk tried, not a maximum.
                result = longestTempChain;
            }
            return result;
        }

        /// <summary>
        /// Advances one frame. It returns false only on the frame the finished level's statistics
        /// are saved. On every other path it returns true.
        /// </summary>
        public bool m3_run()
        {
            // Speeds are scaled by frame time in 1/32 units. A timedelta of 32 leaves
            // f_selector_speed unchanged, and 64 doubles it.
            f_cameraSpeed = timedelta * f_selector_speed >> 5;
            f_cameraAcc = timedelta * f_selector_acceleration >> 5;
            // The timer bar width shrinks with the remaining time. With timerMap at half of
            // timerMapConst, it is half of (wndCenX + 2).
            timerSize = (wndCenX + 2) * timerMap / timerMapConst;
            updateCamera();
            updateWaterFlow();
            particles_setActiveParticles(effectParticles);
            particles_update(timedelta);
            particles_setActiveParticles(notificationParticles);
            particles_update(timedelta);
            if (isRenderedEndToken && isAnimEnd)
            {
                endLevelAnimUpdate();
            }
            // Arrow bobbing and rotation advance only after 50 ms have passed since arrowtime. A
            // cleared isBrowseH or isBrowseV pins that offset at 0.
            if (gametime - arrowtime > 50)
            {
                browseArrowAddX = ((!isBrowseH) ? 0 : (browseArrowAddX + (timedelta * 35 >> 5)));
                browseArrowAddY = ((!isBrowseV) ? 0 : (browseArrowAddY + (timedelta * 35 >> 5)));
                selectedArrowsAngle += (timedelta * 45 >> 5);
            }
            updateArrowPower();
            if (!isMoveToNextRoom)
            {
                updateSelectorTXY();
                updateCursor();
            }
            if (isWobble)
            {
                updateWobble();
            }
            if (isExplodeShine && gametime - explodeShinetime > 300)
            {
                isExplodeShine = false;
            }
            bool result;
            // While the camera is moving to a new position, the rest of the frame is skipped: no
            // timer, input or room change.
            if (tileLayer_updateMapMoveCamera())
            {
                result = true;
            }
            else
            {
                if (gameOver > 0)
                {
                    // The level closes only after water has stopped, no token effects remain, the
                    // end animation has finished or time has run out, and at least 4000 ms have
                    // passed since gameOver was stamped.
                    if (!isWaterFlowing && tokenExpTabLen <= 0 && ((isAnimEnd && isAnimFinished) || timerMap <= 0) && gametime - gameOver > 4000)
                    {
                        // The time bonus is the remaining-time percentage times 50. For example,
                        // 40% left adds 2000 to the score. Ground cleared is passed as a
                        // percentage of statsGroundsMax.
                        saveLevelStatistics(0, statsLevelNum, statsScoreNum + timerMap * 100 / timerMapConst * 50, statsTokenNum, statsSpadeNum, statsBombNum, statsSwapNum, StatsReshuffleNum, statsFrozenNum, statsStoneNum, statsLongestChain, timerMap * 100 / timerMapConst, statsGroundsNum * 100 / statsGroundsMax);
                        m3_initWobble(txt_stringParam(p_allTexts[29], "" + statsLevelNum, 1), true);
                        if (isAnimEnd)
                        {
                            this.p_playSound(6, 128, 1);
                        }
                        else
                        {
                            this.p_playSound(8, 128, 1);
                        }
                        result = false;
                        return result;
                    }
                    result = true;
                    return result;
                }
                getPossibleChain();
                deltaT += timedelta;
                // Whole seconds are taken from deltaT so the leftover milliseconds carry into the
                // next frame. timerMap falling to 0 or below stamps gameOver with the current
                // time.
                if (deltaT >= 1000)
                {
                    deltaT -= 1000;
                    timerMap -= 1000;
                    gameOver = ((timerMap <= 0) ? gametime : gameOver);
                    timeDoNothing++;
                    timeDoNotChain++;
                    // The warning sound plays once per second while less than 3% of the time is
                    // left.
                    if (timerMap * 100 / timerMapConst < 3)
                    {
                        this.p_playSound(18, 128, 1);
                    }
                    // At most one pending power-up notification starts per second, and only when
                    // no rotation effect is running. Bit 16 goes first, then 8, 4 and 2, and each
                    // bit is cleared as it is used.
                    if (!isParticleRotation)
                    {
                        if ((notifyHudPowerup & 16) != 0)
                        {
                            notifyHudPowerup &= 239;
                            particles_addRotation(powerupHudPosX4, powerupHudPosY, 26, 1500, 4);
                        }
                        else if ((notifyHudPowerup & 8) != 0)
                        {
                            notifyHudPowerup &= 247;
                            particles_addRotation(powerupHudPosX3, powerupHudPosY, 26, 1500, 4);
                        }
                        else if ((notifyHudPowerup & 4) != 0)
                        {
                            notifyHudPowerup &= 251;
                            particles_addRotation(powerupHudPosX2, powerupHudPosY, 26, 1500, 4);
                        }
                        else if ((notifyHudPowerup & 2) != 0)
                        {
                            notifyHudPowerup &= 253;
                            particles_addRotation(powerupHudPosX1, powerupHudPosY, 26, 1500, 4);
                        }
                    }
                }
                // Under 25% time left, the timer display toggles every 300 ms or more.
                if (timerMap * 100 / timerMapConst < 25 && (BlinkingTimerMs += timedelta) > 300)
                {
                    BlinkingTimerMs = 0;
                    isBlinkingTimer = !isBlinkingTimer;
                }
                // timeDoNothing counts seconds. After more than 10, the cursor image alternates
                // between two frames every 150 ms.
                if (timeDoNothing > 10 && gametime - cursorAnimtime > 150)
                {
                    cursorAnimtime = gametime;
                    cursorAnimFrame++;
                    cursorAnimFrame = ((cursorAnimFrame == 2) ? 0 : cursorAnimFrame);
                    cursorImage = 1343 + cursorAnimFrame;
                }
                for (int i = 0; i < gridWidthT; i++)
                {
                    for (int j = 0; j < gridHeightT; j++)
                    {
                        tileLayer_animUpdate(m3_getOffset(getRoom2MapTX(i), getRoom2MapTY(j)));
                    }
                }
                // Room change: the first neighbouring tile 17 found is followed in priority left,
                // right, up, then down. The rest of that straight run of 17 tiles is turned into
                // tile 1, and the camera aims at the last tile reached.
                if (isMoveToNextRoom)
                {
                    if (globalOffset - 1 >= 0 && getTileNeighbourOff(globalOffset - 1, 17) != -1)
                    {
                        globalOffset--;
                        while (globalOffset - 1 >= 0 && levelMap[globalOffset - 1] == 17)
                        {
                            globalOffset--;
                            levelMap[globalOffset] = 1;
                        }
                        tileLayer_setMapMoveCameraTXY(globalOffset % levelWidthT, globalOffset / levelWidthT, false);
                    }
                    else if (globalOffset + 1 < levelMaxOff && getTileNeighbourOff(globalOffset + 1, 17) != -1)
                    {
                        globalOffset++;
                        while (globalOffset + 1 < levelMaxOff && levelMap[globalOffset + 1] == 17)
                        {
                            globalOffset++;
                            levelMap[globalOffset] = 1;
                        }
                        tileLayer_setMapMoveCameraTXY(globalOffset % levelWidthT, globalOffset / levelWidthT, false);
                    }
                    else if (globalOffset - levelWidthT >= 0 && getTileNeighbourOff(globalOffset - levelWidthT, 17) != -1)
                    {
                        globalOffset -= levelWidthT;
                        while (globalOffset - levelWidthT >= 0 && levelMap[globalOffset - levelWidthT] == 17)
                        {
                            globalOffset -= levelWidthT;
                            levelMap[globalOffset] = 1;
                        }
                        tileLayer_setMapMoveCameraTXY(globalOffset % levelWidthT, globalOffset / levelWidthT, false);
                    }
                    else if (globalOffset + levelWidthT < levelMaxOff && getTileNeighbourOff(globalOffset + levelWidthT, 17) != -1)
                    {
                        globalOffset += levelWidthT;
                        while (globalOffset + levelWidthT < levelMaxOff && levelMap[globalOffset + levelWidthT] == 17)
                        {
                            globalOffset += levelWidthT;
                            levelMap[globalOffset] = 1;
                        }
                        tileLayer_setMapMoveCameraTXY(globalOffset % levelWidthT, globalOffset / levelWidthT, false);
                    }
                    result = true;
                    return result;
                }
                // Touch input counts only when the last touch lifted inside the grid, is in state
                // 1, and no power-up selector is open.
                if (isPointInGrid(p_touchdata[p_mt_last].upx, p_touchdata[p_mt_last].upy) && powerupSelector == 0 && p_touchdata[p_mt_last].state == 1)
                {
                    // Screen pixels become level tiles by removing the window and dyna offsets and
                    // adding the scroll position levelX/levelY before dividing by the tile size.
                    int mapTX = (p_touchdata[p_mt_last].upx - wndX - dynaX + levelX) / tileWidth;
                    int mapTY = (p_touchdata[p_mt_last].upy - wndY - dynaY + levelY) / tileHeight;
                    // A second finger cancels the current chain through resetToken.
                    if (p_mt_count > 1)
                    {
                        resetToken();
                    }
                    if (p_mt_count < 2 && p_touchdata[p_mt_last].state == 1)
                    {
                        if (isRoom(mapTX, mapTY))
                        {
                            selectorTX = getRoomTX(mapTX);
                            selectorTY = getRoomTY(mapTY);
                            selectorToFX();
                            updateCursor();
                        }
                        if (isPowerBomb)
                        {
                            updatePowerBomb();
                        }
                        else if (isToken(getMapTX(selectorTX), getMapTY(selectorTY)))
                        {
                            selectToken(selectorTX, selectorTY);
                        }
                    }
                    // The view scrolls whenever the touch is near a window edge, even when the
                    // touched cell was not in the room interior.
                    moveScreen();
                    if (!isPowerBomb)
                    {
                        // Fills tokens skipped by a fast drag, walking from the chain end toward
                        // the touched room cell.
                        interpolate(tokenEndX, tokenEndY, mapTX - roomTX, mapTY - roomTY);
                    }
                }
                positionX = levelX + cursorX - wndX - dynaX;
                positionY = levelY + cursorY - wndY - dynaY;
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Selects the tokens strictly between the start and end cells. It walks horizontally
        /// first, then vertically along the end column, giving an L-shaped path. The first
        /// non-token cell on an axis ends that axis's walk by jumping the counter to the end.
        /// </summary>
        public void interpolate(int start_X, int start_Y, int endX, int endY)
        {
            // An end beyond the room width or height is ignored entirely. Negative ends are not
            // checked here.
            if (endX > gridWidthT || endY > gridHeightT)
            {
                return;
            }
            while (endX > ++start_X)
            {
                if (isToken(getMapTX(start_X), getMapTY(start_Y)))
                {
                    selectToken(start_X, start_Y);
                }
                else
                {
                    start_X = endX;
                }
            }
            // Leftward walk. It runs only if the start is right of the end, and stops one short of
            // endX because of the pre-decrement.
            while (start_X > endX && endX < --start_X)
            {
                if (isToken(getMapTX(start_X), getMapTY(start_Y)))
                {
                    selectToken(start_X, start_Y);
                }
                else
                {
                    start_X = endX;
                }
            }
            while (endY > ++start_Y)
            {
                if (isToken(getMapTX(start_X), getMapTY(start_Y)))
                {
                    selectToken(start_X, start_Y);
                }
                else
                {
                    start_Y = endY;
                }
            }
            while (endY < --start_Y)
            {
                if (isToken(getMapTX(start_X), getMapTY(start_Y)))
                {
                    selectToken(start_X, start_Y);
                }
                else
                {
                    start_Y = endY;
                }
            }
        }

        /// <summary>
        /// Places the edge arrow pointing at the path tile (pathTX, pathTY). It acts only when that
        /// tile lies on a room border on the far side from the selector, or at the level end. Cases
        /// are tried left, right, top, bottom, and the first match wins.
        /// </summary>
        public void updateBrowseArrow()
        {
            isBrowseH = true;
            isBrowseV = true;
            bool atLevelEnd = false;
            // At the level end every border condition is treated as met, so an arrow is shown no
            // matter where on the grid the end lies.
            if (pathTX == getRoomTX(endLevelTX) && pathTY == getRoomTY(endLevelTY))
            {
                atLevelEnd = true;
            }
            if (pathTX - selectorTX < 0 && (pathTX == 0 || atLevelEnd))
            {
                browseArrowX = wndX + dynaX + 27;
                browseArrowY = getScrPosFromTY(pathTY) + tileHeightHalf;
                // If the target row is off screen, the arrow is clamped 11 px inside the window,
                // with image 1351 and a rotation chosen by which side it left.
                if (browseArrowY > wndY + wndHeight)
                {
                    browseArrowY = wndY + wndHeight - 11;
                    browseArrowImage = 1351;
                    browseArrowRotate = 3;
                }
                else if (browseArrowY < wndY)
                {
                    browseArrowY = wndY + 11;
                    browseArrowImage = 1351;
                    browseArrowRotate = 0;
                }
                else
                {
                    // With the target visible, image 1350 is used and vertical bobbing is switched
                    // off. This sets isBrowseV false, so m3_run holds browseArrowAddY at 0.
                    browseArrowImage = 1350;
                    browseArrowRotate = 3;
                    isBrowseV = false;
                }
            }
            else if (pathTX - selectorTX >= 0 && (pathTX == gridWidthT - 1 || atLevelEnd))
            {
                // The right edge follows the grid's right side when the grid is offset by dynaX.
                // Otherwise it uses the full window width.
                browseArrowX = wndX + ((dynaX == 0) ? wndWidth : (dynaX + gridWidth)) - 27;
                browseArrowY = getScrPosFromTY(pathTY) + tileHeightHalf;
                if (browseArrowY > wndY + wndHeight)
                {
                    browseArrowY = wndY + wndHeight - 11;
                    browseArrowImage = 1351;
                    browseArrowRotate = 2;
                }
                else if (browseArrowY < wndY)
                {
                    browseArrowY = wndY + 11;
                    browseArrowImage = 1351;
                    browseArrowRotate = 1;
                }
                else
                {
                    browseArrowImage = 1350;
                    browseArrowRotate = 1;
                    isBrowseV = false;
                }
            }
            else if (pathTY - selectorTY < 0 && (pathTY == 0 || atLevelEnd))
            {
                browseArrowY = wndY + dynaY + 27;
                browseArrowX = getScrPosFromTX(pathTX) + tileWidthHalf;
                if (browseArrowX > wndX + wndWidth)
                {
                    browseArrowX = wndX + wndWidth - 13;
                    browseArrowImage = 1351;
                    browseArrowRotate = 1;
                }
                else if (browseArrowX < wndX)
                {
                    browseArrowX = wndX + 13;
                    browseArrowImage = 1351;
                    browseArrowRotate = 0;
                }
                else
                {
                    browseArrowImage = 1350;
                    browseArrowRotate = 0;
                    isBrowseH = false;
                }
            }
            else if (pathTY - selectorTY >= 0 && (pathTY == gridHeightT - 1 || atLevelEnd))
            {
                browseArrowY = wndY + ((dynaY == 0) ? wndHeight : (dynaY + gridHeight)) - 27;
                browseArrowX = getScrPosFromTX(pathTX) + tileWidthHalf;
                if (browseArrowX > wndX + wndWidth)
                {
                    browseArrowX = wndX + wndWidth - 13;
                    browseArrowImage = 1351;
                    browseArrowRotate = 2;
                }
                else if (browseArrowX < wndX)
                {
                    browseArrowX = wndX + 13;
                    browseArrowImage = 1351;
                    browseArrowRotate = 3;
                }
                else
                {
                    browseArrowImage = 1350;
                    browseArrowRotate = 2;
                    isBrowseH = false;
                }
            }
        }

        /// <summary>
        /// Sets the fixed-point cursor, 8 fractional bits, to the centre of the selector tile in
        /// room pixels. With tileWidth 40 and selectorTX 2, that is (80 + 20) &lt;&lt; 8 = 25600.
        /// </summary>
        public void selectorToFX()
        {
            f_cursorX = (selectorTX * tileWidth + tileWidthHalf << 8);
            f_cursorY = (selectorTY * tileHeight + tileHeightHalf << 8);
        }

        public void updateCursor()
        {
            cursorX = getScrPosFromTX(selectorTX);
            cursorY = getScrPosFromTY(selectorTY);
        }

        /// <summary>
        /// Turns the fixed-point cursor back into room-tile selector coordinates. It returns false
        /// on cells blocked in tokenMap or by isCursorNotAllowed. Otherwise it returns true, and
        /// any token under the cursor is added to the chain.
        /// </summary>
        public bool updateSelectorTXY()
        {
            int mapTX = (f_cursorX >> 8) / tileWidth + roomTX;
            int mapTY = (f_cursorY >> 8) / tileHeight + roomTY;
            selectorTX = getRoomTX(mapTX);
            selectorTY = getRoomTY(mapTY);
            bool result;
            if (tokenMap[mapTY * levelWidthT + mapTX] == 1 || isCursorNotAllowed(mapTY * levelWidthT + mapTX))
            {
                result = false;
            }
            else
            {
                if (isToken(mapTX, mapTY))
                {
                    selectToken(selectorTX, selectorTY);
                }
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Map tile 0, and tiles 36 to 48, block the cursor.
        /// </summary>
        public bool isCursorNotAllowed(int offset)
        {
            return levelMap[offset] == 0 || (levelMap[offset] >= 36 && levelMap[offset] <= 48);
        }

        /// <summary>
        /// Scrolls when the touch is within a quarter of the window from an edge. Each scroll is
        /// bounded so it stays inside the room.
        /// </summary>
        public void moveScreen()
        {
            int marginX = wndWidth >> 2;
            int marginY = wndHeight >> 2;
            // moveDelta builds up speed in 1/256 pixel units. Only whole pixels (>> 8) are
            // scrolled, and the & 255 at the end keeps the leftover fraction for the next frame.
            moveDelta += f_cameraSpeed;
            if (p_touchdata[p_mt_last].upx - wndX >= wndWidth - marginX)
            {
                if (levelX - roomX < gridWidth - wndWidth)
                {
                    tileLayer_moveHorizontal(moveDelta >> 8);
                    updateCursor();
                }
            }
            else if (p_touchdata[p_mt_last].upx - wndX <= marginX && levelX > roomX)
            {
                tileLayer_moveHorizontal(-(moveDelta >> 8));
                updateCursor();
            }
            if (p_touchdata[p_mt_last].upy - wndY >= wndHeight - marginY - dynaY)
            {
                if (levelY - roomY - dynaY < gridHeightT * tileHeight - wndHeight)
                {
                    tileLayer_moveVertical(moveDelta >> 8);
                    updateCursor();
                }
            }
            else if (p_touchdata[p_mt_last].upy - wndY <= marginY && levelY > roomY)
            {
                tileLayer_moveVertical(-(moveDelta >> 8));
                updateCursor();
            }
            moveDelta &= 255;
        }

        /// <summary>
        /// Handles a token being touched or crossed. A cell already in the chain cuts the chain
        /// back to it. Otherwise it is linked to a matching neighbouring chain end. Then chainLen
        /// is recomputed from the chain start and vibration is refreshed. Nothing happens while the
        /// swap power-up is active.
        /// </summary>
        public void selectToken(int nX, int nY)
        {
            if (!isPowerSwap)
            {
                if (isTokenState(nX, nY, 65536))
                {
                    catChain(nX, nY);
                }
                else
                {
                    // The neighbour gets the direction bit pointing back at (nX, nY). For example,
                    // a neighbour on the left gets 262144, which catChain follows with x+1, before
                    // the new cell is flagged as the chain end.
                    switch (getNeighbourShineSide(nX, nY))
                    {
                        case 131072:
                            setTokenState(nX - 1, nY, 262144);
                            setTokenState(nX, nY, 65536);
                            break;
                        case 262144:
                            setTokenState(nX + 1, nY, 131072);
                            setTokenState(nX, nY, 65536);
                            break;
                        case 524288:
                            setTokenState(nX, nY - 1, 1048576);
                            setTokenState(nX, nY, 65536);
                            break;
                        case 1048576:
                            setTokenState(nX, nY + 1, 524288);
                            setTokenState(nX, nY, 65536);
                            break;
                    }
                }
                // The growth sound plays only when the recomputed length is larger. Cuts and
                // failed links are silent.
                int oldChainLen = chainLen;
                chainLen = getChainLen(tokenStartX, tokenStartY);
                updateTokenVibrate();
                if (chainLen > oldChainLen)
                {
                    this.p_playSound(9, 128, 1);
                }
            }
        }

        /// <summary>
        /// Gives the left-edge pixel of a room tile offset by the window and dyna origin. Unlike
        /// getScrPosFromTX, it does not subtract the scroll position levelX.
        /// </summary>
        public int getRoomTX2MapX(int x)
        {
            return (wndX + dynaX + (roomTX + x) * tileWidth);
        }

        public int getRoomTY2MapY(int y)
        {
            return (wndY + dynaY + (roomTY + y) * tileHeight);
        }

        /// <summary>
        /// Turns a room tile column into a level tile column through pixels. The result equals
        /// roomX / tileWidth + x when roomX is a multiple of tileWidth.
        /// </summary>
        public int getRoom2MapTX(int x)
        {
            return (roomX + x * tileWidth) / tileWidth;
        }

        public int getRoom2MapTY(int y)
        {
            return (roomY + y * tileHeight) / tileHeight;
        }

        public int getTilePosX(int x)
        {
            return x / tileWidth;
        }

        public int getTilePosY(int y)
        {
            return y / tileHeight;
        }

        public int getScrPosX(int x)
        {
            return x - levelX;
        }

        public int getScrPosY(int y)
        {
            return y - levelY;
        }

        /// <summary>
        /// Gives the on-screen left edge of a room tile: its level pixel minus the scroll position,
        /// plus the window and dyna offsets. updateCursor and updateBrowseArrow use this.
        /// </summary>
        public int getScrPosFromTX(int tx)
        {
            return (wndX + dynaX + getScrPosX((tx + roomTX) * tileWidth));
        }

        public int getScrPosFromTY(int ty)
        {
            return (wndY + dynaY + getScrPosY((ty + roomTY) * tileHeight));
        }

        /// <summary>
        /// Level tile to room tile. The compound assignment changes only the local parameter.
        /// </summary>
        public int getRoomTX(int x)
        {
            return x -= roomTX;
        }

        public int getRoomTY(int y)
        {
            return y -= roomTY;
        }

        public int getMapTX(int x)
        {
            return x += roomTX;
        }

        public int getMapTY(int y)
        {
            return y += roomTY;
        }

        public int m3_getOffsetFromRoom(int x, int y)
        {
            x += roomTX;
            y += roomTY;
            return m3_getOffset(x, y);
        }

        /// <summary>
        /// Clamps both coordinates into the level before flattening, so (-1, 3) gives the offset of
        /// (0, 3) and never an index outside levelMap.
        /// </summary>
        public int m3_getOffset(int x, int y)
        {
            x = ((x < 0) ? 0 : x);
            y = ((y < 0) ? 0 : y);
            x = ((x >= levelWidthT) ? (levelWidthT - 1) : x);
            y = ((y >= levelHeightT) ? (levelHeightT - 1) : y);
            return y * levelWidthT + x;
        }

        public int m3_getRoomOffsetFromGlobal(int x, int y)
        {
            x -= roomTX;
            y -= roomTY;
            return m3_getRoomOffset(x, y);
        }

        /// <summary>
        /// Clamps into the room grid. On an 8-wide room, x = 8 resolves to column 7, so edge
        /// neighbour lookups read the edge cell itself.
        /// </summary>
        public int m3_getRoomOffset(int x, int y)
        {
            x = ((x >= gridWidthT) ? (gridWidthT - 1) : x);
            x = ((x < 0) ? 0 : x);
            y = ((y >= gridHeightT) ? (gridHeightT - 1) : y);
            y = ((y < 0) ? 0 : y);
            return y * gridWidthT + x;
        }

        /// <summary>
        /// Draws one selection arrow at the tile edge named by the single direction bit in type.
        /// Other bits are masked off. No bit, or more than one, draws nothing.
        /// </summary>
        public void m3_drawArrowSel(int x, int y, int type)
        {
            // The angle wraps at 512 entries. Shifting the sine value right by 13 gives a small
            // pixel swing along the arrow's axis, animated by selectedArrowsAngle in m3_run.
            int swing = sinTbl[selectedArrowsAngle & 511] >> 13;
            switch (type & 1966080)
            {
                case 131072:
                    gfx_drawImage(1346, x - tileWidthHalf + swing, y, ANCHOR_HVCENTER, 0);
                    return;
                case 262144:
                    gfx_drawImage(1347, x + tileWidthHalf + swing, y, ANCHOR_HVCENTER, 0);
                    return;
                case 524288:
                    gfx_drawImage(1348, x, y - tileHeightHalf + swing, ANCHOR_HVCENTER, 0);
                    return;
                case 1048576:
                    gfx_drawImage(1349, x, y + tileHeightHalf + swing, ANCHOR_HVCENTER, 0);
                    return;
            }
        }

        /// <summary>
        /// A point counts as visible if it lies strictly within the window enlarged by one tile on
        /// every side, so tiles partly on screen are still drawn.
        /// </summary>
        public bool isRendered(int x, int y)
        {
            bool result;
            if (x <= wndX - tileWidth || x >= wndX + wndWidth + tileWidth || y <= wndY - tileHeight || y >= wndY + wndHeight + tileHeight)
            {
                result = false;
            }
            else
            {
                result = true;
            }
            return result;
        }
    }
}
