/*
 * Hands an update package to an external PowerShell script. It finds the running executable's
 * folder and name, checks that the package exists, and writes the bundled script into the update
 * folder. It then starts PowerShell with the process id, install folder, package, executable name
 * and log path. Each step reports failure through the error out parameter and a false return
 * instead of throwing. True means only that the process started.
 */
namespace Innovation.Updater
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using UnityEngine;

    /// <summary>
    /// 落地更新脚本并拉起更新器，由它接管覆盖与重启
    /// </summary>
    public static class WindowsUpdateLauncher
    {
        public static bool TryLaunch(string packagePath, out string error)
        {
            error = null;

            string installDir;
            string exeName;
            if (!TryGetInstallInfo(out installDir, out exeName, out error))
            {
                return false;
            }

            if (!File.Exists(packagePath))
            {
                error = "找不到更新包：" + packagePath;
                return false;
            }

            if (!UpdatePaths.EnsureDirectory(UpdatePaths.Root))
            {
                error = "无法创建更新目录：" + UpdatePaths.Root;
                return false;
            }

            // 脚本每次更新都落地一份，修了问题能自己带上去
            string scriptPath = UpdatePaths.UpdaterScriptPath;
            try
            {
                // The script is written as UTF-8 with a byte-order mark, which lets Windows
                // PowerShell read non-ASCII text in it correctly. A missing script resource throws
                // in LoadScript and is reported through the same catch.
                File.WriteAllText(scriptPath, LoadScript(), new UTF8Encoding(true));
            }
            catch (Exception writeError)
            {
                error = "写入更新脚本失败：" + writeError.Message;
                return false;
            }

            string logPath = UpdatePaths.Combine(UpdatePaths.Root, "update.log");
            // The current process id is passed alongside the paths, and each path is quoted so one
            // containing spaces stays a single argument.
            string arguments = string.Format(
                "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{0}\" -ProcessId {1} -InstallDir \"{2}\" -PackageZip \"{3}\" -ExeName \"{4}\" -LogPath \"{5}\"",
                scriptPath,
                Process.GetCurrentProcess().Id,
                installDir,
                packagePath,
                exeName,
                logPath);

            // With shell execution off and CreateNoWindow set, no console window appears; the
            // working directory is the update root.
            ProcessStartInfo startInfo = new ProcessStartInfo("powershell.exe", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = UpdatePaths.Root
            };

            try
            {
                Process.Start(startInfo);
                return true;
            }
            catch (Exception startError)
            {
                error = "启动更新器失败：" + startError.Message;
                return false;
            }
        }

        // Unity 没有安装路径 API：主进程模块路径就是主程序，其余文件与它同目录
        public static bool TryGetInstallInfo(out string installDir, out string exeName, out string error)
        {
            installDir = null;
            exeName = null;
            error = null;

            try
            {
                // Reading MainModule can throw, and the catch turns that into an error message.
                string processPath = Process.GetCurrentProcess().MainModule.FileName;
                if (string.IsNullOrEmpty(processPath))
                {
                    error = "拿不到当前进程路径";
                    return false;
                }

                // For example, a process path ending in Game\Game.exe gives the Game folder as the
                // install directory and Game.exe as the executable name.
                installDir = Path.GetDirectoryName(processPath);
                exeName = Path.GetFileName(processPath);

                if (string.IsNullOrEmpty(installDir) || string.IsNullOrEmpty(exeName))
                {
                    error = "无法确定安装目录或主程序名";
                    return false;
                }
                return true;
            }
            catch (Exception processError)
            {
                error = "读取进程信息失败：" + processError.Message;
                return false;
            }
        }

        private static string LoadScript()
        {
            // The script is read from Resources on every call, so the copy written is always the
            // one bundled with the running build.
            TextAsset text = Resources.Load<TextAsset>("updater/BPIR-Updater");
            if (text == null)
            {
                throw new InvalidOperationException("缺少更新脚本资源 updater/BPIR-Updater");
            }
            return text.text;
        }
    }
}
