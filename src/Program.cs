/*
 * Runs the WinForms main window or, with --selftest, runs a round-trip check on a real startup
 * entry and exits with its result code instead. Arguments are read once in Main, and a --tab=N
 * value is stored in the shared StartTab field before the form is created. The self-test drives
 * Scan.All, Actions.Disable and Actions.Restore against a value under the current user's Run key,
 * then writes a report file beside the executable and a one-line log entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PridaNo
{
    internal static class Program
    {
        /// <summary>
        /// Stays 0 unless a --tab= argument parses as an integer; no range check is done here.
        /// </summary>
        public static int StartTab = 0;

        [STAThread]
        static void Main(string[] args)
        {
            bool selftest = false;
            foreach (var a in args)
            {
                if (a == "--selftest") selftest = true;
                // Substring(6) skips "--tab=", so "--tab=2" sets 2, "--tab=x" changes nothing, and
                // a later valid argument overrides an earlier one.
                if (a.StartsWith("--tab=")) { int t; if (int.TryParse(a.Substring(6), out t)) StartTab = t; }
            }
            // Exit code 0 means every check passed and 1 means any failure; the form is never
            // shown.
            if (selftest) { Environment.Exit(SelfTest()); return; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        // 自检：写入假启动项 -> 扫描 -> 停用 -> 验证 -> 还原 -> 验证 -> 清理
        static int SelfTest()
        {
            string name = "PridaNoSelfTest";
            string runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            StringBuilder report = new StringBuilder();
            int exit = 1;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(runKey))
                    k.SetValue(name, "\"" + Path.Combine(Environment.SystemDirectory, "notepad.exe") + "\"", RegistryValueKind.String);

                var items = Scan.All(s => { });
                Item it = null;
                foreach (var x in items)
                    if (x.Kind == Kind.Registry && x.RegName == name) { it = x; break; }
                report.AppendLine("scan: found=" + (it != null));

                var rec = new List<Record>(); string err = "";
                bool disOk = false;
                // Disable is expected to add an undo Record to rec, which Restore below takes as
                // rec[0].
                if (it != null) disOk = Actions.Disable(it, rec, out err);
                report.AppendLine("disable: ok=" + disOk + " err=" + err);

                bool removed;
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(runKey))
                    removed = (k != null && k.GetValue(name) == null);
                report.AppendLine("verify removed: " + removed);

                Record r = rec.Count > 0 ? rec[0] : null;
                // With nothing recorded, restore counts as failed without calling Restore.
                bool resOk = (r != null && Actions.Restore(r, rec, out err));
                report.AppendLine("restore: ok=" + resOk + " err=" + err);

                string restored;
                bool present;
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(runKey))
                {
                    restored = k == null ? null : Convert.ToString(k.GetValue(name));
                    present = restored != null;
                }
                report.AppendLine("verify restored: " + present + " value=" + restored);

                exit = (it != null && disOk && removed && resOk && present) ? 0 : 1;
                report.AppendLine("result: " + (exit == 0 ? "PASS" : "FAIL"));
            }
            catch (Exception ex)
            {
                report.AppendLine("error: " + ex.Message);
                exit = 1;
            }
            finally
            {
                // Cleanup runs even after an exception; DeleteValue with false ignores a missing
                // value, and errors are swallowed so the report is still written.
                try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(runKey, true)) if (k != null) k.DeleteValue(name, false); } catch { }
            }
            try { File.WriteAllText(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "selftest.txt"), report.ToString(), Encoding.UTF8); } catch { }
            // Newlines are flattened to " | " so the whole report fits one log line.
            Log.Write("selftest: " + report.ToString().Replace("\r", "").Replace("\n", " | "));
            return exit;
        }
    }
}
