/*
 * Rewrites a PAK archive in place, replacing entries and appending new ones from a voices.bin
 * file. Main reads the whole PAK header into memory and parses it with PakHeader to find the entry
 * table and the chunk records. It then splits the voices.bin records into replacements for
 * existing ids and extras to append. It builds a new header with a longer table, resized chunks
 * and recomputed block-aligned offsets, then streams every entry into a ".new" file in that same
 * order. Last, the original is renamed to ".bak" and the new file takes its name.
 */
using System;
using System.Collections.Generic;
using System.IO;

class Program
{
    static int Main(string[] args)
    {
        // Each flag must be followed by a value, unknown arguments are ignored, and a repeated
        // flag keeps its last value.
        string pakPath = null, dataPath = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--pak" && i + 1 < args.Length) pakPath = args[++i];
            else if (args[i] == "--data" && i + 1 < args.Length) dataPath = args[++i];
        }
        if (pakPath == null || dataPath == null)
        {
            Console.WriteLine("usage: LBEE_VoiceMerge2 --pak VOICE0.PAK --data voices.bin");
            // Exit codes are 2 for usage or missing files, 3 for bad input format and 4 for a
            // header that does not fit its own size.
            return 2;
        }
        if (!File.Exists(pakPath)) { Console.WriteLine("pak not found: " + pakPath); return 2; }
        if (!File.Exists(dataPath)) { Console.WriteLine("data not found: " + dataPath); return 2; }

        byte[] data;
        using (var fs = File.OpenRead(pakPath))
        {
            byte[] headBuf = new byte[16];
            // The first int32 is the total header size, which must be between 64 and 16 MiB; the
            // header is then reread from position 0, so offsets into data are file offsets.
            fs.Read(headBuf, 0, 16);
            int headerSize = BitConverter.ToInt32(headBuf, 0);
            if (headerSize < 64 || headerSize > 16 * 1024 * 1024) { Console.WriteLine("bad header size"); return 3; }
            data = new byte[headerSize];
            fs.Position = 0;
            int read = 0;
            // Read may return fewer bytes than asked, so this loops; if the file ends early, the
            // rest of data stays zero.
            while (read < headerSize)
            {
                int n = fs.Read(data, read, headerSize - read);
                if (n <= 0) break;
                read += n;
            }
        }

        var hdr = new PakHeader(data);

        byte[] vb = File.ReadAllBytes(dataPath);
        // The layout is the "LBV1" magic, an int32 record count, then per record an int32 id, an
        // int32 length and that many bytes.
        if (vb.Length < 8 || vb[0] != 'L' || vb[1] != 'B' || vb[2] != 'V' || vb[3] != '1')
        {
            Console.WriteLine("bad voices.bin magic");
            return 3;
        }
        int count = BitConverter.ToInt32(vb, 4);
        var updates = new Dictionary<int, byte[]>();
        var extras = new List<byte[]>();
        int vPos = 8;
        for (int i = 0; i < count; i++)
        {
            int vid = BitConverter.ToInt32(vb, vPos); vPos += 4;
            int vlen = BitConverter.ToInt32(vb, vPos); vPos += 4;
            byte[] buf = new byte[vlen];
            Buffer.BlockCopy(vb, vPos, buf, 0, vlen);
            vPos += vlen;
            // With IdStart 1000 and FileCount 50, id 1020 replaces entry 20 while ids 999 and 1050
            // are appended; a repeated in-range id keeps its last record, while out-of-range ones
            // are appended in file order.
            if (vid >= hdr.IdStart && vid < hdr.IdStart + hdr.FileCount)
                updates[vid] = buf;
            else
                extras.Add(buf);
        }
        Console.WriteLine("replacing " + updates.Count + " entries, appending " + extras.Count + " entries");

        int newFileCount = hdr.FileCount + extras.Count;
        int blockSize = hdr.BlockSize;

        var chunkData = new List<byte[]>();
        int totalChunkRaw = 0;
        // Chunks hold per-entry data, so each grows with the entry count: type 2 goes from 100 to
        // 106 bytes for 50 to 53 entries, and the zeroed tail covers the new entries.
        for (int c = 0; c < hdr.ChunkCount; c++)
        {
            int ct = hdr.ChunkType(c);
            int co = hdr.ChunkOffset(c);
            int csOld = hdr.ChunkSize(ct, hdr.FileCount);
            int csNew = hdr.ChunkSize(ct, newFileCount);
            totalChunkRaw += csOld;
            byte[] cb = new byte[csNew];
            Buffer.BlockCopy(data, co, cb, 0, Math.Min(csOld, csNew));
            chunkData.Add(cb);
        }

        // Slack is header space after the table not used by chunk data; it is kept as spare room
        // in the new layout.
        int slackOld = hdr.HeaderSize - (int)hdr.TableEnd - totalChunkRaw;
        if (slackOld < 0) { Console.WriteLine("chunk data overruns header"); return 4; }

