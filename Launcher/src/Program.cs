/*
 * Chooses install or uninstall mode from the executable's own file name and checks that the
 * matching script is beside it. For install, it also checks for files\SCRIPT.PAK. It then runs the
 * script in PowerShell, waits for it, and returns the script's exit code from Main. Every failure
 * path pauses first, so a double-clicked window stays open long enough to read the error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

/// <summary>
/// 安装器 / 卸载器
/// 作用：根据自己的 exe 文件名，找到同目录下对应的 install.ps1 或 uninstall.ps1，
/// 然后启动它。exe 是用户双击的对象，但真正的安装/卸载逻辑全部由 .ps1 脚本完成。
/// 根据 exe 名称自动判断模式：文件名以 "卸载" 开头就走卸载，否则走安装。
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        // Setting the encoding can throw on some console hosts, so the error is ignored and only
        // the Chinese output may look wrong.
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }

        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // Because the launched file name drives the mode, renaming the exe is enough to switch
        // between install and uninstall.
        string myName = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
        bool isUninstall = myName.StartsWith("卸载");

        string scriptName = isUninstall ? "uninstall.ps1" : "install.ps1";
        string title = isUninstall ? "LBEE 中文 H 内容补丁 - 卸载" : "LBEE 中文 H 内容补丁 - 安装";
        Console.Title = title;

        string scriptPath = Path.Combine(baseDir, scriptName);
        if (!File.Exists(scriptPath))
        {
            Console.WriteLine("错误：找不到 " + scriptName);
            Console.WriteLine("请把本 exe 放在补丁文件夹根目录（和 files\\、zh_patch\\ 同级）。");
            Pause();
            return 1;
        }

        // 安装模式下额外确认一下 files\ 目录在不在，早发现解压不完整的问题
        if (!isUninstall)
        {
            string filesDir = Path.Combine(baseDir, "files");
            string markerPak = Path.Combine(filesDir, "SCRIPT.PAK");
            if (!File.Exists(markerPak))
            {
                Console.WriteLine("错误：当前目录缺少 files\\ 内容，补丁文件可能没有解压完整。");
                Pause();
                return 1;
            }
        }

        Console.WriteLine("正在启动" + (isUninstall ? "卸载" : "安装") + "程序...");
        Console.WriteLine();

        // The script path is quoted so folders with spaces work, and Bypass lets an unsigned
        // script run.
        string psArgs = "-NoProfile -ExecutionPolicy Bypass -File \"" + scriptPath + "\"";
        var startInfo = new ProcessStartInfo("powershell.exe", psArgs);
        // With shell execute off, PowerShell writes into this same console window.
        startInfo.UseShellExecute = false;
        startInfo.WorkingDirectory = baseDir;

        Process p;
        try
        {
            p = Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            Console.WriteLine("无法启动 PowerShell: " + ex.Message);
            Pause();
            return 1;
        }

        // When the script exits with zero, the launcher closes without pausing.
        p.WaitForExit();
        if (p.ExitCode != 0)
        {
            Console.WriteLine();
            Console.WriteLine("程序返回错误码: " + p.ExitCode);
            Pause();
        }
        return p.ExitCode;
    }

    static void Pause()
    {
        Console.WriteLine();
        Console.Write("按任意键退出...");
        // ReadKey throws when input is redirected, so the error is swallowed and Pause cannot
        // break the exit path.
        try { Console.ReadKey(true); } catch { }
    }
}
