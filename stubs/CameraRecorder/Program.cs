// CameraRecorder 主程序的替身：Updater 更新完成后启动它。
// 启动时把自身的文件版本追加一行到同目录的 started.txt，除此之外什么也不做。
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace CameraRecorder
{
    class Program
    {
        static void Main()
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            string version = FileVersionInfo.GetVersionInfo(exe).FileVersion;
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), "started.txt"), version + Environment.NewLine);
        }
    }
}