        long tableTail = slackOld;
        foreach (var cb in chunkData) tableTail += cb.Length;
        long newTableEnd = hdr.TableStart + 8L * newFileCount + tableTail;
        int newHeaderSize = hdr.HeaderSize;
        // The header only grows, rounded up to a whole block: a table end of 5000 with 2048-byte
        // blocks gives 6144.
        if (newTableEnd > newHeaderSize)
            newHeaderSize = (int)((newTableEnd + blockSize - 1) / blockSize * blockSize);

        byte[] header = new byte[newHeaderSize];
        // This copies the fixed fields and bit-packed chunk records; the size and count fields are
        // then overwritten.
        Buffer.BlockCopy(data, 0, header, 0, hdr.TableStart);
        WriteU32(header, 0, newHeaderSize);
        WriteU32(header, 4, newFileCount);

        // Chunks are packed right after the enlarged table, and each chunk's offset field is
        // patched at the byte position PakHeader recorded.
        long cPos = hdr.TableStart + 8L * newFileCount;
        for (int c = 0; c < chunkData.Count; c++)
        {
            WriteU32(header, hdr.ChunkOffsetPosition(c), (int)cPos);
            cPos += chunkData[c].Length;
        }

        int[] sizes = new int[newFileCount];
        long dataCursor = newHeaderSize;
        long[] offsets = new long[newFileCount];

        // Entries are laid out after the header, each taking its size rounded up to whole blocks
        // (5000 bytes with 2048-byte blocks takes 6144). The copy loop below must write them in
        // this same order.
        for (int i = 0; i < hdr.FileCount; i++)
        {
            int newSize = hdr.EntrySize(i);
            if (updates.TryGetValue(hdr.IdStart + i, out byte[] ub))
                newSize = ub.Length;
            sizes[i] = newSize;
            offsets[i] = dataCursor;
            dataCursor += (long)((newSize + blockSize - 1) / blockSize) * blockSize;
        }

        for (int e = 0; e < extras.Count; e++)
        {
            int idx = hdr.FileCount + e;
            sizes[idx] = extras[e].Length;
            offsets[idx] = dataCursor;
            dataCursor += (long)((extras[e].Length + blockSize - 1) / blockSize) * blockSize;
        }

        int chunkPos = hdr.TableStart + 8 * newFileCount;
        for (int i = 0; i < newFileCount; i++)
        {
            // Each table slot holds the offset in blocks, then the size in bytes; offsets are
            // block-aligned, so the division is exact.
            WriteU32(header, hdr.TableStart + 8 * i, (int)(offsets[i] / blockSize));
            WriteU32(header, hdr.TableStart + 8 * i + 4, sizes[i]);
        }
        // chunkPos starts where cPos started, so chunk bytes land at the offsets just patched.
        foreach (var cb in chunkData)
        {
            Buffer.BlockCopy(cb, 0, header, chunkPos, cb.Length);
            chunkPos += cb.Length;
        }

        // Output goes to a side file so the original stays whole until both renames.
        string tmpPath = pakPath + ".new";
        using (var src = File.OpenRead(pakPath))
        using (var dst = File.Create(tmpPath))
        {
            dst.Write(header, 0, header.Length);
            byte[] copyBuf = new byte[1 << 20];
            for (int i = 0; i < hdr.FileCount; i++)
            {
                int origSize = hdr.EntrySize(i);
                long start = dst.Position;
                if (updates.TryGetValue(hdr.IdStart + i, out byte[] ub))
                {
                    dst.Write(ub, 0, ub.Length);
                }
                else
                {
                    // Kept entries are copied from their old offset; if the source ends early, the
                    // copy stops and padding covers only what was written.
                    src.Position = hdr.EntryOffset(i);
                    int left = origSize;
                    while (left > 0)
                    {
                        int n = Math.Min(left, copyBuf.Length);
                        int r = src.Read(copyBuf, 0, n);
                        if (r <= 0) break;
                        dst.Write(copyBuf, 0, r);
                        left -= r;
                    }
                }
                long written = dst.Position - start;
                long padded = ((written + blockSize - 1) / blockSize) * blockSize;
                WriteZeros(dst, padded - written);
            }
            for (int e = 0; e < extras.Count; e++)
            {
                dst.Write(extras[e], 0, extras[e].Length);
                long written = extras[e].Length;
                long padded = ((written + blockSize - 1) / blockSize) * blockSize;
                WriteZeros(dst, padded - written);
            }
            // This sets the final length to the computed end of the last padded entry.
            dst.SetLength(dataCursor);
        }

