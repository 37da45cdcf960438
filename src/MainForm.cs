/*
 * Provides the main window of a startup-item manager. A background scan fills four category tabs,
 * and a fifth tab lists the saved backup records that can be restored. The scan runs on a worker
 * thread and hands its result back to the UI thread, which replaces _items and rebuilds the lists.
 * Disable, enable and restore all go through Actions with the shared _store list. Each of them
 * then redraws the restore tab and starts a new scan so the lists show the new state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PridaNo
{
    public class MainForm : Form
    {
        /// <summary>
        /// Holds the result of the last completed scan; it is replaced as a whole on the UI thread,
        /// never edited in place.
        /// </summary>
        List<Item> _items = new List<Item>();
        /// <summary>
        /// Holds the backup records loaded from Store on form load; it is handed to every Actions
        /// call and rendered in the restore tab.
        /// </summary>
        List<Record> _store = new List<Record>();

        TabControl _tabs;
        /// <summary>
        /// Indexed by the Kind value cast to int, so Kind values 0 to 3 must match the tab order
        /// built in the constructor.
        /// </summary>
        ListView[] _lists = new ListView[4];
        /// <summary>
        /// Each label shares a tab page with the list at the same index and is shown instead of it
        /// when that list is empty.
        /// </summary>
        Label[] _empty = new Label[4];
        Label _summary, _status;
        Button _btnAdmin, _btnDisable, _btnEnable, _btnOpen;
        Button _btnAuto, _btnRefresh;
        ProgressBar _prog;
        ListView _restoreList;
        Button _btnRestore, _btnClear;
        /// <summary>
        /// Set on the UI thread when a scan starts and cleared by the completion callback;
        /// StartScan checks it to refuse overlapping scans.
        /// </summary>
        volatile bool _busy;

        public MainForm()
        {
            Text = "lannotor · 启动项管理";
            ClientSize = new Size(1000, 660);
            MinimumSize = new Size(1000, 620);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9f);
            // If the icon cannot be extracted, the exception is swallowed and the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            Panel head = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = ColorTranslator.FromHtml("#0B1524") };
            Label t = new Label { Text = "lannotor · 启动项管理", ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold), AutoSize = true, Location = new Point(24, 16) };
            head.Controls.Add(t);
            Label sub = new Label { Text = "开机慢，先看是谁在偷偷自启；禁用前自动备份，随时可恢复", ForeColor = ColorTranslator.FromHtml("#8FA8C8"), AutoSize = true, Location = new Point(25, 54) };
            head.Controls.Add(sub);

            _btnAdmin = new Button { Text = Security.IsAdmin() ? "管理员权限：已获得" : "以管理员身份重启", Size = new Size(150, 30), Location = new Point(830, 30), FlatStyle = FlatStyle.Flat, ForeColor = ColorTranslator.FromHtml("#9EC0FF") };
            _btnAdmin.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#2A3F5F");
            // The button only does something when the process lacks admin rights, so it is
            // disabled once they are held.
            _btnAdmin.Enabled = !Security.IsAdmin();
            _btnAdmin.Click += delegate { Security.RestartAsAdmin(); };
            head.Controls.Add(_btnAdmin);

            Panel tool = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.White };
            _summary = new Label { AutoSize = true, Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold), Location = new Point(24, 18) };
            tool.Controls.Add(_summary);
            _btnAuto = new Button { Text = "一键关闭建议项", Size = new Size(132, 34), Location = new Point(560, 11), FlatStyle = FlatStyle.Flat };
            _btnAuto.Click += delegate { AutoDisable(); };
            tool.Controls.Add(_btnAuto);
            _btnDisable = new Button { Text = "禁用选中", Size = new Size(100, 34), Location = new Point(700, 11), BackColor = ColorTranslator.FromHtml("#1668FF"), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            _btnDisable.FlatAppearance.BorderSize = 0;
            _btnDisable.Click += delegate { ToggleSelected(false); };
            tool.Controls.Add(_btnDisable);
            _btnEnable = new Button { Text = "启用选中", Size = new Size(100, 34), Location = new Point(808, 11), FlatStyle = FlatStyle.Flat };
            _btnEnable.Click += delegate { ToggleSelected(true); };
            tool.Controls.Add(_btnEnable);
            _btnRefresh = new Button { Text = "刷新", Size = new Size(64, 34), Location = new Point(916, 11), FlatStyle = FlatStyle.Flat };
            _btnRefresh.Click += delegate { StartScan(); };
            tool.Controls.Add(_btnRefresh);

            _tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei UI", 9.5f), Padding = new Point(16, 6) };
            string[] names = { "注册表自启", "启动文件夹", "计划任务", "浏览器扩展" };
            // Tabs 0 to 3 each hold a checkbox list plus a hidden empty-state label; tab 4, added
            // after the loop, is the restore center.
            for (int i = 0; i < 4; i++)
            {
                TabPage tp = new TabPage(names[i]); tp.BackColor = Color.White;
                ListView l = MakeList();
                l.Tag = i;
                tp.Controls.Add(l);
                Label empty = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White, ForeColor = ColorTranslator.FromHtml("#98A6BA"), Font = new Font("Microsoft YaHei UI", 10f), Visible = false };
                tp.Controls.Add(empty);
                _empty[i] = empty;
                _lists[i] = l;
                _tabs.TabPages.Add(tp);
            }
            TabPage rp = new TabPage("恢复中心"); rp.BackColor = Color.White;
            _restoreList = MakeList();
            // Reuses the five columns from MakeList but relabels them for record fields instead of
            // scanned items.
            _restoreList.Columns[0].Text = "名称"; _restoreList.Columns[1].Text = "类型"; _restoreList.Columns[2].Text = "禁用时间"; _restoreList.Columns[3].Text = "原始数据"; _restoreList.Columns[4].Text = "位置";
            rp.Controls.Add(_restoreList);
            Panel rtool = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = ColorTranslator.FromHtml("#F7F9FC") };
            _btnRestore = new Button { Text = "恢复选中", Size = new Size(110, 32), Location = new Point(20, 10), FlatStyle = FlatStyle.Flat };
            _btnRestore.Click += delegate { RestoreSelected(); };
            rtool.Controls.Add(_btnRestore);
            _btnClear = new Button { Text = "清空记录", Size = new Size(90, 32), Location = new Point(140, 10), FlatStyle = FlatStyle.Flat };
            _btnClear.Click += delegate { ClearRecords(); };
            rtool.Controls.Add(_btnClear);
            Label rnote = new Label { Text = "禁用项会备份在这里；恢复后原样还回去。", AutoSize = true, ForeColor = ColorTranslator.FromHtml("#6B7A90"), Location = new Point(250, 17) };
            rtool.Controls.Add(rnote);
            rp.Controls.Add(rtool);
            _tabs.TabPages.Add(rp);

            _btnOpen = new Button { Text = "打开所在位置", Size = new Size(120, 34), Location = new Point(24, 11), FlatStyle = FlatStyle.Flat, Visible = false };
            _btnOpen.Click += delegate { OpenLocation(); };
            Panel foot = new Panel { Dock = DockStyle.Bottom, Height = 32, BackColor = ColorTranslator.FromHtml("#F7F9FC") };
            _status = new Label { Text = "准备就绪", AutoSize = true, ForeColor = ColorTranslator.FromHtml("#6B7A90"), Location = new Point(16, 7) };
            foot.Controls.Add(_status);
            Panel act = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.White };
            act.Controls.Add(_btnOpen);
            Button bLog = new Button { Text = "打开日志", Size = new Size(84, 34), Location = new Point(880, 11), FlatStyle = FlatStyle.Flat };
            bLog.Click += delegate { try { Process.Start("explorer.exe", Log.Dir); } catch { } };
            act.Controls.Add(bLog);
            // Marquee speed 0 keeps the bar still while hidden; StartScan sets it to 30 and the
            // scan completion sets it back to 0.
            _prog = new ProgressBar { Dock = DockStyle.Bottom, Height = 4, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 0, Visible = false };

            // Docking is laid out from the last added control to the first. So _prog sits at the
            // very bottom under foot and act, head sits above tool, and _tabs, added first, fills
            // what is left.
            Controls.Add(_tabs);
            Controls.Add(act);
            Controls.Add(tool);
            Controls.Add(head);
            Controls.Add(foot);
            Controls.Add(_prog);
            // Setting SelectedIndex here does not run _tabs_SelectedIndexChanged, because that
            // handler is only attached in OnShown. The scan completion calls it directly instead.
            // StartTab is accepted only from 0 to 4, the five tab indices.
            Load += delegate { _store = Store.Load(); RenderRestore(); if (Program.StartTab >= 0 && Program.StartTab <= 4) _tabs.SelectedIndex = Program.StartTab; StartScan(); };
        }

        ListView MakeList()
        {
            // Checkboxes drive bulk enable and disable through CheckedItems. Row selection, a
            // separate thing, drives OpenLocation.
            ListView l = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = true, CheckBoxes = true, HideSelection = false, ShowItemToolTips = true };
            l.Columns.Add("名称", 230); l.Columns.Add("命令 / 路径", 380); l.Columns.Add("建议", 70); l.Columns.Add("状态", 70); l.Columns.Add("位置", 190);
            l.DoubleClick += delegate { OpenLocation(); };
            return l;
        }

        void StartScan()
        {
            // A second click while a scan runs is ignored rather than queued. That includes the
            // rescans requested after disable, enable or restore.
            if (_busy) return;
            _busy = true; _btnRefresh.Enabled = false; _btnAuto.Enabled = false; _prog.Visible = true; _prog.MarqueeAnimationSpeed = 30; _status.Text = "正在扫描…";
            Thread th = new Thread(delegate()
            {
                // Scan.All runs on the worker thread. Its progress callback marshals each message
                // to the status label with BeginInvoke, and any exception from that call, such as
                // after the window closes, is swallowed.
                List<Item> items = Scan.All(delegate(string msg)
                {
                    try { BeginInvoke((MethodInvoker)delegate { _status.Text = msg; }); } catch { }
                });
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        // All UI state is touched only inside this BeginInvoke block, so _items
                        // and the lists change together on the UI thread.
                        _items = items;
                        FillLists();
                        _busy = false; _btnRefresh.Enabled = true; _btnAuto.Enabled = true; _prog.Visible = false; _prog.MarqueeAnimationSpeed = 0;
                        // An item counts as suggested to close when its Level is 0 and it is still
                        // enabled. AutoDisable uses the same test, so the summary count matches
                        // what the one-click action would target.
                        int sug = 0; foreach (Item it in items) { if (it.Level == 0 && it.Enabled) sug++; }
                        _summary.Text = string.Format("共 {0} 项自启 · 建议关闭 {1} 项 · 可恢复 {2} 项", items.Count, sug, _store.Count);
                        _status.Text = "扫描完成";
                        // Called with null arguments to update the open-location button and
                        // restore tab, since the event was not attached when Load set the starting
                        // tab.
                        _tabs_SelectedIndexChanged(null, null);
                    });
                }
                catch { }
            });
            // Marking the thread as background lets the process exit even if a scan is still
            // running.
            th.IsBackground = true;
            th.Start();
        }

        int CountDisabled(List<Item> items)
        {
            int n = 0; foreach (Item it in items) { if (!it.Enabled) n++; } return n;
        }

        void FillLists()
        {
            // Rebuilds all four lists from _items each time; rows are never updated in place, and
            // every row starts unchecked.
            foreach (ListView l in _lists) l.Items.Clear();
            foreach (Item it in _items)
            {
                ListViewItem li = new ListViewItem(it.Name);
                li.SubItems.Add(it.Command);
                li.SubItems.Add(it.LevelText);
                li.SubItems.Add(it.Enabled ? "已启用" : "已禁用");
                li.SubItems.Add(it.Location);
                li.Tag = it;
                li.Checked = false;
                li.ToolTipText = it.Reason + (string.IsNullOrEmpty(it.Note) ? "" : " · " + it.Note);
                // Level 0 rows are drawn green, Level 2 red and the rest slate. Disabled items are
                // then greyed out over any of those colors.
                li.ForeColor = it.Level == 0 ? ColorTranslator.FromHtml("#0B7A4B") : it.Level == 2 ? ColorTranslator.FromHtml("#B42318") : ColorTranslator.FromHtml("#334155");
                if (!it.Enabled) li.ForeColor = ColorTranslator.FromHtml("#98A6BA");
                _lists[(int)it.Kind].Items.Add(li);
            }
            foreach (ListView l in _lists) l.Columns[1].Width = 380;
            // The scheduled-task message depends on admin rights, because an empty task list may
            // only mean the tasks could not be read.
            string[] empties = { "这一类没有发现自启项", "启动文件夹里没有快捷方式", Security.IsAdmin() ? "没有发现登录 / 开机触发的计划任务" : "读取计划任务需要管理员权限\n请点右上角「以管理员身份重启」", "没有检测到 Chrome / Edge / 360 浏览器的扩展" };
            for (int i = 0; i < 4; i++)
            {
                // Hides an empty list and shows its label with the category message instead, e.g.
                // no rows in tab 1 shows the startup-folder text.
                bool e = _lists[i].Items.Count == 0;
                _empty[i].Visible = e;
                _lists[i].Visible = !e;
                if (e) _empty[i].Text = empties[i];
            }
            Log.Write("fill: reg=" + _lists[0].Items.Count + " folder=" + _lists[1].Items.Count + " task=" + _lists[2].Items.Count + " ext=" + _lists[3].Items.Count);
        }

        void _tabs_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The open-location button applies only to the four scan tabs, and switching to tab 4
            // redraws the record list.
            _btnOpen.Visible = _tabs.SelectedIndex < 4;
            if (_tabs.SelectedIndex == 4) RenderRestore();
        }

        List<Item> CheckedItems()
        {
            List<Item> list = new List<Item>();
            int tab = _tabs.SelectedIndex;
            // Returns an empty list on the restore tab, so the enable and disable buttons do
            // nothing there except show the nothing-checked prompt.
            if (tab < 0 || tab > 3) return list;
            foreach (ListViewItem li in _lists[tab].CheckedItems)
            {
                Item it = li.Tag as Item;
                if (it != null) list.Add(it);
            }
            return list;
        }

        void ToggleSelected(bool enable)
        {
            List<Item> sel = CheckedItems();
            if (sel.Count == 0) { MessageBox.Show("先在列表左侧勾选要操作的项。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            List<Item> target = new List<Item>();
            // Drops items already in the requested state. For example, checking three items of
            // which one is already disabled and pressing disable acts on two.
            foreach (Item it in sel) { if (it.Enabled != enable) target.Add(it); }
            if (target.Count == 0) { MessageBox.Show(enable ? "所选项目已是启用状态。" : "所选项目已是禁用状态。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(enable ? "将启用以下 " + target.Count + " 项：" : "将禁用以下 " + target.Count + " 项（会先备份，可在「恢复中心」还原）：");
            sb.AppendLine();
            foreach (Item it in target) sb.AppendLine("· " + it.Name + "（" + it.LevelText + "）");
            if (!enable)
            {
                sb.AppendLine();
                sb.AppendLine("提示：标着「别关」的多为安全软件、驱动或输入法，关了可能影响使用。");
                bool hasExt = false;
                foreach (Item it in target) { if (it.Kind == Kind.Extension) hasExt = true; }
                if (hasExt)
                {
                    sb.AppendLine();
                    sb.AppendLine("注意：浏览器扩展会修改浏览器的配置文件（已自动备份），请先关闭浏览器；");
                    sb.AppendLine("若浏览器正在运行，操作会失败并提示你先关闭。");
                }
            }
            // Button2 makes Cancel the default, so pressing Enter does not confirm by accident.
            if (MessageBox.Show(sb.ToString(), enable ? "确认启用" : "确认禁用", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            int ok = 0, bad = 0;
            StringBuilder fail = new StringBuilder();
            string msg;
            foreach (Item it in target)
            {
                bool r;
                if (enable)
                {
                    // Re-enabling is done only by restoring a backup record. An item disabled
                    // outside this tool has no record and is reported as failed.
                    Record rec = FindRecord(it);
                    if (rec == null) { bad++; fail.AppendLine("· " + it.Name + "：找不到备份记录，请手动启用"); continue; }
                    r = Actions.Restore(rec, _store, out msg);
                }
                else r = Actions.Disable(it, _store, out msg);
                if (r) ok++;
                else { bad++; fail.AppendLine("· " + it.Name + "：" + msg); }
            }
            // Each item is attempted even when earlier ones fail. Failures are collected with
            // their Actions message and shown together after the rescan starts.
            RenderRestore();
            StartScan();
            if (bad > 0) MessageBox.Show("完成 " + ok + " 项，失败 " + bad + " 项：\r\n\r\n" + fail, "部分失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else _status.Text = (enable ? "已启用 " : "已禁用 ") + ok + " 项";
        }

        Record FindRecord(Item it)
        {
            // Returns the first record of the same kind whose identifying fields match: hive, key
            // and value name for registry, file path for folders, task path for tasks, and
            // browser, profile and extension id for extensions.
            foreach (Record r in _store)
            {
                if (r.Kind != it.Kind) continue;
                if (it.Kind == Kind.Registry && r.Hive == it.RegHive && r.Key == it.RegKey && r.ValueName == it.RegName) return r;
                if (it.Kind == Kind.Folder && r.FilePath == it.FilePath) return r;
                if (it.Kind == Kind.Task && r.TaskPath == it.TaskPath) return r;
                if (it.Kind == Kind.Extension && r.Browser == it.Browser && r.Profile == it.Profile && r.ExtId == it.ExtId) return r;
            }
            return null;
        }

        void AutoDisable()
        {
            List<Item> list = new List<Item>();
            // Works from _items as of the last completed scan, not a fresh one.
            foreach (Item it in _items) { if (it.Level == 0 && it.Enabled) list.Add(it); }
            if (list.Count == 0) { MessageBox.Show("没有找到建议关闭的项目。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("将关闭 " + list.Count + " 项建议关闭的自启（更新器、常驻客户端等）：");
            sb.AppendLine();
            foreach (Item it in list) sb.AppendLine("· " + it.Name);
            sb.AppendLine();
            sb.AppendLine("每一项都会先备份，随时可在「恢复中心」还原。");
            if (MessageBox.Show(sb.ToString(), "一键关闭建议项", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            int ok = 0, bad = 0;
            string msg;
            foreach (Item it in list)
            {
                // Failure messages are discarded here. Only the count appears in the status text,
                // with a hint that admin rights may be needed.
                if (Actions.Disable(it, _store, out msg)) ok++;
                else bad++;
            }
            RenderRestore();
            StartScan();
            _status.Text = "已关闭 " + ok + " 项" + (bad > 0 ? "，失败 " + bad + " 项（可能需要管理员）" : "");
        }

        void OpenLocation()
        {
            int tab = _tabs.SelectedIndex;
            if (tab < 0 || tab > 3) return;
            if (_lists[tab].SelectedItems.Count == 0) return;
            // Uses the first highlighted row, not the checked ones; double-clicking a row runs
            // this same method.
            Item it = _lists[tab].SelectedItems[0].Tag as Item;
            if (it == null) return;
            try
            {
                if (it.Kind == Kind.Registry)
                {
                    string exe = it.Command;
                    // For a quoted command, keeps the text between the first pair of quotes. For
                    // example, "C:\a b\x.exe" -min gives C:\a b\x.exe. An unquoted command with
                    // arguments usually fails File.Exists and opens regedit instead.
                    if (exe.StartsWith("\"")) { int j = exe.IndexOf('"', 1); if (j > 1) exe = exe.Substring(1, j - 1); }
                    if (File.Exists(exe)) Process.Start("explorer.exe", "/select,\"" + exe + "\"");
                    else Process.Start("regedit.exe");
                }
                else if (it.Kind == Kind.Folder) Process.Start("explorer.exe", "/select,\"" + it.FilePath + "\"");
                else if (it.Kind == Kind.Task) Process.Start("taskschd.msc");
                else Process.Start("explorer.exe", "\"" + it.Command + "\"");
            }
            catch { }
        }

        void RenderRestore()
        {
            // Returns early if the restore list has not been created yet.
            if (_restoreList == null) return;
            _restoreList.Items.Clear();
            foreach (Record r in _store)
            {
                ListViewItem li = new ListViewItem(r.Name);
                li.SubItems.Add(r.Kind == Kind.Registry ? "注册表" : r.Kind == Kind.Folder ? "启动文件夹" : r.Kind == Kind.Task ? "计划任务" : "浏览器扩展");
                li.SubItems.Add(r.At);
                // Registry records show their saved data and extension records show it as a state
                // value. Folder and task records leave this column empty.
                li.SubItems.Add(r.Kind == Kind.Registry ? r.Data : r.Kind == Kind.Extension ? "state=" + r.Data : "");
                li.SubItems.Add(r.Kind == Kind.Registry ? r.Hive + "\\" + r.Key : r.Kind == Kind.Task ? r.TaskPath : (r.FilePath ?? ""));
                li.Tag = r;
                _restoreList.Items.Add(li);
            }
            // The placeholder row has no Tag, so RestoreSelected skips it when building its record
            // list.
            if (_restoreList.Items.Count == 0) _restoreList.Items.Add(new ListViewItem("（还没有禁用过任何项目）"));
        }

        void RestoreSelected()
        {
            if (_restoreList.SelectedItems.Count == 0) return;
            int ok = 0, bad = 0; StringBuilder fail = new StringBuilder();
            List<Record> sel = new List<Record>();
            // Copies the records out first, because Actions.Restore receives _store and the list
            // is redrawn afterwards.
            foreach (ListViewItem li in _restoreList.SelectedItems)
            {
                Record r = li.Tag as Record;
                if (r != null) sel.Add(r);
            }
            string msg;
            foreach (Record r in sel)
            {
                if (Actions.Restore(r, _store, out msg)) ok++; else { bad++; fail.AppendLine("· " + r.Name + "：" + msg); }
            }
            RenderRestore();
            StartScan();
            if (bad > 0) MessageBox.Show("恢复 " + ok + " 项，失败 " + bad + " 项：\r\n\r\n" + fail, "部分失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        void ClearRecords()
        {
            if (_store.Count == 0) return;
            if (MessageBox.Show("清空记录不会恢复任何项目，只是把备份清单删掉。\r\n清空后将无法从本工具恢复，确定吗？", "清空记录", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            // Clears the list in memory and persists the empty list. Nothing already disabled is
            // restored.
            _store.Clear();
            Store.Save(_store);
            RenderRestore();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Attached only after the window is shown, so tab changes made during construction and
            // Load do not trigger restore redraws before a scan has run.
            _tabs.SelectedIndexChanged += new EventHandler(_tabs_SelectedIndexChanged);
        }
    }
}
