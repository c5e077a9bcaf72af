// Test helpers: a PAK writer and reader after the format in LBEE_VoiceMerge4's header comment and its
// PakHeader, a voices.bin writer, and a runner that starts the built exes from out/ with mono.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// One entry of the chunk list at offset 32: an index byte, a type byte and the bytes it points to.
/// Read sizes a type-2 chunk at two bytes per payload and any other type at one bit per payload.
/// </summary>
class Chunk
{
    public int Index, Type;
    public byte[] Data;
}

class Pak
{
    /// <summary>
    /// Payload count as stored at offset 4; Read uses it both to size the chunks and to walk the
    /// payload table.
    /// </summary>
    public int Count;
    public List<Chunk> Chunks = new List<Chunk>();
    public List<byte[]> Payloads = new List<byte[]>();

    // The table starts after the 32-byte fixed area, the count and flag bytes, 6 bytes a chunk,
    // padding to 4 and the i32 name-table offset.
    static int TableStart(int chunks) { return ((34 + 6 * chunks + 3) & ~3) + 4; }

    /// <summary>
    /// Rounds n up to a multiple of block, e.g. Align(83, 16) = 96; n is a long so n + block - 1 is
    /// summed before the cast to int.
    /// </summary>
    static int Align(long n, int block) { return (int)((n + block - 1) / block * block); }

    /// <summary>
    /// Lays out the header fields, the chunk list, the payload table of (block, length) pairs and
    /// the chunk data, then each payload on a blockSize boundary. Chunk Data is written as given,
    /// and Read gets it back intact only when its length matches what Read derives from the count.
    /// </summary>
    public static byte[] Write(int idStart, int blockSize, Chunk[] chunks, byte[][] payloads)
    {
        int tableStart = TableStart(chunks.Length);
        int chunkPos = tableStart + 8 * payloads.Length;
        // The header spans at least 64 bytes and all chunk data, rounded up to a block: for OldPak
        // in VoiceMergeTests, 52 + 24 + 7 = 83 rounds to 96.
        int headerSize = Align(Math.Max(64, chunkPos + chunks.Sum(c => c.Data.Length)), blockSize);
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The first 16 bytes are header size, payload count, first id and block size; bytes 16 to
        // 31 are left as zeros when the position jumps to 32.
        w.Write(headerSize); w.Write(payloads.Length); w.Write(idStart); w.Write(blockSize);
        ms.Position = 32;
        w.Write((byte)chunks.Length); w.Write((byte)0);
        foreach (var c in chunks)
        {
            // Each chunk entry holds its index byte, its type byte and the absolute i32 offset of
            // its data, which follows the payload table in list order.
            w.Write((byte)c.Index); w.Write((byte)c.Type); w.Write(chunkPos);
            chunkPos += c.Data.Length;
        }
        // The name-table offset is always written here as 0.
        ms.Position = tableStart - 4;
        w.Write(0);
        // Payload blocks start at headerSize / blockSize, and each payload takes its length
        // rounded up to whole blocks, so a zero-length payload shares its start block with the
        // next one.
        int block = headerSize / blockSize;
        foreach (var p in payloads)
        {
            w.Write(block); w.Write(p.Length);
            block += Align(p.Length, blockSize) / blockSize;
        }
        foreach (var c in chunks) w.Write(c.Data);
        foreach (var p in payloads)
        {
            // Pads with zeros to the next block boundary so each payload begins on a block.
            ms.SetLength(Align(ms.Length, blockSize));
            ms.Position = ms.Length;
            w.Write(p);
        }
        ms.SetLength(Align(ms.Length, blockSize));
        return ms.ToArray();
    }

    /// <summary>
    /// Parses only the count, block size, chunk list and payload table; the header size and first
    /// id are not read.
    /// </summary>
    public static Pak Read(byte[] raw)
    {
        var pak = new Pak { Count = BitConverter.ToInt32(raw, 4) };
        int blockSize = BitConverter.ToInt32(raw, 12);
        int chunks = raw[32];
        for (int c = 0; c < chunks; c++)
        {
            int type = raw[35 + 6 * c], offset = BitConverter.ToInt32(raw, 36 + 6 * c);
            // Chunk length is derived from the count, not stored: with 5 payloads a type-2 chunk
            // is 10 bytes and any other type (5 + 7) / 8 = 1 byte.
            int size = type == 2 ? 2 * pak.Count : (pak.Count + 7) / 8;
            pak.Chunks.Add(new Chunk { Index = raw[34 + 6 * c], Type = type, Data = raw[offset..(offset + size)] });
        }
        int table = TableStart(chunks);
        for (int i = 0; i < pak.Count; i++)
        {
            // Block index times block size is computed as a long before slicing.
            long offset = (long)BitConverter.ToInt32(raw, table + 8 * i) * blockSize;
            int size = BitConverter.ToInt32(raw, table + 8 * i + 4);
            pak.Payloads.Add(raw[(int)offset..(int)(offset + size)]);
        }
        return pak;
    }

    /// <summary>
    /// Builds voices.bin as ASCII "LBV1", an i32 clip count, then each clip as i32 id, i32 length
    /// and data, in the order passed; the tests pass ids out of order.
    /// </summary>
    public static byte[] Voices(params (int Id, byte[] Data)[] clips)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("LBV1")); w.Write(clips.Length);
        foreach (var (id, data) in clips) { w.Write(id); w.Write(data.Length); w.Write(data); }
        return ms.ToArray();
    }

    /// <summary>
    /// Gives deterministic test data: byte i is seed + i, wrapping past 255.
    /// </summary>
    public static byte[] Bytes(int length, byte seed)
    {
        return Enumerable.Range(0, length).Select(i => (byte)(seed + i)).ToArray();
    }
}

class Temp : IDisposable
{
    /// <summary>
    /// Created per instance under the system temp folder with an lbee prefix; Dispose deletes it
    /// with everything in it.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("lbee").FullName;

    public string Path(params string[] parts) { return System.IO.Path.Combine(new[] { Dir }.Concat(parts).ToArray()); }

    public void Dispose() { Directory.Delete(Dir, true); }
}

static class Exe
{
    /// <summary>
    /// Resolved on first use of Exe; if the search throws, callers see it wrapped in a
    /// TypeInitializationException.
    /// </summary>
    public static readonly string Out = FindOut();

    /// <summary>
    /// Walks up from the test binary's folder to the first ancestor that holds
    /// out/LBEE_VoiceMerge4.exe.
    /// </summary>
    static string FindOut()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "out", "LBEE_VoiceMerge4.exe")))
                return Path.Combine(d.FullName, "out");
        throw new InvalidOperationException("out/ with the built exes not found; run dotnet build at the root");
    }

    // Runs `mono exe args` and returns its exit code and everything it printed.
    public static (int Code, string Output) Run(string exe, string[] args, string input = "")
    {
        var psi = new ProcessStartInfo("mono")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        psi.ArgumentList.Add(exe);
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        // Both output streams are drained asynchronously before input is written, so a child that
        // fills a pipe buffer cannot stall while the test is still writing or waiting.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        p.StandardInput.Write(input);
        // Closing stdin gives the child end-of-file after the given input, such as the single line
        // with the game path.
        p.StandardInput.Close();
        // Waits up to 120 seconds, then kills the whole process tree and fails with a
        // TimeoutException.
        if (!p.WaitForExit(120000)) { p.Kill(true); throw new TimeoutException(exe + " did not exit"); }
        // All of stdout comes before all of stderr, not interleaved.
        return (p.ExitCode, stdout.Result + stderr.Result);
    }
}
