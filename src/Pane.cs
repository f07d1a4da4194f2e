/*
 * A Windows Forms panel that shows one folder as a virtual-mode details list, with a path box, a
 * filter box and back, forward and up buttons. Go, Back and Fwd set Dir and call Load, which reads
 * the folder on a thread-pool thread and hands the entries back to the UI thread. There Apply
 * filters and sorts `all` into `view`, and Row reads `view` by index to draw each row. The loadId
 * generation counter lets a newer load or Cancel discard late results. A FileSystemWatcher
 * restarts a 400 ms debounce timer so that a burst of changes leads to one Reload.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AlvoRia {
class Pane : Panel {
    public readonly TextBox pathBox, filterBox;
    public readonly ListView list;
    public readonly Label status;
    readonly Button back = Nav("←", "戻る（Alt+←）"), fwd = Nav("→", "進む（Alt+→）"), up = Nav("↑", "上のフォルダ（Backspace）");
    readonly Panel top = new Panel { Dock = DockStyle.Top, Height = 28, Padding = new Padding(2, 2, 2, 2) };

    public string Dir;
    public readonly History hist = new History();
    /// <summary>
    /// all holds every entry read by the last load; view is its filtered, sorted subset, and every
    /// list index refers into view. Both lists are replaced as a whole, never edited in place.
    /// </summary>
    public List<Item> all = new List<Item>(), view = new List<Item>();
    public int SortKey; public bool SortDesc, ShowHidden, Comparing;
    public Pane Other;
    public bool Active;
    public event Action<Pane> Activated, Changed;
    public Func<string, string, bool> RenameItem;   // (元, 新) 名前を変えられるか
    /// <summary>
    /// Generation counter: each Load and Cancel increments it, and a worker's results are applied
    /// only while its captured id still matches.
    /// </summary>
    int loadId;
    FileSystemWatcher watch;
    readonly Timer debounce = new Timer { Interval = 400 };
    string selectAfter;                             // 名前を変えたあと、このカーソルへ動かす
    public string Error;                            // 開けなかったわけ
    /// <summary>
    /// Stops FitName from running again while it is setting the name column's width.
    /// </summary>
    bool fitting;

    static Button Nav(string t, string tip) {
        var b = new Button { Text = t, Width = 28, Dock = DockStyle.Left, FlatStyle = FlatStyle.Flat, TabStop = false };
        b.FlatAppearance.BorderSize = 0;
        new ToolTip().SetToolTip(b, tip);
        return b;
    }

    /// <summary>
    /// Maps an extension key to an image index in Icons; -1 is cached too, so a key with no icon is
    /// not asked of the shell again.
    /// </summary>
    static readonly Dictionary<string, int> iconIx = new Dictionary<string, int>();
    public static ImageList Icons = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(16, 16) };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEINFO { public IntPtr hIcon; public int iIcon; public uint attr;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string type; }
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SHGetFileInfo(string p, uint attr, ref SHFILEINFO fi, int size, uint flags);
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, string l);

    public Pane() {
        pathBox = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
        filterBox = new TextBox { Dock = DockStyle.Right, Width = 150, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(4, 0, 0, 0) };
        SetCue(filterBox, "しぼり込み（Ctrl+F）");
        list = new ListView {
            Dock = DockStyle.Fill, View = View.Details, VirtualMode = true, FullRowSelect = true,
            HideSelection = false, LabelEdit = true, BorderStyle = BorderStyle.None,
            AllowDrop = true, HeaderStyle = ColumnHeaderStyle.Clickable, SmallImageList = Icons
        };
        string[] cols = { "名前", "大きさ", "種類", "更新日時", "比べ" };
        int[] wid = { 260, 76, 56, 104, 86 };
        for (int i = 0; i < cols.Length; i++)
            list.Columns.Add(cols[i], wid[i], i == 1 ? HorizontalAlignment.Right : HorizontalAlignment.Left);
        // A width of 0 hides the column; FitName subtracts it, so showing it shrinks the name
        // column.
        list.Columns[4].Width = 0;         // 比べるときだけ出す

        status = new Label { Dock = DockStyle.Bottom, Height = 24, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0) };

        // pathBox is added first so that its Fill docking is laid out last, after the other
        // controls have taken their edges; back is added last, so it docks leftmost and the order
        // reads back, forward, up.
        top.Controls.Add(pathBox); top.Controls.Add(filterBox);
        top.Controls.Add(up); top.Controls.Add(fwd); top.Controls.Add(back);
        // list is added first so it fills whatever space the status bar and the top bar leave.
        Controls.Add(list); Controls.Add(status); Controls.Add(top);

        list.RetrieveVirtualItem += (o, e) => e.Item = Row(e.ItemIndex);
        // Linear case-insensitive prefix search from StartIndex; if nothing matches, e.Index is
        // left unchanged.
        list.SearchForVirtualItem += (o, e) => {
            string q = e.Text ?? "";
            for (int i = Math.Max(0, e.StartIndex); i < view.Count; i++)
                if (view[i].Name.StartsWith(q, StringComparison.CurrentCultureIgnoreCase)) { e.Index = i; return; }
        };
        list.ColumnClick += (o, e) => {
            if (e.Column > 3) return;                 // 比べは見出しで並べない
            // Clicking the same column flips the order; a new column starts descending for size
            // (1) and time (3) and ascending for name and type. The first selected name is passed
            // on so the selection survives the re-sort.
            if (SortKey == e.Column) SortDesc = !SortDesc;
            else { SortKey = e.Column; SortDesc = e.Column == 1 || e.Column == 3; }
            Apply(Selected().Select(x => x.Name).FirstOrDefault());
        };
        list.ItemActivate += (o, e) => OpenSelected();
        list.SelectedIndexChanged += (o, e) => Status();
        list.VirtualItemsSelectionRangeChanged += (o, e) => Status();
        list.Enter += (o, e) => Activate();
        pathBox.Enter += (o, e) => Activate();
        filterBox.Enter += (o, e) => Activate();
        list.MouseDown += (o, e) => Activate();
        list.BeforeLabelEdit += (o, e) => {
            if (e.Item >= view.Count) { e.CancelEdit = true; return; }
            var it = view[e.Item];
            // BeginInvoke defers this until after the handler returns; if the list returns no edit
            // control handle, nothing is selected.
            BeginInvoke(new Action(() => {           // 拡張子の手前まで選ぶ
                var te = SendMessage(list.Handle, 4120, IntPtr.Zero, IntPtr.Zero);
                if (te != IntPtr.Zero) SendMessage(te, 177, IntPtr.Zero, (IntPtr)Logic.StemLength(it.Name, it.IsDir));
            }));
        };
        list.AfterLabelEdit += (o, e) => {
            // A null label means the edit was abandoned, and an unchanged label needs no rename.
            if (e.Item >= view.Count || e.Label == null || e.Label == view[e.Item].Name) return;
            e.CancelEdit = true;                     // 消えないよう、見えるようになってから変える
            // RenameItem renames and reports success; the list is not changed here, and the next
            // completed Load selects the new name through selectAfter.
            if (RenameItem != null && RenameItem(view[e.Item].Name, e.Label)) selectAfter = e.Label;
        };
        pathBox.KeyDown += (o, e) => {
            if (e.KeyCode == Keys.Return) {
                e.SuppressKeyPress = true;
                // A null result means there is nothing to open. A path to an existing file opens
                // its folder with that file selected.
                var t = Logic.ReadPath(pathBox.Text, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                if (t != null && File.Exists(t)) Go(Path.GetDirectoryName(t), Path.GetFileName(t));
                else if (t != null) Go(t);
                list.Focus();
            } else if (e.KeyCode == Keys.Escape) { pathBox.Text = Dir; list.Focus(); }
        };
        // Each keystroke re-filters, and Apply(null) keeps the current selection if it still
        // matches.
        filterBox.TextChanged += (o, e) => Apply(null);
        filterBox.KeyDown += (o, e) => {
            if (e.KeyCode == Keys.Escape) { filterBox.Text = ""; list.Focus(); e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Return) {
                list.Focus(); if (view.Count > 0 && list.SelectedIndices.Count == 0) Select(0);
                e.SuppressKeyPress = true;
            }
        };
        list.KeyPress += (o, e) => {                // そのまま打つとしぼり込む
            // A printable key typed without Ctrl or Alt moves to the filter box and is appended
            // there.
            if (char.IsControl(e.KeyChar) || (ModifierKeys & (Keys.Control | Keys.Alt)) != 0) return;
            filterBox.Focus(); filterBox.Text = filterBox.Text + e.KeyChar; filterBox.SelectionStart = filterBox.Text.Length;
            e.Handled = true;
        };
        back.Click += (o, e) => Back(); fwd.Click += (o, e) => Fwd(); up.Click += (o, e) => Up();
        // The timer is stopped on its first tick, so each burst of changes causes one reload.
        debounce.Tick += (o, e) => { debounce.Stop(); Reload(); };
        list.Resize += (o, e) => FitName();
        list.ColumnWidthChanged += (o, e) => { if (e.ColumnIndex != 0) FitName(); };
        Disposed += (o, e) => { debounce.Stop(); if (watch != null) watch.Dispose(); };
    }

    static void SetCue(TextBox t, string s) {
        // The message needs a window handle, so it is sent on HandleCreated, and sent again if the
        // handle is recreated.
        t.HandleCreated += (o, e) => SendMessage(t.Handle, 0x1501, (IntPtr)1, s);
    }
    void FitName() {
        if (fitting) return;
        fitting = true;
        // The name column takes the remaining width, with a floor of 100: for a client width of
        // 600 and the other columns 76+56+104+0, it gets 600-236-4 = 360.
        int w = list.ClientSize.Width;
        for (int i = 1; i < list.Columns.Count; i++) w -= list.Columns[i].Width;
        list.Columns[0].Width = Math.Max(100, w - 4);
        fitting = false;
    }

    /// <summary>
    /// Raises Activated only when the pane is not already active.
    /// </summary>
    void Activate() { if (!Active && Activated != null) Activated(this); }

    public void SetActive(bool a) {
        Active = a;
        top.BackColor = a ? Color.FromArgb(255, 226, 205) : Color.FromArgb(238, 234, 228);
        status.BackColor = top.BackColor;
    }

    static int Icon(Item x) {
        // For example, "txt" asks the shell for the icon of "x.txt". exe, lnk and ico share one
        // key and are all asked as "x.exe". If a file type yields no icon, the shell is asked
        // again for an extensionless "x".
        string key = x.IsDir ? "<dir>" : x.Ext;
        if (key == "exe" || key == "lnk" || key == "ico") key = "<app>";   // ファイルごとに違うアイコン
        int id;
        if (iconIx.TryGetValue(key, out id)) return id;
        var fi = new SHFILEINFO();
        SHGetFileInfo(x.IsDir ? "folder" : "x." + (key == "<app>" ? "exe" : key),
                      x.IsDir ? 0x00000010u : 0x00000080u, ref fi, Marshal.SizeOf(fi), 0x000000111);
        if (fi.hIcon == IntPtr.Zero && !x.IsDir)
            SHGetFileInfo("x", 0x00000080u, ref fi, Marshal.SizeOf(fi), 0x000000111);
        id = -1;
        if (fi.hIcon != IntPtr.Zero) {
            // The clone is added so the image stays valid after the shell's handle is destroyed.
            using (var ic = System.Drawing.Icon.FromHandle(fi.hIcon)) Icons.Images.Add((System.Drawing.Icon)ic.Clone());
            DestroyIcon(fi.hIcon);
            id = Icons.Images.Count - 1;
        }
        iconIx[key] = id;
        return id;
    }

    ListViewItem Row(int i) {
        // Out-of-range indices get a blank five-cell row, so the virtual list always receives an
        // item.
        if (i < 0 || i >= view.Count) return new ListViewItem(new[] { "", "", "", "", "" });
        Item x = view[i];
        var row = new ListViewItem(new[] {
            x.Name,
            x.IsDir ? "" : Logic.SizeText(x.Size),
            x.IsDir ? "フォルダ" : x.Ext,
            x.Time == DateTime.MinValue ? "" : Logic.TimeText(x.Time, DateTime.Now),
            Logic.MarkText(x.Mark)
        });
        row.ImageIndex = Icon(x);
        if (x.Hidden) row.ForeColor = Color.Gray;
        // Marks 0 and 4 stay uncoloured; 1, 2 and any other value get their own background, and
        // only while Comparing is set.
        if (Comparing && x.Mark != 4 && x.Mark != 0)
            row.BackColor = x.Mark == 1 ? Color.FromArgb(222, 240, 255)
                          : x.Mark == 2 ? Color.FromArgb(220, 245, 222)
                          : Color.FromArgb(255, 238, 214);
        return row;
    }

    // 開く。新しい窓は出さず、その画面の中で進む・戻る
    public void Go(string path, string select = null) {
        if (string.IsNullOrEmpty(path)) return;
        // Trailing backslashes are trimmed only from paths longer than 3 characters, so "C:\"
        // stays a root while "C:\Temp\" becomes "C:\Temp".
        path = path.Length > 3 ? path.TrimEnd('\\') : path;
        // History grows and the filter clears only when the folder differs, ignoring case; going
        // to the same folder just reloads it.
        if (!string.Equals(path, Dir, StringComparison.OrdinalIgnoreCase)) { filterBox.Text = ""; hist.Go(path); }
        Dir = path; pathBox.Text = path;
        Load(select);
        Watch();
    }
    public void Back() {
        // Moves within history without adding to it. Clearing the filter runs Apply on the old
        // entries before Load replaces them.
        var p = hist.Back(); if (p == null) return; Dir = p; pathBox.Text = p; filterBox.Text = ""; Load(null); Watch();
    }
    public void Fwd() {
        var p = hist.Fwd(); if (p == null) return; Dir = p; pathBox.Text = p; filterBox.Text = ""; Load(null); Watch();
    }
    /// <summary>
    /// Selects the folder that was just left in its parent.
    /// </summary>
    public void Up() { var p = Logic.Parent(Dir); if (p != null) Go(p, Path.GetFileName(Dir)); }

    public void Reload() { Load(Selected().Select(x => x.Name).FirstOrDefault()); }

    // 届かなくても画面から抜けられないと困るので、世代で捨てる。止めはしない
    public void Cancel() { loadId++; Loading = false; Error = "読み込みをやめました（Ctrl+R で読み直す）"; all = new List<Item>(); Apply(null); }
    public bool Loading;

    void Load(string select) {
        // dir is captured so that a later change to Dir does not affect this worker.
        int id = ++loadId; string dir = Dir;
        status.Text = "読み込み中…（Esc でやめる）"; Error = null; Loading = true;
        System.Threading.ThreadPool.QueueUserWorkItem(_ => {
            var items = new List<Item>(); string err = null;
            try {
                foreach (var fi in new DirectoryInfo(dir).EnumerateFileSystemInfos()) {
                    if (id != loadId) return;
                    // An entry that fails to read is skipped; the rest of the folder still loads.
                    try {
                        bool d = (fi.Attributes & FileAttributes.Directory) != 0;
                        items.Add(new Item { Name = fi.Name, IsDir = d, Size = d ? 0 : ((FileInfo)fi).Length,
                                             Time = fi.LastWriteTime, Attr = fi.Attributes });
                    } catch { }
                }
            } catch (UnauthorizedAccessException) { err = "このフォルダは開けません（権限がありません）";
            } catch (DirectoryNotFoundException) { err = "フォルダが見つかりません";
            } catch (IOException e) { err = "開けません: " + e.Message; }
            // If an enumeration error occurs, the entries gathered so far are still shown along
            // with err. The try drops the result when the pane can no longer be invoked.
            try { BeginInvoke(new Action(() => {
                if (id != loadId) return;            // 返事が遅いほうのフォルダは捨てる
                Loading = false;
                all = items; Error = err;
                // A selection from the caller wins over selectAfter, and selectAfter is used only
                // once.
                Apply(select ?? selectAfter); selectAfter = null;
                if (Changed != null) Changed(this);
            })); } catch { }
        });
    }

    public void Apply(string select) {
        var match = Logic.Filter(filterBox.Text);
        string keep = select ?? Selected().Select(x => x.Name).FirstOrDefault();
        view = Logic.Sort(all.Where(x => (ShowHidden || !x.Hidden) && match(x.Name)), SortKey, SortDesc);
        // The selection is cleared before the size changes, so old indices never point past the
        // new view.
        list.SelectedIndices.Clear();
        list.VirtualListSize = view.Count;
        list.Invalidate();
        // The last (compare) column is skipped. Any old arrow is stripped before the sort column
        // gets a new one.
        for (int i = 0; i < list.Columns.Count - 1; i++) {
            string t = list.Columns[i].Text.TrimEnd('▲', '▼', ' ');
            list.Columns[i].Text = i == SortKey ? t + (SortDesc ? " ▼" : " ▲") : t;
        }
        // The kept name is found again ignoring case; if it is gone, the first row is selected
        // only when the list has focus.
        int at = keep == null ? -1 : view.FindIndex(x => string.Equals(x.Name, keep, StringComparison.OrdinalIgnoreCase));
        if (at >= 0) Select(at); else if (view.Count > 0 && list.Focused) Select(0);
        Status();
    }

    public void Select(int i) {
        list.SelectedIndices.Clear();
        if (i < 0 || i >= view.Count) return;
        list.SelectedIndices.Add(i);
        list.FocusedItem = list.Items[i];
        list.EnsureVisible(i);
    }

    public List<Item> Selected() {
        var r = new List<Item>();
        // Skips indices that lie beyond the current view.
        foreach (int i in list.SelectedIndices) if (i < view.Count) r.Add(view[i]);
        return r;
    }

    public List<string> SelectedPaths() { return Selected().Select(x => Path.Combine(Dir, x.Name)).ToList(); }

    public void Status() {
        // A load error replaces the counts. Otherwise, 10 entries with 3 folders read
        // "7ファイル・3フォルダ", followed by the selection text.
        if (Error != null) { status.Text = "⚠ " + Error; return; }
        int folders = view.Count(x => x.IsDir);
        string sel = Logic.SelText(Selected());
        status.Text = (view.Count - folders) + "ファイル・" + folders + "フォルダ" +
                      (filterBox.Text.Trim().Length > 0 ? "（しぼり込み中・Esc で戻す）" : "") +
                      (sel.Length > 0 ? "\u3000" + sel : "");
    }

    void OpenSelected() {
        var sel = Selected(); if (sel.Count == 0) return;
        Item x = sel[0];
        // Folders open inside the pane. Files are started through the shell with Dir as the
        // working directory, and a failure shows a message box.
        if (x.IsDir) { Go(Path.Combine(Dir, x.Name)); return; }
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                 Path.Combine(Dir, x.Name)) { UseShellExecute = true, WorkingDirectory = Dir }); }
        catch (Exception e) { MessageBox.Show(FindForm(), "開けません: " + e.Message, "ネコ2画面ファイラー"); }
    }

    void Watch() {
        // The previous watcher is disposed first, so only the current folder is watched.
        if (watch != null) { watch.Dispose(); watch = null; }
        try {
            // UNC paths and network drives get no watcher; they refresh only on Reload or
            // navigation.
            if (Dir.StartsWith(@"\\") || new DriveInfo(Path.GetPathRoot(Dir)).DriveType == DriveType.Network) return;
            watch = new FileSystemWatcher(Dir) {
                IncludeSubdirectories = false, InternalBufferSize = 16384,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            // Runs on a watcher thread and restarts the timer on the UI thread, so a reload comes
            // 400 ms after the last event.
            FileSystemEventHandler h = (o, e) => { try { BeginInvoke(new Action(() => { debounce.Stop(); debounce.Start(); })); } catch { } };
            // Renamed uses a different delegate type, so it is wrapped to reach the same handler.
            watch.Created += h; watch.Deleted += h; watch.Changed += h; watch.Renamed += (o, e) => h(o, e);
            watch.EnableRaisingEvents = true;
        } catch { }
    }
}
}
