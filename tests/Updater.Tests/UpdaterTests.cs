using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Updater.Tests
{
    // 像用户一样以 mono 运行生成的 Updater.exe，每个测试一个自己的目录，读取 update_log.txt 与它改动的文件
    public class UpdaterTests
    {
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        static readonly string UpdaterExe = Path.Combine(Root, "src/Updater/bin/Debug/net48/Updater.exe");
        const string NoSuchPid = "2147483647";

        static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "UpdaterTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // 运行 folder 下的 Updater.exe（LD_LIBRARY_PATH 指向 stubs/，TMPDIR 指向测试目录），返回其日志
        static string Run(string folder, string appDir, params string[] args)
        {
            var info = new ProcessStartInfo("mono") { WorkingDirectory = folder };
            info.ArgumentList.Add(Path.Combine(appDir, "Updater.exe"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
            info.Environment["TMPDIR"] = folder;
            using (var process = Process.Start(info)!)
                Assert.True(process.WaitForExit(60000));
            return File.ReadAllText(Path.Combine(appDir, "update_log.txt"));
        }

        static string[] Names(string dir) =>
            Directory.GetFileSystemEntries(dir).Select(p => Path.GetFileName(p)).OrderBy(n => n, StringComparer.Ordinal).ToArray();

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

            string log = Run(folder, folder, args);

            Assert.Contains(error, log);
            for (int i = 0; i < args.Length; i++)
                Assert.Contains($"参数[{i}] = \"{args[i]}\"", log);
            Assert.Equal(new[] { "Updater.exe", "update_log.txt" }, Names(folder));
        }
    }
}