        string bak = pakPath + ".bak";
        // Any earlier backup is replaced.
        if (File.Exists(bak)) File.Delete(bak);
        File.Move(pakPath, bak);
        File.Move(tmpPath, pakPath);
        Console.WriteLine("done. original backed up to: " + bak);
        return 0;
    }

    /// <summary>
    /// Writes count zero bytes in 4096-byte pieces; zero or a negative count writes nothing.
    /// </summary>
    static void WriteZeros(FileStream dst, long count)
    {
        if (count <= 0) return;
        byte[] z = new byte[4096];
        while (count > 0)
        {
            int n = (int)Math.Min(count, z.Length);
            dst.Write(z, 0, n);
            count -= n;
        }
    }

    /// <summary>
    /// Stores v little-endian, the same byte order BitConverter reads on little-endian hosts.
    /// </summary>
    static void WriteU32(byte[] b, int off, int v)
    {
        b[off + 0] = (byte)(v & 0xFF);
        b[off + 1] = (byte)((v >> 8) & 0xFF);
        b[off + 2] = (byte)((v >> 16) & 0xFF);
        b[off + 3] = (byte)((v >> 24) & 0xFF);
    }

    /// <summary>
    /// Parses the fixed fields at bytes 0 to 15 and the bit-packed chunk records from byte 32, then
    /// finds where the entry table starts.
    /// </summary>
    class PakHeader
    {
        public int HeaderSize, FileCount, IdStart, BlockSize;
        private byte[] raw;
        private List<int[]> chunks = new List<int[]>();
        private List<int> chunkOffsetPositions = new List<int>();

        public int TableStart, TableEnd;

        public PakHeader(byte[] r)
        {
            raw = r;
            HeaderSize = BitConverter.ToInt32(r, 0);
            FileCount = BitConverter.ToInt32(r, 4);
            IdStart = BitConverter.ToInt32(r, 8);
            BlockSize = BitConverter.ToInt32(r, 12);
            // pos is a byte index and bit is the next bit within that byte; byte and u32 reads
            // first skip any partly read byte. After a count byte and two single bits, each chunk
            // has an index byte, a type byte and a u32 offset.
            int pos = 32, bit = 0;
            int nchunks = ReadByte(ref pos, ref bit);
            ReadBit(ref pos, ref bit);
            SkipBit(ref pos, ref bit);
            for (int i = 0; i < Math.Max(0, nchunks); i++)
            {
                int index = ReadByte(ref pos, ref bit);
                int type = ReadByte(ref pos, ref bit);
                // This is where the u32 will start after byte alignment; Main rewrites the chunk's
                // offset there.
                int offsetPos = pos + (bit > 0 ? 1 : 0);
                int offset = ReadU32(ref pos, ref bit);
                chunks.Add(new int[] { index, type, offset });
                chunkOffsetPositions.Add(offsetPos);
            }
            // After the records the cursor is aligned to 4 bytes, one u32 is skipped, and the
            // 8-byte entry slots begin.
            if (bit > 0) { pos += 1; bit = 0; }
            while (pos % 4 != 0) pos += 1;
            ReadU32(ref pos, ref bit);
            TableStart = pos;
            TableEnd = TableStart + 8 * FileCount;
        }

        int ReadByte(ref int pos, ref int bit)
        {
            if (bit != 0) { pos += 1; bit = 0; }
            // Reading past the end gives 0 instead of throwing. Bytes come back signed, from -128
            // to 127, so a count above 127 is negative and the Math.Max above makes the loop run
            // zero times.
            if (pos >= raw.Length) return 0;
            int b = raw[pos++];
            return b < 128 ? b : b - 256;
        }

        int ReadBit(ref int pos, ref int bit)
        {
            if (pos >= raw.Length) return 0;
            // Bits are taken low bit first within each byte.
            int r = (raw[pos] >> bit) & 1;
            bit += 1;
            if (bit >= 8) { pos += 1; bit = 0; }
            return r;
        }

        void SkipBit(ref int pos, ref int bit)
        {
            if (pos >= raw.Length) return;
            bit += 1;
            if (bit >= 8) { pos += 1; bit = 0; }
        }

        int ReadU32(ref int pos, ref int bit)
        {
            if (bit != 0) { pos += 1; bit = 0; }
            if (pos + 4 > raw.Length) return 0;
            int v = BitConverter.ToInt32(raw, pos);
            pos += 4;
            return v;
        }

        public int ChunkCount { get { return chunks.Count; } }
        public int ChunkType(int c) { return chunks[c][1]; }
        public int ChunkOffset(int c) { return chunks[c][2]; }
        public int ChunkOffsetPosition(int c) { return chunkOffsetPositions[c]; }
        /// <summary>
        /// The stored block index is scaled by BlockSize in long arithmetic, so offsets past 2 GiB
        /// do not overflow.
        /// </summary>
        public long EntryOffset(int i) { return (long)BitConverter.ToInt32(raw, TableStart + 8 * i) * BlockSize; }
        public int EntrySize(int i) { return BitConverter.ToInt32(raw, TableStart + 8 * i + 4); }

        public int ChunkSize(int ctype, int count)
        {
            // Type 2 stores two bytes per entry; any other type stores one bit per entry, rounded
            // up, so 50 entries take 7 bytes.
            if (ctype == 2) return count * 2;
            return (count + 7) / 8;
        }
    }
}
