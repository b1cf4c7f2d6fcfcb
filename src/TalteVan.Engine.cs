/*
 * Provides the game's platform layer on XNA: reading packed asset files and length-prefixed
 * strings through ByteInput buffers, keeping records in isolated storage, building big-endian byte
 * arrays, loading localized text groups, queuing key and touch input, smoothing frame time, and
 * managing sound groups, with leaderboard and achievement answers generated locally. Text, sound
 * and key lookups index fixed sub-ranges of p_indexTable1/2/3. File readers share p_data_istream,
 * each opening, reading and releasing it in turn. Input handlers only queue events; p_runKeyEvents
 * replays them, and mrp_doTime must run once per frame to advance smoothtime and gametime.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.IO.IsolatedStorage;
using System.Collections.Generic;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;
using System.Windows;


namespace TalteVan
{
    public partial class TalteVan
    {
        /// <summary>
        /// Reads a string stored as a two-byte big-endian byte count followed by that many
        /// UTF-8-style bytes, and returns null if either the count or the whole body cannot be made
        /// available. If the two length bytes are not already between pos and limit,
        /// p_bi_fillbuf_fwd is called, and a false result turns the length into -1. The body check
        /// likewise asks for the count plus two bytes before pos moves past the prefix.
        /// </summary>
        public CyrerioString bi_getString(ByteInput bi)
        {
            CyrerioString result = "";
            int remaining = ((bi.pos + 2 > bi.limit && !p_bi_fillbuf_fwd(bi, 2)) ? (-1) : ((bi.buf[bi.pos] & 0xFF) << 8 | (bi.buf[bi.pos + 1] & 0xFF)));
            if (remaining < 0 || (bi.pos + (remaining + 2) > bi.limit && !p_bi_fillbuf_fwd(bi, remaining + 2)))
            {
                return null;
            }
            // The prefix is skipped only after the whole body is known to be buffered, which is
            // why the decoding loop below reads bi.buf without further bounds checks.
            bi.pos += 2;
            while (remaining > 0)
            {
                sbyte[] buf = bi.buf;
                int bytePos = bi.pos;
                bi.pos = bytePos + 1;
                int codePoint = buf[bytePos] & 0xFF;
                remaining--;
                // The lead byte picks the number of continuation bytes: none below 0x80, one for
                // 110xxxxx, two for 1110xxxx and three for 1111xxxx; the mask then keeps only the
                // payload bits. For the bytes C3 A9, the lead 0xC3 masked with 0x3F gives 0x03,
                // and (0x03 << 6) | 0x29 yields 0xE9.
                int extraBytes = (((codePoint & 0x80) != 0) ? (((codePoint & 0x20) == 0) ? 1 : (((codePoint & 0x10) != 0) ? 3 : 2)) : 0);
                codePoint &= 0x7F >> extraBytes;
                while (extraBytes-- > 0)
                {
                    sbyte[] buf2 = bi.buf;
                    int nextBytePos = bi.pos;
                    bi.pos = nextBytePos + 1;
                    int nextByte = buf2[nextBytePos] & 0xFF;
                    // remaining counts bytes, not characters, so each continuation byte is
                    // subtracted as well as the lead byte.
                    remaining--;
                    codePoint = (codePoint << 6) | (nextByte & 0x3F);
                }
                result = result + (char)codePoint;
            }
            return result;
        }
        /// <summary>
        /// Copies up to len bytes into arr starting at index start and returns how many were
        /// copied. Each step requests at most 4096 bytes, calling p_bi_fillbuf_fwd when they are
        /// not already buffered, then takes whatever lies between pos and limit, capped at len. The
        /// loop stops as soon as nothing is buffered, so a result smaller than len means the input
        /// ran out.
        /// </summary>
        public int bi_getBytes(ByteInput bi, sbyte[] arr, int start, int len)
        {
            int total = 0;
            while (len > 0)
            {
                int chunk = ((4096 < len) ? 4096 : len);
                if (bi.pos + chunk > bi.limit)
                {
                    p_bi_fillbuf_fwd(bi, chunk);
                }
                chunk = bi.limit - bi.pos;
                if (chunk > len)
                {
                    chunk = len;
                }
                if (chunk <= 0)
                {
                    break;
                }
                Array.Copy(bi.buf, bi.pos, arr, start + total, chunk);
                bi.pos += chunk;
                total += chunk;
                len -= chunk;
            }
            return total;
        }
        /// <summary>
        /// Closes the input if present and always returns null, so callers assign the result back
        /// to clear their reference. Because the result is always null, the pattern p_bi_free(x) ==
        /// null ? create : null used by the file readers always takes the create branch after
        /// closing any previous stream.
        /// </summary>
        public ByteInput p_bi_free(ByteInput bi)
        {
            if (bi != null)
            {
                bi = bi.close();
            }
            bi = null;
            return bi;
        }
        public void p_data_init()
        {
            p_data_istream = null;
        }
        /// <summary>
        /// Closes any reader still held in p_data_istream, such as one left open when txt_loadGroup
        /// caught an exception.
        /// </summary>
        public void p_data_free()
        {
            p_data_istream = p_bi_free(p_data_istream);
        }
        /// <summary>
        /// Opens a packaged content file through TitleContainer, seeks skip bytes in, and wraps it
        /// in a DataByteInput whose 4096-byte buffer starts empty (pos and limit both zero), so the
        /// first read has to refill it. Only a missing file becomes a null result; other exceptions
        /// from opening or seeking reach the caller.
        /// </summary>
        public ByteInput data_createFileInput(CyrerioString filename, int skip)
        {
            try
            {
                System.IO.Stream stream = TitleContainer.OpenStream(filename.toString());
                stream.Seek(skip, SeekOrigin.Begin);
                return new DataByteInput
                {
                    stream = stream,
                    buf = new sbyte[4096],
                    limit = 0,
                    pos = 0
                };
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }
        /// <summary>
        /// Writes a record as a four-byte length in BitConverter's native byte order followed by
        /// the raw bytes, with sbyte converted to byte by bit copy. OpenOrCreate does not shorten
        /// an existing file, so a shorter save can leave older bytes after the new data;
        /// cyrerio_loadData reads only as many bytes as the prefix states, so those are ignored.
        /// Returns false when isolated storage throws on opening.
        /// </summary>
        public bool cyrerio_saveData(CyrerioString rmsId, sbyte[] data)
        {
            IsolatedStorageFileStream isolatedStorageFileStream = null;
            try
            {
                isolatedStorageFileStream = IsolatedStorageFile.GetUserStoreForApplication().OpenFile(rmsId.toString(), FileMode.OpenOrCreate);
            }
            catch (IsolatedStorageException)
            {
                return false;
            }
            if (isolatedStorageFileStream != null)
            {
                byte[] bytes = BitConverter.GetBytes(data.Length);
                isolatedStorageFileStream.Write(bytes, 0, 4);
                byte[] dataBytes = new byte[data.Length];
                Buffer.BlockCopy(data, 0, dataBytes, 0, data.Length);
                isolatedStorageFileStream.Write(dataBytes, 0, data.Length);
                isolatedStorageFileStream.Close();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when the record does not exist or isolated storage throws while opening;
        /// otherwise reads the length prefix written by cyrerio_saveData and that many following
        /// bytes, reinterpreted as sbyte.
        /// </summary>
        public sbyte[] cyrerio_loadData(CyrerioString rmsId)
        {
            IsolatedStorageFileStream isolatedStorageFileStream = null;
            try
            {
                if (!IsolatedStorageFile.GetUserStoreForApplication().FileExists(rmsId.toString()))
                {
                    return null;
                }
                isolatedStorageFileStream = IsolatedStorageFile.GetUserStoreForApplication().OpenFile(rmsId.toString(), FileMode.Open);
            }
            catch (IsolatedStorageException)
            {
                return null;
            }
            if (isolatedStorageFileStream != null)
            {
                byte[] bytes = new byte[4];
                isolatedStorageFileStream.Read(bytes, 0, 4);
                int dataLength = BitConverter.ToInt32(bytes, 0);
                bytes = new byte[dataLength];
                isolatedStorageFileStream.Read(bytes, 0, dataLength);
                isolatedStorageFileStream.Close();
                sbyte[] result = new sbyte[bytes.Length];
                Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
                return result;
            }
            return null;
        }
        public void cyrerio_eraseData(CyrerioString rmsId)
        {
            IsolatedStorageFile.GetUserStoreForApplication().DeleteFile(rmsId.toString());
        }
        /// <summary>
        /// Removes the application's whole isolated store, erasing every record in it rather than a
        /// single one.
        /// </summary>
        public void p_resetRecordStore()
        {
            IsolatedStorageFile.GetUserStoreForApplication().Remove();
        }
        /// <summary>
        /// Opens filename at offset start, copies len bytes into dest beginning at index start, and
        /// closes the stream again.
        /// </summary>
        public void data_readFile(CyrerioString filename, int start, int len, sbyte[] dest)
        {
            p_data_istream = ((p_bi_free(p_data_istream) == null) ? data_createFileInput(filename, start) : null);
            bi_getBytes(p_data_istream, dest, start, len);
            p_data_istream = p_bi_free(p_data_istream);
        }
        /// <summary>
        /// Loads filesize bytes from the packaged file named "b" followed by the group number, so
        /// group 3 reads "b3", starting at filepos. A null bytetable is replaced by a new array of
        /// that size; otherwise the caller's array is filled from index 0 and must hold at least
        /// filesize bytes.
        /// </summary>
        public sbyte[] p_getFile_byte(int group, int filepos, int filesize, sbyte[] bytetable)
        {
            if (bytetable == null)
            {
                bytetable = new sbyte[filesize];
            }
            p_data_istream = ((p_bi_free(p_data_istream) == null) ? data_createFileInput("b" + group, filepos) : null);
            bi_getBytes(p_data_istream, bytetable, 0, filesize);
            p_data_istream = p_bi_free(p_data_istream);
            return bytetable;
        }
        /// <summary>
        /// Reads filesize / 4 big-endian 32-bit values from file "b" plus group at filepos; bytes
        /// beyond a multiple of four are not read, so filesize 10 yields two ints.
        /// </summary>
        public int[] p_getFile_int(int group, int filepos, int filesize, int[] inttable)
        {
            if (inttable == null)
            {
                inttable = new int[filesize >> 2];
            }
            p_data_istream = ((p_bi_free(p_data_istream) == null) ? data_createFileInput("b" + group, filepos) : null);
            for (int i = 0; i < filesize >> 2; i++)
            {
                // pos is advanced before the check, and the value is assembled from the four bytes
                // just behind it, so bytes 00 00 01 02 give 258. When the advanced pos passes
                // limit, p_bi_fillbuf_rev is called with 4, and a false result stores -1.
                inttable[i] = (((p_data_istream.pos += 4) <= p_data_istream.limit || p_bi_fillbuf_rev(p_data_istream, 4)) ? ((p_data_istream.buf[p_data_istream.pos - 4] << 24) | ((p_data_istream.buf[p_data_istream.pos - 3] & 0xFF) << 16) | ((p_data_istream.buf[p_data_istream.pos - 2] & 0xFF) << 8) | (p_data_istream.buf[p_data_istream.pos - 1] & 0xFF)) : (-1));
            }
            p_data_istream = p_bi_free(p_data_istream);
            return inttable;
        }
        public short[] p_getFile_short(int group, int filepos, int filesize, short[] shorttable)
        {
            if (shorttable == null)
            {
                shorttable = new short[filesize >> 1];
            }
            p_data_istream = ((p_bi_free(p_data_istream) == null) ? data_createFileInput("b" + group, filepos) : null);
            for (int i = 0; i < filesize >> 1; i++)
            {
                short[] table = shorttable;
                int index = i;
                // Same scheme for 16-bit values; the high byte stays signed, so bytes FF 38 give
                // (-1 << 8) | 0x38 = -200, which the cast to short keeps. A failed refill stores
                // -1.
                int value = (((p_data_istream.pos += 2) <= p_data_istream.limit || p_bi_fillbuf_rev(p_data_istream, 2)) ? ((p_data_istream.buf[p_data_istream.pos - 2] << 8) | (p_data_istream.buf[p_data_istream.pos - 1] & 0xFF)) : (-1));
                table[index] = (short)value;
            }
            p_data_istream = p_bi_free(p_data_istream);
            return shorttable;
        }
        /// <summary>
        /// Starts a new output buffer, closing any writer left from a previous array. The writer's
        /// UTF8 encoding does not affect the output, because every be_write method writes single
        /// bytes.
        /// </summary>
        public void be_newArray()
        {
            if (p_binaryWriter != null)
            {
                be_close();
            }
            p_binaryWriter = new BinaryWriter(new MemoryStream(1024), Encoding.UTF8);
        }
        /// <summary>
        /// Writes most significant byte first, so 0x01020304 becomes 01 02 03 04, the order
        /// p_getFile_int reads back.
        /// </summary>
        public void be_writeInt(int value)
        {
            p_binaryWriter.Write((byte)(value >> 24));
            p_binaryWriter.Write((byte)(value >> 16));
            p_binaryWriter.Write((byte)(value >> 8));
            p_binaryWriter.Write((byte)value);
        }
        /// <summary>
        /// Only the low 16 bits of value are written, high byte first.
        /// </summary>
        public void be_writeShort(int value)
        {
            p_binaryWriter.Write((byte)(value >> 8));
            p_binaryWriter.Write((byte)value);
        }
        public void be_writeByte(int value)
        {
            p_binaryWriter.Write((byte)value);
        }
        public void be_writeBoolean(bool value)
        {
            p_binaryWriter.Write((byte)(value ? 1 : 0));
        }
        /// <summary>
        /// Writes the layout bi_getString reads: a two-byte big-endian byte count, then each char
        /// in one to three bytes. The first loop sizes the body so the prefix can go before it, and
        /// both loops must apply the same rules or the count would not match the bytes. Character 0
        /// takes the two-byte branch and becomes C0 80, which bi_getString decodes back to 0; 'é'
        /// (0xE9) becomes C3 A9 and adds 2 to the count.
        /// </summary>
        public void be_writeString(CyrerioString str)
        {
            int charCount = str.length();
            int utf8Length = 0;
            for (int i = 0; i < charCount; i++)
            {
                char c = str.charAt(i);
                if (c >= '\u0001' && c <= '\u007f')
                {
                    utf8Length++;
                }
                else if (c > '\u07ff')
                {
                    utf8Length += 3;
                }
                else
                {
                    utf8Length += 2;
                }
            }
            be_writeShort((short)utf8Length);
            for (int j = 0; j < charCount; j++)
            {
                char c = str.charAt(j);
                if (c >= '\u0001' && c <= '\u007f')
                {
                    p_binaryWriter.Write((byte)c);
                }
                else if (c > '\u07ff')
                {
                    p_binaryWriter.Write((byte)(0xE0 | ((c >> 12) & 0xF)));
                    p_binaryWriter.Write((byte)(0x80 | ((c >> 6) & 0x3F)));
                    p_binaryWriter.Write((byte)(0x80 | (c & 0x3F)));
                }
                else
                {
                    p_binaryWriter.Write((byte)(0xC0 | ((c >> 6) & 0x1F)));
                    p_binaryWriter.Write((byte)(0x80 | (c & 0x3F)));
                }
            }
        }
        /// <summary>
        /// Closes the writer and copies the accumulated bytes out as sbyte; MemoryStream.ToArray
        /// still works on a closed stream. The writer field stays set, so the next be_newArray
        /// closes it again before replacing it.
        /// </summary>
        public sbyte[] be_getByteArray()
        {
            p_binaryWriter.Close();
            byte[] bytes = ((MemoryStream)p_binaryWriter.BaseStream).ToArray();
            sbyte[] result = new sbyte[bytes.Length];
            Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
            return result;
        }
        public void be_close()
        {
            p_binaryWriter.Close();
            p_binaryWriter.Dispose();
            p_binaryWriter = null;
        }
        /// <summary>
        /// Wraps the given array itself as the buffer, with limit at its length, so every byte is
        /// readable at once and reads take bytes directly from a.
        /// </summary>
        public ByteInput byte_array_createInput(sbyte[] a)
        {
            return new ByteInput
            {
                buf = a,
                pos = 0,
                flags = 0,
                limit = a.Length
            };
        }

        /// <summary>
        /// Stores the language in p_options[3] and reloads each of the 13 text groups that is
        /// currently loaded. A group counts as loaded when its first entry is non-null, so that
        /// entry is cleared first; otherwise txt_loadGroup would see it and skip the reload.
        /// </summary>
        public void p_changeLanguage(sbyte languageIndex)
        {
            p_options[3] = languageIndex;
            for (int i = 0; i < 13; i++)
            {
                if (p_allTexts[p_indexTable2[1076 + i]] != null)
                {
                    p_allTexts[p_indexTable2[1076 + i]] = null;
                    txt_loadGroup(i);
                }
            }
        }

        /// <summary>
        /// Upper-cases the current UI culture name and picks the first of five p_localelist entries
        /// it starts with; language 0 is used when none match.
        /// </summary>
        public void p_setPhoneLanguage()
        {
            CyrerioString locale = new CyrerioString(System.Globalization.CultureInfo.CurrentUICulture.ToString());
            debug_text("phone locale: [" + locale + "]");
            for (sbyte languageIndex = 0; languageIndex < 5; languageIndex = (sbyte)(languageIndex + 1))
            {
                if (locale.toUpperCase().startsWith(p_localelist[languageIndex]))
                {
                    p_options[3] = languageIndex;
                    return;
                }
            }
            p_options[3] = 0;
        }
        /// <summary>
        /// Group g owns text indices from p_indexTable2[1076 + g] up to but not including
        /// p_indexTable2[1077 + g], so the table holds one more bound than there are groups.
        /// </summary>
        public void txt_unloadGroup(int groupIndex)
        {
            debug_text("unload text group: " + groupIndex);
            for (int i = p_indexTable2[1076 + groupIndex]; i < p_indexTable2[1076 + (groupIndex + 1)]; i++)
            {
                p_allTexts[i] = null;
            }
        }
        /// <summary>
        /// Reads one group's strings from packaged file "l", starting at p_indexTable3[group +
        /// language * 13]; language 2 and group 4 use entry 30. A string that cannot be read is
        /// stored as null. Any exception is swallowed, keeping the entries read before it and
        /// leaving p_data_istream open until the next reader releases it.
        /// </summary>
        public void txt_loadGroup(int groupIndex)
        {
            debug_text("load text group: " + groupIndex);
            if (p_allTexts[p_indexTable2[1076 + groupIndex]] != null)
            {
                debug_text("textgroup already loaded " + groupIndex + ". not p_loading");
                return;
            }
            try
            {
                p_data_istream = ((p_bi_free(p_data_istream) == null) ? data_createFileInput("l", p_indexTable3[groupIndex + p_options[3] * 13]) : null);
                for (int i = p_indexTable2[1076 + groupIndex]; i < p_indexTable2[1076 + (groupIndex + 1)]; i++)
                {
                    p_allTexts[i] = bi_getString(p_data_istream);
                    debug_text("text[" + i + "] loaded: " + p_allTexts[i]);
                }
                p_data_istream = p_bi_free(p_data_istream);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Replaces the first occurrence of "%n" in s with p1 and returns s unchanged when the
        /// marker is absent; for "Lap %2 of 5", "3" and 2 the result is "Lap 3 of 5".
        /// </summary>
        public CyrerioString txt_stringParam(CyrerioString s, CyrerioString p1, int n)
        {
            CyrerioString marker = "%" + n;
            int index = s.indexOf(marker);
            if (index == -1)
            {
                return s;
            }
            CyrerioString result = s.substring(0, index) + p1 + s.substring(index + marker.length(), s.length());
            return result;
        }
        /// <summary>
        /// Substitutes strings[0] for %1, strings[1] for %2 and so on, one marker occurrence each,
        /// in increasing order.
        /// </summary>
        public CyrerioString txt_stringParam(CyrerioString s, CyrerioString[] strings)
        {
            for (int i = 0; i < strings.Length; i++)
            {
                s = txt_stringParam(s, strings[i], i + 1);
            }
            return s;
        }

        /// <summary>
        /// Clears the queued-event count and the held state of all 80 key slots, so queued events
        /// not yet replayed are dropped.
        /// </summary>
        public void cyrerio_resetKeys()
        {
            debug_text("cyrerio_resetKeys()");
            p_keyCounter = 0;
            for (int i = 0; i < 80; i++)
            {
                p_keys[i] = false;
            }
        }
        /// <summary>
        /// Accepts key codes from -10 to 69 and stores them shifted by 10 into slots 0 to 79, so
        /// code -5 is queued as slot 5; anything else, or any key while p_inDisabledOrientation is
        /// set, is ignored. The queue holds at most 19 events: once it is full, cyrerio_resetKeys
        /// drops the queue and all held keys before this event is stored as the first entry.
        /// </summary>
        public void keyPressed(int keyCode)
        {
            if (p_inDisabledOrientation || keyCode + 10 >= 80 | (keyCode < -10))
            {
                return;
            }
            p_newKeyEvent = true;
            if (p_keyCounter >= 19)
            {
                cyrerio_resetKeys();
            }
            keyCode += 10;
            p_keyBuffer[p_keyCounter] = keyCode;
            p_keyTypeBuffer[p_keyCounter] = true;
            p_keyCounter++;
        }
        /// <summary>
        /// Same checks and queue as keyPressed, but p_keyTypeBuffer marks the entry as a release.
        /// </summary>
        public void keyReleased(int keyCode)
        {
            if (p_inDisabledOrientation || keyCode + 10 >= 80 | (keyCode < -10))
            {
                return;
            }
            p_newKeyEvent = true;
            if (p_keyCounter >= 19)
            {
                cyrerio_resetKeys();
            }
            keyCode += 10;
            p_keyBuffer[p_keyCounter] = keyCode;
            p_keyTypeBuffer[p_keyCounter] = false;
            p_keyCounter++;
        }
        /// <summary>
        /// Replays queued events in arrival order. A press marks the slot held and goes to the menu
        /// or game handler, unless p_tb_inputHandleFlags is non-zero and p_tb_keyPressed returns
        /// true for it. A release reaches a handler only if the slot was held, so a release without
        /// a prior press is dropped, and releases never pass through p_tb_keyPressed. The queue is
        /// emptied afterwards.
        /// </summary>
        public void p_runKeyEvents()
        {
            for (int i = 0; i < p_keyCounter; i++)
            {
                int key = p_keyBuffer[i];
                if (p_keyTypeBuffer[i])
                {
                    p_keys[key] = true;
                    if (p_tb_inputHandleFlags == 0 || (p_tb_inputHandleFlags != 0 && !p_tb_keyPressed(key)))
                    {
                        if (!p_gameDisplay)
                        {
                            menu_keyPressed(key);
                        }
                        else
                        {
                            game_keyPressed(key);
                        }
                    }
                    continue;
                }
                if (p_keys[key])
                {
                    p_keys[key] = false;
                    if (!p_gameDisplay)
                    {
                        menu_keyReleased(key);
                    }
                    else
                    {
                        game_keyReleased(key);
                    }
                }
            }
            p_keyCounter = 0;
        }
        /// <summary>
        /// A value below 65536 is a single slot index, valid only below 80. Larger values pack a
        /// list: the high 16 bits give a count and the low 16 bits an offset into p_indexTable2,
        /// and the result is true if any listed slot below 80 is held. For 0x00020100 it checks
        /// p_indexTable2[256] and p_indexTable2[257].
        /// </summary>
        public bool cyrerio_isKey(int gameKeyCode)
        {
            if (gameKeyCode < 65536)
            {
                if (gameKeyCode < 80)
                {
                    return p_keys[gameKeyCode];
                }
                debug_text("ERROR cyrerio_isKey(int gameKeyCode) out of bounds");
            }
            else
            {
                for (int i = 0; i < gameKeyCode >> 16; i++)
                {
                    int key = p_indexTable2[(gameKeyCode & 0xFFFF) + i];
                    if (key < 80 && p_keys[key])
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Uses the same packing, but compares one event's slot index with the single value or each
        /// listed entry instead of reading held state.
        /// </summary>
        public bool cyrerio_isKey(int keyCode, int gameKeyCode)
        {
            if (gameKeyCode < 65536)
            {
                return keyCode == gameKeyCode;
            }
            for (int i = 0; i < gameKeyCode >> 16; i++)
            {
                if (p_indexTable2[(gameKeyCode & 0xFFFF) + i] == keyCode)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The other touch methods scan only slots 1 to 8, so 0 in p_mt_first, p_mt_secondary,
        /// p_mt_last and p_mt_last_if_down means no touch. State 0 is free, 1 held and 2 released;
        /// all nine slots return to state 0 with every field -1.
        /// </summary>
        public void mrp_multitouch_reset()
        {
            p_mt_first = 0;
            p_mt_secondary = 0;
            p_mt_last = 0;
            p_mt_last_if_down = 0;
            p_mt_count = 0;
            for (int i = 0; i <= 8; i++)
            {
                p_touchdata[i].dnt = (p_touchdata[i].upt = (p_touchdata[i].dnx = (p_touchdata[i].dny = (p_touchdata[i].upx = (p_touchdata[i].upy = (p_touchdata[i].tid = -1))))));
                p_touchdata[i].state = 0;
            }
        }
        /// <summary>
        /// Later calls return early; until this has run, the move, create and release methods
        /// ignore all input.
        /// </summary>
        public void mrp_multitouch_init()
        {
            if (p_multitouch_initialized)
            {
                return;
            }
            p_touchdata = new EmergeTouch[9];
            for (int i = 0; i <= 8; i++)
            {
                p_touchdata[i] = new EmergeTouch();
            }
            mrp_multitouch_reset();
            p_multitouch_initialized = true;
            debug_text("MultiTouch Initialized!");
        }
        /// <summary>
        /// Updates the latest position and time of the held slot with this id, keeping its down
        /// values; a move for an id with no held slot is treated as a new touch.
        /// </summary>
        public void mrp_multitouch_move(int tid, long time, int x, int y)
        {
            if (!p_multitouch_initialized)
            {
                return;
            }
            for (int i = 1; i <= 8; i++)
            {
                if (p_touchdata[i].state == 1 && p_touchdata[i].tid == tid)
                {
                    p_touchdata[i].upx = x;
                    p_touchdata[i].upy = y;
                    p_touchdata[i].upt = time;
                    return;
                }
            }
            mrp_multitouch_create(tid, time, x, y);
        }
        /// <summary>
        /// Frees released slots not remembered as first, secondary or last, releases any slot still
        /// held under the same id, and takes the lowest free slot. The only held touch becomes
        /// p_mt_first; a later one becomes p_mt_secondary while the first is still held. Each new
        /// touch becomes p_mt_last and queues a press of key 47, which lands in slot 57. With no
        /// free slot the touch is dropped without any event.
        /// </summary>
        public void mrp_multitouch_create(int tid, long time, int x, int y)
        {
            if (!p_multitouch_initialized)
            {
                return;
            }
            for (int i = 1; i <= 8; i++)
            {
                if (p_touchdata[i].state == 2 && i != p_mt_first && i != p_mt_secondary && i != p_mt_last)
                {
                    p_touchdata[i].state = 0;
                    p_touchdata[i].tid = -1;
                }
            }
            mrp_multitouch_release(tid, time);
            for (int i = 1; i <= 8; i++)
            {
                if (p_touchdata[i].state == 0)
                {
                    p_touchdata[i].state = 1;
                    p_touchdata[i].dnx = (p_touchdata[i].upx = x);
                    p_touchdata[i].dny = (p_touchdata[i].upy = y);
                    p_touchdata[i].dnt = (p_touchdata[i].upt = time);
                    p_touchdata[i].tid = tid;
                    p_mt_count = 0;
                    for (int j = 1; j <= 8; j++)
                    {
                        if (p_touchdata[j].state == 1)
                        {
                            p_mt_count++;
                        }
                    }
                    p_mt_last = (p_mt_last_if_down = i);
                    if (p_mt_count == 1)
                    {
                        p_mt_first = i;
                    }
                    else if (p_touchdata[p_mt_first].state == 1)
                    {
                        p_mt_secondary = i;
                    }
                    mrp_keyPressed(47);
                    break;
                }
            }
        }
        /// <summary>
        /// Marks each held slot with this id as released, keeping its coordinates until a later
        /// create frees the slot, and queues a release of key 47 for each. p_mt_last_if_down is
        /// cleared when the released slot is p_mt_last. The held count is then recomputed.
        /// </summary>
        public void mrp_multitouch_release(int tid, long time)
        {
            if (!p_multitouch_initialized)
            {
                return;
            }
            for (int i = 1; i <= 8; i++)
            {
                if (p_touchdata[i].tid == tid && p_touchdata[i].state == 1)
                {
                    p_touchdata[i].state = 2;
                    p_touchdata[i].upt = time;
                    if (i == p_mt_last)
                    {
                        p_mt_last_if_down = 0;
                    }
                    mrp_keyReleased(47);
                }
            }
            p_mt_count = 0;
            for (int i = 1; i <= 8; i++)
            {
                if (p_touchdata[i].state == 1)
                {
                    p_mt_count++;
                }
            }
        }
        public void p_print_touches()
        {
        }


        public void debug_text(CyrerioString s)
        {
        }
        /// <summary>
        /// Shifts as unsigned so zeros fill from the left: unsigned_shr(-1, 28) is 15, where -1
        /// &gt;&gt; 28 would stay -1.
        /// </summary>
        public int unsigned_shr(int a, int b)
        {
            return (int)((uint)a >> b);
        }
        public void System_gc()
        {
            GC.Collect();
        }
        /// <summary>
        /// DateTime ticks are 100 ns, so dividing the difference by 10000 gives milliseconds since
        /// p_startTimeMS.
        /// </summary>
        public int p_xna_getCurrentMS()
        {
            return (int)((DateTime.Now.Ticks - p_startTimeMS) / 10000);
        }
        /// <summary>
        /// Whole seconds since p_Jan1970 in UTC, with the fraction dropped by the int cast.
        /// </summary>
        public int p_xna_getCalendarTime()
        {
            DateTime dateTime = DateTime.UtcNow;
            TimeSpan timeSpan = dateTime - p_Jan1970;
            return (int)(timeSpan.TotalMilliseconds / 1000);
        }
        /// <summary>
        /// Skips non-positive durations and returns when option slot 1 is zero; any exception from
        /// the vibration controller is ignored.
        /// </summary>
        public void cyrerio_vibrate(int a)
        {
            if (a <= 0)
            {
                return;
            }
            if (p_options[1] == 0)
            {
                return;
            }
            try
            {
                Microsoft.Devices.VibrateController.Default.Start(TimeSpan.FromMilliseconds(Convert.ToDouble(a)));
            }
            catch (Exception)
            {
            }
        }

        public void cyrerio_forcedPaint()
        {
        }

        public void cyrerio_setSoftkeyText1(CyrerioString s)
        {
        }

        public void cyrerio_setSoftkeyText2(CyrerioString s)
        {
        }

        public void mrp_keyPressed(int key)
        {
            keyPressed(key);
        }

        public void mrp_keyReleased(int key)
        {
            keyReleased(key);
        }

        public bool mrp_beginPaint()
        {
            return false;
        }

        public void mrp_endPaint()
        {
        }

        public void mrp_blitScreen()
        {
        }
        public bool mrp_eventCallback(TalteVan taltevan)
        {
            return true;
        }
        public void p_str_preinit()
        {
        }
        public void p_data_preinit()
        {
        }
        public void p_gfx_preinit()
        {
        }
        public void p_txt_preinit()
        {
        }
        public void p_gfx_free()
        {
        }
        public void p_txt_free()
        {
        }
        public void p_gfx_init()
        {
        }
        /// <summary>
        /// Takes the current millisecond count as the zero point for p_realtime and smoothtime and
        /// resets all derived times.
        /// </summary>
        public void mrp_initTime()
        {
            p_starttime = p_xna_getCurrentMS();
            smoothtime = 0;
            p_realtime = 0;
            p_lasttime = 0;
            cyrerio_resetTime();
        }
        /// <summary>
        /// smoothtime is set to the real elapsed time rather than 0, so the next mrp_doTime sees no
        /// jump; the four-entry frame buffer empties and gametime restarts at 0.
        /// </summary>
        public void cyrerio_resetTime()
        {
            frameNum = 0;
            p_timebufferlen = 0;
            timedelta = 0;
            gametime = 0;
            gametimePaused = false;
            smoothtime = p_xna_getCurrentMS() - p_starttime;
            for (int i = 0; i < 4; i++)
            {
                p_timebuffer[i] = 0;
            }
            cursorBlink = true;
            p_lastCursorBlink = 0;
        }
        /// <summary>
        /// Advances the clock once per frame. p_timebuffer keeps the last four real times and
        /// p_mspf is their average spacing: 72, 88, 104, 120 gives (120 - 72) / 3 = 16. smoothtime
        /// moves forward by that average, then a quarter of the remaining gap to real time: from
        /// 100 with real time 120 it becomes 116, then 116 + (4 &gt;&gt; 2) = 117, so timedelta is
        /// 17.
        /// </summary>
        public void mrp_doTime()
        {
            frameNum++;
            p_lasttime = smoothtime;
            p_realtime = p_xna_getCurrentMS() - p_starttime;
            int delta = p_realtime - p_lasttime;
            for (int i = 0; i < 3; i++)
            {
                p_timebuffer[i] = p_timebuffer[i + 1];
            }
            p_timebuffer[3] = p_realtime;
            if (p_timebufferlen < 4)
            {
                p_timebufferlen++;
            }
            if (p_timebufferlen > 1)
            {
                p_mspf = (p_realtime - p_timebuffer[4 - p_timebufferlen]) / (p_timebufferlen - 1);
            }
            else
            {
                p_mspf = 0;
            }
            timedelta = smoothtime;
            smoothtime += p_mspf;
            // The shift binds looser than the subtraction, so this adds (p_realtime - smoothtime)
            // >> 2; the arithmetic shift rounds a negative gap downward, turning -3 into -1.
            smoothtime += p_realtime - smoothtime >> 2;
            timedelta = smoothtime - timedelta;
            // delta compares real time with the previous smoothtime; when they differ by more than
            // one second, the frame step is fixed at 10 ms.
            if (delta < -1000 || delta > 1000)
            {
                timedelta = 10;
            }
            if (timedelta < 0)
            {
                timedelta = 0;
            }
            // gametime grows only while the game display is shown and not paused, so menu time is
            // not counted.
            if (p_gameDisplay && !gametimePaused)
            {
                gametime += timedelta;
            }
            // cursorBlink flips once more than 300 ms of smoothed time have passed since the last
            // flip.
            if (smoothtime - p_lastCursorBlink > 300)
            {
                cursorBlink = !cursorBlink;
                p_lastCursorBlink = smoothtime;
            }
        }
        public void p_sfx_preinit()
        {
            p_xna_sfx_mediaPlayer_inUse = false;
            p_soundGroupLoaded = new bool[6];
        }
        public void p_sfx_free()
        {
            p_soundGroupLoaded = null;
        }
        /// <summary>
        /// p_indexTable2[1124 + g] gives the group's first sound, [1118 + g] its count, and
        /// p_indexTable3[65 + first] its byte offset in packaged file "s". Per sound,
        /// p_indexTable1[3100 + i] is the type (0 is skipped without moving the offset),
        /// p_indexTable2[1130 + i] the p_soundEffects slot and p_indexTable3[113 + i] the size.
        /// Types 3 and 19 build a Sound on the one shared stream from offset to offset plus size;
        /// other types are logged but still advance the offset so later sounds line up.
        /// </summary>
        public void sfx_loadGroup(int groupIndex)
        {
            int firstSound = p_indexTable2[1124 + groupIndex];
            int soundCount = p_indexTable2[1118 + groupIndex];
            int offset = p_indexTable3[65 + firstSound];
            if (p_soundGroupLoaded[groupIndex])
            {
                debug_text("soundgroup already loaded");
                return;
            }
            p_soundGroupLoaded[groupIndex] = true;
            System.IO.Stream stream = TitleContainer.OpenStream("s");
            for (int i = firstSound; i < firstSound + soundCount; i++)
            {
                cyrerio_loading(3, i);
                int soundType = p_indexTable1[3100 + i];
                if (soundType != 0)
                {
                    int realIndex = p_indexTable2[1130 + i];
                    int soundSize = p_indexTable3[113 + i];
                    if (soundType == 19 || soundType == 3)
                    {
                        p_soundEffects[realIndex] = new Sound(stream, offset, offset + soundSize, soundType);
                    }
                    else
                    {
                        debug_text("Unsupported sound type=" + soundType);
                    }
                    offset += soundSize;
                }
            }
            
        }
        /// <summary>
        /// Closes and clears the slot of each sound in the group when it is marked loaded; the flag
        /// is cleared in every case, so the group can be loaded again.
        /// </summary>
        public void sfx_unloadGroup(int groupIndex)
        {
            int firstSound = p_indexTable2[1124 + groupIndex];
            int soundCount = p_indexTable2[1118 + groupIndex];
            int value = p_indexTable3[65 + firstSound];
            if (p_soundGroupLoaded[groupIndex])
            {
                for (int i = firstSound; i < firstSound + soundCount; i++)
                {
                    if (p_indexTable1[3100 + i] != 0)
                    {
                        int realIndex = p_indexTable2[1130 + i];
                        if (p_soundEffects[realIndex] != null)
                        {
                            p_soundEffects[realIndex].Close();
                            p_soundEffects[realIndex] = null;
                        }
                    }
                }
            }
            p_soundGroupLoaded[groupIndex] = false;
        }

        /// <summary>
        /// Plays nothing when OPT_ENABLE_MUSIC is zero or the sound's type is 0. While
        /// p_xna_sfx_mediaPlayer_inUse is set, sounds stay silent until MediaPlayer.GameHasControl
        /// is true, which also clears the flag. priority appears only in the log line; loopCount
        /// goes to Sound.Play.
        /// </summary>
        public void p_playSound(int index, int priority, int loopCount)
        {
            if (p_options[OPT_ENABLE_MUSIC] == 0 || p_indexTable1[3100 + index] == 0)
            {
                return;
            }
            if (p_xna_sfx_mediaPlayer_inUse)
            {
                if (!MediaPlayer.GameHasControl)
                {
                    return;
                }
                p_xna_sfx_mediaPlayer_inUse = false;
            }
            int realIndex = p_indexTable2[1130 + index];
            int soundType = p_indexTable1[3100 + index];
            debug_text("sfx_playExt " + index + ", " + priority + ", " + loopCount + " type=" + soundType + " realindex=" + realIndex);
            if (p_soundEffects[realIndex] != null)
            {
                p_soundEffects[realIndex].Play(loopCount);
            }
            else
            {
                debug_text("Error: Sound not loaded == sfx_playExt " + index);
            }
        }
        /// <summary>
        /// A type of 0 means the sound has no slot, so the lookup is skipped.
        /// </summary>
        public void sfx_stop(int index)
        {
            debug_text("sfx_stop " + index);
            if (p_indexTable1[3100 + index] == 0)
            {
                return;
            }
            int realIndex = p_indexTable2[1130 + index];
            if (p_soundEffects[realIndex] != null)
            {
                p_soundEffects[realIndex].Stop();
            }
        }
        /// <summary>
        /// Returns 0 when the sound's slot holds no loaded Sound.
        /// </summary>
        public int sfx_getPlayLength(int index)
        {
            int realIndex = p_indexTable2[1130 + index];
            if (p_soundEffects[realIndex] != null)
            {
                return p_soundEffects[realIndex].Length();
            }
            return 0;
        }
        /// <summary>
        /// Calls Logic on every loaded sound in the 24 slots.
        /// </summary>
        public void p_sfx_logic()
        {
            for (int i = 0; i < 24; i++)
            {
                if (p_soundEffects[i] != null)
                {
                    p_soundEffects[i].Logic();
                }
            }
        }
        public void sfx_stopAll()
        {
            debug_text("sfx_stopAll");
            for (int i = 0; i < 24; i++)
            {
                if (p_soundEffects[i] != null)
                {
                    p_soundEffects[i].Stop();
                }
            }
        }

        /// <summary>
        /// isOn is narrowed to sbyte; p_playSound and sfx_unpauseAll only test it against zero.
        /// </summary>
        public void sfx_setOptionSound(int isOn)
        {
            p_options[OPT_ENABLE_MUSIC] = (sbyte)isOn;
        }

        public void sfx_pauseAll()
        {
            debug_text("sfx_pauseAll");
            for (int i = 0; i < 24; i++)
            {
                if (p_soundEffects[i] != null)
                {
                    p_soundEffects[i].Pause();
                }
            }
        }

        /// <summary>
        /// Resumes loaded sounds only while OPT_ENABLE_MUSIC is non-zero and
        /// p_xna_sfx_mediaPlayer_inUse is clear; unlike p_playSound this does not clear that flag.
        /// </summary>
        public void sfx_unpauseAll()
        {
            debug_text("sfx_unpauseAll");
            if (p_options[OPT_ENABLE_MUSIC] == 0)
            {
                return;
            }
            bool gameHasControl = MediaPlayer.GameHasControl;
            if (p_xna_sfx_mediaPlayer_inUse)
            {
                return;
            }
            for (int i = 0; i < 24; i++)
            {
                if (p_soundEffects[i] != null)
                {
                    p_soundEffects[i].Resume();
                }
            }
        }

        /// <summary>
        /// Sets the codes the leaderboard calls take: 0 for all-time scope and score values, 1 for
        /// recent scope and time values.
        /// </summary>
        public void p_xbla_preinit()
        {
            XBLA_LEADERBOARD_TIMESCOPE_ALL_TIME = 0;
            XBLA_LEADERBOARD_TIMESCOPE_RECENT = 1;
            XBLA_LEADERBOARD_VALUETYPE_SCORE = 0;
            XBLA_LEADERBOARD_VALUETYPE_TIME = 1;
        }
        public CyrerioString xbla_getPlayerId()
        {
            return "";
        }
        /// <summary>
        /// Builds the board locally: a pivot request starts the page at entry 67, otherwise at
        /// startingPage, and the page size and load time are saved for paging and isReady. Returns
        /// 0 in every case.
        /// </summary>
        public int xbla_leaderboard_load(int leaderboardId, bool pivotGamer, int startingPage, int numScoresPerPage, int timeScope, int valueType)
        {
            if(pivotGamer)
                p_xbla_stub_pageStart=67;
            else
                p_xbla_stub_pageStart=startingPage;
            p_xbla_stub_pageSize=numScoresPerPage;
            p_xbla_stub_loadStartTime=smoothtime;
            return 0;
        }
        public bool xbla_leaderboard_isReady(int leaderboardId)
        {
            //  just wait at least 2 seconds, to mimic loading delay...
            return (smoothtime-p_xbla_stub_loadStartTime>2000);
        }
        public int xbla_leaderboard_getError(int leaderboardId)
        {
            //  no error
            return 0;
        }
        public bool xbla_leaderboard_CanPageUp(int leaderboardId)
        {
            return p_xbla_stub_pageStart>0;
        }
        public bool xbla_leaderboard_CanPageDown(int leaderboardId)
        {
            //  always say yes. there aren't really this many scores to fill the board
            //  so we'll just leave blanks at the end of the list
            return true;
        }
        /// <summary>
        /// Moves back one page and restarts the two-second wait; the start can drop below zero,
        /// such as from 7 with size 10 to -3, which getSize then shrinks to 7 rows.
        /// </summary>
        public bool xbla_leaderboard_PageUp(int leaderboardId)
        {
            p_xbla_stub_loadStartTime=smoothtime;
            if(p_xbla_stub_pageStart>0)
                p_xbla_stub_pageStart-=p_xbla_stub_pageSize;
            return true;
        }
        /// <summary>
        /// Moves forward one page with no upper bound and restarts the two-second wait.
        /// </summary>
        public bool xbla_leaderboard_PageDown(int leaderboardId)
        {
            p_xbla_stub_loadStartTime=smoothtime;
            p_xbla_stub_pageStart+=p_xbla_stub_pageSize;
            return true;
        }
        public void xbla_leaderboard_reportScore(int leaderboardId, int valueType, long value)
        {
            //  just discard the value, we want to preserve the dummy board list.
        }
        public CyrerioString xbla_leaderboard_getAlias(int leaderboardId, int index)
        {
            //  always return a generic alias.
            return "The Dude";
        }
        /// <summary>
        /// Scores fall by 300 per rank from 92700 at the top; with start 20 and index 2 the row is
        /// rank 23 with 92700 - 22 * 300 = 86100. A start at or below zero counts from the top.
        /// </summary>
        public int xbla_leaderboard_getScore(int leaderboardId, int index)
        {
            //  return a decreasing list
            if (p_xbla_stub_pageStart <= 0)
                return 92700-index*300;
            return 92700-(p_xbla_stub_pageStart+index)*300;
        }
        public int xbla_leaderboard_getRank(int leaderboardId, int index)
        {
            //  return rank as the current rank of the item
            if(p_xbla_stub_pageStart<=0)
                return index+1;
            return p_xbla_stub_pageStart+index+1;
        }
        /// <summary>
        /// With a negative start only size plus start rows remain, so a page that would reach
        /// before the top shows rank 1 first, as getRank numbers it.
        /// </summary>
        public int xbla_leaderboard_getSize(int leaderboardId)
        {
            //  return the current board size.
            if (p_xbla_stub_pageStart < 0)
                return p_xbla_stub_pageSize+p_xbla_stub_pageStart;
            return p_xbla_stub_pageSize;
        }
        public void xbla_AwardAchievement(CyrerioString achievementName)
        {

        }
        /// <summary>
        /// Achievements are never reported ready, and the achievement queries below answer with
        /// empty strings, false or 0.
        /// </summary>
        public bool xbla_achievments_isReady()
        {
            return false;
        }
        public int xbla_achievements_getNumber()
        {
            // won't matter if we say zero
            return 0;
        }
        public CyrerioString xbla_achievements_getId(int index)
        {
            // won't matter if we say blank
            return "";
        }
        public bool xbla_achievement_isHidden(CyrerioString achievementName)
        {
            // say no, achievements aren't hidden
            return false;
        }
        public CyrerioString xbla_achievement_getDateEarned(CyrerioString achievementKey)
        {
            return "";
        }
        public CyrerioString xbla_achievement_getName(CyrerioString achievementKey)
        {
            return "";
        }
        public CyrerioString xbla_achievement_getDescription(CyrerioString achievementKey)
        {
            return "";
        }
        public CyrerioString xbla_achievement_getHowToEarn(CyrerioString achievementKey)
        {
            return "";
        }
        public bool xbla_achievement_isCompleted(CyrerioString achievementName)
        {
            // say no, no accomplishments unlocked...
            return false;
        }
        public int xbla_achievement_GetMaxGamerScore()
        {
            // no achievements, so worth nothing
            return 0;
        }
        public int xbla_achievement_GetEarnedGamerScore()
        {
            // no achievements won, so worth nothing
            return 0;
        }

        public void p_xbla_HandleUpdateRequired()
        {
        }
        public void p_ShowUpdateAvailableDialog()
        {
        }

        public bool p_isUpdateAvailable()
        {
            return false;
        }

    }
}
