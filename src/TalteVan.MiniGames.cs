/*
 * Runs the shared effects and the two touch mini-games: one-time tutorial messages, tap detection,
 * a pooled particle system, and the hidden-object and find-differences games. Particles are stored
 * as 8 ints each (x, y, dx, dy, type, ttl, image, tag) in two fixed 1000-particle pools.
 * particles_update and particles_paint work only on whichever pool was last made active.
 * mg_setState loads assets and element tables in states 5 and 7, and lays out the window and
 * camera in states 1 and 3. Touch handlers turn taps into cursor positions, hits, Bezier flights
 * and hints, and mg_unload frees the groups for the current state.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using System.Linq;
using System.IO.IsolatedStorage;
using System.Windows;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.Audio;
using System.Windows.Resources;
using Microsoft.Xna.Framework.Media;

namespace TalteVan
{
    public partial class TalteVan
    {
        /// <summary>
        /// Shows a tutorial message at most once per saved option set. Integer option 16 is a
        /// bitmask of the tutorials already shown, and the tutorial argument is expected to be one
        /// bit of it.
        /// </summary>
        public void setTutorial(int tutorial)
        {
            int value = cyrerio_getIntOption(16);
            // The generic match-3 tutorial is swapped for a per-book tutorial chosen by the
            // current level, so each book's bit is tracked separately. If no book id matches, the
            // argument is kept.
            if (tutorial == TUTORIAL_M3_SSR)
            {
                transX = 0;
                transY = 0;
                tutorial = p_options[OPT_LVL] == M3_BOOK_ID_2 ? TUTORIAL_LVL_6 : tutorial;
                tutorial = p_options[OPT_LVL] == M3_BOOK_ID_3 ? TUTORIAL_LVL_7 : tutorial;
                tutorial = p_options[OPT_LVL] == M3_BOOK_ID_1 ? TUTORIAL_LVL_8 : tutorial;
                tutorial = p_options[OPT_LVL] == M3_BOOK_ID_4 ? TUTORIAL_LVL_9 : tutorial;
            }

            // The flag is set and saved before the message is shown, so the message is not
            // repeated even if it is dismissed early.
            if ((value & tutorial) == 0)
            {
                value |= tutorial;
                cyrerio_setIntOption(16, value);
                cyrerio_saveOptions();    
                int index;
                // Finds which bit is set to pick the message text. For example, a tutorial value
                // of 8 stops at index 3. If no bit among the first 30 matches, the index ends at
                // 30.
                for (index = 0; index < 30; ++index)
                {
                    if (tutorial == (1 << index))
                    {
                        break;
                    }
                }

                // Message texts for tutorials start at text 75 and follow bit order, so bit 3
                // shows text 78.
                initMessage(p_allTexts[75 + index], -1);
            }
        }


        /// <summary>
        /// Returns true only for a pointer-down event that is not on the scroll arrows and whose
        /// position is within 13 pixels on each axis of the last touch's release point. This lets a
        /// drag or scroll be told apart from a tap that closes a window.
        /// </summary>
        public bool closeWindow(int keyCode, int x, int y)
        {
            if (	   cyrerio_isKey(keyCode, CYRERIO_POINTER_DOWN)
                && !emi_isPointerOnUpArrow()
                && !emi_isPointerOnDownArrow()) {

                int dx = p_touchdata[p_mt_last].upx - x; 
                int dy = p_touchdata[p_mt_last].upy - y;
                // Both offsets must be under 14, so a 13-pixel shift still counts as a tap and a
                // 14-pixel shift does not.
                if (AbsoluteValue(dx) < 14 && AbsoluteValue(dy) < 14) {
                    return true;
            
                }
            }

            return false;
        }

        /// <summary>
        /// Allocates both pools at 8000 ints, which is 1000 slots of 8 ints each, and rewinds both
        /// ring indices. Spread and gravity are scaled by tile width so effects keep their look at
        /// any tile size.
        /// </summary>
        public void particles_init()
        {
            effectParticles = new int[8000];
            notificationParticles = new int[8000];
            nextParticleEff = 0;
            nextParticleNot = 0;
            // With tileWidth 32 this gives an explosion range of 150 and a gravity of 4. With
            // tileWidth 16 the values halve to 75 and 2.
            rel_ExplodeRange = (150 * tileWidth) >> 5;
            rel_Gravity = (4 * tileWidth) >> 5;
            particles_clean();
        }
        /// <summary>
        /// Kills every particle by zeroing only its ttl field (offset 5). Update and paint skip any
        /// slot whose ttl is not positive, so the other fields can stay stale.
        /// </summary>
        public void particles_clean()
        {
            for (int i = 0; i < effectParticles.Length; i += 8)
            {
                effectParticles[i + 5] = 0;
            }

            for (int i = 0; i < notificationParticles.Length; i += 8)
            {
                notificationParticles[i + 5] = 0;
            }

            paticles_resetDelays();
        }

        /// <summary>
        /// Drops both pools. The active reference held in particles is not changed.
        /// </summary>
        public void particles_free()
        {
            effectParticles = null;
            notificationParticles = null;
        }

        /// <summary>
        /// Chooses the pool that particles_update and particles_paint will walk. particles_add also
        /// calls this, so adding a particle switches the active pool as a side effect.
        /// </summary>
        public void particles_setActiveParticles(int[] arr)
        {
            particles = arr;
        }

        /// <summary>
        /// Writes one particle into the next ring slot of a pool. Types 4, 8, 64 and 512 go to the
        /// notification pool and every other type goes to the effects pool. When a pool is full,
        /// the oldest slot is overwritten. Positions are passed in fixed point, shifted left by 10.
        /// </summary>
        public void particles_add(int x, int y, int dx, int dy, int type,
                        int ttl, int img, int tag)
        {
            int ind = 0;
            switch (type)
            {
                case 4:
                case 8:
                case 64:
                // The notification ring index wraps at 1000 slots. For example, index 999 becomes
                // 0 on the next add.
                case 512:ind = nextParticleNot;
                    nextParticleNot++;
                    nextParticleNot %= 1000;
                    // Adding a 512 particle first zeroes the ttl of every live 512 and 64
                    // particle. This keeps only one orbiting hint and its trail on screen. The
                    // type field of those slots keeps its value.
                    if (type == 512)
                    {
                        for (int i = 0; i < 1000; ++i)
                        {
                            if (notificationParticles[i * 8 + 4] == 512
                                || (notificationParticles[i * 8 + 4] == 64))
                            {
                                notificationParticles[i * 8 + 5] = 0;
                            }
                        }
                    }

                    // A slot whose type field is 512 is never overwritten. Recursing takes the
                    // next ring index instead. This also applies to cleared 512 slots, because
                    // their type field is still 512.
                    if (notificationParticles[ind*8+4] == 512)
                    {
                        particles_add(x, y, dx, dy, type, ttl, img, tag);
                        return;
                    }
                    // Leaves the notification pool active after the add. A caller that expects the
                    // effects pool to be updated must switch back.
                    particles_setActiveParticles(notificationParticles);
                break;
                default:
                    ind = nextParticleEff;
                    nextParticleEff++;
                    nextParticleEff %= 1000;
                    particles_setActiveParticles(effectParticles);
                break;
            }

            // Turns the slot index into an int offset. Slot 3, for example, starts at offset 24.
            ind *= 8;
            particles[ind] = x;
            particles[ind + 1] = y;
            particles[ind + 2] = dx;
            particles[ind + 3] = dy;
            particles[ind + 4] = type;
            particles[ind + 5] = ttl;
            particles[ind + 6] = img;
            particles[ind + 7] = tag;
        }
        /// <summary>
        /// Adds 16 gravity particles at the screen point. Later items in a chain wait longer before
        /// they appear: the ttl above 1000 is a hold time. For example, with chainLen 5 and ndelay
        /// 2 the ttl is 1300, so the particle stays still and hidden for 300 time units.
        /// </summary>
        public void particles_addExplosion(int scrX, int scrY, int img, int ndelay)
        /* add particle effect of explosion */
        {
            ndelay = chainLen - ndelay;
            for (int i = 0; i < 16; ++i)
            {
                particles_add(scrX << 10,
                    scrY << 10,
                    (rel_ExplodeRange >> 1) - (NextRandom() % rel_ExplodeRange),
                    (rel_ExplodeRange >> 1) - (NextRandom() % rel_ExplodeRange),
                    0,
                    1000 + (100 * ndelay),
                    img,
                    0);
            }
        }
        /// <summary>
        /// Adds 64 type-2 particles with the same random spread as an explosion but no gravity and
        /// no start delay.
        /// </summary>
        public void particle_addRadial(int scrX, int scrY, int img)
        {
            for (int i = 0; i < 64; ++i)
            {
                particles_add(scrX << 10,
                    scrY << 10,
                    (rel_ExplodeRange >> 1) - (NextRandom() % rel_ExplodeRange),
                    (rel_ExplodeRange >> 1) - (NextRandom() % rel_ExplodeRange),
                    2,
                    1000,
                    img,
                    0);
            }
        }

        /// <summary>
        /// Adds 16 type-1 particles whose dx is a countdown of 100 per chain step rather than a
        /// speed. The update spends that countdown before the particles start to jitter. Each ttl
        /// is random, up to 1499.
        /// </summary>
        public void particles_addGemEffect(int scrX, int scrY, int img, int ndelay)
        {
            ndelay = chainLen - ndelay;
            for (int i = 0; i < 16; ++i)
            {
                particles_add(scrX << 10,
                    scrY << 10,
                    1*(100* ndelay),
                    0,
                    1,
                    AbsoluteValue(NextRandom() % 1500),
                    img,
                    0);
            }
        }
        public void paticles_resetDelays()
        {
            addGemDelay = 0;
            addExpDelay = 0;
        }

        /// <summary>
        /// Adds a ring of orbiting particles around a point. dx packs the centre x in the high 16
        /// bits and the start angle in the low bits. dy packs the centre y with the radius. Rings
        /// of type 4 and type 8 share one countdown per type, which is decremented once per
        /// particle.
        /// </summary>
        public void particles_addRotation(int scrX, int scrY, int r, int time, int typ)
        /* add at the image place of element helpful rotate particle effect */
        {
            isParticleRotation = true;
            if (typ == 4)
            {
                int xx = 0;
                int q = 0;
                for (; xx < 16; ++xx)
                {
                    // The start point is the top of the circle (centre y minus radius) rotated by
                    // q. rotX and rotY hold the result.
                    rotate(scrX, scrY - r, scrX, scrY, q);
                    particles_add(rotX << 10,
                        rotY << 10,
                        (scrX << 16) | q,
                        (scrY << 16) | r, 
                        4,
                        1000,
                        1155,
                        0);
                    // Sixteen steps of 32 make 512, the same period used to mask sinTbl indices.
                    // The ring is therefore spaced evenly.
                    q += 32;
                }

                // The shared countdown is reduced by t once for each of the 16 particles per
                // update. Multiplying by 16 makes the ring last about the requested time.
                timeEffectCircle = time << 4;
            }

            if (typ == 8)
            {
                int xx = 0;
                int q = 0;
                for (; xx < 12; ++xx)
                {
                    rotate(scrX, scrY - r, scrX, scrY, q);
                    particles_add(rotX << 10,
                        rotY << 10,
                        (scrX << 16) | q,
                        (scrY << 16) | r, 
                        8,
                        1000,
                         img_TOKEN_FIRST+8+(NextRandom()&3),
                        0);
                    // Twelve steps of 42 cover 504 of the 512 angle units.
                    q += 42;
                }

                // Same compensation as above for the 12 particles of this ring.
                timeEffectRotate = time * 12;
            }
        }

        /// <summary>
        /// Adds one particle of the given type at a screen point. The ttl sets how many frames its
        /// animation spreads over: 1200 for type 64, 300 for type 128, and 600 otherwise.
        /// </summary>
        public void particle_addSingle(int scrX, int scrY, int img, int type)
        {
            int ttl = 600;
            switch (type)
            {
            case 64:
                ttl = 1200;
                break;
            case 128:
                ttl = 300;
                break;
            }

            particles_add(scrX << 10,
                    scrY << 10,
                    1200, 0,
                    type,
                    ttl,
                    img,
                    0);
        }
        /// <summary>
        /// Adds the hint marker. Its start point and rotation centre are both stored in fixed
        /// point, and its ttl is given directly. Adding it clears any previous marker, as described
        /// in particles_add.
        /// </summary>
        public void particles_addRotateSingle(int scrX, int scrY, int rX, int rY, int time)
        /* add at the image place of element helpful rotate particle effect */
        {
            particles_add(scrX << 10,
                scrY << 10,
                rX << 10,
                rY << 10,
                512,
                time,
                0,
                0);
        }

        /// <summary>
        /// The number of particles grows with frame time so the trail stays dense on slow frames.
        /// For example, timedelta 300 gives 1 + 2 = 3 particles. Each is placed up to a quarter of
        /// the explosion range from the point.
        /// </summary>
        public void particles_addFairyDust(int scrX, int scrY, int img)
        {
            int xx = 1 + (timedelta >> 7);
            for (int i = 0; i < xx; ++i)
            {
                particles_add((scrX + (NextRandom() % (rel_ExplodeRange >> 2)))
                    << 10,
                    (scrY + (NextRandom() % (rel_ExplodeRange >> 2)))
                    << 10,
                    (rel_ExplodeRange >> 1) - (NextRandom() % rel_ExplodeRange),
                    (rel_ExplodeRange >> 1) - (NextRandom() % rel_ExplodeRange),
                    256,
                    800,
                    img,
                    0);
            }
        }

        /// <summary>
        /// Moves one ring particle and returns the ring's countdown after subtracting this frame's
        /// t. The tag field accumulates angle in 1/256 steps. While the countdown lasts, the ttl is
        /// renewed to 1000 so the particle does not expire early.
        /// </summary>
        public int particle_rotate(int ofs, int t, int speed, int time)
        {
            if (particles[ofs + 5] <= 0)
            {
                particles[ofs + 5] = 1000;
            }
            // The speed is scaled by t and divided by 16. The modulo 131072 keeps tag >> 8 within
            // 0 to 511.
            particles[ofs + 7] += (t * speed) >> 4;
            particles[ofs + 7] %= 131072;

            // Unpacks the centre and radius from dx and dy, takes the top-of-circle point, and
            // rotates it by the start angle plus the accumulated angle.
            rotate(particles[ofs + 2] >> 16,
                (particles[ofs + 3] >> 16) - (particles[ofs + 3] & 65535),
                particles[ofs + 2] >> 16,
                particles[ofs + 3] >> 16,
                (particles[ofs + 2] & 65535) + (particles[ofs + 7] >> 8));
            particles[ofs] = rotX << 10;
            particles[ofs + 1] = rotY << 10;

            // When the shared countdown is used up, this particle dies. Later particles of the
            // same ring die too, because the value stays at or below zero.
            time -= t;
            if (time <= 0)
            {
                particles[ofs + 5] = 0;
            }

            isParticleRotation = true;
            return time;
        }

        /// <summary>
        /// Kills only type-1 gem-effect particles. Explosions and other effect particles are left
        /// alive.
        /// </summary>
        public void particles_disabledGemEffect()
        {
            for (int i = 0; i < 1000;++i )
            {
                if ( effectParticles[i*8+4] == 1)
                {
                    effectParticles[i*8+5] = 0;
                }
            }
        }

        /// <summary>
        /// Advances every live particle of the active pool by t. The ttl is reduced first, and each
        /// type then applies its own motion or ttl adjustment. isParticleRotation is cleared here
        /// and set again only by rotation particles, so afterwards it tells whether any ring is
        /// still turning.
        /// </summary>
        public void particles_update(int t)
        {
            isParticleRotation = false;
            int count = 0;
            int w = 0;

            for (count = 0; count < particles.Length; count += 8)
            {
                if (particles[count + 5] > 0)
                {
                    // A particle whose ttl drops to zero or below this frame still gets this
                    // frame's motion. It is skipped from the next call on.
                    particles[count + 5] -= t;
                    switch (particles[count + 4])
                    {
                        // While the ttl is above 1000 the explosion particle is still in its start
                        // delay and does not move. Once moving, gravity is added to its vertical
                        // speed each frame.
                        case 0:
                            if (particles[count + 5] > 1000)
                            {
                                continue;
                            }
                            particles[count] += t * particles[count + 2];
                            particles[count + 1] += t * particles[count + 3];
                            particles[count + 3] += (t * rel_Gravity) >> 4;
                            break;
                        case 2:
                            particles[count] += t * particles[count + 2];
                            particles[count + 1] += t * particles[count + 3];
                            break;
                        // Steps are capped at 80 so a long frame cannot make the particle jump.
                        case 1:
                            w = t > 80 ? 80 : t;
                            // While the dx countdown is positive, the time is refunded to the ttl
                            // and taken from the countdown instead. This holds the particle in
                            // place and keeps it invisible until the delay ends.
                            if (particles[count+2]>0)
                            {
                                particles[count + 5] += w;
                                particles[count + 2] -= w;
                            } else
                            {
                                // Picks a random direction as a sinTbl index out of 512, with the
                                // cosine a quarter turn (128) ahead. The particle is nudged by up
                                // to about a sixteenth of a tile width times w / 256.
                                pSin = ((NextRandom() % 360)<<9) / 360 & 511;
                                pCos = pSin + 128 & 511;
                                particles[count] += w * sinTbl[pCos]
                                    * tileWidth >> 12;
                                particles[count + 1] += w * sinTbl[pSin]
                                    * tileWidth >> 12;
                            }
                            break;
                        // Ring particles hand their shared countdown back and forth through
                        // particle_rotate, so every particle in the ring sees the value left by
                        // the one before it.
                        case 4:
                            timeEffectCircle = particle_rotate(
                                    count,
                                    t,
                                    1500,
                                    timeEffectCircle);
                            break;
                        case 8:
                            timeEffectRotate = particle_rotate(
                                    count,
                                    t,
                                    500,
                                    timeEffectRotate);
                            break;

                        // Limits ttl loss to between 10 and 80 per call. t was already taken off,
                        // so the ttl is adjusted by t minus the limit. For example, t = 120 gives
                        // a loss of 80, and t = 4 gives a loss of 10.
                        case 32:
                        case 128:
                            if (t > 80)
                            {
                                particles[count + 5] += t;
                                particles[count + 5] -= 80;
                            }
                            if (t < 10)
                            {
                                particles[count + 5] += t;
                                particles[count + 5] -= 10;
                            }
                            break;

                        // The hint marker spins at timedelta * 60 per update. The angle is kept
                        // below 511 * 256. Its trail position comes from rotating the stored point
                        // around the stored centre, and the stored position itself is not changed.
                        case 512:
                            particles[count+7]+= timedelta* 60;
                            particles[count+7]%= 130816;

                            rotate(particles[count]>>10,
                                   particles[count + 1]>>10,
                                particles[count + 2] >> 10,
                                particles[count + 3] >> 10,
                                particles[count + 7]>>8);

                            // The image field serves as a spawn timer because this type draws no
                            // image. A trail dot is dropped once the timer reaches 16 * 256. At
                            // timedelta 17 that is about every fifth update.
                            particles[count + 6] += timedelta * 60;
                            if (particles[count + 6] >> 8 > 15)
                            {
                                particle_addSingle(rotX+screenX,
                                    rotY + screenY,
                                    1163, 
                                    64);
                                particles[count + 6] = 0;
                            }
                            break;

                        // Fairy dust loses at most 80 ttl per call. It then sways along a sine
                        // path whose phase mixes its ttl with smoothtime. Its dx and dy set the
                        // amplitude, scaled down by 2^15.
                        case 256:
                            if (t > 80)
                            {
                                particles[count + 5] += t;
                                particles[count + 5] -= 80;
                            }

                            w = particles[count+5];

                            particles[count] += (t *
                                sinTbl[w + (smoothtime >> 2) + 128 & 511]
                                * particles[count + 2])>>15;

                            particles[count + 1] += (t *
                                sinTbl[w + (smoothtime >> 2) & 511]
                                * particles[count + 3]) >> 15;

                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Draws every live particle of the active pool, centred on its position, shifted from
        /// fixed point back to pixels. Most types pick an animation frame from how much of their
        /// ttl has elapsed. Types that store level coordinates also subtract levelX and levelY.
        /// Types without a case, such as 512, draw nothing.
        /// </summary>
        public void particles_paint()
        {
            int img = -1;
            int count = 0;
            int percent = 0;
            int x = 0;
            int y = 0;
            int ttl = 0;

            for (count = 0; count < particles.Length; count += 8)
            {
                ttl = particles[count + 5];
                if (ttl > 0)
                {
                    img = -1;
                    x = particles[count] >> 10;
                    y = particles[count + 1] >> 10;
                    switch (particles[count + 4])
                    {
                        case 0:
                            if (particles[count + 5] > 1000)
                            {
                                continue;
                            }
                            // The elapsed part of 1000 is mapped to frames 0 to 8. For example, a
                            // ttl of 400 gives 600 * 9 / 1000 = 5, so image + 5 is drawn.
                            percent = ((1000 - ttl) * 9) / 1000;
                            x -= levelX;
                            y -= levelY;
                            img = particles[count + 6] + percent;
                            break;
                        case 2:
                            percent = ((1000 - ttl) * 9) / 1000;
                            img = particles[count + 6] - percent;
                            break;
                        case 1:
                            // The gem effect stays hidden while its start countdown is running.
                            if (particles[count+2]>0)
                            {
                                continue;
                            }
                            percent = ((1500 - ttl) * 9) / 1500;
                            x -= levelX;
                            y -= levelY;
                            img = particles[count + 6] + percent;
                            break;
                        case 4:
                            // Maps life to 0 to 17 and then folds it back, so the frame runs 0 to
                            // 8 and then back down to 0. For example, a ttl of 400 gives 10, which
                            // folds to 7.
                            percent = ((1000- ttl) * 18) / 1000;
                            percent = percent >= 9 ? (18 - percent) - 1 : percent;
                            img = particles[count + 6] + percent;
                            break;

                        case 8:
                            img = particles[count + 6];
                            break;

                        case 32:
                            percent = ((600 - ttl) * 5) / 600;
                            x -= levelX;
                            y -= levelY;
                            img = particles[count + 6] - percent;
                            break;
                        case 64:
                            percent = ((1200 - ttl) * 9) / 1200;
                            img = particles[count + 6] - percent;
                            break;
                        case 128:
                            percent = ((300 - ttl) * 9) / 300;
                            x -= levelX;
                            y -= levelY;
                            img = particles[count + 6] + percent;
                            break;
                        case 256:
                            percent = ((800 - ttl) * 9) / 800;
                            img = particles[count + 6] - percent;
                            break;
                    }

                    // Only types that set an image are drawn.
                    if (img != -1)
                    {
                        gfx_drawImage(img, x, y, ANCHOR_HVCENTER, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Enters a mini-game state. Particles are always cleared and the effects pool made active
        /// first. States 5 (hidden object) and 7 (find differences) load graphics, sounds and the
        /// element table for the current level. States 1 and 3 lay out the playing window and reset
        /// the camera for those games.
        /// </summary>
        public void mg_setState(int state)
        {
            mgState = state;
            particles_clean();
            particles_setActiveParticles(effectParticles);
            switch (mgState)
            {
            // Each level uses its own graphics group, data file, background image and pair of
            // cursor images. Level values outside 0 to 3 leave these unchanged.
            case 5:
                {
                    int index;
                    index = p_options[OPT_LVL];
                    gfx_loadGroup(4);

                    sfx_loadGroup(3); // sounds of finddiferences

                    sfx_loadGroup(4);
                
                    switch (index)
                    {
                    case 0: // hisenburg
                        
                        gfx_loadGroup(5);

                        // The element table and the HUD slot table come from different ranges of
                        // the same file: 120 entries from offset 72, and 72 entries from offset 0.
                        elementPos = p_getFile_int(2,
                                72, // default pos
                                72 + 48, // default count
                                null);
                        hudPosition = p_getFile_int(2,
                                         0, // pos without elements
                                         72, // count without elements
                                         null);
                        imgIndexBg = 1191;
                        imgCursorEnv = 1197;
                        imgCursorEnvSel = 1198;
                        break;
                    case 1: // x-files
                        gfx_loadGroup(7);
                        elementPos = p_getFile_int(4,
                                72, // default pos
                                72 + 48, // default count
                                null);
                        hudPosition = p_getFile_int(4, 0, 72, null);
                        imgIndexBg = 1223;
                        imgCursorEnv = 1229;
                        imgCursorEnvSel = 1230;
                        break;
                    case 2: // shinobi
                        gfx_loadGroup(6);
                        elementPos = p_getFile_int(3,
                                72, // default pos
                                72 + 48, // default count
                                null);
                        hudPosition = p_getFile_int(3, 0, 72, null);
                        imgIndexBg = 1207;
                        imgCursorEnv = 1213;
                        imgCursorEnvSel = 1214;
                        break;
                    case 3: // brad
                        gfx_loadGroup(8);
                        elementPos = p_getFile_int(5,
                                72, // default pos
                                72 + 48, // default count
                                null);
                        hudPosition = p_getFile_int(5, 0, 72, null);
                        imgIndexBg = 1239;
                        imgCursorEnv = 1245;
                        imgCursorEnvSel = 1246 ;
                        break;
                    }

                    // In hidden-object mode the element table is also read for the four extra
                    // areas that initAreas fills in after the objects.
                    initElement(true);
                    initAreas();
                    p_playSound(22, 0, 0);
                    break;
                }
            // p_options[8] selects the difficulty: values below 8 use the easy picture set and
            // values from 8 up use the hard one. Each combination of level and difficulty has its
            // own graphics group, text group, data file, background and title text.
            case 7:
                {
                    int index;
                    index = p_options[8];
                    gfx_loadGroup(9);

                    sfx_loadGroup(3); // sounds of finddiferences
                    // switch of different search types
                    sfx_loadGroup(5); // sounds of play finddifferences
                    switch (p_options[OPT_LVL])
                    {
                    case 0: // hisenburg
                        if (index < 8) // easy
                        {
                            gfx_loadGroup(10);
                            txt_loadGroup(4);
                            elementPos = p_getFile_int(6,
                                0, // default pos
                                40, // default count
                                null);

                            imgIndexBg = 1278;
                            txtTitle = 130;
                        } else {// hard
                            gfx_loadGroup(11);
                            txt_loadGroup(5);
                            elementPos = p_getFile_int(7,
                                0, // default pos
                                40, // default count
                                null);
                            imgIndexBg = 1282;
                            txtTitle = 131;
                        }
                        break;
                    case 1: // x-files
                        if (index < 8) // easy
                        {
                            gfx_loadGroup(12);
                            txt_loadGroup(6);
                            elementPos = p_getFile_int(8,
                                0, // default pos
                                40, // default count
                                null);
                            imgIndexBg = 1286;
                            txtTitle = 132;
                        } else {// hard
                            gfx_loadGroup(13);
                            txt_loadGroup(7);
                            elementPos = p_getFile_int(9,
                                0, // default pos
                                40, // default count
                                null);
                            imgIndexBg = 1290;
                            txtTitle = 133;
                        }
                        break;
                    case 2: // shinobi
                        if (index < 8) // easy
                        {
                            gfx_loadGroup(14);
                            txt_loadGroup(8);
                            elementPos = p_getFile_int(10,
                                0, // default pos
                                40, // default count
                                null);
                            imgIndexBg = 1294;
                            txtTitle = 134;
                        } else {// hard
                            gfx_loadGroup(15);
                            txt_loadGroup(9);
                            elementPos = p_getFile_int(11,
                                0, // default pos
                                40, // default count
                                null);
                            imgIndexBg = 1298;
                            txtTitle = 135;
                        }
                        break;
                    case 3: // brad
                        if (index < 8) // easy
                        {
                            gfx_loadGroup(16);
                            txt_loadGroup(10);
                            elementPos = p_getFile_int(12,
                                0, // default pos
                                40, // default count
                                null);
                            imgIndexBg = 1302;
                            txtTitle = 136;
                        } else {// hard
                            gfx_loadGroup(17);
                            txt_loadGroup(11);
                            elementPos = p_getFile_int(13,
                                0, // default pos
                                40, // default count
                                null);
                            imgIndexBg = 1306;
                            txtTitle = 137;
                        }
                        break;
                    }

                    // Find differences reads only the objects, so the four extra element slots
                    // stay null. Lookups must stay below objectCount.
                    initElement(false);
                    p_playSound(23, 0, 0);
                    break;
                }

            // The playing states only rebuild layout and camera. The assets and tables must
            // already come from state 5 or 7.
            case 1:
            case 3:
                mg_restore();
                break;
            }
        }
        /// <summary>
        /// Frees the groups that belong to the current playing state, so it must be called while
        /// mgState is still 1 or 3. The shared sound group and the element tables are released in
        /// every state.
        /// </summary>
        public void mg_unload()
        {
            if (mgState == 1)
            {
                gfx_unloadGroup(4);
                gfx_unloadGroup(5);
                gfx_unloadGroup(6);
                gfx_unloadGroup(7);
                gfx_unloadGroup(8);
                sfx_unloadGroup(4);// unload specific game sound set
            }

            if (mgState == 3)
            {
                gfx_unloadGroup(9); // bg for finddifferences
                gfx_unloadGroup(10);
                gfx_unloadGroup(11);
                gfx_unloadGroup(12);
                gfx_unloadGroup(13);
                gfx_unloadGroup(14);
                gfx_unloadGroup(15);
                gfx_unloadGroup(16);
                gfx_unloadGroup(17);

                sfx_unloadGroup(5);// unload specific game sound set
            }

            sfx_unloadGroup(3); // sounds of finddiferences

            objElement = null;
            elementPos = null;
            hudPosition = null;
        }

        /// <summary>
        /// Appends four areas after the objects. The first two are image entries of 3 ints (image,
        /// x, y), like the objects. The last two are plain rectangles of 4 ints (x, y, width,
        /// height). For example, with 2 objects these are read from indices 7, 10, 13 and 17.
        /// </summary>
        public void initAreas()
        {
            int j = 1 + objectCount * 3;
            for (int i = objectCount; i < objectCount + 2; ++i)
            {
                objElement[i] = new Element();
                objElement[i].x = elementPos[j + 1];
                objElement[i].y = elementPos[j + 2];
                objElement[i].width = gfx_getImageWidth(elementPos[j]);
                objElement[i].height = gfx_getImageHeight(elementPos[j]);
                objElement[i].id = elementPos[j];
                objElement[i].isVisible = true;
                objElement[i].isFound = false;
                j += 3;
            }
            // The rectangles have no image, so their id keeps the Element default.
            for (int i = objectCount + 2; i < objectCount + 4; ++i)
            {
                objElement[i] = new Element();
                objElement[i].x = elementPos[j];
                objElement[i].y = elementPos[j + 1];
                objElement[i].width = elementPos[j + 2];
                objElement[i].height = elementPos[j + 3];
                objElement[i].isVisible = true;
                objElement[i].isFound = false;
                j += 4;
            }
        }
        /// <summary>
        /// elementPos[0] gives the object count, and each object then takes 3 ints: image id, x and
        /// y in background-image coordinates. Size comes from the image, and elementLeft counts the
        /// objects still to be found.
        /// </summary>
        public void initElement(bool isHidden) {
            isHiddenObject = isHidden;
            objectCount = elementPos[0];
            elementLeft = 0;
            objElement = new Element[objectCount + 4];

            int i = 0;
            for (int j = 1; i < objectCount; i++, j += 3) {
                objElement[i] = new Element();
                objElement[i].x = elementPos[(j + 1)];
                objElement[i].y = elementPos[(j + 2)];
                objElement[i].width = gfx_getImageWidth(elementPos[j]);
                objElement[i].height = gfx_getImageHeight(elementPos[j]);
                objElement[i].id = elementPos[j];
                objElement[i].isVisible = true;
                objElement[i].isFound = false;
                elementLeft ++;
            }
        }

        /// <summary>
        /// Lays out the playing window for the current game. The window is shrunk to the background
        /// image when the image is smaller. The camera and cursor limits are then derived in 8.8
        /// fixed point.
        /// </summary>
        public void mg_restoreResolution()
        /* restore all data resolutions */ 
        {
            isLandscapeMode = false;
            transX = 0;
            transY = 0;
            blinking = false;
            isBezier = false;

            // Hidden object uses one 288x396 window with a 6-pixel frame. If the background is
            // narrower, the window is centred near x = 150. For example, a 200-pixel-wide image
            // gives wndX = 150 - 100 - 6 = 44. An image 300 pixels high gives wndY = (419 - 300) /
            // 2 = 59.
            if (mgState == 1)
            {
                wndWidth = 288;
                wndHeight = 396;
                frameBrSize = 6;
                popupCatH = 0;
                popupCatV = 75;

                if (gfx_getImageWidth(imgIndexBg) >= wndWidth)
                {
                    wndX = 6;
                }
                else
                {
                    wndWidth = gfx_getImageWidth(imgIndexBg);
                    wndX = 150- (wndWidth>>1) - frameBrSize;
                }

                if (gfx_getImageHeight(imgIndexBg) >= wndHeight)
                {
                    wndY = frameBrSize;
                }
                else
                {
                    wndHeight = gfx_getImageHeight(imgIndexBg);
                    wndY = (419 - wndHeight) >> 1;
                }
            }

            // Find differences shows two copies of the picture, with the second offset by transX
            // and transY. Taps in either copy map to the same image point.
            if (mgState == 3)
            {
                frameBrSize = 21;
                if (isLandscapeMode)
                {
                    hudSize = 63;
                    border = 10;
                    wndWidth = (((300 - hudSize) - (border << 1)) - border) >> 1;
                    wndHeight = 500 - (border << 1);

                    wndWidth = wndWidth > gfx_getImageWidth(imgIndexBg) ?
                        gfx_getImageWidth(imgIndexBg) : wndWidth;

                    wndHeight = wndHeight > gfx_getImageHeight(imgIndexBg) ?
                        gfx_getImageHeight(imgIndexBg) : wndHeight;

                    border = wndWidth == gfx_getImageWidth(imgIndexBg) ?
                        ((300 - hudSize) - (wndWidth << 1)) / 3 : border;

                    wndX = ((300 - hudSize) - border) - wndWidth;
                    wndY = (500 - wndHeight) >> 1;
                    transX = -wndWidth - border;
                    transY = 0;
                    popupCatH = hudSize;
                    popupCatV = 0;
                } else
                {
                    // Portrait layout: two windows are stacked above the 63-pixel HUD. With border
                    // 6 the window is 288 wide and (500 - 63 - 12 - 6) / 2 = 209 high.
                    hudSize = 63;
                    border = 6;
                    wndWidth = 300 - (border << 1);
                    wndHeight = (((500 - hudSize) - (border << 1)) - border) >> 1;

                    wndWidth = wndWidth > gfx_getImageWidth(imgIndexBg) ?
                        gfx_getImageWidth(imgIndexBg) : wndWidth;

                    wndHeight = wndHeight > gfx_getImageHeight(imgIndexBg) ?
                        gfx_getImageHeight(imgIndexBg) : wndHeight;

                    // If the window was clamped to the image height, the border is widened to
                    // spread the spare space evenly. For example, an image 180 high gives (437 -
                    // 360) / 3 = 25.
                    border = wndHeight == gfx_getImageHeight(imgIndexBg) ?
                        ((500- hudSize) - (wndHeight << 1)) / 3 : border;

                    wndX = (300 - wndWidth) >> 1;
                    // The lower window sits just above the HUD, and the upper copy is one window
                    // height plus border higher. With height 209 and border 6, wndY is 222 and
                    // transY is -215, so the upper copy starts at y = 7.
                    wndY = ((500 - hudSize) - border) - wndHeight;
                    transX = 0;
                    transY = -wndHeight - border;
                    popupCatH = 0;
                    popupCatV = hudSize;
                }
            }

            frameBrSizeHalf = frameBrSize >> 1;
            wndCenX = wndWidth >> 1;
            wndCenY = wndHeight >> 1;
            // The camera centre is kept at least half a window from each image edge, so the window
            // never shows past the picture.
            f_cameraMaxX = (gfx_getImageWidth(imgIndexBg) - wndCenX) << 8;
            f_cameraMaxY = (gfx_getImageHeight(imgIndexBg) - wndCenY) << 8;
            f_cameraMinX = wndCenX << 8;
            f_cameraMinY = wndCenY << 8;
            f_cursorMinX = 0;
            f_cursorMaxX = (wndWidth - frameBrSize) << 8;
            f_cursorMinY = frameBrSizeHalf << 8;
            f_cursorMaxY = (wndHeight - frameBrSize) << 8;
            cameraX = gfx_getImageWidth(imgIndexBg) >> 1;
            cameraY = gfx_getImageHeight(imgIndexBg) >> 1;
            // screenX and screenY map image coordinates to screen coordinates: an image point p is
            // drawn at p + screenX.
            screenX = (wndX + wndCenX) - cameraX;
            screenY = (wndY + wndCenY) - cameraY;
        }
        /// <summary>
        /// Resets a game to its start view. The layout is rebuilt, the camera is centred on the
        /// image and clamped, and all interaction flags are cleared. Cursor and position are then
        /// derived in screen and image coordinates, and camera speeds are scaled to the tile width.
        /// </summary>
        public void mg_restore()
        {
            mg_restoreResolution();
            positionX = cameraX;
            positionY = cameraY;
            cursorX = (wndCenX - wndX) - transX + 14;
            cursorY = (wndCenY - wndY) - transY;
            cursorY = (wndCenY - wndY) - transY;
            f_cursorX = cursorX << 8;
            f_cursorY = cursorY << 8;
            f_cameraX = cameraX << 8;
            f_cameraY = cameraY << 8;
            f_cameraAccX = 0;
            f_cameraAccY = 0;
            imgCurId = 0;
            // 65536 is the "no flight running" value. setHint treats moveBezierDT >> 8 below 256
            // as a flight still in progress.
            moveBezierDT = 65536;
            isGameOver = false;
            isCursorOnRegion = false;
            isHintVisible = false;
            isWobble = false;
            dragStartX = 0;
            dragStartY = 0;
            elementIdLast = -1;
            blinktime = 0;
            for_direction = 0;

            // The clamp keeps the camera inside the limits set by mg_restoreResolution. This
            // matters when the image is smaller than twice the window.
            f_cameraX = f_cameraX < f_cameraMinX ? f_cameraMinX : f_cameraX;
            f_cameraX = f_cameraX > f_cameraMaxX ? f_cameraMaxX : f_cameraX;
            f_cameraY = f_cameraY < f_cameraMinY ? f_cameraMinY : f_cameraY;
            f_cameraY = f_cameraY > f_cameraMaxY ? f_cameraMaxY : f_cameraY;

            cameraX = f_cameraX >> 8;
            cameraY = f_cameraY >> 8;
            // The cursor is turned from window-local fixed point into screen pixels, and then into
            // image coordinates through screenX and screenY.
            cursorX = (f_cursorX >> 8) + wndX;
            cursorY = (f_cursorY >> 8) + wndY;
            screenX = (wndX + wndCenX) - cameraX;
            screenY = (wndY + wndCenY) - cameraY;
            positionX = cursorX - screenX;
            positionY = cursorY - screenY;
            f_camera_speed = (1500 * tileWidth) >> 5;
            f_camera_speed_max = (3000 * tileWidth) >> 5;
            f_camera_acceleration = (16 * tileWidth) >> 5;
        }
       
        /// <summary>
        /// Returns the first element not yet found in from to count - 1 whose rectangle strictly
        /// contains positionX and positionY in image coordinates, or -1 if there is none. A point
        /// exactly on an edge does not count.
        /// </summary>
        public int checkCollisions(int from, int count)
        /* return index of image on which cursor */
        {
            for (int i = from; i < count;i++ )
            {
                if (  (!objElement[i].isFound)
                    && (positionX > objElement[i].x)
                    && (positionX < (objElement[i].x + objElement[i].width))
                    && (positionY > objElement[i].y)
                    && (positionY < (objElement[i].y + objElement[i].height))) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Inclusive bounds test against the main window in screen pixels.
        /// </summary>
        public bool isPointInWnd(int x, int y)
        {
            if (   (x >= wndX)
                && (x <= wndX + wndWidth)
                && (y >= wndY)
                && (y <= wndY + wndHeight))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same test against the second, translated copy of the window.
        /// </summary>
        public bool isPointInWndTrans(int x, int y)
        {
            if (   (x >= wndX + transX)
                && (x <= wndX + wndWidth + transX)
                && (y >= wndY + transY)
                && (y <= wndY + wndHeight + transY))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shows a hint for the first element not yet found among the first count. The camera moves
        /// to it and an orbiting marker goes around its centre. Nothing happens if no elements are
        /// left, a hint is already showing, a flight is running, or a wobble or Bezier animation is
        /// active.
        /// </summary>
        public void setHint(int count)
        {
            debug_text("TRYING HINT TRYING HINT");
            if (elementLeft <= 0 || isHintVisible || moveBezierDT >> 8 < 256) {
                return;
            }

            if (isWobble || isBezier) {
                debug_text("HINT isWobble! HINT isBezier!");
                return;
            }

            debug_text("HINT! HINT! HINT! = " + count);
            for (int i = 0; i < count; ++i) {
                if (!objElement[i].isFound) {
                    hintX = objElement[i].x;
                    hintY = objElement[i].y;
                    hintRX = objElement[i].x + (objElement[i].width >> 1);
                    hintRY = objElement[i].y + (objElement[i].height >> 1);
                    // The camera target is the element's top-left corner in 8.8 fixed point. The
                    // camera clamp then keeps it inside the image.
                    f_cameraX = hintX << 8;
                    f_cameraY = hintY << 8;
                    break;
                }
            }
            // The marker starts at the element's corner and circles its centre. Its very long ttl
            // keeps it alive until a find hides it or another hint replaces it.
            particles_addRotateSingle(hintX,hintY,hintRX,hintRY, 3600000);
            isHintVisible = true;
        }
        /// <summary>
        /// Handles a tap in the hidden-object game. elementLeft below zero means the game is
        /// complete. Zero means all objects are found and the player must tap the final region. A
        /// positive value means the tap is tested against the objects.
        /// </summary>
        public void actionHiddenObject()
        {
            if (elementLeft < 0 || isTutorial(2))
                return;
            if (elementLeft == 0 && isTutorial(8))
                return;

            // The final tap must land on the region, which is flagged elsewhere. The burst is
            // centred on the last rectangle from initAreas, the end time is recorded, and
            // elementLeft goes to -1 to end the game.
            if (elementLeft == 0 && isCursorOnRegion)
            {
                int eX = objElement[objectCount + 3].x + (objElement[objectCount + 3].width >> 1) + screenX;
                int eY = objElement[objectCount + 3].y + (objElement[objectCount + 3].height >> 1) + screenY;
                imgCurId = 0;
                endtime = gametime;
                particle_addRadial(eX, eY, 1163);
                --elementLeft;
                p_playSound(19, 128, 1);
                return;
            }
            // A hit starts a flight of the object image to its HUD slot. Hits are ignored while
            // another flight's Bezier animation is active.
            int element = checkCollisions(0, objectCount);
            if (element != -1 && !isBezier) {
                int eX = objElement[element].x + screenX;
                int eY = objElement[element].y + screenY;
                moveBezierX1 = eX;
                moveBezierY1 = eY;
                // The control point is on the left window edge about one time in five and on the
                // right edge otherwise. This makes the flight curve differ from find to find.
                moveBezierX2 = NextRandom() % 5 == 0 ? wndX : (wndX + wndWidth);
                moveBezierY2 = wndCenY - (objElement[element].height << 1);
                // HUD slots are 3-int entries, and the first entry is skipped. For example,
                // element 0 uses hudPosition[4] and [5], shifted by 118 and 408 into screen space.
                moveBezierX3 = hudPosition[((element + 1) * 3) + 1] + 118;
                moveBezierY3 = hudPosition[((element + 1) * 3) + 2] + 408;
                elementIdLast = element;
                isHintVisible = false;
                moveBezierDT = 0;
                imgIndexBezier = objElement[element].id;
                objElement[element].isVisible = false;
                objElement[element].isFound = true;
                elementLeft--;
                p_playSound(20, 128, 1);
                // When the last object is found, the cursor changes to the region cursor and no
                // count message is shown.
                if (elementLeft == 0) {
                    imgCurId = imgCursorEnv;
                    return;
                }
                m3_initWobble(txt_stringParam(
            p_allTexts[93], elementLeft + "", 1),
                    false);
            }
        }
        /// <summary>
        /// Handles a tap in find differences. A hit flies the difference image from its spot to the
        /// same spot in the translated copy. A tap is ignored while moveBezierDT is still 0, the
        /// value set at the start of a flight.
        /// </summary>
        public void actionFindDifference()
        {
            int element = checkCollisions(0, objectCount);
            if (element != -1 && !isBezier && moveBezierDT != 0) {
                int eX = objElement[element].x + screenX;
                int eY = objElement[element].y + screenY;
                moveBezierX1 = eX;
                moveBezierY1 = eY;
                // The end point is the same image spot in the other window copy. The control point
                // at x = 300 and halfway along the offset bends the path sideways.
                moveBezierX3 = eX + transX;
                moveBezierY3 = eY + transY;
                moveBezierX2 = 300;
                moveBezierY2 = transY >> 1;
                isHintVisible = false;
                moveBezierDT = 0;
                imgIndexBezier = objElement[element].id;
                elementIdLast = element;
                elementLeft--;
                // There is no final-region step here. Finding the last difference sets elementLeft
                // to -1 at once.
                elementLeft = elementLeft == 0 ? -1 : elementLeft;
                p_playSound(20, 128, 1);
            }
        }
        /// <summary>
        /// On a pointer event, a tap on soft key 1 asks for a hint over all objects. Then the tap
        /// is passed to the handler for the current game.
        /// </summary>
        public void mg_keyReleased(int keyCode)
        {
            if (cyrerio_isKey(keyCode, CYRERIO_POINTER_DOWN))
            {
                if (cyrerio_isPointerOnSoftkey1())
                {
                    setHint(objectCount);
                }
                switch (mgState)
                {
                    case 1:
                        actionHiddenObject();
                        break;
                    case 3:
                        actionFindDifference();
                        break;
                }
            }
        }
        /// <summary>
        /// Moves the cursor to the tapped point, stored window-local in 8.8 fixed point. A tap in
        /// the translated copy has the offset removed so it lands on the same image point. A tap in
        /// either window also records the camera position as the start of a drag.
        /// </summary>
        public void mg_keyPressed(int keyCode)
        {
            if (cyrerio_isKey(keyCode, CYRERIO_POINTER_DOWN)) {
                // The main window is tested first, so a point that lies inside both windows is
                // taken as a tap on the main one.
                if (isPointInWnd(p_touchdata[p_mt_last].upx, p_touchdata[p_mt_last].upy)) {
                    f_cursorX = (p_touchdata[p_mt_last].upx - wndX) << 8;
                    f_cursorY = (p_touchdata[p_mt_last].upy - wndY) << 8;
                } else if (isPointInWndTrans(p_touchdata[p_mt_last].upx, p_touchdata[p_mt_last].upy)) {
                    f_cursorX = (p_touchdata[p_mt_last].upx - wndX - transX) << 8;
                    f_cursorY = (p_touchdata[p_mt_last].upy - wndY - transY) << 8;
                }
                if (isPointInWnd(p_touchdata[p_mt_last].upx, p_touchdata[p_mt_last].upy) ||
                        isPointInWndTrans(p_touchdata[p_mt_last].upx, p_touchdata[p_mt_last].upy)) {
                    dragStartX = cameraX;
                    dragStartY = cameraY;
                }
            }
        }
    }
}
