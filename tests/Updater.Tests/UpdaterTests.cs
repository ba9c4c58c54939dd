/*
 * Runs the built Updater.exe under mono against throwaway folders and checks its log and the files
 * it leaves behind. Each test builds an installed folder and new files, then calls Run, which
 * blocks until the updater process exits and returns update_log.txt from the app folder. A
 * first-level run takes a zip, a parent PID and the main exe path; the "--copy" run takes a source
 * folder, the app folder and the main exe path. Work that goes on after the first process exits is
 * awaited with WaitUntil.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Updater.Tests
{
    // 像用户一样以 mono 运行生成的 Updater.exe，每个测试一个自己的目录，读取 update_log.txt 与它改动的文件
    public class UpdaterTests
    {
        /// <summary>
        /// Climbs five folders from the test output folder, e.g.
        /// tests/Updater.Tests/bin/Debug/&lt;framework&gt;/ up to the repository root, so the build
        /// paths below resolve.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        static readonly string UpdaterExe = Path.Combine(Root, "src/Updater/bin/Debug/net48/Updater.exe");
        static readonly string MainExe = Path.Combine(Root, "stubs/CameraRecorder/bin/Debug/net48/CameraRecorder.exe");
        /// <summary>
        /// int.MaxValue, used as a parent PID that no running process is expected to have.
        /// </summary>
        const string NoSuchPid = "2147483647";

        static string NewFolder()
        {
            // A fresh GUID per call keeps tests from sharing files when they run in parallel.
            string folder = Path.Combine(Path.GetTempPath(), "UpdaterTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // 运行 appDir 下的 Updater.exe（LD_LIBRARY_PATH 指向 stubs/，TMPDIR 指向测试目录），返回其日志
        static string Run(string folder, string appDir, params string[] args)
        {
            var info = new ProcessStartInfo("mono") { WorkingDirectory = folder };
            info.ArgumentList.Add(Path.Combine(appDir, "Updater.exe"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            // TMPDIR makes the updater's temp folders land inside the test folder, where the
            // first-level test later checks that CameraRecorderUpdate_* folders are gone.
            info.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
            info.Environment["TMPDIR"] = folder;
            using (var process = Process.Start(info)!)
                Assert.True(process.WaitForExit(60000));
            // The log is read from appDir, not the working folder, because the assertions expect
            // the updater to write it next to the Updater.exe it ran.
            return File.ReadAllText(Path.Combine(appDir, "update_log.txt"));
        }

        static bool WaitUntil(Func<bool> condition)
        {
            // Polls every 200 ms, sleeping only after a failed check, and gives up after 30
            // seconds.
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(200))
            {
                if (condition())
                    return true;
            }
            return false;
        }

        static string[] Names(string dir) =>
            Directory.GetFileSystemEntries(dir).Select(p => Path.GetFileName(p)).OrderBy(n => n, StringComparer.Ordinal).ToArray();

        // 已安装目录（路径含空格）：Updater.exe、旧主程序和一个只读文件
        static string Install(string folder)
        {
            string app = Path.Combine(folder, "installed app");
            Directory.CreateDirectory(app);
            File.Copy(UpdaterExe, Path.Combine(app, "Updater.exe"));
            // The old main exe is plain text, so only a replaced file can be started.
            File.WriteAllText(Path.Combine(app, "CameraRecorder.exe"), "旧版");
            File.WriteAllText(Path.Combine(app, "settings.txt"), "旧");
            // Read-only, so a passing update shows the updater can overwrite such files.
            File.SetAttributes(Path.Combine(app, "settings.txt"), FileAttributes.ReadOnly);
            return app;
        }

        // 新文件：主程序、替换只读文件的 settings.txt、子目录中的文件
        static string NewFiles(string folder, byte[] mainExe)
        {
            string dir = Path.Combine(folder, "new");
            Directory.CreateDirectory(Path.Combine(dir, "plugins"));
            File.WriteAllBytes(Path.Combine(dir, "CameraRecorder.exe"), mainExe);
            File.WriteAllText(Path.Combine(dir, "settings.txt"), "新");
            File.WriteAllText(Path.Combine(dir, "plugins", "readme.txt"), "新");
            return dir;
        }

        static void AssertUpdated(string app, byte[] mainExe)
        {
            Assert.Equal(mainExe, File.ReadAllBytes(Path.Combine(app, "CameraRecorder.exe")));
            Assert.Equal("新", File.ReadAllText(Path.Combine(app, "settings.txt")));
            Assert.Equal("新", File.ReadAllText(Path.Combine(app, "plugins", "readme.txt")));
        }

        [Theory]
        [InlineData("错误：没有提供任何参数。")]
        [InlineData("错误：二级更新参数不足，需要4个，实际3个", "--copy", "a b", "c")]
        [InlineData("错误：一级更新参数不足，需要3个，实际2个", "update.zip", NoSuchPid)]
        [InlineData("错误：父进程ID格式无效: 'abc'", "update.zip", "abc", "app/CameraRecorder.exe")]
        [InlineData("错误：无法获取目标目录: CameraRecorder.exe", "update.zip", NoSuchPid, "CameraRecorder.exe")]
        public void ArgumentErrorsAreLoggedAndChangeNothing(string error, params string[] args)
        {
            string folder = NewFolder();
            File.Copy(UpdaterExe, Path.Combine(folder, "Updater.exe"));

            // The first case passes no args at all, so only the error line is checked.
            string log = Run(folder, folder, args);

            Assert.Contains(error, log);
            for (int i = 0; i < args.Length; i++)
                Assert.Contains($"参数[{i}] = \"{args[i]}\"", log);
            // After a rejected call the folder must hold only the updater and its log, proving
            // nothing was extracted, copied or deleted.
            Assert.Equal(new[] { "Updater.exe", "update_log.txt" }, Names(folder));
        }

        [Fact]
        public void FirstLevelUpdateReplacesFilesAndStartsNewMainExe()
        {
            string folder = NewFolder();
            string app = Install(folder);
            string newFiles = NewFiles(folder, File.ReadAllBytes(MainExe));
            // The package must contain Updater.exe; the broken-package test shows a zip without it
            // is rejected.
            File.Copy(UpdaterExe, Path.Combine(newFiles, "Updater.exe"));
            string package = Path.Combine(folder, "update.zip");
            ZipFile.CreateFromDirectory(newFiles, package);
            // A real process whose PID is passed as the parent; the test requires it to have
            // exited by the end.
            using var parent = Process.Start("sleep", "60")!;

            Run(folder, app, package, parent.Id.ToString(), Path.Combine(app, "CameraRecorder.exe"));

            string started = Path.Combine(app, "started.txt");
            // Waiting for the trailing newline ensures the started program finished its append
            // before the content is compared.
            Assert.True(WaitUntil(() => File.Exists(started) && File.ReadAllText(started).EndsWith('\n')));
            // The first-level run carries on after Run returns, so cleanup of its temp folders is
            // awaited separately.
            Assert.True(WaitUntil(() => Directory.GetDirectories(folder, "CameraRecorderUpdate_*").Length == 0));
            Assert.Equal("2.0.0.0\n", File.ReadAllText(started));
            AssertUpdated(app, File.ReadAllBytes(MainExe));
            Assert.True(parent.HasExited);
        }

        [Fact]
        public void CopyModeDoesNotStartMainExeWithoutVersion()
        {
            string folder = NewFolder();
            string app = Install(folder);
            byte[] noVersion = Encoding.UTF8.GetBytes("没有版本号");
            string source = NewFiles(folder, noVersion);

            // Args are source folder, app folder and main exe path, the four-argument form named
            // in the argument-error cases.
            string log = Run(folder, app, "--copy", source, app, Path.Combine(app, "CameraRecorder.exe"));

            Assert.Contains("新主程序版本号未更新", log);
            AssertUpdated(app, noVersion);
            // Bytes with no file version must stop the launch even though all files were copied.
            Assert.False(File.Exists(Path.Combine(app, "started.txt")));
            // The source folder is removed after copying.
            Assert.False(Directory.Exists(source));
        }

        [Theory]
        [InlineData(false, "解压失败")]
        [InlineData(true, "错误：更新包中缺少 Updater.exe")]
        public void BrokenPackageLeavesInstallationUnchanged(bool isZip, string error)
        {
            string folder = NewFolder();
            string app = Install(folder);
            string package = Path.Combine(folder, "update.zip");
            if (isZip)
                ZipFile.CreateFromDirectory(NewFiles(folder, File.ReadAllBytes(MainExe)), package);
            else
                File.WriteAllText(package, "不是 zip");

            // The unused PID keeps the updater from waiting on a live parent.
            string log = Run(folder, app, package, NoSuchPid, Path.Combine(app, "CameraRecorder.exe"));

            Assert.Contains(error, log);
            // Only the log is new; no plugins folder or extracted files appear.
            Assert.Equal(new[] { "CameraRecorder.exe", "Updater.exe", "settings.txt", "update_log.txt" }, Names(app));
            Assert.Equal("旧版", File.ReadAllText(Path.Combine(app, "CameraRecorder.exe")));
            Assert.Equal("旧", File.ReadAllText(Path.Combine(app, "settings.txt")));
        }
    }
}
