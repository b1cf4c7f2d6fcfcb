/*
 * Runs the in-game power-ups and the chain resolution on a grid of tokens laid over a larger tile
 * map. tokenRoom holds the current room's tokens as bit flags, levelMap holds global tile codes,
 * and tokenMap stores tokens for the whole map; updateRoomToken and updateMapToken copy tokens
 * between the room and the map. Collected tokens charge four counters toward 20, and initPowerUp
 * spends a full charge to arm the spade, bomb or swap mode, or to reshuffle. isPowerUpSelected
 * then applies the armed mode at the selector. m3_action clears a finished chain, digs ground and
 * calls waterExpansion. setWater fills tiles, fires arrow tokens, and starts room changes or the
 * level end.
 */
namespace TalteVan
{
	public partial class TalteVan
	{
		/// <summary>
		/// Applies the armed mode at the selector, checking spade, then bomb, then swap;
		/// initPowerUp lets only one be armed. Returns true whenever a mode is armed, even if
		/// nothing changed, so the caller stops handling the input. Returns false only when no mode
		/// is armed.
		/// </summary>
		public bool isPowerUpSelected()
		{
			if (this.isPowerSpade)
			{
				int mapOff = this.m3_getOffset(this.getRoom2MapTX(selectorTX), this.getRoom2MapTY(selectorTY));
				// Only tile codes 3 and 4 can be dug; on any other tile the spade stays armed.
				if (this.levelMap[mapOff] == 3 || this.levelMap[mapOff] == 4)
				{
					// The spade turns either code straight into 1, whereas m3_action steps a tile
					// from 4 to 3 and then to 1.
					bool isSoftGround = this.levelMap[mapOff] == 3;
					this.levelMap[mapOff] = 1;
					this.isPowerSpade = false;
					this.powerupHudAnimEnabled = false;
					// notifyHudPowerup uses bit 2 for spade, 4 for bomb, 8 for swap and 16 for
					// reshuffle, the same bits that updatePowerUpNum sets.
					this.notifyHudPowerup |= 2;
					this.statsSpadeNum++;
					this.particles_addExplosion(this.getRoomTX2MapX(selectorTX) + tileWidthHalf, this.getRoomTY2MapY(selectorTY) + tileHeightHalf, isSoftGround ? this.img_PARTICLE_GROUND : this.img_PARTICLE_GROUND2, 0);
					this.particle_addSingle(this.getRoomTX2MapX(selectorTX) + tileWidthHalf, this.getRoomTY2MapY(selectorTY) + tileHeightHalf, 1391, 32);
					// The newly opened tile 1 may border flowing tiles, so
					// checkWaterFlowDirections is run on it at once.
					this.checkWaterFlowDirections(mapOff);
					this.p_playSound(13, 128, 1);
				}
				return true;
			}
			if (this.isPowerBomb)
			{
				this.statsBombNum++;
				this.isPowerBomb = false;
				this.powerupHudAnimEnabled = false;
				this.notifyHudPowerup |= 4;
				// isPowerBomb is already false at this point. chainLen was set to 13 when the bomb
				// was armed, so m3_action resolves the 13 marked tokens as a chain with
				// getChainPower(13) = 3. Because destroy is false, ground tiles under the bomb are
				// not dug.
				this.m3_action(false, true);
				this.p_playSound(14, 128, 1);
				return true;
			}
			if (this.isPowerSwap)
			{
				// -1,-1 means no first token has been picked yet; initPowerUp sets this when
				// arming the swap.
				if (prevX == -1 && prevY == -1)
				{
					if (this.m3_setStartChain())
					{
						prevX = tokenStartX;
						prevY = tokenStartY;
					}
				}
				else if (this.m3_setStartChain())
				{
					int prevOff = this.m3_getRoomOffset(prevX, prevY);
					int startOff = this.m3_getRoomOffset(tokenStartX, tokenStartY);
					// Picking the first token again cancels the swap and restores powerSwapNum to
					// 20, so the charge is kept.
					if (prevX == tokenStartX && prevY == tokenStartY)
					{
						this.powerSwapNum = 20;
						this.isPowerSwap = false;
						this.powerupHudAnimEnabled = false;
						this.setDefaultCursor();
						this.setTokenState(prevX, prevY, -65537);
						return true;
					}
					// Mask 120 holds the four colour bits (8, 16, 32, 64). A same-colour pick is
					// unmarked, and the first pick stays active.
					if ((this.tokenRoom[prevOff] & 120) == (this.tokenRoom[startOff] & 120))
					{
						this.setTokenState(tokenStartX, tokenStartY, -65537);
						return true;
					}
					this.particle_addSingle(this.getRoomTX2MapX(prevX) + tileWidthHalf, this.getRoomTY2MapY(prevY) + tileHeightHalf, 1391, 32);
					this.particle_addSingle(this.getRoomTX2MapX(tokenStartX) + tileWidthHalf, this.getRoomTY2MapY(tokenStartY) + tileHeightHalf, 1391, 32);
					// Swaps the whole token values, so flags move along with the colours.
					int token = this.tokenRoom[prevOff];
					this.tokenRoom[prevOff] = this.tokenRoom[startOff];
					this.tokenRoom[startOff] = token;
					this.isPowerSwap = false;
					this.powerupHudAnimEnabled = false;
					this.notifyHudPowerup |= 8;
					this.statsSwapNum++;
					this.setDefaultCursor();
					this.setTokenState(tokenStartX, tokenStartY, -65537);
					this.setTokenState(prevX, prevY, -65537);
					this.p_playSound(15, 128, 1);
				}
				return true;
			}
			return false;
		}
		/// <summary>
		/// Passes state to a 13-tile shape: arms two tiles long in all four directions, the centre,
		/// and the four diagonals. Thirteen matches the chainLen the bomb uses. Callers pass 65536
		/// or its complement -65537. Afterwards the chain start and end are set to the selector,
		/// whatever x and y were.
		/// </summary>
		public void setTokenPowerBomb(int x, int y, int state)
		{
			for (int i = 1; i < 3; i++)
			{
				this.setTokenState(x - i, y, state);
				this.setTokenState(x + i, y, state);
				this.setTokenState(x, y - i, state);
				this.setTokenState(x, y + i, state);
			}
			this.setTokenState(x, y, state);
			this.setTokenState(x + 1, y + 1, state);
			this.setTokenState(x + 1, y - 1, state);
			this.setTokenState(x - 1, y + 1, state);
			this.setTokenState(x - 1, y - 1, state);
			tokenEndX = selectorTX;
			tokenEndY = selectorTY;
			tokenStartX = tokenEndX;
			tokenStartY = tokenEndY;
		}
		/// <summary>
		/// The low seven bits of typ pick the counter: 8 reshuffle, 16 spade, 32 bomb, 64 swap.
		/// Each counter only grows when its isPowerupAvailable flag allows it. Counters are not
		/// capped; the HUD bit is set only on the step that reaches exactly 20. For example,
		/// powerSpadeNum 19 plus a colour-16 token gives 20 and sets bit 2. Calling with 0 changes
		/// no counter and only refreshes powerupHudAnimReady.
		/// </summary>
		public void updatePowerUpNum(int typ)
		{
			switch (typ & 127)
			{
			case 8:
				if (!this.isPowerupAvailable(65536))
				{
					return;
				}
				this.powerReshuffleNum++;
				this.notifyHudPowerup |= ((this.powerReshuffleNum == 20) ? 16 : 0);
				break;
			case 16:
				if (!this.isPowerupAvailable(8192))
				{
					return;
				}
				this.powerSpadeNum++;
				this.notifyHudPowerup |= ((this.powerSpadeNum == 20) ? 2 : 0);
				break;
			case 32:
				if (!this.isPowerupAvailable(16384))
				{
					return;
				}
				this.powerBombNum++;
				this.notifyHudPowerup |= ((this.powerBombNum == 20) ? 4 : 0);
				break;
			case 64:
				if (!this.isPowerupAvailable(32768))
				{
					return;
				}
				this.powerSwapNum++;
				this.notifyHudPowerup |= ((this.powerSwapNum == 20) ? 8 : 0);
				break;
			}
			// The ready flag is true as soon as any one counter is at 20 or above.
			this.powerupHudAnimReady = !(this.powerReshuffleNum < 20 && this.powerSpadeNum < 20 && this.powerBombNum < 20 && this.powerSwapNum < 20);
		}
		/// <summary>
		/// Moves the bomb marking with the selector by unmarking the shape at the old centre, then
		/// marking it at the new one. Nothing happens while the selector stays on the same tile.
		/// </summary>
		public void updatePowerBomb()
		{
			if (this.isPowerBomb && (prevX != selectorTX || prevY != selectorTY))
			{
				this.setTokenPowerBomb(prevX, prevY, -65537);
				prevX = selectorTX;
				prevY = selectorTY;
				this.setTokenPowerBomb(prevX, prevY, 65536);
			}
		}
		/// <summary>
		/// Any token selection is dropped first. For each key the same rules apply. The key is
		/// ignored if another mode is armed or the power-up is unavailable. If the same mode is
		/// already armed, it is toggled off and the counter goes back to 20. If the counter is 20
		/// or more, the charge is spent (counter set to 0) and the mode is armed. Otherwise a
		/// message shows how many are still needed.
		/// </summary>
		public void initPowerUp(int key)
		{
			if (isTokenSelected)
			{
				this.resetToken();
			}
			switch (key)
			{
			case TILE_MODE_SPADE:
				if (this.isPowerBomb || this.isPowerSwap || !this.isPowerupAvailable(8192))
				{
					return;
				}
				if (this.isPowerSpade)
				{
					this.powerSpadeNum = 20;
					this.isPowerSpade = false;
					this.powerupHudAnimEnabled = false;
					this.setDefaultCursor();
					this.cyrerio_resetKeys();
					return;
				}
				if (this.powerSpadeNum >= 20)
				{
					this.powerSpadeNum = 0;
					powerupSelector = 0;
					this.isPowerSpade = true;
					this.updatePowerUpNum(0);
					this.cyrerio_resetKeys();
					this.resetToken();
					return;
				}
				// For example, powerSpadeNum 14 puts "6" into text 37.
				this.strMessage = this.txt_stringParam(this.p_allTexts[37], (20 - this.powerSpadeNum).ToString(), 1);
				this.initMessage(this.strMessage, -1);
				return;
			case TILE_MODE_BOMB:
				if (this.isPowerSpade || this.isPowerSwap || !this.isPowerupAvailable(16384))
				{
					return;
				}
				if (this.isPowerBomb)
				{
					// Cancelling the bomb resets chainLen and unmarks the shape around the last
					// centre.
					chainLen = 0;
					this.powerBombNum = 20;
					this.isPowerBomb = false;
					this.powerupHudAnimEnabled = false;
					this.setTokenPowerBomb(prevX, prevY, -65537);
					this.cyrerio_resetKeys();
					return;
				}
				if (this.powerBombNum >= 20)
				{
					// prevX of -1 makes updatePowerBomb treat the selector as moved, so the shape
					// is marked straight away.
					prevX = -1;
					prevY = -1;
					chainLen = 13;
					this.powerBombNum = 0;
					powerupSelector = 0;
					this.isPowerBomb = true;
					this.updatePowerUpNum(0);
					this.updatePowerBomb();
					this.cyrerio_resetKeys();
					tokenEndX = selectorTX;
					tokenEndY = selectorTY;
					tokenStartX = tokenEndX;
					tokenStartY = tokenEndY;
					this.resetToken();
					return;
				}
				this.strMessage = this.txt_stringParam(this.p_allTexts[38], (20 - this.powerBombNum).ToString(), 1);
				this.initMessage(this.strMessage, -1);
				return;
			case TILE_MODE_SWAP:
				if (this.isPowerSpade || this.isPowerBomb || !this.isPowerupAvailable(32768))
				{
					return;
				}
				if (this.isPowerSwap)
				{
					this.powerSwapNum = 20;
					this.isPowerSwap = false;
					this.powerupHudAnimEnabled = false;
					this.resetToken();
					this.cyrerio_resetKeys();
					return;
				}
				if (this.powerSwapNum >= 20)
				{
					prevX = -1;
					prevY = -1;
					this.powerSwapNum = 0;
					this.isPowerSwap = true;
					powerupSelector = 0;
					this.updatePowerUpNum(0);
					this.cyrerio_resetKeys();
					this.resetToken();
					return;
				}
				this.strMessage = this.txt_stringParam(this.p_allTexts[39], (20 - this.powerSwapNum).ToString(), 1);
				this.initMessage(this.strMessage, -1);
				return;
			// Key 16 is what m3_initPowerSelector sends for selector 4. The reshuffle acts at once
			// and is never armed.
			case 16:
				if (this.isPowerSpade || this.isPowerBomb || this.isPowerSwap || !this.isPowerupAvailable(65536))
				{
					return;
				}
				// When the board is not settled, isReschufflePossible fails and the full charge is
				// kept without any message.
				if (this.powerReshuffleNum >= 20)
				{
					if (this.isReschufflePossible())
					{
						StatsReshuffleNum++;
						this.powerReshuffleNum = 0;
						powerupSelector = 0;
						this.updatePowerUpNum(0);
						this.resetToken();
						this.reschuffle();
						this.notifyHudPowerup |= 16;
						this.p_playSound(16, 128, 1);
						this.cyrerio_resetKeys();
					}
					return;
				}
				this.strMessage = this.txt_stringParam(this.p_allTexts[40], (20 - this.powerReshuffleNum).ToString(), 1);
				this.initMessage(this.strMessage, -1);
				return;
			}
		}
		/// <summary>
		/// Input first goes to an armed mode. Otherwise a selector of 1 to 4 becomes the key 2
		/// &lt;&lt; (n - 1): 1 gives 2, 2 gives 4, 3 gives 8, 4 gives 16. Any other selector value
		/// is reset to 1 and placed on the HUD.
		/// </summary>
		public bool m3_initPowerSelector()
		{
			if (this.isPowerUpSelected())
			{
				return true;
			}
			if (powerupSelector > 0 && powerupSelector < 5)
			{
				this.initPowerUp(2 << powerupSelector - 1);
			}
			else
			{
				powerupSelector = 1;
				this.m3_setPowerSelector();
			}
			return false;
		}
		/// <summary>
		/// Maps selector 2, 3 or 4 to its HUD x position; every other value, 0 included, gets the
		/// first position.
		/// </summary>
		public void m3_setPowerSelector()
		{
			switch (powerupSelector)
			{
			case 2:
				powerupSelectorX = this.powerupHudPosX2;
				return;
			case 3:
				powerupSelectorX = this.powerupHudPosX3;
				return;
			case 4:
				powerupSelectorX = this.powerupHudPosX4;
				return;
			}
			powerupSelectorX = this.powerupHudPosX1;
		}
		/// <summary>
		/// Starts a chain only when p_mt_count is below 2 and a token sits under the selector. It
		/// records the start, resets the length, saves the full token value in chainType and marks
		/// the start. Returns whether a chain was started.
		/// </summary>
		public bool m3_setStartChain()
		{
			if (this.p_mt_count < 2 && this.isToken(this.getMapTX(selectorTX), this.getMapTY(selectorTY)))
			{
				this.resetPossibleChain();
				isTokenSelected = true;
				cursorImage = 1345;
				tokenStartX = selectorTX;
				tokenStartY = selectorTY;
				chainLen = 0;
				chainType = this.tokenRoom[this.m3_getRoomOffset(tokenStartX, tokenStartY)];
				this.setTokenState(tokenStartX, tokenStartY, 65536);
				return true;
			}
			return false;
		}
		/// <summary>
		/// Resolves a chain only when chainLen is at least 3; in every case the selection is then
		/// reset. -2097153 is ~2097152, so that flag is cleared on every room tile.
		/// </summary>
		public void m3_action(bool destroy, bool keyEvent)
		{
			if (chainLen >= 3)
			{
				// isReschufflePossible refuses for 2000 gametime units after this time stamp.
				waitBeforeAutoshuffle = gametime;
				for (int i = 0; i < gridWidthT; i++)
				{
					for (int j = 0; j < gridHeightT; j++)
					{
						this.tokenRoom[j * gridWidthT + i] &= -2097153;
					}
				}
				statsLongestChain = ((chainLen > statsLongestChain) ? chainLen : statsLongestChain);
				int mapOff = 0;
				int roomOff = 0;
				explodeShineX = this.getScrPosFromTX(tokenEndX) + tileWidthHalf;
				explodeShineY = this.getScrPosFromTY(tokenEndY) + tileHeightHalf;
				// Chain power is 1 for lengths 5–6 (+250), 2 for 7–8 (+500) and 3 for 9 or more
				// (+1000). Below 5 only a sound plays. For example, chainLen 7 gives power 2 and
				// +500.
				switch (this.getChainPower(chainLen))
				{
				case 1:
					statsScoreNum += 250;
					explodeShineImg = 1395;
					explodeShinetime = gametime;
					isExplodeShine = true;
					this.p_playSound(10, 128, 1);
					this.cyrerio_vibrate(100);
					break;
				case 2:
					statsScoreNum += (this.isPowerBomb ? 0 : 500);
					explodeShineImg = 1396;
					explodeShinetime = gametime;
					isExplodeShine = true;
					this.p_playSound(11, 128, 1);
					this.cyrerio_vibrate(300);
					break;
				case 3:
					statsScoreNum += 1000;
					explodeShineImg = 1397;
					explodeShinetime = gametime;
					isExplodeShine = true;
					this.p_playSound(12, 128, 1);
					this.cyrerio_vibrate(600);
					break;
				default:
					this.p_playSound(13, 128, 1);
					break;
				}
				this.explode(this.m3_getOffsetFromRoom(tokenEndX, tokenEndY), this.getChainPower(chainLen), destroy);
				int col = 0;
				int gemColor = 0;
				for (; col < gridWidthT; col++)
				{
					// Rows run bottom-up and stop before row 0, which updateRoomToken fills with
					// fresh random tokens.
					for (int row = gridHeightT - 1; row > 0; row--)
					{
						if (this.isTokenState(col, row, 65536))
						{
							roomOff = row * gridWidthT + col;
							gemColor = this.getGemColor(roomOff);
							if (gemColor != -1)
							{
								this.particles_addGemEffect(this.getRoomTX2MapX(col) + tileWidthHalf, this.getRoomTY2MapY(row) + tileHeightHalf, gemColor, chainOrder[roomOff]);
							}
							if ((this.tokenRoom[roomOff] & 128) != 0)
							{
								// -2031746 is ~0x1F0081. It clears flags 128 and 1 and the bits
								// from 65536 through 1048576, so a token with flag 128 survives
								// the first hit without that flag.
								this.tokenRoom[roomOff] &= -2031746;
								this.particles_addExplosion(this.getRoomTX2MapX(col) + tileWidthHalf, this.getRoomTY2MapY(row) + tileHeightHalf, 1378, chainOrder[roomOff]);
								statsFrozenNum++;
								if (!isExplodeShine)
								{
									this.p_playSound(17, 128, 1);
								}
							}
							else
							{
								// The power-up counters must be fed before the value is
								// overwritten with 2.
								this.updatePowerUpNum(this.tokenRoom[roomOff]);
								// 2 is the value that isReschufflePossible treats as an unsettled
								// cell.
								this.tokenRoom[roomOff] = 2;
								statsTokenNum++;
								statsScoreNum += 50;
								this.particle_addSingle(this.getRoomTX2MapX(col) + tileWidthHalf, this.getRoomTY2MapY(row) + tileHeightHalf, 1391, 32);
								mapOff = this.m3_getOffset(this.getRoom2MapTX(col), this.getRoom2MapTY(row));
								if (this.levelMap[mapOff] == 4 && destroy)
								{
									this.levelMap[mapOff] = 3;
									this.particles_addExplosion(this.getRoomTX2MapX(col) + tileWidthHalf, this.getRoomTY2MapY(row) + tileHeightHalf, this.img_PARTICLE_GROUND2, chainOrder[roomOff]);
								}
								else if (this.levelMap[mapOff] == 3 && destroy)
								{
									this.levelMap[mapOff] = 1;
									statsGroundsNum++;
									this.particles_addExplosion(this.getRoomTX2MapX(col) + tileWidthHalf, this.getRoomTY2MapY(row) + tileHeightHalf, this.img_PARTICLE_GROUND, chainOrder[roomOff]);
								}
							}
						}
					}
				}
				// Runs after the loop so that ground opened by this chain can fill in the same
				// step.
				this.waterExpansion();
				timeDoNotChain = 0;
				f_cameraAccY = 0;
				f_cameraAccX = 0;
				moveSelector = 0;
				this.paticles_resetDelays();
				this.cyrerio_resetKeys();
				// Chains of 7 to 18 use texts 138 to 149; longer chains reuse 149.
				if (chainLen > 6)
				{
					this.m3_initWobble(this.p_allTexts[(chainLen > 18) ? 149 : (138 + chainLen - 7)], false);
				}
			}
			isTokenSelected = false;
			isPossibleChain = false;
			cursorImage = 1343;
			chainLen = 0;
			this.resetToken();
		}
		/// <summary>
		/// Only tokens whose bits under mask 124 are exactly one colour map to a gem image;
		/// anything else returns -1.
		/// </summary>
		public int getGemColor(int off)
		{
			switch (this.tokenRoom[off] & 124)
			{
			case 8:
				return 1307;
			case 16:
				return 1325;
			case 32:
				return 1316;
			case 64:
				return 1334;
			default:
				return -1;
			}
		}
		public int getChainPower(int len)
		{
			if (len < 5)
			{
				return 0;
			}
			switch (len)
			{
			case 5:
			case 6:
				return 1;
			case 7:
			case 8:
				return 2;
			default:
				return 3;
			}
		}
		/// <summary>
		/// x and y are global tile coordinates. Mask 3840 holds the arrow bits 256 up, 512 down,
		/// 1024 left and 2048 right. One arrow is launched per bit, then the token becomes 2 so it
		/// cannot fire again.
		/// </summary>
		public void initArrowPower(int x, int y)
		{
			int roomOff = this.m3_getRoomOffsetFromGlobal(x, y);
			if ((this.tokenRoom[roomOff] & 3840) != 0)
			{
				if ((this.tokenRoom[roomOff] & 256) != 0)
				{
					this.addArrowPower(x, y, 256);
				}
				if ((this.tokenRoom[roomOff] & 512) != 0)
				{
					this.addArrowPower(x, y, 512);
				}
				if ((this.tokenRoom[roomOff] & 2048) != 0)
				{
					this.addArrowPower(x, y, 2048);
				}
				if ((this.tokenRoom[roomOff] & 1024) != 0)
				{
					this.addArrowPower(x, y, 1024);
				}
				this.tokenRoom[roomOff] = 2;
			}
		}
		/// <summary>
		/// Takes the first slot whose power is 0 or less; when no slot is free, the arrow is
		/// dropped. Positions are fixed point with 8 fraction bits at the tile centre. power is a
		/// travel budget of four tiles: with tileWidth 32 it is 128 &lt;&lt; 8.
		/// </summary>
		public void addArrowPower(int tx, int ty, int type)
		{
			for (int i = 0; i < this.arrowPowerObj.Length; i++)
			{
				if (this.arrowPowerObj[i].power <= 0)
				{
					this.arrowPowerObj[i].x = tx * tileWidth + tileWidthHalf << 8;
					this.arrowPowerObj[i].y = ty * tileHeight + tileHeightHalf << 8;
					this.arrowPowerObj[i].type = (short)type;
					this.arrowPowerObj[i].acc = 0;
					this.arrowPowerObj[i].power = tileWidth * 4 << 8;
					return;
				}
			}
		}
		public void resetArrowPower()
		{
			for (int i = 0; i < this.arrowPowerObj.Length; i++)
			{
				this.arrowPowerObj[i].power = 0;
				this.arrowPowerObj[i].type = 0;
			}
		}
		public void updateArrowPower()
		{
			bool expandWater = false;
			bool addTail = false;
			// The tail interval is tileWidth * 50 >> 4; with tileWidth 32 that is 100.
			if (gametime - this.timegentail > tileWidth * 50 >> 4)
			{
				addTail = true;
				this.timegentail = gametime;
			}
			for (int i = 0; i < this.arrowPowerObj.Length; i++)
			{
				if (this.arrowPowerObj[i].type > 0)
				{
					// Converts the fixed-point position back to a global tile.
					int tx = (this.arrowPowerObj[i].x >> 8) / tileWidth;
					int ty = (this.arrowPowerObj[i].y >> 8) / tileHeight;
					int off = this.m3_getOffset(tx, ty);
					int localTX = tx - roomTX;
					int localTY = ty - roomTY;
					// Tiles are only affected while the arrow is in flight and inside the room,
					// with row 0 excluded. Outside the room the arrow keeps moving at the last
					// value of f_arrowPowerSpeed.
					if (this.arrowPowerObj[i].type != 2 && localTX >= 0 && localTX < gridWidthT && localTY > 0 && localTY < gridHeightT)
					{
						int tile = this.levelMap[off];
						// A tile 1 holding an arrow token launches further arrows, so arrows can
						// chain.
						if (tile == 1)
						{
							this.initArrowPower(tx, ty);
						}
						if (tile == 3 || tile == 4)
						{
							this.levelMap[off] = 1;
						}
						// Any tile coded 1 to 4 loses its room token. Water expansion runs once
						// after all arrows are moved.
						if (tile >= 1 && tile <= 4)
						{
							off = this.m3_getRoomOffsetFromGlobal(tx, ty);
							this.tokenRoom[off] = 2;
							expandWater = true;
						}
						this.arrowPowerObj[i].acc += timedelta * this.f_arrow_power_acceleration >> 5;
						this.f_arrowPowerSpeed = (timedelta * this.f_arrow_power_speed >> 5) + (this.arrowPowerObj[i].acc >> 8);
						// The speed grows with the accumulated acceleration but is capped at one
						// tile per update, so no tile is skipped.
						this.f_arrowPowerSpeed = ((this.f_arrowPowerSpeed >> 8 > tileWidth) ? tileWidth << 8 : this.f_arrowPowerSpeed);
					}
					// Once the budget runs out, the slot turns into type 2: power now holds an
					// image frame starting at 1398, and acc holds a start time.
					if (this.arrowPowerObj[i].power < 0)
					{
						this.arrowPowerObj[i].type = 2;
						this.arrowPowerObj[i].power = 1398;
						this.arrowPowerObj[i].acc = gametime;
					}
					bool isMoving = false;
					switch (this.arrowPowerObj[i].type)
					{
					case 256:
						this.arrowPowerObj[i].y -= this.f_arrowPowerSpeed;
						this.arrowPowerObj[i].power -= this.f_arrowPowerSpeed;
						isMoving = true;
						break;
					case 512:
						this.arrowPowerObj[i].y += this.f_arrowPowerSpeed;
						this.arrowPowerObj[i].power -= this.f_arrowPowerSpeed;
						isMoving = true;
						break;
					case 1024:
						this.arrowPowerObj[i].x -= this.f_arrowPowerSpeed;
						this.arrowPowerObj[i].power -= this.f_arrowPowerSpeed;
						isMoving = true;
						break;
					case 2048:
						this.arrowPowerObj[i].x += this.f_arrowPowerSpeed;
						this.arrowPowerObj[i].power -= this.f_arrowPowerSpeed;
						isMoving = true;
						break;
					case 2:
						// Advances one frame per 50 gametime units and catches up on long updates.
						// Going past 1406 ends the slot's animation.
						while (gametime - this.arrowPowerObj[i].acc > 50)
						{
							this.arrowPowerObj[i].acc += 50;
							this.arrowPowerObj[i].power++;
							if (this.arrowPowerObj[i].power > 1406)
							{
								this.arrowPowerObj[i].power = 1406;
								this.arrowPowerObj[i].type = 0;
							}
						}
						break;
					}
					if (isMoving && addTail)
					{
						this.particle_addSingle(wndX + dynaX + (this.arrowPowerObj[i].x >> 8), wndY + dynaY + (this.arrowPowerObj[i].y >> 8), 1398, 128);
					}
				}
			}
			if (expandWater)
			{
				this.waterExpansion();
			}
		}
		/// <summary>
		/// For moving types, the head image 1372 is centred and image 1373 is drawn 10 pixels ahead
		/// in the direction of travel, each direction with its own anchor and last argument. Type 2
		/// draws the frame stored in power.
		/// </summary>
		public void drawArrowPower()
		{
			for (int i = 0; i < this.arrowPowerObj.Length; i++)
			{
				if (this.arrowPowerObj[i].type > 0)
				{
					int drawX = this.getScrPosX(this.arrowPowerObj[i].x >> 8) + dynaX + wndX;
					int drawY = this.getScrPosY(this.arrowPowerObj[i].y >> 8) + dynaY + wndY;
					int arrowGap = 10;
					switch (this.arrowPowerObj[i].type)
					{
					case 256:
						this.gfx_drawImage(1372, drawX, drawY, ANCHOR_HVCENTER, 0);
						this.gfx_drawImage(1373, drawX, drawY - arrowGap, 33, 0);
						break;
					case 512:
						this.gfx_drawImage(1372, drawX, drawY, ANCHOR_HVCENTER, 0);
						this.gfx_drawImage(1373, drawX, drawY + arrowGap, 17, 2);
						break;
					case 1024:
						this.gfx_drawImage(1372, drawX, drawY, ANCHOR_HVCENTER, 0);
						this.gfx_drawImage(1373, drawX - arrowGap, drawY, 10, 3);
						break;
					case 2048:
						this.gfx_drawImage(1372, drawX, drawY, ANCHOR_HVCENTER, 0);
						this.gfx_drawImage(1373, drawX + arrowGap, drawY, 6, 1);
						break;
					case 2:
						this.gfx_drawImage(this.arrowPowerObj[i].power, drawX, drawY, ANCHOR_HVCENTER, 0);
						break;
					}
				}
			}
		}
		/// <summary>
		/// Scans columns 1 to gridWidthT - 2 from the bottom row up to row 1. When a tile 1 reports
		/// flow, the counters are reset so the scan starts over, which lets water run through a
		/// chain of tiles in one call. Every visited tile gets its edge updated.
		/// </summary>
		public void waterExpansion()
		{
			for (int i = 1; i < gridWidthT - 1; i++)
			{
				for (int j = gridHeightT - 1; j > 0; j--)
				{
					int off = this.m3_getOffset(this.getMapTX(i), this.getMapTY(j));
					if (this.levelMap[off] == 1 && this.checkWaterFlowDirections(off))
					{
						i = 0;
						j = gridHeightT - 1;
					}
					this.tileLayer_updateMapEdge(off);
				}
			}
		}
		/// <summary>
		/// Checks left, right, below and above in that order, bounding only against the ends of
		/// levelMap.
		/// </summary>
		public bool isTileNeighbour(int off, int tile)
		{
			int neighbour = off;
			neighbour = off - 1;
			if (neighbour >= 0 && this.levelMap[neighbour] == tile)
			{
				return true;
			}
			neighbour = off + 1;
			if (neighbour < levelMaxOff && this.levelMap[neighbour] == tile)
			{
				return true;
			}
			neighbour = off + levelWidthT;
			if (neighbour < levelMaxOff && this.levelMap[neighbour] == tile)
			{
				return true;
			}
			neighbour = off - levelWidthT;
			return neighbour >= 0 && this.levelMap[neighbour] == tile;
		}
		/// <summary>
		/// Uses the same order as isTileNeighbour but returns the first matching offset, or -1.
		/// </summary>
		public int getTileNeighbourOff(int off, int tile)
		{
			int neighbour = off;
			neighbour = off - 1;
			if (neighbour >= 0 && this.levelMap[neighbour] == tile)
			{
				return neighbour;
			}
			neighbour = off + 1;
			if (neighbour < levelMaxOff && this.levelMap[neighbour] == tile)
			{
				return neighbour;
			}
			neighbour = off + levelWidthT;
			if (neighbour < levelMaxOff && this.levelMap[neighbour] == tile)
			{
				return neighbour;
			}
			neighbour = off - levelWidthT;
			if (neighbour >= 0 && this.levelMap[neighbour] == tile)
			{
				return neighbour;
			}
			return -1;
		}
		/// <summary>
		/// side 8 is up, 9 is down, 10 is left and 11 is right on the room grid. A neighbour
		/// matches if it shares any colour bit with pos. A token without colour never matches. The
		/// up and left checks reject offsets in row 0.
		/// </summary>
		public int getTokenNeighbourOff(int pos, int side)
		{
			int color = this.tokenRoom[pos] & 120;
			int roomSize = gridWidthT * gridHeightT;
			switch (side)
			{
			case 8:
				pos -= gridWidthT;
				if (pos >= gridWidthT && (this.tokenRoom[pos] & color) != 0)
				{
					return pos;
				}
				break;
			case 9:
				pos += gridWidthT;
				if (pos < roomSize && (this.tokenRoom[pos] & color) != 0)
				{
					return pos;
				}
				break;
			case 10:
				pos--;
				if (pos >= gridWidthT && (this.tokenRoom[pos] & color) != 0)
				{
					return pos;
				}
				break;
			case 11:
				pos++;
				if (pos < roomSize && (this.tokenRoom[pos] & color) != 0)
				{
					return pos;
				}
				break;
			}
			return -1;
		}
		/// <summary>
		/// off is a global offset. Tile codes 19 to 33 enter a new room, and the selector is placed
		/// on a neighbour: first code 3, then 4, then 1, then up, down, right, left for a tile that
		/// is 2 or holds a token. Otherwise a neighbour 17 starts the camera move once, and a
		/// neighbour 16 starts the level end once.
		/// </summary>
		public void setWater(int off)
		{
			if (this.levelMap[off] > 18 && this.levelMap[off] < 34)
			{
				this.debug_text("START NEW ROOM - ");
				// Saves the room's tokens before m3_setRoomXY moves the room, so they are stored
				// at the old position.
				this.updateMapToken();
				this.m3_setRoomXY(this.levelMap[off]);
				int tileNeighbourOff = this.getTileNeighbourOff(off, 3);
				if (tileNeighbourOff == -1)
				{
					tileNeighbourOff = this.getTileNeighbourOff(off, 4);
				}
				if (tileNeighbourOff == -1)
				{
					tileNeighbourOff = this.getTileNeighbourOff(off, 1);
				}
				if (tileNeighbourOff == -1)
				{
					tileNeighbourOff = off - levelWidthT;
					if (this.levelMap[tileNeighbourOff] != 2 && tokenMap[tileNeighbourOff] == 0)
					{
						tileNeighbourOff = -1;
					}
					if (tileNeighbourOff == -1)
					{
						tileNeighbourOff = off + levelWidthT;
						if (this.levelMap[tileNeighbourOff] != 2 && tokenMap[tileNeighbourOff] == 0)
						{
							tileNeighbourOff = -1;
						}
					}
					if (tileNeighbourOff == -1)
					{
						tileNeighbourOff = off + 1;
						if (this.levelMap[tileNeighbourOff] != 2 && tokenMap[tileNeighbourOff] == 0)
						{
							tileNeighbourOff = -1;
						}
					}
					if (tileNeighbourOff == -1)
					{
						tileNeighbourOff = off - 1;
						if (this.levelMap[tileNeighbourOff] != 2 && tokenMap[tileNeighbourOff] == 0)
						{
							tileNeighbourOff = -1;
						}
					}
				}
				// The cursor is set in screen pixels, its fixed-point copy leaves out dynaX and
				// dynaY, and the selector is in room tiles.
				cursorX = wndX + dynaX + (tileNeighbourOff % levelWidthT - roomTX) * tileWidth;
				cursorY = wndY + dynaY + (tileNeighbourOff / levelWidthT - roomTY) * tileHeight;
				f_cursorX = cursorX - dynaX << 8;
				f_cursorY = cursorY - dynaY << 8;
				selectorTX = tileNeighbourOff % levelWidthT - roomTX;
				selectorTY = tileNeighbourOff / levelWidthT - roomTY;
				isMoveToNextRoom = false;
				f_cameraAccY = 0;
				f_cameraAccX = 0;
				moveSelector = 0;
				this.cyrerio_resetKeys();
				this.tileLayer_setMapMoveCameraTXY(this.getMapTX(selectorTX), this.getMapTY(selectorTY), true);
			}
			else
			{
				if (this.isTileNeighbour(off, 17))
				{
					if (!isMoveToNextRoom)
					{
						this.debug_text("START MOVE TO NEXT ROOM -  globalOffset = " + off + " x,y = " + off % levelWidthT + ", " + off / levelWidthT);
						globalOffset = off;
						isMoveToNextRoom = true;
						f_moveX = 0;
						f_moveY = 0;
						this.tileLayer_setMapMoveCameraTXY(off % levelWidthT, off / levelWidthT, false);
					}
				}
				else
				{
					if (this.isTileNeighbour(off, 16) && !isAnimEnd)
					{
						this.debug_text("End Level!");
						for (int i = 0; i < gridWidthT; i++)
						{
							for (int j = 0; j < gridHeightT; j++)
							{
								this.tokenRoom[j * gridWidthT + i] &= -2097153;
							}
						}
						gameOver = gametime;
						animEndTime = gametime;
						animEndFrame = animEndFrameStart;
						isAnimEnd = true;
						isAnimFinished = false;
						f_cursorX = this.getRoomTX(endLevelTX) * tileWidth << 8;
						f_cursorY = this.getRoomTY(endLevelTY) * tileHeight << 8;
						this.tileLayer_setMapMoveCameraTXY(endLevelTX, endLevelTY, false);
					}
				}
			}
			// Arrow tokens at this tile always fire, even when the tile cannot take water.
			this.initArrowPower(off % levelWidthT, off / levelWidthT);
			if (this.isAllowedWater(off))
			{
				this.tileLayer_animSet(off);
				this.levelMap[off] = 2;
			}
		}
		/// <summary>
		/// Allows tile 1 and codes 8 to 34 except 16. 2 is not allowed, so a tile already set to 2
		/// is not animated again.
		/// </summary>
		public bool isAllowedWater(int off)
		{
			return (this.levelMap[off] >= 8 && this.levelMap[off] <= 34 && this.levelMap[off] != 16) || this.levelMap[off] == 1;
		}
		/// <summary>
		/// Calls setWater on off when it matches, then on each straight run of tiles equal to
		/// pattern going right, left, down and up from off. Each run stops at the first tile that
		/// differs or at the ends of the array.
		/// </summary>
		public void tileDiagonalReplace(int off, int pattern, int tile)
		{
			int pos = off;
			if (this.levelMap[pos] == pattern)
			{
				this.setWater(pos);
			}
			pos = off + 1;
			while (pos < levelMaxOff && this.levelMap[pos] == pattern)
			{
				this.setWater(pos++);
			}
			pos = off - 1;
			while (pos >= 0 && this.levelMap[pos] == pattern)
			{
				this.setWater(pos--);
			}
			pos = off + levelWidthT;
			while (pos < levelMaxOff && this.levelMap[pos] == pattern)
			{
				this.setWater(pos);
				pos += levelWidthT;
			}
			pos = off - levelWidthT;
			while (pos >= 0 && this.levelMap[pos] == pattern)
			{
				this.setWater(pos);
				pos -= levelWidthT;
			}
		}
		public sbyte generateToken()
		{
			// 1 << (3 + r % 4) gives one colour bit: 8, 16, 32 or 64.
			return (sbyte)(1 << 3 + this.NextRandom() % 4);
		}
		/// <summary>
		/// Refuses within 2000 gametime units of the last resolved chain. Also refuses if any room
		/// cell, row 0 included, is still moving (tokenDelta not 0) or holds 2.
		/// </summary>
		public bool isReschufflePossible()
		{
			if (gametime - waitBeforeAutoshuffle < 2000)
			{
				return false;
			}
			int i = 0;
			int roomOff = 0;
			while (i < gridHeightT)
			{
				int j = 0;
				while (j < gridWidthT)
				{
					if (this.tokenDelta[roomOff] != 0 || (this.tokenDelta[roomOff] == 0 && this.tokenRoom[roomOff] == 2))
					{
						return false;
					}
					j++;
					roomOff++;
				}
				i++;
			}
			return true;
		}
		/// <summary>
		/// Gives every room cell a random timer from 0 to 127, then switches to
		/// STATE_M3_SWAP_REJECT.
		/// </summary>
		public void reschuffle()
		{
			this.m3_initWobble(this.p_allTexts[32], false);
			int i = 0;
			int roomOff = 0;
			while (i < gridHeightT)
			{
				int j = 0;
				while (j < gridWidthT)
				{
					schuffleMap[roomOff] = (sbyte)(this.NextRandom() % 128);
					j++;
					roomOff++;
				}
				i++;
			}
			this.particles_addRotation(wndCenX + (tileWidthHalf >> 1), wndCenY, 100, 2000, 8);
			this.game_setState(STATE_M3_SWAP_REJECT);
		}
		public void m3_reschuffle_disable()
		{
			this.particles_disabledGemEffect();
			isWobble = false;
			gameState = STATE_M3;
		}
		/// <summary>
		/// Runs each frame of the reshuffle. Each coloured token's timer grows by timedelta with
		/// sbyte wrap-around, and the token is replaced when the low byte reaches 210. For example,
		/// 120 + 100 wraps to -36, whose low byte 220 triggers it. A replaced token keeps flag 128
		/// (adding bit 1) and gets a new timer from 0 to 63.
		/// </summary>
		public void m3_reschuffle_logic()
		{
			this.particles_setActiveParticles(this.effectParticles);
			this.particles_update(timedelta);
			this.particles_setActiveParticles(this.notificationParticles);
			this.particles_update(timedelta);
			this.updateWobble();
			isWobble = true;
			// 1307 + (0..3) * 9 gives the same four gem images that getGemColor returns.
			this.particles_addGemEffect(wndCenX + this.NextRandom() % wndWidth, wndCenY + this.NextRandom() % wndHeight, 1307 + this.NextRandom() % 4 * 9, 0);
			int i = 0;
			int roomOff = 0;
			while (i < gridHeightT)
			{
				int j = 0;
				while (j < gridWidthT)
				{
					if ((this.tokenRoom[roomOff] & 120) != 0)
					{
						schuffleMap[roomOff] += (sbyte)timedelta;
						if ((schuffleMap[roomOff] & 255) >= 210)
						{
							if ((this.tokenRoom[roomOff] & 128) != 0)
							{
								this.tokenRoom[roomOff] = (this.generateToken() | 1 | 128);
							}
							else
							{
								this.tokenRoom[roomOff] = this.generateToken();
							}
							this.tokenDelta[roomOff] = 0;
							schuffleMap[roomOff] = (sbyte)(this.NextRandom() % 64);
						}
					}
					j++;
					roomOff++;
				}
				i++;
			}
		}
		/// <summary>
		/// Loads the room from tokenMap at the current room position, with fresh random tokens in
		/// row 0, and clears chainOrder and tokenDelta. pathTX and pathTY end up at the last tile
		/// 16 or 17 found in scan order.
		/// </summary>
		public void updateRoomToken()
		{
			int i = 0;
			int roomOff = 0;
			int mapOff = 0;
			while (i < gridHeightT)
			{
				for (int j = 0; j < gridWidthT; j++)
				{
					mapOff = this.m3_getOffset(this.getRoom2MapTX(j), this.getRoom2MapTY(i));
					if (this.levelMap[mapOff] == 17 || this.levelMap[mapOff] == 16)
					{
						pathTX = j;
						pathTY = i;
					}
					chainOrder[roomOff] = 0;
					this.tokenRoom[roomOff] = ((i == 0) ? this.generateToken() : tokenMap[mapOff]);
					this.tokenDelta[roomOff] = 0;
					roomOff++;
				}
				i++;
			}
		}
		/// <summary>
		/// Writes room tokens back to tokenMap, skipping the first and last rows and the last
		/// column; column 0 is written.
		/// </summary>
		public void updateMapToken()
		{
			int i = 0;
			int roomOff = 0;
			int mapOff = 0;
			while (i < gridHeightT)
			{
				int j = 0;
				while (j < gridWidthT)
				{
					if (i != gridHeightT - 1 && j != gridWidthT - 1 && i != 0)
					{
						mapOff = this.m3_getOffset(this.getRoom2MapTX(j), this.getRoom2MapTY(i));
						tokenMap[mapOff] = (short)this.tokenRoom[roomOff];
					}
					j++;
					roomOff++;
				}
				i++;
			}
		}
		public void resetToken()
		{
			// Runs catChain from the chain start before unmarking the start token.
			this.catChain(tokenStartX, tokenStartY);
			this.setTokenState(tokenStartX, tokenStartY, -65537);
		}
		/// <summary>
		/// The bomb always counts 13. Otherwise it follows the direction bits from px, py: 131072
		/// left, 262144 right, 524288 up, 1048576 down. Tiles are numbered 1, 2, … until it reaches
		/// an unmarked tile or the chain end. For a start, middle, end chain, start gets 1, middle
		/// gets 2 and 3 is returned.
		/// </summary>
		public int getChainLen(int px, int py)
		{
			if (this.isPowerBomb)
			{
				return 13;
			}
			int order = 1;
			while (this.isTokenState(px, py, 65536) && (px != tokenEndX || py != tokenEndY))
			{
				chainOrder[this.m3_getRoomOffset(px, py)] = (sbyte)order;
				order++;
				if (this.isTokenState(px, py, 131072))
				{
					px--;
				}
				else
				{
					if (this.isTokenState(px, py, 262144))
					{
						px++;
					}
					else
					{
						if (this.isTokenState(px, py, 524288))
						{
							py--;
						}
						else
						{
							if (this.isTokenState(px, py, 1048576))
							{
								py++;
							}
						}
					}
				}
			}
			return order;
		}
	}
}
