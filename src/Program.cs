/*
 * Removes the commercial edition in a fixed order: it reads the command-line flags, confirms with
 * up to two dialogs unless silent, stops running instances and deletes the per-user shortcut, menu
 * folder and registry key. It then writes a temporary cmd script, starts it hidden without
 * waiting, and returns. The script pauses before deleting anything, which gives this uninstaller
 * time to exit and release its own executable inside the install folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TerraCommercialUninstall
{
    static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        static int Main(string[] args)
        {
            // Any exception from the DPI call is swallowed, so a missing entry point cannot stop
            // the uninstall.
            try
            {
                SetProcessDPIAware();
            }
            catch
            {
                // 忽略，不影响卸载流程
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool silent = false;
            bool purgeData = false;

            foreach (string raw in args)
            {
                // Null arguments become empty, and matching ignores case and surrounding spaces,
                // so "/S" works; unknown arguments are ignored.
                string a = (raw ?? "").Trim().ToLowerInvariant();
                if (a == "--silent" || a == "/s" || a == "-s")
                    silent = true;
                if (a == "--purge-data")
                    purgeData = true;
            }

            // BaseDirectory ends with a separator; trimming it keeps paths like exeDir + "\data"
            // free of doubled slashes.
            string exeDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

            if (!silent)
            {
                var r = MessageBox.Show(
                    "确定要卸载 Terra 商业版 吗？\n\n说明：此操作仅移除 Terra 商业版程序文件，不会影响同一台电脑上的其它版本。",
                    "卸载 Terra 商业版",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                // Choosing No or closing the dialog exits with 0 before anything is touched.
                if (r != DialogResult.Yes)
                    return 0;

                // 提供删除 data 目录的选项
                var dataChoice = MessageBox.Show(
                    "是否保留本地账号矩阵、代理隧道与商业授权记录 (data 目录)？\n\n" +
                    "• 点击【是】：保留 data 目录（推荐，重装后无需重新导入与激活）\n" +
                    "• 点击【否】：彻底清空安装目录下的全部文件与数据",
                    "数据保留选项",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Information);
                if (dataChoice == DialogResult.Cancel)
                    return 0;

                // Yes keeps data and No purges it, so in interactive mode the dialog overrides a
                // --purge-data flag.
                purgeData = dataChoice == DialogResult.No;
            }

            try
            {
                // Each matching process is handled on its own with up to 1500 ms wait, so one
                // failed kill does not skip the rest.
                foreach (Process proc in Process.GetProcessesByName("TerraCommercial"))
                {
                    try
                    {
                        proc.Kill();
                        proc.WaitForExit(1500);
                    }
                    catch { }
                }
            }
            catch { }

            Thread.Sleep(250);

            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string lnk = Path.Combine(desktop, "Terra 商业版.lnk");
                if (File.Exists(lnk))
                    File.Delete(lnk);
            }
            catch { }

            try
            {
                string startMenu = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Microsoft\\Windows\\Start Menu\\Programs\\Terra Commercial");
                if (Directory.Exists(startMenu))
                    Directory.Delete(startMenu, true);
            }
            catch { }

            try
            {
                // Passing false means a missing key raises no exception.
                Registry.CurrentUser.DeleteSubKeyTree(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TerraCommercial",
                    false);
            }
            catch { }

            // The GUID makes the script name unique, so two runs cannot overwrite each other's
            // script.
            string tempBat = Path.Combine(Path.GetTempPath(), "terra_comm_uninst_" + Guid.NewGuid().ToString("N") + ".cmd");
            // When purgeData is false this is empty and the script has no data line.
            string dataClear = purgeData ? @"if exist """ + exeDir + @"\data"" rmdir /s /q """ + exeDir + @"\data""" + "\r\n" : "";
            // "chcp 65001" makes cmd read the lines after it as UTF-8, the encoding the script is
            // written in, so non-ASCII paths survive. "ping -n 3" takes about two seconds. Plain
            // rmdir removes the folder only if it is empty, so a kept data folder survives, and
            // "%~f0" is the script's own full path.
            string batch =
                "@echo off\r\n" +
                "chcp 65001 >nul\r\n" +
                "ping 127.0.0.1 -n 3 >nul\r\n" +
                @"if exist """ + exeDir + @"\_internal"" rmdir /s /q """ + exeDir + @"\_internal""" + "\r\n" +
                @"if exist """ + exeDir + @"\TerraCommercial.exe"" del /f /q """ + exeDir + @"\TerraCommercial.exe""" + "\r\n" +
                @"if exist """ + exeDir + @"\Uninstall.exe"" del /f /q """ + exeDir + @"\Uninstall.exe""" + "\r\n" +
                dataClear +
                "rmdir \"" + exeDir + "\" 2>nul\r\n" +
                "del /f /q \"%~f0\" 2>nul\r\n";

            // Written without a BOM, because cmd would read the BOM bytes as part of the first
            // command.
            File.WriteAllText(tempBat, batch, new UTF8Encoding(false));
            var psi = new ProcessStartInfo("cmd.exe", "/c \"" + tempBat + "\"");
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Path.GetTempPath();

            if (!silent)
            {
                MessageBox.Show(
                    "Terra 商业版 已卸载完成。",
                    "卸载完成",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }

            // Started only once the message is closed and not awaited; this process exits while
            // the script waits.
            Process.Start(psi);

            // Every path through Main returns 0, including cancellation.
            return 0;
        }
    }
}
