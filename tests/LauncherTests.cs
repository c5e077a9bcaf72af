/*
 * End-to-end tests run the installer and uninstaller under mono against a patch folder and a game
 * folder built in a Temp directory. The first test checks that install replaces SCRIPT.PAK and
 * keeps a .bak, appends the new clips to VOICE0.PAK, and that uninstall restores both files byte
 * for byte. The second checks that install exits with 1 when files/SCRIPT.PAK is absent.
 */
using System.IO;
using System.Linq;
using Xunit;

// These need powershell.exe (stubs/) and pwsh on PATH, and .exe files handed to mono by binfmt_misc,
// as .ci/run sets up.
public class LauncherTests
{
    // A patch folder as users get it: the built programs and scripts, plus voices.bin.
    static string PatchFolder(Temp t, byte[] voices)
    {
        string patch = t.Path("patch");
        Directory.CreateDirectory(Path.Combine(patch, "files"));
        // Copies every file from out/ flat into the patch root, next to the files folder.
        foreach (var f in Directory.GetFiles(Exe.Out)) File.Copy(f, Path.Combine(patch, Path.GetFileName(f)));
        File.WriteAllBytes(Path.Combine(patch, "voices.bin"), voices);
        return patch;
    }

    [Fact]
    public void InstallThenUninstallLeavesTheGameAsItWas()
    {
        using var t = new Temp();
        byte[] first = Pak.Bytes(6, 1), second = Pak.Bytes(9, 2);
        string patch = PatchFolder(t, Pak.Voices((41267, second), (41266, first)));
        byte[] script = Pak.Bytes(10, 3), oldScript = Pak.Bytes(12, 4);
        File.WriteAllBytes(Path.Combine(patch, "files", "SCRIPT.PAK"), script);
        string gameFiles = t.Path("game", "files");
        Directory.CreateDirectory(gameFiles);
        string gameScript = Path.Combine(gameFiles, "SCRIPT.PAK"), gameVoice = Path.Combine(gameFiles, "VOICE0.PAK");
        File.WriteAllBytes(gameScript, oldScript);
        // VOICE0.PAK holds 41266 one-byte payloads with ids from 0, so ids 41266 and 41267
        // continue the range; the clips are listed in reverse, yet the test expects them back in
        // id order.
        byte[] voice = Pak.Write(0, 4, new Chunk[0], Enumerable.Range(0, 41266).Select(i => new[] { (byte)i }).ToArray());
        File.WriteAllBytes(gameVoice, voice);

        // The game folder path goes to standard input as one line.
        var (code, output) = Exe.Run(Path.Combine(patch, "安装.exe"), new string[0], t.Path("game") + "\n");

        Assert.True(code == 0, output);
        Assert.Equal(script, File.ReadAllBytes(gameScript));
        Assert.Equal(oldScript, File.ReadAllBytes(gameScript + ".bak"));
        var pak = Pak.Read(File.ReadAllBytes(gameVoice));
        Assert.Equal(41268, pak.Count);
        Assert.Equal(new[] { first, second }, pak.Payloads.Skip(41266));

        (code, output) = Exe.Run(Path.Combine(patch, "卸载.exe"), new string[0], t.Path("game") + "\n");

        Assert.True(code == 0, output);
        Assert.Equal(oldScript, File.ReadAllBytes(gameScript));
        Assert.Equal(voice, File.ReadAllBytes(gameVoice));
    }

    [Fact]
    public void InstallStopsWhenFilesScriptPakIsMissing()
    {
        using var t = new Temp();
        string patch = PatchFolder(t, Pak.Voices());

        // No files/SCRIPT.PAK exists, no game folder is made and input is empty.
        var (code, output) = Exe.Run(Path.Combine(patch, "安装.exe"), new string[0]);

        Assert.Equal(1, code);
        Assert.Contains("补丁文件可能没有解压完整", output);
    }
}
