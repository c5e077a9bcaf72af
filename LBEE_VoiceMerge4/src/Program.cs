// LBEE_VoiceMerge4: append new voice ids from voices.bin to the end of VOICE0.PAK.
//
//   voices.bin  +  VOICE0.PAK  ---------------->  VOICE0.PAK'  (new ids appended after the existing ones)
//
// Header: [i32 total_header_size][i32 index_count][i32 id_start][i32 block_size]
//         chunk descriptors, padding to 4 bytes, i32 name_table_ofs, then the file table
//         {i32 block offset, i32 size} x index_count, followed by the chunk data.
//         Chunk data size depends on type: type1 -> (count+7)/8, type2 -> count*2.
using System;
using System.Collections.Generic;
using System.IO;

class Program
{
    /// <summary>
    /// Exit codes returned by Main: 2 for bad arguments or missing inputs, 3 for malformed pak or
    /// voices.bin data, 4 when chunk data does not fit the header or the new header overflows, 5
    /// for a --expect-count mismatch, 6 for a pak layout that is not handled, 7 for I/O or
    /// unexpected errors, and 8 for too little disk space.
    /// </summary>
    const int EXIT_OK = 0, EXIT_USAGE = 2, EXIT_FORMAT = 3, EXIT_HEADER = 4;
    const int EXIT_COUNT = 5, EXIT_UNSUPPORTED = 6, EXIT_IO = 7, EXIT_SPACE = 8;
    /// <summary>
    /// Size of the copy buffer used when streaming payloads: 4 &lt;&lt; 20 is 4 MiB.
    /// </summary>
    const int COPY_BUF = 4 << 20;

    static int Main(string[] args)
    {
        string pak = null, data = null;
        // A value of -1 means no --expect-count was given, and Run then skips the file-count
        // check.
        int expectCount = -1;
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            // Each option consumes the next argument as its value. An option given as the last
            // argument, with no value after it, is treated as an unknown argument.
            if (a == "--pak" && i + 1 < args.Length) pak = args[++i];
            else if (a == "--data" && i + 1 < args.Length) data = args[++i];
            else if (a == "--expect-count" && i + 1 < args.Length)
            {
                if (!int.TryParse(args[++i], out expectCount) || expectCount < 0)
                {
                    Console.Error.WriteLine("bad --expect-count value"); return EXIT_USAGE;
                }
            }
            else { Console.Error.WriteLine("unknown argument: " + a); return EXIT_USAGE; }
        }
        if (pak == null || data == null)
        {
            Console.WriteLine("usage: LBEE_VoiceMerge4.exe --pak VOICE0.PAK --data voices.bin --expect-count 41266");
            return EXIT_USAGE;
        }
        if (!File.Exists(pak)) { Console.Error.WriteLine("pak not found: " + pak); return EXIT_USAGE; }
        if (!File.Exists(data)) { Console.Error.WriteLine("data not found: " + data); return EXIT_USAGE; }

