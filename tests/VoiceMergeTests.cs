/*
 * Runs the two merge tools on small hand-built PAKs and checks the rewritten file with Pak.Read.
 * Merge4 appends only ids that continue the pak's range, extends the type-2 chunk by 0xff 0x7f per
 * new entry and keeps a .bak; it refuses a wrong --expect-count or a gap with distinct exit codes
 * and leaves the pak untouched. Merge2 replaces payloads whose ids fall in range and appends the
 * rest.
 */
using System.IO;
using System.Linq;
using Xunit;

public class VoiceMergeTests
{
    static readonly string Merge4 = Path.Combine(Exe.Out, "LBEE_VoiceMerge4.exe");
    static readonly string Merge2 = Path.Combine(Exe.Out, "LBEE_VoiceMerge2.exe");

    // ids 100..102 in blocks of 16, with a type-1 chunk and the type-2 chunk of index 1.
    static readonly byte[][] Old = { Pak.Bytes(5, 1), Pak.Bytes(20, 2), Pak.Bytes(16, 3) };
    /// <summary>
    /// Block size 16 puts the 5-, 20- and 16-byte payloads at blocks 6, 7 and 9. The type-1 byte
    /// 0b101 has the bits for entries 0 and 2 set, and the type-2 data holds little-endian 1, 2, 3.
    /// </summary>
    static readonly byte[] OldPak = Pak.Write(100, 16, new[]
    {
        new Chunk { Index = 0, Type = 1, Data = new byte[] { 0b101 } },
        new Chunk { Index = 1, Type = 2, Data = new byte[] { 1, 0, 2, 0, 3, 0 } },
    }, Old);

    [Fact]
    public void Merge4AppendsIdsThatContinueTheRange()
    {
        using var t = new Temp();
        File.WriteAllBytes(t.Path("VOICE0.PAK"), OldPak);
        byte[] a = Pak.Bytes(7, 9), b = Pak.Bytes(33, 8);
        File.WriteAllBytes(t.Path("voices.bin"), Pak.Voices((104, b), (103, a)));

        var (code, output) = Exe.Run(Merge4, new[] { "--pak", t.Path("VOICE0.PAK"), "--data", t.Path("voices.bin"), "--expect-count", "3" });

        Assert.True(code == 0, output);
        var pak = Pak.Read(File.ReadAllBytes(t.Path("VOICE0.PAK")));
        Assert.Equal(5, pak.Count);
        Assert.Equal(Old.Append(a).Append(b), pak.Payloads);
        // With 5 payloads the type-1 chunk is still (5 + 7) / 8 = 1 byte, so its bits stay as they
        // were.
        Assert.Equal(new byte[] { 0b101 }, pak.Chunks[0].Data);
        Assert.Equal(new byte[] { 1, 0, 2, 0, 3, 0, 0xff, 0x7f, 0xff, 0x7f }, pak.Chunks[1].Data);
        Assert.Equal(OldPak, File.ReadAllBytes(t.Path("VOICE0.PAK.bak")));
    }

    [Theory]
    [InlineData(105, "5", 5)]   // --expect-count does not match the pak's count
    [InlineData(105, "3", 6)]   // a gap: 104 is missing
    public void Merge4RefusesAndLeavesThePakAsItWas(int secondId, string expectCount, int exitCode)
    {
        using var t = new Temp();
        File.WriteAllBytes(t.Path("VOICE0.PAK"), OldPak);
        File.WriteAllBytes(t.Path("voices.bin"), Pak.Voices((103, Pak.Bytes(4, 0)), (secondId, Pak.Bytes(4, 0))));

        var (code, output) = Exe.Run(Merge4, new[] { "--pak", t.Path("VOICE0.PAK"), "--data", t.Path("voices.bin"), "--expect-count", expectCount });

        // The first case also has a gap, yet expects code 5, so the count mismatch is reported
        // ahead of the gap.
        Assert.True(code == exitCode, output);
        Assert.Equal(OldPak, File.ReadAllBytes(t.Path("VOICE0.PAK")));
        // After a refusal neither the backup nor the .new file may exist.
        Assert.False(File.Exists(t.Path("VOICE0.PAK.bak")));
        Assert.False(File.Exists(t.Path("VOICE0.PAK.new")));
    }

    [Fact]
    public void Merge4KeepsZeroSizeEntries()
    {
        using var t = new Temp();
        byte[][] old = { Pak.Bytes(5, 1), Pak.Bytes(20, 2), new byte[0], Pak.Bytes(3, 4) };
        File.WriteAllBytes(t.Path("VOICE0.PAK"), Pak.Write(0, 16, new Chunk[0], old));
        byte[] clip = Pak.Bytes(9, 5);
        File.WriteAllBytes(t.Path("voices.bin"), Pak.Voices((4, new byte[0]), (5, clip)));

        // This run passes no --expect-count.
        var (code, output) = Exe.Run(Merge4, new[] { "--pak", t.Path("VOICE0.PAK"), "--data", t.Path("voices.bin") });

        Assert.True(code == 0, output);
        var pak = Pak.Read(File.ReadAllBytes(t.Path("VOICE0.PAK")));
        // The empty old entry at index 2 and the empty new clip with id 4 both remain as entries.
        Assert.Equal(new[] { 5, 20, 0, 3, 0, 9 }, pak.Payloads.Select(p => p.Length));
        Assert.Equal(old.Append(new byte[0]).Append(clip), pak.Payloads);
    }

    [Fact]
    public void Merge2ReplacesIdsInRangeAndAppendsTheOthers()
    {
        using var t = new Temp();
        File.WriteAllBytes(t.Path("VOICE0.PAK"), OldPak);
        byte[] replaced = Pak.Bytes(40, 6), appended = Pak.Bytes(3, 7);
        File.WriteAllBytes(t.Path("voices.bin"), Pak.Voices((500, appended), (101, replaced)));

        var (code, output) = Exe.Run(Merge2, new[] { "--pak", t.Path("VOICE0.PAK"), "--data", t.Path("voices.bin") });

        Assert.True(code == 0, output);
        var pak = Pak.Read(File.ReadAllBytes(t.Path("VOICE0.PAK")));
        Assert.Equal(4, pak.Count);
        // Id 101 falls within 100..102 and replaces index 1 in place, while id 500 lies outside
        // the range and becomes the fourth entry.
        Assert.Equal(new[] { Old[0], replaced, Old[2], appended }, pak.Payloads);
        Assert.Equal(OldPak, File.ReadAllBytes(t.Path("VOICE0.PAK.bak")));
    }
}
