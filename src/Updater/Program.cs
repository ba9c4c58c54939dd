/*
 * Runs a two-stage self-update on Windows. The first stage gets a package path, a parent process
 * ID and the target executable path. It waits for the parent to exit, extracts the zip package
 * into a fresh temp directory and starts that package's Updater.exe elevated, passing --copy and
 * three paths. The second stage copies every file from the temp directory over the target
 * directory. It starts the main program if its file version is readable and non-empty, then
 * deletes the temp directory with retries. Each step is appended to a log file beside the running
 * executable.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace Updater
{
    class Program
    {
        /// <summary>
        /// Splits a raw command line by the Windows shell's own quoting rules; ParseCommandLine
        /// wraps this call and frees the array it returns.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        static extern IntPtr CommandLineToArgvW(
            [MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine,
            out int pNumArgs);

        /// <summary>
        /// Built from the running executable's base directory, so the first-stage and second-stage
        /// runs each log beside their own copy of Updater.exe.
        /// </summary>
        private static readonly string LogFile = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "update_log.txt"
        );

        [STAThread]
        static void Main()
        {
            // 全局未经处理异常捕获，防止意外退出不留日志
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                Log($"未处理异常: {e.ExceptionObject}");
            };

            Log("=== 更新程序启动 ===");
            Log($"程序目录: {AppDomain.CurrentDomain.BaseDirectory}");
            Log($"原始命令行: {Environment.CommandLine}");

            // Main's args are not used; the command line is re-split here, and Skip(1) drops the
            // executable path that CommandLineToArgvW returns as element zero.
            string[] args = ParseCommandLine(Environment.CommandLine).Skip(1).ToArray();

            Log($"解析后参数个数: {args.Length}");
            for (int i = 0; i < args.Length; i++)
                Log($"参数[{i}] = \"{args[i]}\"");

            if (args.Length == 0)
            {
                Log("错误：没有提供任何参数。");
                return;
            }

            // ---------- 二级更新模式 ----------
            if (args[0].Equals("--copy", StringComparison.OrdinalIgnoreCase))
            {
                // Copy mode needs the flag plus source directory, target directory and main
                // executable, four entries in all.
                if (args.Length < 4)
                {
                    Log($"错误：二级更新参数不足，需要4个，实际{args.Length}个");
                    return;
                }
                DoCopy(args[1], args[2], args[3]);
                return;
            }

            // ---------- 一级更新模式 ----------
            if (args.Length < 3)
            {
                Log($"错误：一级更新参数不足，需要3个，实际{args.Length}个");
                return;
            }

            // The first-stage layout is package path, parent PID, target executable path; any
            // extra arguments are ignored.
            string updatePackage = args[0];
            if (!int.TryParse(args[1], out int parentPid))
            {
                Log("错误：父进程ID格式无效: '" + args[1] + "'");
                return;
            }

            string targetExePath = args[2];
            string targetDir = Path.GetDirectoryName(targetExePath);
            // A bare file name such as "app.exe" gives an empty directory, which stops the update
            // here.
            if (string.IsNullOrEmpty(targetDir))
            {
                Log("错误：无法获取目标目录: " + targetExePath);
                return;
            }

            Log($"一级更新：包='{updatePackage}', PID={parentPid}, 目标='{targetExePath}'");

            // Must finish before extraction and launch so the parent no longer holds the target's
            // files open.
            WaitForParentExit(parentPid);

            // 创建临时目录
            string tempDir = Path.Combine(Path.GetTempPath(), "CameraRecorderUpdate_" + Guid.NewGuid().ToString("N"));
            // A new GUID per run keeps runs apart, since ExtractToDirectory throws when a file it
            // would write already exists.
            Directory.CreateDirectory(tempDir);

            try
            {
                ZipFile.ExtractToDirectory(updatePackage, tempDir);
                Log("解压完成");
            }
            catch (Exception ex)
            {
                Log("解压失败: " + ex.Message);
                return;
            }

            // 检查 Updater.exe 存在
            string updaterInPackage = Path.Combine(tempDir, "Updater.exe");
            // The second stage runs from the package's own updater, so the copying is done by the
            // packaged version.
            if (!File.Exists(updaterInPackage))
            {
                Log("错误：更新包中缺少 Updater.exe");
                return;
            }

            // 启动二级更新：新 Updater.exe + --copy 临时目录 目标目录 目标主程序
            string copyArgs = $"--copy \"{tempDir}\" \"{targetDir}\" \"{targetExePath}\"";
            Log($"启动二级更新程序：{updaterInPackage} {copyArgs}");

            // UseShellExecute is required for the runas verb, which requests elevation; if the
            // prompt is declined, Process.Start throws and the catch below logs it.
            var startInfo = new ProcessStartInfo
            {
                FileName = updaterInPackage,
                Arguments = copyArgs,
                UseShellExecute = true,
                Verb = "runas"   // 保证二级程序有足够权限覆盖文件
            };

            try
            {
                Process.Start(startInfo);
                Log("二级更新程序已启动，即将退出。");
            }
            catch (Exception ex)
            {
                Log("启动二级更新程序失败: " + ex.Message);
                return;
            }

            // Exits at once so this process holds nothing that the second stage is about to
            // overwrite.
            Environment.Exit(0);
        }

        // ---------- 等待父进程退出 ----------
        static void WaitForParentExit(int parentPid)
        {
            // GetProcessById throws ArgumentException when no process has that ID, which is
            // treated as already exited. A parent still running after 30 seconds is killed and
            // then waited on without limit, and the 2-second pause follows in every case.
            try
            {
                Process parent = Process.GetProcessById(parentPid);
                if (!parent.WaitForExit(30000)) // 最多等30秒
                {
                    parent.Kill();
                    parent.WaitForExit();
                }
            }
            catch (ArgumentException) { /* 进程已退出 */ }

            Thread.Sleep(2000); // 额外等待文件释放锁
        }

        // ---------- 复制逻辑（二级更新） ----------
        static void DoCopy(string sourceDir, string targetDir, string mainExe)
        {
            Log("二级更新开始");
            // A fixed pause before copying; nothing here checks that the main program has actually
            // exited.
            Thread.Sleep(2000); // 确保主程序完全退出

            try
            {
                string[] files = Directory.GetFiles(sourceDir, "*.*", SearchOption.AllDirectories);
                Log($"找到 {files.Length} 个文件");

                foreach (string srcFile in files)
                {
                    // Strips the source prefix to get a relative path. For example, source C:\T\x
                    // and file C:\T\x\lib\a.dll give lib\a.dll, which is copied to the target's
                    // lib\a.dll.
                    string relativePath = srcFile.Substring(sourceDir.Length).TrimStart(Path.DirectorySeparatorChar);
                    string dstFile = Path.Combine(targetDir, relativePath);

                    Directory.CreateDirectory(Path.GetDirectoryName(dstFile));

                    // Clearing attributes lets read-only files be deleted, and File.Copy without
                    // overwrite would throw on an existing file.
                    if (File.Exists(dstFile))
                    {
                        File.SetAttributes(dstFile, FileAttributes.Normal);
                        File.Delete(dstFile);
                    }

                    File.Copy(srcFile, dstFile);
                    Log($"复制: {relativePath}");
                }
                Log("复制完成");

                // 校验新主程序版本
                if (CheckMainExeVersion(mainExe))
                {
                    Process.Start(mainExe);
                    Log("新主程序已启动");
                }
                else
                {
                    Log("错误：新主程序版本号未更新，可能更新失败，不启动以避免循环");
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the remaining copies, so the target may be left partly
                // updated while the temp directory is kept.
                Log("复制失败: " + ex.Message);
                // 不清理临时目录，保留诊断
                return;
            }

            // 复制成功，尝试清理临时目录（带重试）
            CleanupTempDirectoryWithRetry(sourceDir);
        }

        static void CleanupTempDirectoryWithRetry(string sourceDir)
        {
            const int MaxRetries = 5;
            const int InitialDelayMs = 1000;
            int delayMs = InitialDelayMs;

            // Waits 1000, 2000, 4000 and 8000 ms between the five attempts, with no wait after the
            // last, so about 15 seconds in total.
            for (int attempt = 0; attempt < MaxRetries; attempt++)
            {
                try
                {
                    if (!Directory.Exists(sourceDir))
                    {
                        Log("临时目录已不存在，跳过清理。");
                        return;
                    }

                    // 逐个文件清除只读等属性，然后删除
                    foreach (var file in Directory.GetFiles(sourceDir, "*.*", SearchOption.AllDirectories))
                    {
                        // Per-file attribute errors are ignored; only Directory.Delete below
                        // decides whether the attempt succeeds.
                        try { File.SetAttributes(file, FileAttributes.Normal); } catch { }
                    }
                    Directory.Delete(sourceDir, true);
                    Log("临时目录已删除");
                    return;   // 成功则退出
                }
                catch (Exception ex)
                {
                    Log($"清理临时目录失败 (尝试 {attempt + 1}/{MaxRetries}): {ex.Message}");
                    if (attempt >= MaxRetries - 1) break;   // 已达最大次数，跳出循环
                    Thread.Sleep(delayMs);
                    delayMs *= 2;   // 指数退避
                }
            }
            Log("清理临时目录最终失败，建议手动删除。");
        }

        // 校验主程序文件版本
        static bool CheckMainExeVersion(string mainExe)
        {
            try
            {
                // Returns true for any non-empty file version without comparing it to an earlier
                // one; a missing file or a read error returns false.
                string version = FileVersionInfo.GetVersionInfo(mainExe).FileVersion;
                Log($"新主程序文件版本: {version}");
                // 有版本号即视为成功
                return !string.IsNullOrEmpty(version);
            }
            catch { return false; }
        }

        // ---------- 命令行解析 ----------
        static string[] ParseCommandLine(string commandLine)
        {
            IntPtr argvPtr = CommandLineToArgvW(commandLine, out int numArgs);
            // Because SetLastError is set on the import, the parameterless Win32Exception carries
            // the call's last error code.
            if (argvPtr == IntPtr.Zero)
                throw new Win32Exception();
            try
            {
                string[] args = new string[numArgs];
                for (int i = 0; i < numArgs; i++)
                {
                    // The returned block is an array of pointers to UTF-16 strings, read one
                    // pointer width apart.
                    args[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argvPtr, i * IntPtr.Size));
                }
                return args;
            }
            finally
            {
                // CommandLineToArgvW allocates the pointer array and its strings in one block, so
                // a single free releases them all.
                Marshal.FreeHGlobal(argvPtr);
            }
        }

        // ---------- 日志 ----------
        static void Log(string message)
        {
            // Entries carry millisecond timestamps. A failed file write is swallowed so logging
            // cannot stop the update, while the debug output still receives the entry.
            string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
            Debug.WriteLine(logEntry);
            try { File.AppendAllText(LogFile, logEntry + Environment.NewLine); } catch { }
        }
    }
}