        // Run reports format problems through its return code. Exceptions that escape it,
        // including the rethrow after the temp file is deleted and verification failures, all end
        // here as EXIT_IO.
        try { return Run(pak, data, expectCount); }
        catch (UnauthorizedAccessException e)
        {
            Console.Error.WriteLine("access denied: " + e.Message); return EXIT_IO;
        }
        catch (IOException e) { Console.Error.WriteLine("I/O error: " + e.Message); return EXIT_IO; }
        catch (OutOfMemoryException e) { Console.Error.WriteLine("out of memory: " + e.Message); return EXIT_IO; }
        catch (Exception e) { Console.Error.WriteLine("error: " + e.Message); return EXIT_IO; }
    }

    class VoiceEntry
    {
        public int Id;
        public int Size;
        /// <summary>
        /// Payload bytes are not loaded into memory. Only this position is kept, and the copy phase
        /// seeks back to it.
        /// </summary>
        public long DataOffset;  // offset of payload inside voices.bin
    }

    static int Run(string pakPath, string dataPath, int expectCount)
    {
        // --- parse header (one pass through a local stream)
        byte[] rawHeader;
        long pakSize;
        // The header is read in two steps. The first 16 bytes give the total header size, and that
        // many bytes are then reread from offset 0 into rawHeader.
        using (var pakIn = new FileStream(pakPath, FileMode.Open, FileAccess.Read,
                   FileShare.Read, 65536, FileOptions.None))
        {
            pakSize = pakIn.Length;
            var lenBuf = new byte[16];
            ReadExactly(pakIn, lenBuf, 0, 16);
            int headerSize = BitConverter.ToInt32(lenBuf, 0);
            if (headerSize < 64 || headerSize > 16777216)
            {
                Console.Error.WriteLine("bad header size: " + headerSize); return EXIT_FORMAT;
            }
            if (headerSize > pakSize) { Console.Error.WriteLine("header size larger than file"); return EXIT_FORMAT; }
            rawHeader = new byte[headerSize];
            pakIn.Position = 0;
            ReadExactly(pakIn, rawHeader, 0, headerSize);
        }
        PakHeader oldH;
        try { oldH = new PakHeader(rawHeader); }
        catch (Exception e) { Console.Error.WriteLine("cannot parse pak header: " + e.Message); return EXIT_FORMAT; }

        // A nonzero name-table offset or the extra-table flag means the layout differs from the
        // one the rebuild below produces, so the pak is rejected before anything is written.
        if (oldH.NameTableOffset != 0)
        {
            Console.Error.WriteLine("unsupported: pak has a name table (only id-only voice paks are supported)");
            return EXIT_UNSUPPORTED;
        }
        if (oldH.HasExtraTable)
        {
            Console.Error.WriteLine("unsupported: pak has the 12-byte per-file extra table");
            return EXIT_UNSUPPORTED;
        }
        Console.WriteLine("pak: {0} count={1} id_start={2} block={3} header={4} chunks={5}",
            Path.GetFileName(pakPath), oldH.FileCount, oldH.IdStart, oldH.BlockSize,
            oldH.HeaderSize, oldH.ChunkCount);
        if (expectCount >= 0 && oldH.FileCount != expectCount)
        {
            Console.Error.WriteLine("file_count mismatch: expected {0}, got {1} (VOICE0.PAK is not vanilla - nothing written)",
                expectCount, oldH.FileCount);
            return EXIT_COUNT;
        }

        // --- scan voices.bin (single streaming pass, offsets only)
        var voices = new List<VoiceEntry>();
        long payloadBytes = 0;
        using (var vin = new FileStream(dataPath, FileMode.Open, FileAccess.Read,
                   FileShare.Read, 65536, FileOptions.SequentialScan))
        {
            var magic8 = new byte[8];
            ReadExactly(vin, magic8, 0, 8);
            // voices.bin starts with an 8-byte header: the four ASCII bytes LBV1, then an i32
            // entry count. Each entry is an i32 id and an i32 size, followed by size payload
            // bytes.
            if (magic8[0] != 'L' || magic8[1] != 'B' || magic8[2] != 'V' || magic8[3] != '1')
            { Console.Error.WriteLine("bad voices.bin magic (expected LBV1)"); return EXIT_FORMAT; }
            int vcount = BitConverter.ToInt32(magic8, 4);
            if (vcount <= 0 || vcount > 5000000)
            { Console.Error.WriteLine("bad voices.bin count: " + vcount); return EXIT_FORMAT; }
            var hdr = new byte[8];
            for (int i = 0; i < vcount; i++)
            {
                ReadExactly(vin, hdr, 0, 8);
                var ve = new VoiceEntry();
                ve.Id = BitConverter.ToInt32(hdr, 0);
                ve.Size = BitConverter.ToInt32(hdr, 4);
                if (ve.Size < 0) { Console.Error.WriteLine("bad voices.bin entry #" + i); return EXIT_FORMAT; }
                ve.DataOffset = vin.Position;
                // FileStream allows seeking past the end. A truncated entry therefore shows up as
                // Position exceeding Length rather than as a read error.
                if (ve.Size > 0) vin.Seek(ve.Size, SeekOrigin.Current);
                if (vin.Position > vin.Length)
                { Console.Error.WriteLine("voices.bin truncated at entry #" + i); return EXIT_FORMAT; }
                voices.Add(ve);
                payloadBytes += ve.Size;
            }
        }

        // Input order does not matter, but after sorting the ids must run without gaps or
        // duplicates from IdStart + FileCount upward. For example, with id_start 0 and 100
        // existing files, the first voice must be id 100, the next 101, and so on.
        voices.Sort(delegate (VoiceEntry a, VoiceEntry b) { return a.Id.CompareTo(b.Id); });
        long expectedId = (long)oldH.IdStart + oldH.FileCount;
        for (int i = 0; i < voices.Count; i++)
        {
            long want = expectedId + i;
            if (voices[i].Id != want)
            {
                Console.Error.WriteLine("voice id mismatch at append #{0}: expected {1}, got {2} (voices.bin must be id {1}..{3}, ascending)",
                    i, want, voices[i].Id, expectedId + voices.Count - 1);
                return EXIT_UNSUPPORTED;
            }
        }
        Console.WriteLine("voices: {0} entries, payload={1} bytes, id {2}..{3}",
            voices.Count, payloadBytes, voices[0].Id, voices[voices.Count - 1].Id);

        // --- build new chunk blocks (append one entry at the end of each chunk)
        int baseCount = oldH.FileCount;
        int newCount = baseCount + voices.Count;
        int blockSize = oldH.BlockSize;
        // Each chunk is a per-file array, so it is rebuilt at the size for newCount. The old bytes
        // are copied to the front, and bytes past oldLen start as zero in the new array.
        var chunks = new byte[oldH.ChunkCount][];
        long origChunkData = 0;
        for (int c = 0; c < oldH.ChunkCount; c++)
        {
            int idx = oldH.ChunkIndex(c);
            int ctype = oldH.ChunkType(c);
            int co = oldH.ChunkOffset(c);
            int oldLen = oldH.ChunkSize(ctype, baseCount);
            // For example, with 100 files a type-1 chunk is (100+7)/8 = 13 bytes and a type-2
            // chunk is 200 bytes. For 110 files they become 14 and 220 bytes.
            int newLen = oldH.ChunkSize(ctype, newCount);
            if (co < 0 || (long)co + oldLen > rawHeader.Length)
            { Console.Error.WriteLine("chunk " + c + " data outside header"); return EXIT_FORMAT; }
            origChunkData += oldLen;
            var nc = new byte[newLen];
            Buffer.BlockCopy(rawHeader, co, nc, 0, oldLen);
            // Type-2 chunks hold little-endian 16-bit values per file. 32767 is written as the
            // bytes 0xFF, 0x7F.
            if (ctype == 2)
            {
                // appended entries: 32767 in chunk index 1, 0 in the others
                int fillVal = (idx == 1) ? 32767 : 0;
                for (int i = baseCount; i < newCount; i++)
                {
                    nc[2 * i] = (byte)fillVal;
                    nc[2 * i + 1] = (byte)(fillVal >> 8);
                }
            }
            chunks[c] = nc;
        }

        // spareAvail counts old header bytes used by neither the file table nor chunk data. It is
        // kept as slack in the new layout.
        long spareAvail = (long)oldH.HeaderSize - oldH.TableEnd - origChunkData;
        if (spareAvail < 0) { Console.Error.WriteLine("chunk data overruns the header"); return EXIT_HEADER; }
        long spareNeed = spareAvail;
        for (int c = 0; c < chunks.Length; c++) spareNeed += chunks[c].Length;
        // Because the slack is preserved, newDataStart equals the old header size plus 8 bytes per
        // appended entry plus the chunk growth. Since voices.bin has at least one entry, the
        // header grows and is rounded up to a block multiple. Example: header 4096, table start
        // 48, 100 files, chunks 200+13 bytes, block 2048, and 10 appended voices give slack 3035.
        // newDataStart is then 48 + 880 + 3269 = 4197, which rounds up to 6144.
        long newDataStart = oldH.TableStart + 8L * newCount + spareNeed;
        int headerSizeNew = oldH.HeaderSize;
        if (newDataStart > headerSizeNew)
            headerSizeNew = (int)(((newDataStart + blockSize - 1) / blockSize) * blockSize);

        // payload layout: contiguous after the header, base entries first in table order,
        // then the appended voices
        long[] entryBlocks = new long[newCount];
        // The cursor counts blocks, not bytes. Each payload starts on a block boundary and takes
        // ceil(size/blockSize) blocks, so a 5000-byte entry with 2048-byte blocks uses 3 blocks.
        long cursor = headerSizeNew / blockSize;
        for (int i = 0; i < baseCount; i++)
        {
            int sz = oldH.EntrySize(i);
            entryBlocks[i] = cursor;
            cursor += ((long)sz + blockSize - 1) / blockSize;
        }
        for (int j = 0; j < voices.Count; j++)
        {
            entryBlocks[baseCount + j] = cursor;
            cursor += ((long)voices[j].Size + blockSize - 1) / blockSize;
        }
        // The total file length is the new header plus every block assigned by the layout loops
        // above.
        long newTotal = headerSizeNew + (cursor - headerSizeNew / blockSize) * (long)blockSize;

        // free-space guard: need payload + temp copy headroom
        try
        {
            string root = Path.GetPathRoot(Path.GetFullPath(pakPath));
            var di = new DriveInfo(root);
            // The check asks for the whole new file plus 64 MiB of headroom on the pak's drive. If
            // drive information cannot be obtained, the catch below skips the check.
            if (di.AvailableFreeSpace < newTotal + (64L << 20))
            {
                Console.Error.WriteLine("not enough free space on {0}: need {1:N0} bytes, have {2:N0} bytes",
                    root, newTotal + (64L << 20), di.AvailableFreeSpace);
                return EXIT_SPACE;
            }
        }
        catch { /* no drive info: continue */ }

        // --- build the new header (old header + appended bytes + padding)
        var newHeader = new byte[headerSizeNew];
        // Bytes before TableStart are copied as they are: the fixed fields, the chunk descriptors
        // and the name-table offset. Only the size, the count and the chunk offsets are patched
        // afterwards.
        Buffer.BlockCopy(rawHeader, 0, newHeader, 0, oldH.TableStart);
        WriteU32(newHeader, 0, headerSizeNew);
        WriteU32(newHeader, 4, newCount);
        // chunk offsets: data placed right after the new table, then remaining data contiguous
        long dataPos = oldH.TableStart + 8L * newCount;
        for (int c = 0; c < chunks.Length; c++)
        {
            // ChunkOffsetPosition is the byte position of each descriptor's offset field, recorded
            // during parsing. The chunks are laid out back to back right after the enlarged table.
            // The preserved slack ends up after the last chunk as zero bytes.
            WriteU32(newHeader, oldH.ChunkOffsetPosition(c), (int)dataPos);
            dataPos += chunks[c].Length;
        }
        int writePos = oldH.TableStart;
        for (int i = 0; i < baseCount; i++)
        {
            // Table entries store block indices, not byte offsets. Base entries keep their
            // original sizes but get the new block positions computed above.
            WriteU32(newHeader, writePos, (int)entryBlocks[i]);
            WriteU32(newHeader, writePos + 4, oldH.EntrySize(i));
            writePos += 8;
        }
        for (int j = 0; j < voices.Count; j++)
        {
            WriteU32(newHeader, writePos, (int)entryBlocks[baseCount + j]);
            WriteU32(newHeader, writePos + 4, voices[j].Size);
            writePos += 8;
        }
        for (int c = 0; c < chunks.Length; c++)
        {
            Buffer.BlockCopy(chunks[c], 0, newHeader, writePos, chunks[c].Length);
            writePos += chunks[c].Length;
        }
        // A guard that the written table and chunks never run past the header size chosen above.
        if (writePos > headerSizeNew) { Console.Error.WriteLine("internal error: header overflow"); return EXIT_HEADER; }

        // --- write the merged file: base payload copied from the pak, voices copied from voices.bin
        string tmpPath = pakPath + ".new";
        try
        {
            // Output goes to a .new file beside the pak. The original is replaced only after the
            // size and header checks pass.
            if (File.Exists(tmpPath)) File.Delete(tmpPath);
            using (var pakIn = new FileStream(pakPath, FileMode.Open, FileAccess.Read,
                       FileShare.Read, 1 << 20, FileOptions.SequentialScan))
            using (var vsrc = new FileStream(dataPath, FileMode.Open, FileAccess.Read,
                       FileShare.Read, 1 << 20, FileOptions.SequentialScan))
            using (var outp = new FileStream(tmpPath, FileMode.Create, FileAccess.Write,
                       FileShare.None, 1 << 20, FileOptions.SequentialScan))
            {
                var copyBuf = new byte[COPY_BUF];
                outp.Write(newHeader, 0, newHeader.Length);
                // base entries: stream in file-table order
                for (int i = 0; i < baseCount; i++)
                {
                    int sz = oldH.EntrySize(i);
                    // Base payloads are read from their old positions in table order, which
                    // matches the order their new block positions were assigned in. Each one is
                    // then padded with zeros to its block boundary.
                    pakIn.Position = oldH.EntryOffset(i);
                    CopyExactly(pakIn, outp, sz, copyBuf);
                    WriteZeros(outp, ((long)sz + blockSize - 1) / blockSize * blockSize - sz);
                    // Progress is printed once every 4096 base entries.
                    if ((i & 4095) == 4095) Console.WriteLine("  base {0}/{1}", i + 1, baseCount);
                }
                // appended voices in ascending id order
                for (int j = 0; j < voices.Count; j++)
                {
                    int sz = voices[j].Size;
                    vsrc.Position = voices[j].DataOffset;
                    CopyExactly(vsrc, outp, sz, copyBuf);
                    WriteZeros(outp, ((long)sz + blockSize - 1) / blockSize * blockSize - sz);
                }
                // This sets the file length to the computed total, which the sequential writes
                // above should already have reached.
                outp.SetLength(newTotal);
                outp.Flush();
            }
            var tmpInfo = new FileInfo(tmpPath);
            if (tmpInfo.Length != newTotal)
            { Console.Error.WriteLine("verify failed: size {0} != expected {1}", tmpInfo.Length, newTotal); return EXIT_IO; }
            // VerifyHeader throws IOException on any mismatch. The catch below then deletes the
            // temp file and rethrows, so Main returns EXIT_IO.
            VerifyHeader(tmpPath, newCount, headerSizeNew, oldH, voices.Count, blockSize, newTotal);
        }
        catch { TryDelete(tmpPath); throw; }

        // atomic swap: original kept as .bak
        string bakPath = pakPath + ".bak";
        try
        {
            // An existing .bak is removed first, so the backup always holds the pak as it was
            // before this run.
            if (File.Exists(bakPath)) File.Delete(bakPath);
            File.Replace(tmpPath, pakPath, bakPath, true);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("atomic replace failed (" + e.Message + "), falling back to move");
            try
            {
                if (File.Exists(bakPath)) File.Delete(bakPath);
                // The fallback is not a single step. The original is moved to .bak before the new
                // file takes its name.
                File.Move(pakPath, bakPath);
                File.Move(tmpPath, pakPath);
            }
            catch (Exception e2)
            {
                Console.Error.WriteLine("replace failed: " + e2.Message);
                TryDelete(tmpPath);
                return EXIT_IO;
            }
        }
        var finalInfo = new FileInfo(pakPath);
        Console.WriteLine("done. count={0} size={1} bytes", newCount, finalInfo.Length);
        Console.WriteLine("original (vanilla) backed up to: " + bakPath);
        return EXIT_OK;
    }

    /// <summary>
    /// The written header is reread and reparsed, then compared with the layout rules of the
    /// rebuild: unchanged fixed fields and chunk descriptors, chunks inside the header, the 32767
    /// fill in type-2 chunk index 1, and every entry inside the file.
    /// </summary>
    static void VerifyHeader(string tmpPath, int newCount, int headerSize, PakHeader oldH,
        int appended, int block, long expectedTotal)
    {
        var raw = new byte[headerSize];
        using (var tin = new FileStream(tmpPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            ReadExactly(tin, raw, 0, headerSize);
        var h = new PakHeader(raw);
        if (h.HeaderSize != headerSize || h.FileCount != newCount || h.IdStart != oldH.IdStart
            || h.BlockSize != block || h.ChunkCount != oldH.ChunkCount)
            throw new IOException("verify failed: header fields changed unexpectedly");
        for (int c = 0; c < oldH.ChunkCount; c++)
        {
            if (h.ChunkIndex(c) != oldH.ChunkIndex(c) || h.ChunkType(c) != oldH.ChunkType(c))
                throw new IOException("verify failed: chunk descriptor changed");
            int ct = h.ChunkType(c), co = h.ChunkOffset(c), cl = h.ChunkSize(ct, newCount);
            if (co < 0 || (long)co + cl > headerSize)
                throw new IOException("verify failed: chunk outside header");
            // Only the appended range, newCount - appended up to newCount, is checked. Base values
            // are copied, not generated.
            if (ct == 2 && h.ChunkIndex(c) == 1)
            {
                // appended entries must carry 32767 in chunk index 1
                for (int i = newCount - appended; i < newCount; i++)
                {
                    int v = raw[co + 2 * i] | (raw[co + 2 * i + 1] << 8);
                    if (v != 32767)
                        throw new IOException("verify failed: appended chunk1 value != 32767");
                }
            }
        }
        for (int i = 0; i < newCount; i++)
        {
            long off = h.EntryOffset(i);
            int sz = h.EntrySize(i);
            // Every entry must start after the header and have a non-negative size. A zero-size
            // entry takes no block, as in the layout pass.
            if (off < headerSize || sz < 0)
                throw new IOException("verify failed: bad entry offset/size");
            // The entry offset is the block index times the block size, as returned by
            // EntryOffset.
            if (off + sz > expectedTotal)
                throw new IOException("verify failed: entry beyond file");
        }
    }

    static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than requested, so this loops until count bytes arrive. A
    /// zero-byte read before that throws IOException.
    /// </summary>
    static void ReadExactly(Stream s, byte[] buf, int off, int count)
    {
        int got = 0;
        while (got < count)
        {
            int n = s.Read(buf, off + got, count - got);
            if (n <= 0) throw new IOException("unexpected end of file");
            got += n;
        }
    }
    /// <summary>
    /// Copies exactly count bytes from the source's current position, in pieces no larger than buf.
    /// A short source throws rather than leaving a short entry in the output.
    /// </summary>
    static void CopyExactly(Stream src, Stream dst, int count, byte[] buf)
    {
        int want = count;
        while (want > 0)
        {
            int n = src.Read(buf, 0, Math.Min(want, buf.Length));
            if (n <= 0) throw new IOException("unexpected end of file while copying payload");
            dst.Write(buf, 0, n);
            want -= n;
        }
    }
    /// <summary>
    /// Writes count zero bytes in chunks of at most 8192. A count of zero or less writes nothing,
    /// as happens for sizes that already fill whole blocks.
    /// </summary>
    static void WriteZeros(Stream dst, long count)
    {
        if (count <= 0) return;
        var z = new byte[8192];
        while (count > 0)
        {
            int n = (int)Math.Min(count, z.Length);
            dst.Write(z, 0, n);
            count -= n;
        }
    }
    /// <summary>
    /// Writes the four bytes of v least-significant first, matching the little-endian layout read
    /// by BitConverter.ToInt32 elsewhere.
    /// </summary>
    static void WriteU32(byte[] b, int off, int v)
    {
        b[off] = (byte)v; b[off + 1] = (byte)(v >> 8); b[off + 2] = (byte)(v >> 16); b[off + 3] = (byte)(v >> 24);
    }

    // ------------------------------------------------------------------ header model
    class PakHeader
    {
        /// <summary>
        /// The first four fields come from the 16 fixed bytes at offset 0. TableStart and TableEnd
        /// are byte positions of the file table inside the header.
        /// </summary>
        public int HeaderSize, FileCount, IdStart, BlockSize;
        public int TableStart, TableEnd, NameTableOffset;
        public bool HasExtraTable;
        public int ChunkCount { get { return chunkIndex.Count; } }
        /// <summary>
        /// These four lists run in parallel and are indexed by chunk number in descriptor order.
        /// </summary>
        List<int> chunkIndex = new List<int>();
        List<int> chunkType = new List<int>();
        List<int> chunkOffset = new List<int>();
        List<int> chunkOffsetPos = new List<int>();
        /// <summary>
        /// The same array passed to the constructor is kept, not a copy. EntryOffset and EntrySize
        /// read the file table directly from it.
        /// </summary>
        byte[] rawHeader;

        public PakHeader(byte[] raw)
        {
            rawHeader = raw;
            if (raw.Length < 32) throw new ArgumentException("header too small");
            HeaderSize = BitConverter.ToInt32(raw, 0);
            FileCount = BitConverter.ToInt32(raw, 4);
            IdStart = BitConverter.ToInt32(raw, 8);
            BlockSize = BitConverter.ToInt32(raw, 12);
            if (BlockSize <= 0 || BlockSize > (1 << 20)) throw new ArgumentException("implausible block size");
            if (FileCount < 0 || FileCount > 100000000) throw new ArgumentException("implausible file count");

            // Descriptor parsing starts at byte 32: a signed count byte, one flag bit, one skipped
            // bit, then per chunk an index byte, a type byte and an i32 offset. ReadByte and
            // ReadU32 move to the next whole byte when bits are pending. With two chunks, the
            // first offset field is at 36, the second at 42, the name-table offset at 48, and
            // TableStart is 52. With no chunks, TableStart is 40.
            int pos = 32, bitpos = 0;
            int n = ReadByte(raw, ref pos, ref bitpos);
            HasExtraTable = ReadBit(raw, ref pos, ref bitpos) != 0;
            SkipBit(raw, ref pos, ref bitpos);
            // A negative count byte yields no chunks instead of an error.
            for (int i = 0; i < Math.Max(0, n); i++)
            {
                int idx = ReadByte(raw, ref pos, ref bitpos);
                int t = ReadByte(raw, ref pos, ref bitpos);
                int opos = pos + (bitpos == 0 ? 0 : 1);
                int off = ReadU32(raw, ref pos, ref bitpos);
                if (t != 1 && t != 2) throw new ArgumentException("unknown chunk type " + t);
                chunkIndex.Add(idx);
                chunkType.Add(t);
                chunkOffset.Add(off);
                chunkOffsetPos.Add(opos);
            }
            // After the descriptors, the position is rounded up to the next 4-byte boundary before
            // the name-table offset is read.
            if (bitpos != 0) { pos++; bitpos = 0; }
            while ((pos & 3) != 0) pos++;
            NameTableOffset = ReadU32(raw, ref pos, ref bitpos);
            TableStart = pos;
            TableEnd = TableStart + 8 * FileCount;
            // Checking the table end here lets EntryOffset and EntrySize read any index below
            // FileCount without running past the array.
            if (TableEnd > raw.Length) throw new ArgumentException("file table beyond header");
        }

        public int ChunkIndex(int c) { return chunkIndex[c]; }
        public int ChunkType(int c) { return chunkType[c]; }
        public int ChunkOffset(int c) { return chunkOffset[c]; }
        public int ChunkOffsetPosition(int c) { return chunkOffsetPos[c]; }
        /// <summary>
        /// Stored values are block indices and are scaled to a byte offset in long arithmetic.
        /// </summary>
        public long EntryOffset(int i) { return (long)BitConverter.ToInt32(rawHeader, TableStart + 8 * i) * BlockSize; }
        public int EntrySize(int i) { return BitConverter.ToInt32(rawHeader, TableStart + 8 * i + 4); }
        /// <summary>
        /// Type 2 uses two bytes per file. Any other type is treated as a bitfield of one bit per
        /// file, rounded up to whole bytes.
        /// </summary>
        public int ChunkSize(int ctype, int count) { return ctype == 2 ? count * 2 : (count + 7) / 8; }

        static int ReadByte(byte[] b, ref int pos, ref int bitpos)
        {
            if (bitpos != 0) { pos++; bitpos = 0; }
            // Reads past the end of the buffer return 0 instead of throwing. Truncated descriptor
            // data therefore parses as zeros.
            if (pos >= b.Length) return 0;
            int v = b[pos++];
            // The byte is returned as a signed value in the range -128 to 127.
            return v < 128 ? v : v - 256;
        }
        static int ReadBit(byte[] b, ref int pos, ref int bitpos)
        {
            if (pos >= b.Length) return 0;
            // Bits are taken from the least significant end of the current byte. After the eighth
            // bit, the position moves on to the next byte.
            int v = (b[pos] >> bitpos) & 1;
            bitpos++;
            if (bitpos >= 8) { pos++; bitpos = 0; }
            return v;
        }
        static void SkipBit(byte[] b, ref int pos, ref int bitpos)
        {
            if (pos >= b.Length) return;
            bitpos++;
            if (bitpos >= 8) { pos++; bitpos = 0; }
        }
        static int ReadU32(byte[] b, ref int pos, ref int bitpos)
        {
            if (bitpos != 0) { pos++; bitpos = 0; }
            // If fewer than 4 bytes remain, 0 is returned and the position does not advance.
            if (pos + 4 > b.Length) return 0;
            int v = BitConverter.ToInt32(b, pos);
            pos += 4;
            return v;
        }
    }
}
