/*
 * Finds Windows auto-start entries in four places and turns them into Item objects: Run and
 * RunOnce registry values, the per-user and all-users Startup folders, scheduled tasks with logon
 * or boot triggers, and extensions in Chromium-family browser profiles. Scan.All gathers the items
 * and then rates each one with Judge.Apply. Actions.Disable turns an item off and appends a Record
 * to a list that Store saves as JSON under local app data. Actions.Restore reverses a Record,
 * removes it from that same list and saves again, so both calls must share the list returned by
 * Store.Load. Log appends to daily text files and ignores its own errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PridaNo
{
    // ---------- 数据模型 ----------
    public enum Kind { Registry, Folder, Task, Extension }

    /// <summary>
    /// One scanned startup entry. Only the locator fields that match Kind are filled: RegHive,
    /// RegKey and RegName for Registry, FilePath for Folder, TaskPath for Task, and Browser,
    /// Profile and ExtId for Extension. All other fields keep their empty-string defaults.
    /// </summary>
    public class Item
    {
        public Kind Kind;
        public string Name = "";        // 程序名/任务名/扩展名
        public string Command = "";     // 命令行、目标路径、扩展说明
        public string Publisher = "";   // 厂商（取可执行文件版本信息 CompanyName）
        public string Location = "";    // 位置描述
        public bool Enabled = true;
        // 判定
        public int Level = 1;           // 0=可关 1=谨慎 2=建议别关
        public string Reason = "";
        /// <summary>
        /// Maps 0 and 1 to their own labels. Every other value, including 2 or anything out of
        /// range, gets the third label.
        /// </summary>
        public string LevelText { get { return Level == 0 ? "可关" : (Level == 1 ? "谨慎" : "别关"); } }
        // 定位字段（关闭时用）
        // 注册表启动项：
        public string RegHive = "";     // HKLM / HKCU
        public string RegKey = "";
        public string RegName = "";
        // 启动文件夹：
        public string FilePath = "";
        // 计划任务：
        public string TaskPath = "";    // 如 \Microsoft\...
        // 浏览器扩展：
        public string Browser = "";     // Chrome / Edge / 360
        public string Profile = "";     // Default / Profile 1
        public string ExtId = "";
        public string Note = "";
    }

    /// <summary>
    /// Undo data saved when an item is disabled. Store serializes it with JavaScriptSerializer,
    /// which is why it uses public properties. Only the kind-specific subset is set. At holds the
    /// disable time as "yyyy-MM-dd HH:mm:ss". For extensions, Data holds the previous state number
    /// as text.
    /// </summary>
    public class Record
    {
        public Kind Kind { get; set; }
        public string Name { get; set; }
        public string Data { get; set; }       // 注册表：原命令
        public string Hive { get; set; }
        public string Key { get; set; }
        public string ValueName { get; set; }
        public string FilePath { get; set; }   // 启动文件夹：原文件名；扩展：不用
        public string BackupPath { get; set; } // 启动文件夹：重命名后的位置；扩展：备份文件
        public string TaskPath { get; set; }   // 任务路径
        public string Browser { get; set; }
        public string Profile { get; set; }
        public string ExtId { get; set; }
        public string At { get; set; }
    }

    // ---------- 日志 ----------
    public static class Log
    {
        /// <summary>
        /// Keeps appends from threads in this process from interleaving in the same daily file. It
        /// has no effect on other processes.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Computed again and created on every access. A failed create is ignored, so the following
        /// append fails and Write swallows that too.
        /// </summary>
        public static string Dir
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PridaNo", "logs");
                try { Directory.CreateDirectory(d); } catch { }
                return d;
            }
        }
        /// <summary>
        /// Writes one file per local day, named "startup-" plus yyyyMMdd. Each line is HH:mm:ss,
        /// two spaces, then the message. All exceptions are dropped, so logging can never break a
        /// scan or an action.
        /// </summary>
        public static void Write(string m)
        {
            try
            {
                lock (_lock)
                {
                    File.AppendAllText(Path.Combine(Dir, "startup-" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                        DateTime.Now.ToString("HH:mm:ss") + "  " + m + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }
    }

    // ---------- 权限 ----------
    public static class Security
    {
        /// <summary>
        /// Returns true only when the current token is in the built-in Administrators role. Under
        /// UAC, a non-elevated administrator gets false.
        /// </summary>
        public static bool IsAdmin()
        {
            var p = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent());
            return p.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        /// <summary>
        /// Starts a new copy with the "runas" verb, which needs UseShellExecute and shows the
        /// elevation prompt, then exits this instance. If the prompt is declined, Process.Start
        /// throws, so Application.Exit is skipped and this instance keeps running after logging the
        /// failure.
        /// </summary>
        public static void RestartAsAdmin()
        {
            try
            {
                var psi = new ProcessStartInfo(Application.ExecutablePath);
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                Process.Start(psi);
                Application.Exit();
            }
            catch (Exception e) { Log.Write("restart as admin failed: " + e.Message); }
        }
    }

    // ---------- 备份存储 ----------
    public static class Store
    {
        /// <summary>
        /// Base folder for backup.json and the backup subfolder. It is created on every access.
        /// </summary>
        public static string Root
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PridaNo");
                try { Directory.CreateDirectory(d); } catch { }
                return d;
            }
        }
        private static string FilePath { get { return Path.Combine(Root, "backup.json"); } }

        /// <summary>
        /// A missing file or a null deserialization result both give an empty list, so callers
        /// never receive null.
        /// </summary>
        public static List<Record> Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new List<Record>();
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                var list = ser.Deserialize<List<Record>>(File.ReadAllText(FilePath, Encoding.UTF8));
                return list ?? new List<Record>();
            }
            catch (Exception e)
            {
                // 读不了的记录留一份，免得下次保存把它覆盖掉
                string bad = FilePath + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bad";
                // A failed copy is ignored, so Load still returns an empty list.
                try { File.Copy(FilePath, bad); } catch { }
                Log.Write("load backup failed, kept as " + bad + ": " + e.Message);
                return new List<Record>();
            }
        }
        /// <summary>
        /// Overwrites the whole file with the given list, so the list must hold every record that
        /// should survive. Failures are only logged, so the caller cannot tell whether the save
        /// happened.
        /// </summary>
        public static void Save(List<Record> list)
        {
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                File.WriteAllText(FilePath, ser.Serialize(list), Encoding.UTF8);
            }
            catch (Exception e) { Log.Write("save backup failed: " + e.Message); }
        }
        /// <summary>
        /// Holds Startup-folder files moved aside by Disable and the copies of browser Preferences
        /// made by SetExtState.
        /// </summary>
        public static string BackupDir
        {
            get
            {
                string d = Path.Combine(Root, "backup");
                try { Directory.CreateDirectory(d); } catch { }
                return d;
            }
        }
    }

    // ---------- 判定 ----------
    public static class Judge
    {
        /// <summary>
        /// Substrings tested against the joined name, command and publisher. A hit sets Level 2.
        /// This list is checked before Safe, so it wins when both lists match. Short entries such
        /// as "ime" or "amd" also match inside longer words. "hp " matches only when a space
        /// follows.
        /// </summary>
        private static readonly string[] Keep = new string[]
        {
            "火绒","huorong","360tray","360安全","360safe","defender","msmpeng","kaspersky","avast","avg","nod32","eset","symantec","mcafee","杀毒","安全卫士","电脑管家",
            "realtek","intel","nvidia","amd","radeon","synaptics","alps","elan","touchpad","触摸板","指纹","audio","声音","音效",
            "打印机","printer","canon","epson","hp ","brother",
            "输入法","ime","sogou","palminput","手心输入法","讯飞","iflytek","qq拼音","baidu pinyin","lenovo","dell","hp power","thinkpad","battery","电源管理"
        };
        /// <summary>
        /// A hit here sets Level 0, but only when nothing in Keep matched.
        /// </summary>
        private static readonly string[] Safe = new string[]
        {
            "update","updater","upgrade","更新","升级","adobe","java","itunes","quicktime","spotify","steam","epicgames","epic games","skype","zoom","teams","slack","discord","telegram",
            "迅雷","thunder","baidu","百度","网盘","云盘","wps","office","onenote","dropbox","google drive","onedrive","坚果云","网易云","qqmusic","酷狗","kugou",
            "爱奇艺","腾讯视频","优酷","acrobat","reader","pdf","foxit","qq","wechat","微信","钉钉","dingtalk","企业微信","feishu","飞书",
            "huabao","画报","壁纸","天气","weather","资讯","新闻","推广","弹窗"
        };
        /// <summary>
        /// The first matching keyword decides the result. For example, "Intel Updater" contains
        /// "intel" from Keep, so it gets Level 2 even though "update" is in Safe. "FooUpdater"
        /// matches only "update" and gets Level 0.
        /// </summary>
        public static void Apply(Item it)
        {
            // Lowercased once and joined with spaces. The spaces let "hp " match a Name of exactly
            // "HP", because a separator follows it in the joined text.
            string all = (it.Name + " " + it.Command + " " + it.Publisher).ToLowerInvariant();
            foreach (string k in Keep)
                if (all.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) { it.Level = 2; it.Reason = "安全软件、驱动或输入法，关闭可能影响使用"; return; }
            foreach (string k in Safe)
                if (all.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) { it.Level = 0; it.Reason = "属于更新器或常驻客户端，关闭后不影响系统"; return; }
            // No keyword matched, so the item is left at Level 1, the careful default.
            it.Level = 1; it.Reason = "不认识的程序，建议先确认用途再关";
        }
    }

    // ---------- 浏览器目录定位 ----------
    public static class BrowserPaths
    {
        /// <summary>
        /// Maps a browser label to its user-data folder. Any label not listed, "Chrome" included,
        /// falls through to Chrome's path. The 360 label uses roaming app data, while the others
        /// use local app data.
        /// </summary>
        public static string UserData(string browser)
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roam = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (browser == "Edge") return Path.Combine(local, @"Microsoft\Edge\User Data");
            if (browser == "360") return Path.Combine(roam, @"360se6\User Data");
            if (browser == "360Chrome") return Path.Combine(local, @"360Chrome\Chrome\User Data");
            return Path.Combine(local, @"Google\Chrome\User Data"); // Chrome
        }
        /// <summary>
        /// Returns the process name without ".exe", as Process.GetProcessesByName expects. Both 360
        /// labels share one name.
        /// </summary>
        public static string ProcessName(string browser)
        {
            if (browser == "Edge") return "msedge";
            if (browser == "360" || browser == "360Chrome") return "360se";
            return "chrome";
        }
        /// <summary>
        /// Joins the browser's user-data folder with a profile folder name such as "Default" or
        /// "Profile 1".
        /// </summary>
        public static string Profile(string browser, string profile) { return Path.Combine(UserData(browser), profile); }
    }

    // ---------- 扫描 ----------
    public static class Scan
    {
        /// <summary>
        /// Calls progress on the calling thread before each of the four sources, which run in a
        /// fixed order. progress must not be null. Rating runs only after collection, so every
        /// returned item has a Level and a Reason.
        /// </summary>
        public static List<Item> All(Action<string> progress)
        {
            var all = new List<Item>();
            progress("扫描注册表自启…");
            all.AddRange(RegistryItems());
            progress("扫描启动文件夹…");
            all.AddRange(FolderItems());
            progress("扫描计划任务…");
            all.AddRange(TaskItems());
            progress("扫描浏览器扩展…");
            all.AddRange(ExtensionItems());
            foreach (var it in all) Judge.Apply(it);
            return all;
        }

        /// <summary>
        /// A quoted start returns the text inside the quotes: "\"C:\\A B\\x.exe\" /min" gives C:\A
        /// B\x.exe. Otherwise the text is cut at the first space: "C:\\x.exe -s" gives C:\x.exe. An
        /// empty or unclosed quote falls through to this space split.
        /// </summary>
        private static string ExeFromCommand(string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) return "";
            string s = cmd.Trim();
            if (s.StartsWith("\""))
            {
                int q = s.IndexOf('"', 1);
                if (q > 1) return s.Substring(1, q - 1);
            }
            int sp = s.IndexOf(' ');
            return sp > 0 ? s.Substring(0, sp) : s;
        }

        /// <summary>
        /// Returns the CompanyName from the executable's version resource. It returns "" when no
        /// path can be extracted, when File.Exists is false for that path, or when reading fails.
        /// </summary>
        private static string PublisherOf(string cmd)
        {
            try
            {
                string exe = ExeFromCommand(cmd);
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return "";
                var vi = FileVersionInfo.GetVersionInfo(exe);
                return (vi.CompanyName ?? "").Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Each of the five keys is opened read-only. A missing key is skipped, and an error on one
        /// key is logged before scanning moves to the next. Values of any registry type are turned
        /// into strings, and null values are skipped. RegHive, RegKey and RegName are what Disable
        /// uses later to delete the value.
        /// </summary>
        private static IEnumerable<Item> RegistryItems()
        {
            var list = new List<Item>();
            // Each pair is a hive label and a subkey path. The label is compared with "HKLM" to
            // pick the root, and any other label opens under HKCU.
            string[][] keys = new string[][]
            {
                new string[]{"HKLM","SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"},
                new string[]{"HKLM","SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce"},
                new string[]{"HKLM","SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Run"},
                new string[]{"HKCU","SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"},
                new string[]{"HKCU","SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce"}
            };
            foreach (var ks in keys)
            {
                try
                {
                    RegistryKey root = ks[0] == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;
                    using (RegistryKey k = root.OpenSubKey(ks[1]))
                    {
                        if (k == null) continue;
                        foreach (string name in k.GetValueNames())
                        {
                            object v = k.GetValue(name);
                            if (v == null) continue;
                            string cmd = v.ToString();
                            var it = new Item { Kind = Kind.Registry, Name = name, Command = cmd,
                                Publisher = PublisherOf(cmd), Location = ks[0] + "\\" + ks[1], Enabled = true,
                                RegHive = ks[0], RegKey = ks[1], RegName = name };
                            list.Add(it);
                        }
                    }
                }
                catch (Exception e) { Log.Write("reg scan " + ks[0] + " " + ks[1] + ": " + e.Message); }
            }
            return list;
        }

        /// <summary>
        /// Scans the per-user Startup folder, then the all-users one. Folders that are missing or
        /// unreadable are skipped. desktop.ini is skipped because it is folder metadata, not a
        /// startup entry.
        /// </summary>
        private static IEnumerable<Item> FolderItems()
        {
            var list = new List<Item>();
            string[] dirs = new string[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)
            };
            foreach (string d in dirs)
            {
                if (string.IsNullOrEmpty(d) || !Directory.Exists(d)) continue;
                string[] files;
                try { files = Directory.GetFiles(d); } catch { continue; }
                foreach (string f in files)
                {
                    if (Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    var it = new Item { Kind = Kind.Folder, Name = Path.GetFileNameWithoutExtension(f),
                        FilePath = f, Location = d, Command = ShortcutTarget(f) };
                    // When a shortcut's target can't be read, the file path itself stands in as
                    // the command, so Command is never empty here.
                    if (string.IsNullOrEmpty(it.Command)) it.Command = f;
                    it.Publisher = PublisherOf(it.Command);
                    it.Enabled = true;
                    list.Add(it);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns a non-.lnk path unchanged. For .lnk files it uses the late-bound WScript.Shell
        /// COM object to read TargetPath. It returns "" when COM is unavailable or the call fails.
        /// </summary>
        private static string ShortcutTarget(string path)
        {
            if (!path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return path;
            try
            {
                Type sh = Type.GetTypeFromProgID("WScript.Shell");
                if (sh == null) return "";
                object o = Activator.CreateInstance(sh);
                object d = sh.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, o, new object[] { path });
                return (string)d.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, d, null);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Reads task definition XML files straight from System32\Tasks instead of asking the Task
        /// Scheduler. Folders are walked breadth-first through a queue, and unreadable folders are
        /// skipped without a message. Only tasks that contain a LogonTrigger or BootTrigger element
        /// are kept. Files that fail to parse are skipped by the catch.
        /// </summary>
        private static IEnumerable<Item> TaskItems()
        {
            var list = new List<Item>();
            string root = Path.Combine(Environment.SystemDirectory, "Tasks");
            if (!Directory.Exists(root)) return list;
            var files = new List<string>();
            var dirs = new Queue<string>();
            dirs.Enqueue(root);
            while (dirs.Count > 0)
            {
                string d = dirs.Dequeue();
                try { files.AddRange(Directory.GetFiles(d)); foreach (string sub in Directory.GetDirectories(d)) dirs.Enqueue(sub); } catch { }
            }
            foreach (string f in files)
            {
                try
                {
                    var doc = System.Xml.Linq.XDocument.Load(f);
                    // The namespace is taken from the root element, so element lookups match
                    // whatever namespace the task file declares.
                    var ns = doc.Root.Name.Namespace;
                    bool triggered = doc.Descendants(ns + "LogonTrigger").Any() || doc.Descendants(ns + "BootTrigger").Any();
                    if (!triggered) continue;
                    // For a file at Tasks\Microsoft\Foo\Bar, rel is "Microsoft\Foo\Bar" and tpath
                    // is "\Microsoft\Foo\Bar", which is the form schtasks /TN takes. Location then
                    // shows the folder part "Microsoft\Foo".
                    string rel = f.Substring(root.Length).TrimStart('\\');
                    string tpath = "\\" + rel;
                    string cmd = "";
                    // Only the first Exec action is read. Tasks with no Exec element keep an empty
                    // command. Arguments are appended after a single space.
                    var exec = doc.Descendants(ns + "Exec").FirstOrDefault();
                    if (exec != null)
                    {
                        var c = exec.Element(ns + "Command");
                        var a = exec.Element(ns + "Arguments");
                        cmd = (c == null ? "" : c.Value) + (a == null ? "" : " " + a.Value);
                    }
                    bool enabled = true;
                    // Only an Enabled element whose parent is Settings counts, because triggers
                    // carry their own Enabled elements. A task with no such element is treated as
                    // enabled.
                    var en = doc.Descendants(ns + "Enabled").FirstOrDefault(x => x.Parent.Name == ns + "Settings");
                    if (en != null && en.Value.Trim().Equals("false", StringComparison.OrdinalIgnoreCase)) enabled = false;

                    var it = new Item { Kind = Kind.Task, Name = rel, TaskPath = tpath, Command = cmd.Trim(),
                        Publisher = PublisherOf(cmd), Location = "任务计划程序\\" + (rel.Contains("\\") ? rel.Substring(0, rel.LastIndexOf('\\')) : ""),
                        Enabled = enabled, Note = "登录/开机触发" };
                    list.Add(it);
                }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// Each browser label's user-data folder is scanned on its own. Missing folders simply add
        /// nothing.
        /// </summary>
        private static IEnumerable<Item> ExtensionItems()
        {
            var list = new List<Item>();
            AddBrowser(list, "Chrome", BrowserPaths.UserData("Chrome"));
            AddBrowser(list, "Edge", BrowserPaths.UserData("Edge"));
            AddBrowser(list, "360", BrowserPaths.UserData("360"));
            AddBrowser(list, "360Chrome", BrowserPaths.UserData("360Chrome"));
            return list;
        }

        /// <summary>
        /// Treats every subfolder of user data that contains an Extensions folder as a profile.
        /// Each folder under Extensions is named by the extension id and holds one folder per
        /// version. An error in one extension is ignored, while an error for the whole browser is
        /// logged.
        /// </summary>
        private static void AddBrowser(List<Item> list, string browser, string userData)
        {
            try
            {
                if (!Directory.Exists(userData)) return;
                foreach (string prof in Directory.GetDirectories(userData))
                {
                    string extRoot = Path.Combine(prof, "Extensions");
                    if (!Directory.Exists(extRoot)) continue;
                    string profName = Path.GetFileName(prof);
                    string[] extDirs;
                    try { extDirs = Directory.GetDirectories(extRoot); } catch { continue; }
                    foreach (string extDir in extDirs)
                    {
                        try
                        {
                            // 版本目录（取排序后最后一个）
                            string[] versions = Directory.GetDirectories(extDir);
                            if (versions.Length == 0) continue;
                            // Sorted as plain strings, and the last entry is taken as the version
                            // to read.
                            Array.Sort(versions);
                            string verDir = versions[versions.Length - 1];
                            string manifest = Path.Combine(verDir, "manifest.json");
                            if (!File.Exists(manifest)) continue;
                            string name = null;
                            string author = null;
                            Dictionary<string, object> mdict = null;
                            try
                            {
                                // The length limit is raised above the serializer's default so
                                // that large manifests don't throw.
                                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
                                mdict = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(manifest, Encoding.UTF8));
                                object o;
                                // A parse failure leaves name and author null. ResolveName then
                                // returns null, and the extension id is used as the name.
                                if (mdict != null && mdict.TryGetValue("name", out o)) name = Convert.ToString(o);
                                if (mdict != null && mdict.TryGetValue("author", out o)) author = Convert.ToString(o);
                            }
                            catch { }
                            name = ResolveName(name, verDir, mdict);
                            if (string.IsNullOrEmpty(name)) name = Path.GetFileName(extDir);
                            string id = Path.GetFileName(extDir);
                            // Command points at the extension's folder. Publisher falls back to
                            // the browser label when the manifest has no author.
                            var it = new Item { Kind = Kind.Extension, Name = name, ExtId = id, Browser = browser, Profile = profName,
                                Command = Path.Combine(extRoot, id), Publisher = string.IsNullOrEmpty(author) ? browser : author,
                                Location = browser + " / " + profName, Enabled = ExtEnabled(browser, prof, id), Note = "扩展" };
                            list.Add(it);
                        }
                        catch { }
                    }
                }
            }
            catch (Exception e) { Log.Write("ext scan " + browser + ": " + e.Message); }
        }

        /// <summary>
        /// Prefers Preferences and falls back to Secure Preferences. It returns the fallback path
        /// even if that file is missing, and the caller checks.
        /// </summary>
        private static string PrefPath(string profileDir)
        {
            string p = Path.Combine(profileDir, "Preferences");
            if (!File.Exists(p)) p = Path.Combine(profileDir, "Secure Preferences");
            return p;
        }

        // 把 __MSG_xxx__ 类的名字解析成真实值
        private static string ResolveName(string name, string versionDir, Dictionary<string, object> manifest)
        {
            if (string.IsNullOrEmpty(name) || !name.StartsWith("__MSG_")) return name;
            try
            {
                // 6 is the length of "__MSG_".
                string key = name.Substring(6); // 去掉 __MSG_
                if (key.EndsWith("__")) key = key.Substring(0, key.Length - 2);
                string locale = "en";
                object dl;
                if (manifest != null && manifest.TryGetValue("default_locale", out dl) && dl != null) locale = Convert.ToString(dl);
                string msg = Path.Combine(Path.Combine(versionDir, "_locales"), Path.Combine(locale, "messages.json"));
                if (!File.Exists(msg))
                {
                    string lroot = Path.Combine(versionDir, "_locales");
                    if (Directory.Exists(lroot))
                    {
                        var subs = Directory.GetDirectories(lroot);
                        if (subs.Length > 0) msg = Path.Combine(subs[0], "messages.json");
                    }
                }
                if (!File.Exists(msg)) return null;
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                var dict = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(msg, Encoding.UTF8));
                object o;
                if (dict != null && dict.TryGetValue(key, out o))
                {
                    var d2 = o as Dictionary<string, object>;
                    if (d2 != null && d2.ContainsKey("message")) return Convert.ToString(d2["message"]);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Follows extensions.settings.&lt;id&gt;.state in the profile's preferences. State 1 means
        /// enabled and any other integer means disabled. A missing file, a missing level, a level
        /// that isn't a dictionary, an unparsable state or any exception all count as enabled.
        /// </summary>
        private static bool ExtEnabled(string browser, string profileDir, string id)
        {
            try
            {
                string pref = PrefPath(profileDir);
                if (!File.Exists(pref)) return true;
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
                var d = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(pref, Encoding.UTF8));
                object ext = null, settings = null, node = null;
                if (d == null) return true;
                if (!d.TryGetValue("extensions", out ext)) return true;
                var ext2 = ext as Dictionary<string, object>;
                if (ext2 == null) return true;
                if (!ext2.TryGetValue("settings", out settings)) return true;
                var s2 = settings as Dictionary<string, object>;
                if (s2 == null) return true;
                if (!s2.TryGetValue(id, out node)) return true;
                var n2 = node as Dictionary<string, object>;
                if (n2 == null) return true;
                object state;
                int st;
                if (n2.TryGetValue("state", out state) && int.TryParse(Convert.ToString(state), out st)) return st == 1;
                return true;
            }
            catch { return true; }
        }
    }

    // ---------- 关闭 & 恢复 ----------
    public static class Actions
    {
        /// <summary>
        /// Thin wrapper that resolves the profile folder through BrowserPaths.
        /// </summary>
        public static string ProfileDir(string browser, string profile) { return BrowserPaths.Profile(browser, profile); }

        /// <summary>
        /// For each kind, this makes the change, records how to undo it, appends the record to
        /// store and saves at once. Expected failures return false with a message in error.
        /// Exceptions are caught, logged and returned the same way. it.Enabled is cleared only
        /// after the switch finishes without an early return.
        /// </summary>
        public static bool Disable(Item it, List<Record> store, out string error)
        {
            error = "";
            try
            {
                switch (it.Kind)
                {
                    case Kind.Registry:
                    {
                        RegistryKey root = it.RegHive == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;
                        // Opened for writing. A null key is reported as a permission problem. An
                        // open that throws instead lands in the outer catch.
                        using (RegistryKey k = root.OpenSubKey(it.RegKey, true))
                        {
                            if (k == null) { error = "没有写入权限，请以管理员身份重启"; return false; }
                            // The value is read before deletion so that Record.Data keeps the
                            // original command as a string. Passing false to DeleteValue means a
                            // value already gone does not throw.
                            object v = k.GetValue(it.RegName);
                            var r = new Record { Kind = Kind.Registry, Name = it.Name, Data = v == null ? "" : v.ToString(),
                                Hive = it.RegHive, Key = it.RegKey, ValueName = it.RegName, At = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
                            k.DeleteValue(it.RegName, false);
                            store.Add(r);
                            Store.Save(store);
                        }
                        break;
                    }
                    case Kind.Folder:
                    {
                        string bdir = Store.BackupDir;
                        // An 8-hex-character prefix from a new GUID keeps same-named files from
                        // the two Startup folders apart, as in "a1b2c3d4_App.lnk".
                        string dest = Path.Combine(bdir, Guid.NewGuid().ToString("N").Substring(0, 8) + "_" + Path.GetFileName(it.FilePath));
                        // File.Move throws when it can't move the file, for example in the
                        // all-users folder without rights. The outer catch handles it, and no
                        // record is added.
                        File.Move(it.FilePath, dest);
                        var r = new Record { Kind = Kind.Folder, Name = it.Name, FilePath = it.FilePath, BackupPath = dest,
                            At = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
                        store.Add(r);
                        Store.Save(store);
                        break;
                    }
                    case Kind.Task:
                    {
                        // Quotes are stripped from the task path before it is wrapped in quotes,
                        // so the /TN value stays a single argument. Exit code 0 means success.
                        string outs; int code = Run("schtasks.exe", "/Change /TN \"" + (it.TaskPath ?? "").Replace("\"", "") + "\" /DISABLE", out outs);
                        if (code != 0) { error = "计划任务禁用失败（可能需要管理员）：" + Short(outs); return false; }
                        var r = new Record { Kind = Kind.Task, Name = it.Name, TaskPath = it.TaskPath,
                            At = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
                        store.Add(r);
                        Store.Save(store);
                        break;
                    }
                    case Kind.Extension:
                    {
                        string proc = BrowserPaths.ProcessName(it.Browser);
                        // Chromium-family browsers keep Preferences in memory and write it back,
                        // so the edit is refused while any process with that name is running.
                        if (Process.GetProcessesByName(proc).Length > 0)
                        { error = "请先关闭 " + it.Browser + " 浏览器再操作"; return false; }
                        string dir = ProfileDir(it.Browser, it.Profile);
                        // Passing the item makes SetExtState add and save the Record itself, so
                        // this case doesn't call store.Add.
                        if (!SetExtState(it.Browser, dir, it.ExtId, 0, store, it, out error)) return false;
                        break;
                    }
                }
                it.Enabled = false;
                Log.Write("disable " + it.Kind + " " + it.Name);
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                Log.Write("disable failed " + it.Name + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Undoes one Record. On success it removes r from store and saves. List.Remove compares by
        /// reference here, so r must be an element of that same list. On failure the record stays
        /// in place so the user can retry. Exceptions are not logged here, unlike in Disable.
        /// </summary>
        public static bool Restore(Record r, List<Record> store, out string error)
        {
            error = "";
            try
            {
                switch (r.Kind)
                {
                    case Kind.Registry:
                    {
                        RegistryKey root = r.Hive == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;
                        using (RegistryKey k = root.OpenSubKey(r.Key, true))
                        {
                            if (k == null) { error = "没有写入权限，请以管理员身份重启"; return false; }
                            // Data is written back as a plain string value under the saved value
                            // name.
                            k.SetValue(r.ValueName, r.Data, RegistryValueKind.String);
                        }
                        break;
                    }
                    case Kind.Folder:
                    {
                        // Refuses instead of overwriting when the backup is missing or a file with
                        // the same name already sits in the Startup folder.
                        if (!File.Exists(r.BackupPath)) { error = "备份文件不存在"; return false; }
                        if (File.Exists(r.FilePath)) { error = "原位置已有同名文件"; return false; }
                        File.Move(r.BackupPath, r.FilePath);
                        break;
                    }
                    case Kind.Task:
                    {
                        string outs; int code = Run("schtasks.exe", "/Change /TN \"" + (r.TaskPath ?? "").Replace("\"", "") + "\" /ENABLE", out outs);
                        if (code != 0) { error = "计划任务启用失败（可能需要管理员）：" + Short(outs); return false; }
                        break;
                    }
                    case Kind.Extension:
                    {
                        string proc = BrowserPaths.ProcessName(r.Browser);
                        if (Process.GetProcessesByName(proc).Length > 0)
                        { error = "请先关闭 " + r.Browser + " 浏览器再操作"; return false; }
                        string dir = ProfileDir(r.Browser, r.Profile);
                        // Sets state 1. The null item means no new record is created while
                        // restoring.
                        if (!SetExtState(r.Browser, dir, r.ExtId, 1, store, null, out error)) return false;
                        break;
                    }
                }
                store.Remove(r);
                Store.Save(store);
                Log.Write("restore " + r.Kind + " " + r.Name);
                return true;
            }
            catch (Exception e) { error = e.Message; return false; }
        }

        /// <summary>
        /// Copies Preferences into the backup folder under a browser_id_timestamp name before
        /// changing it, so the copy exists even if the write fails. The whole JSON is parsed,
        /// extensions.settings.&lt;id&gt;.state is set, and the file is rewritten. A missing key
        /// throws and is reported through error.
        /// </summary>
        private static bool SetExtState(string browser, string profileDir, string id, int state, List<Record> store, Item it, out string error)
        {
            error = "";
            try
            {
                string pref = Path.Combine(profileDir, "Preferences");
                if (!File.Exists(pref)) { error = "找不到浏览器配置文件"; return false; }
                // 备份
                string bdir = Store.BackupDir;
                string backup = Path.Combine(bdir, browser + "_" + id + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".json");
                File.Copy(pref, backup, true);

                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                ser.MaxJsonLength = 32 * 1024 * 1024;
                string json = File.ReadAllText(pref, Encoding.UTF8);
                var tbl = ser.Deserialize<Dictionary<string, object>>(json);
                var ext = tbl["extensions"] as Dictionary<string, object>;
                var set = ext["settings"] as Dictionary<string, object>;
                var node = set[id] as Dictionary<string, object>;
                // old stays 1 when state is missing or can't be converted. It is kept in
                // Record.Data.
                int old = 1;
                try { old = Convert.ToInt32(node["state"]); } catch { }
                node["state"] = state;
                // Reserializes the whole document, so the file's original formatting is replaced
                // by the serializer's output.
                string newJson = ser.Serialize(tbl);
                File.WriteAllText(pref, newJson, Encoding.UTF8);

                // 记录：关闭时写入备份
                if (state == 0 && it != null)
                {
                    var r = new Record { Kind = Kind.Extension, Name = it.Name, Browser = browser, Profile = it.Profile,
                        ExtId = id, Data = old.ToString(), BackupPath = backup, At = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
                    store.Add(r);
                    Store.Save(store);
                }
                return true;
            }
            catch (Exception e) { error = "修改扩展状态失败：" + e.Message; return false; }
        }

        /// <summary>
        /// Both streams are read to the end before waiting, so the 15-second wait starts only after
        /// the child closes its output. Returns the exit code, or -1 if the process is still
        /// running after the wait or failed to start. In the failure case, output holds the
        /// exception message.
        /// </summary>
        private static int Run(string file, string args, out string output)
        {
            output = "";
            try
            {
                var psi = new ProcessStartInfo(file, args);
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                    p.WaitForExit(15000);
                    return p.HasExited ? p.ExitCode : -1;
                }
            }
            catch (Exception e) { output = e.Message; return -1; }
        }

        /// <summary>
        /// Turns line breaks into spaces, trims, and caps the text at 120 characters plus "…". A
        /// 300-character schtasks message keeps its first 120 characters.
        /// </summary>
        private static string Short(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length > 120 ? s.Substring(0, 120) + "…" : s;
        }
    }
}
