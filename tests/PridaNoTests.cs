/*
 * Runs the program's scan, judge, disable and restore paths against a throwaway environment,
 * partly in-process and partly by launching the built assembly under mono. Each test instance gets
 * a fresh temp folder with a Tasks subfolder. It also points XDG_DATA_HOME at a data folder inside
 * that temp folder and makes the folder the working directory, so Scan and Store read and write
 * there. Dispose puts the working directory and variable back and deletes the folder. Registry
 * tests add a uniquely named value under the current user's Run key and delete it in a finally
 * block, so a failed assertion does not leave it behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace PridaNo.Tests
{
    // 每个测试用自己的 LocalApplicationData（XDG_DATA_HOME）和工作目录（./Tasks）
    public class PridaNoTests : IDisposable
    {
        /// <summary>
        /// Subkey under HKCU that tests write to; scanned items are expected to report it as RegKey
        /// and inside Location.
        /// </summary>
        const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so every instance gets its own folder
        /// and parallel test classes do not collide.
        /// </summary>
        readonly string _tmp = Path.Combine(Path.GetTempPath(), "pridano-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved so Dispose can put it back; if it was unset this is null, and setting null later
        /// removes the variable again.
        /// </summary>
        readonly string _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly string _oldDir = Environment.CurrentDirectory;
        /// <summary>
        /// Assembly that defines Scan; it is both the program started by StartExe and the folder
        /// where selftest.txt is expected.
        /// </summary>
        readonly string _exe = typeof(Scan).Assembly.Location;

        public PridaNoTests()
        {
            // Tests write relative paths such as "Tasks/Logon", which only land here because the
            // working directory is switched below.
            Directory.CreateDirectory(Path.Combine(_tmp, "Tasks"));
            // Affects this process only; the child process gets its own copy in StartExe.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_tmp, "data"));
            Environment.CurrentDirectory = _tmp;
        }

        public void Dispose()
        {
            // Restored before deletion so the temp tree is no longer the working directory when it
            // is removed.
            Environment.CurrentDirectory = _oldDir;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
            // Cleanup errors are swallowed so a leftover file cannot fail an otherwise passing
            // test.
            try { Directory.Delete(_tmp, true); } catch { }
        }

        // ---------- 启动 ----------
        Process StartExe(string args)
        {
            // Only the assembly path is quoted; args is appended as given, so callers must quote
            // anything containing spaces.
            var psi = new ProcessStartInfo("mono", "\"" + _exe + "\" " + args) { UseShellExecute = false, WorkingDirectory = _tmp };
            // Child environment starts as a copy of this process's and is overridden here, so its
            // logs go under the temp data folder.
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(_tmp, "data");
            return Process.Start(psi);
        }

        [Fact]
        public void SelfTestPasses()
        {
            using (Process p = StartExe("--selftest"))
            {
                // Fails the test if the self-test takes longer than 60000 ms, i.e. 60 seconds.
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
            }
            // The report is read beside the assembly, not from the temp folder.
            Assert.Contains("result: PASS", File.ReadAllText(Path.Combine(Path.GetDirectoryName(_exe), "selftest.txt")));
        }

        [Fact]
        public void WindowScansAndFillsTabs()
        {
            string name = "PridaNoWin" + Guid.NewGuid().ToString("N");
            // A quoted path to a nonexistent file guarantees at least one registry entry exists
            // whatever else is installed.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) k.SetValue(name, "\"/nowhere/a.exe\"");
            try
            {
                // Counted in-process with a no-op progress callback; the child is expected to log
                // the same number.
                int reg = Scan.All(s => { }).Count(i => i.Kind == Kind.Registry);
                string line = null;
                using (Process p = StartExe("--tab=2"))
                {
                    // At most 120 polls of 500 ms, about a minute, stopping early once the line is
                    // found or the process exits.
                    for (int i = 0; i < 120 && line == null && !p.HasExited; i++)
                    {
                        Thread.Sleep(500);
                        string dir = Path.Combine(_tmp, "data", "PridaNo", "logs");
                        if (Directory.Exists(dir))
                            line = Directory.GetFiles(dir).SelectMany(f => File.ReadAllLines(f)).FirstOrDefault(l => l.Contains("fill: reg="));
                    }
                    // The windowed process keeps running after filling its tabs, so it is killed.
                    if (!p.HasExited) p.Kill();
                }
                Assert.NotNull(line);
                // The trailing space stops, for example, reg=1 from matching a logged reg=12.
                Assert.Contains("fill: reg=" + reg + " ", line);
            }
            finally { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true)) k.DeleteValue(name, false); }
        }

        // ---------- 扫描 ----------
        [Fact]
        public void RegistryValueIsScannedAndJudged()
        {
            string name = "PridaNoReg" + Guid.NewGuid().ToString("N");
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) k.SetValue(name, "\"/nowhere/updater.exe\" -q");
            try
            {
                // Single also asserts that the scan produced exactly one item for this value name.
                Item it = Scan.All(s => { }).Single(i => i.RegName == name);
                Assert.Equal(Kind.Registry, it.Kind);
                Assert.Equal("HKCU", it.RegHive);
                Assert.Equal(RunKey, it.RegKey);
                Assert.Equal("HKCU\\" + RunKey, it.Location);
                Assert.Equal(0, it.Level);
            }
            finally { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true)) k.DeleteValue(name, false); }
        }

        /// <summary>
        /// Trigger and settings fragments are spliced in unescaped; the fixed Exec command and
        /// arguments are expected back joined by one space, "C:\app\run.exe /bg".
        /// </summary>
        static string TaskXml(string trigger, string settings)
        {
            return "<?xml version=\"1.0\"?><Task xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><Triggers>" + trigger +
                "</Triggers><Settings>" + settings + "</Settings><Actions><Exec><Command>C:\\app\\run.exe</Command><Arguments>/bg</Arguments></Exec></Actions></Task>";
        }

        [Fact]
        public void TasksWithLogonOrBootTriggerAreListed()
        {
            File.WriteAllText("Tasks/Logon", TaskXml("<LogonTrigger/>", ""));
            // The trigger is enabled but the task-level Settings flag is false, and the test
            // expects the item to be reported disabled.
            File.WriteAllText("Tasks/Boot", TaskXml("<BootTrigger><Enabled>true</Enabled></BootTrigger>", "<Enabled>false</Enabled>"));
            // A time trigger is neither logon nor boot, so this task is excluded and the count
            // stays at 2.
            File.WriteAllText("Tasks/Timed", TaskXml("<TimeTrigger/>", ""));
            var tasks = Scan.All(s => { }).Where(i => i.Kind == Kind.Task).ToList();
            Assert.Equal(2, tasks.Count);
            Item logon = tasks.Single(i => i.Name.EndsWith("Logon"));
            Assert.Equal("C:\\app\\run.exe /bg", logon.Command);
            Assert.True(logon.Enabled);
            Assert.False(tasks.Single(i => i.Name.EndsWith("Boot")).Enabled);
        }

        /// <summary>
        /// Builds a Chrome Default profile with one extension whose manifest name is a
        /// __MSG_appName__ placeholder, resolved through the zh_CN messages file. Preferences are
        /// written only when prefs is non-null. Returns the profile folder.
        /// </summary>
        string MakeExtension(string id, string prefs)
        {
            string prof = Path.Combine(BrowserPaths.UserData("Chrome"), "Default");
            string ver = Path.Combine(prof, "Extensions", id, "1.0_0");
            Directory.CreateDirectory(Path.Combine(ver, "_locales", "zh_CN"));
            File.WriteAllText(Path.Combine(ver, "manifest.json"), "{\"name\":\"__MSG_appName__\",\"default_locale\":\"zh_CN\",\"author\":\"Someone\"}");
            File.WriteAllText(Path.Combine(ver, "_locales", "zh_CN", "messages.json"), "{\"appName\":{\"message\":\"翻译助手\"}}");
            if (prefs != null) File.WriteAllText(Path.Combine(prof, "Preferences"), prefs);
            return prof;
        }

        [Fact]
        public void ExtensionNameAndStateAreRead()
        {
            MakeExtension("abcdef", "{\"extensions\":{\"settings\":{\"abcdef\":{\"state\":0}}}}");
            Item it = Scan.All(s => { }).Single(i => i.Kind == Kind.Extension);
            // Expected name comes from the locale message, not the raw placeholder.
            Assert.Equal("翻译助手", it.Name);
            Assert.Equal("Someone", it.Publisher);
            // A state of 0 in Preferences means disabled.
            Assert.False(it.Enabled);
        }

        // ---------- 判定 ----------
        [Fact]
        public void JudgeLevels()
        {
            var keep = new Item { Name = "360tray updater" };
            var safe = new Item { Name = "MyApp Updater" };
            var unknown = new Item { Name = "foo" };
            Judge.Apply(keep); Judge.Apply(safe); Judge.Apply(unknown);
            // A name containing both "360tray" and "updater" is expected to get 2, not the 0 that
            // "MyApp Updater" gets.
            Assert.Equal(2, keep.Level);
            Assert.Equal(0, safe.Level);
            Assert.Equal(1, unknown.Level);
        }

        // ---------- 关闭 & 恢复 ----------
        [Fact]
        public void StartupFileIsBackedUpAndRestored()
        {
            string file = Path.Combine(_tmp, "app.lnk");
            File.WriteAllText(file, "x");
            var store = new List<Record>();
            string err;
            Assert.True(Actions.Disable(new Item { Kind = Kind.Folder, Name = "app", FilePath = file }, store, out err));
            Assert.False(File.Exists(file));
            // Disable both moves the file into the backup folder and persists the record, which
            // Load reads back.
            Assert.StartsWith(Store.BackupDir, store[0].BackupPath);
            Assert.True(File.Exists(store[0].BackupPath));
            Assert.Equal(Kind.Folder, Store.Load().Single().Kind);

            // A successful restore moves the file back and removes its record from the list.
            Assert.True(Actions.Restore(store[0], store, out err));
            Assert.True(File.Exists(file));
            Assert.Empty(store);

            Assert.True(Actions.Disable(new Item { Kind = Kind.Folder, Name = "app", FilePath = file }, store, out err));
            // Recreating the original file makes the next restore refuse rather than overwrite it.
            File.WriteAllText(file, "y");
            Assert.False(Actions.Restore(store[0], store, out err));
            Assert.Equal("原位置已有同名文件", err);

            // A truncated backup.json loads as empty; the next Save moves the unreadable file
            // aside as backup.json.*.bad, unchanged.
            File.WriteAllText(Path.Combine(Store.Root, "backup.json"), "[{\"Kind\":");
            Assert.Empty(Store.Load());
            Store.Save(store);
            Assert.Equal("[{\"Kind\":", File.ReadAllText(Directory.GetFiles(Store.Root, "backup.json.*.bad").Single()));
        }

        [Fact]
        public void TaskIsDisabledAndEnabledThroughSchtasks()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // Puts a stub schtasks first on a colon-separated PATH; the stubs folder sits four
            // levels above the test binaries.
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs")) + ":" + path);
            try
            {
                File.WriteAllText("Tasks/Logon", TaskXml("<LogonTrigger><Enabled>true</Enabled></LogonTrigger>", "<Hidden>true</Hidden>"));
                Item it = Scan.All(s => { }).Single(i => i.Kind == Kind.Task);
                var store = new List<Record>();
                string err;
                Assert.True(Actions.Disable(it, store, out err), err);
                // Disabling adds Enabled=false after the existing Hidden setting; restoring flips
                // it to true.
                Assert.Contains("<Settings><Hidden>true</Hidden><Enabled>false</Enabled></Settings>", File.ReadAllText("Tasks/Logon"));
                Assert.Equal(Kind.Task, store.Single().Kind);
                Assert.True(Actions.Restore(store[0], store, out err), err);
                Assert.Contains("<Settings><Hidden>true</Hidden><Enabled>true</Enabled></Settings>", File.ReadAllText("Tasks/Logon"));
                Assert.Empty(store);

                // A task with no file on disk fails and leaves the store empty.
                Assert.False(Actions.Disable(new Item { Kind = Kind.Task, Name = "Gone", TaskPath = "\\Gone" }, store, out err));
                Assert.StartsWith("计划任务禁用失败", err);
                Assert.Empty(store);
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void ExtensionIsDisabledAndRestoredInPreferences()
        {
            string prof = MakeExtension("abcdef", "{\"extensions\":{\"settings\":{\"abcdef\":{\"state\":1}}}}");
            Item it = Scan.All(s => { }).Single(i => i.Kind == Kind.Extension);
            var store = new List<Record>();
            string err;
            Assert.True(Actions.Disable(it, store, out err), err);
            Assert.Contains("\"state\":0", File.ReadAllText(Path.Combine(prof, "Preferences")));
            // Data keeps the previous state, and BackupPath holds a copy of Preferences taken
            // before the edit.
            Assert.Equal("1", store[0].Data);
            Assert.Contains("\"state\":1", File.ReadAllText(store[0].BackupPath));
            Assert.True(Actions.Restore(store[0], store, out err), err);
            Assert.Contains("\"state\":1", File.ReadAllText(Path.Combine(prof, "Preferences")));

            // Without Preferences, Disable fails with the missing-profile error.
            File.Delete(Path.Combine(prof, "Preferences"));
            Assert.False(Actions.Disable(it, store, out err));
            Assert.Equal("找不到浏览器配置文件", err);
        }
    }
}
