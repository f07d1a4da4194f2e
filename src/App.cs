/*
 * Builds a two-pane file manager window: two Pane controls side by side, menus whose shortcuts act
 * on whichever pane is current, and a small key=value settings file that holds both folders and
 * the favourites. Copy, move and delete are first gathered into job lists on the UI thread, with
 * overwrite questions asked up front. The jobs then run on a thread pool thread, and the results
 * come back through BeginInvoke, which reloads both panes and reports failures through Fail.
 * Compare mode marks each item against the other pane by name. With --selftest the window is
 * skipped and SelfTest.Run takes over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;

namespace AlvoRia {
class App : Form {
    public static bool Testing;
    /// <summary>
    /// Settings live in the roaming application data folder, and SaveConf creates that folder if
    /// needed before writing.
    /// </summary>
    public static string Conf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "alvoria.txt");
    public static int Errors;
    public readonly Pane left = new Pane { Dock = DockStyle.Fill }, right = new Pane { Dock = DockStyle.Fill };
    public int busy;                                // 動いているコピー・移動・削除の数
    /// <summary>
    /// This is the pane that menu commands act on. SetCur sets it in the constructor, so it is
    /// already set before any command can run.
    /// </summary>
    Pane cur;
    readonly List<string> favs = new List<string>();
    readonly ToolStripMenuItem favMenu = new ToolStripMenuItem("お気に入り(&B)");
    ToolStripMenuItem hiddenItem, compareItem;

    [STAThread]
    static int Main(string[] args) {
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        Application.EnableVisualStyles();
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // With CatchException, exceptions on the UI thread reach this handler instead of ending
        // the program. Self-tests get the full stack trace, and users see only the message.
        Application.ThreadException += (o, e) => Fail(Testing ? e.Exception.ToString() : e.Exception.Message);
        // The self-test needs a path after the flag; without one the normal window starts.
        if (args.Length > 1 && args[0] == "--selftest") {
            args[1] = Path.GetFullPath(args[1]);    // 見張りはドライブの根から決めるので、絶対パスで
            return SelfTest.Run(args);
        }
        Application.Run(new App());
        return 0;
    }

    public App() {
        Text = "ネコ2画面ファイラー";
        ClientSize = new System.Drawing.Size(1000, 600);
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        grid.Controls.Add(left, 0, 0); grid.Controls.Add(right, 1, 0);
        // Each pane points at the other, which is where copy and move send files and what Mark
        // compares against.
        left.Other = right; right.Other = left;
        foreach (var p in new[] { left, right }) Join(p);

        var menu = new MenuStrip();
        menu.Items.Add(Group("ファイル(&F)",
            Cmd("コピー", Keys.F5, null, () => CopyMove(false)),
            Cmd("移動", Keys.F6, null, () => CopyMove(true)),
            Cmd("名前を変える", Keys.F2, null, () => { if (cur.list.FocusedItem != null) cur.list.FocusedItem.BeginEdit(); }),
            Cmd("新しいフォルダー", Keys.Control | Keys.Shift | Keys.N, null, NewFolder),
            Cmd("ごみ箱へ", Keys.None, "Del", () => Delete(false)),
            Cmd("完全に消す", Keys.None, "Shift+Del", () => Delete(true)),
            Cmd("終わる", Keys.Alt | Keys.F4, null, Close)));
        menu.Items.Add(Group("移動(&G)",
            Cmd("戻る", Keys.Alt | Keys.Left, null, () => cur.Back()),
            Cmd("進む", Keys.Alt | Keys.Right, null, () => cur.Fwd()),
            Cmd("上のフォルダ", Keys.None, "Backspace", () => cur.Up())));
        menu.Items.Add(Group("表示(&V)",
            Cmd("しぼり込み", Keys.Control | Keys.F, null, () => { cur.filterBox.Focus(); cur.filterBox.SelectAll(); }),
            Cmd("読み直す", Keys.Control | Keys.R, null, () => cur.Reload()),
            Cmd("読み込みをやめる", Keys.None, "Esc", () => cur.Cancel()),
            hiddenItem = Cmd("隠しファイルを出す", Keys.Control | Keys.H, null, () => {
                hiddenItem.Checked = !hiddenItem.Checked;
                foreach (var p in new[] { left, right }) { p.ShowHidden = hiddenItem.Checked; p.Apply(null); }
            }),
            compareItem = Cmd("左右を比べる", Keys.F9, null, () => SetCompare(!compareItem.Checked))));
        favMenu.DropDownItems.Add(Cmd("いまのフォルダを加える", Keys.Control | Keys.D, null, AddFav));
        favMenu.DropDownItems.Add(new ToolStripSeparator());
        menu.Items.Add(favMenu);
        Controls.Add(grid); Controls.Add(menu);
        MainMenuStrip = menu;

        // 前回の場所とお気に入り
        var conf = new Dictionary<string, string>();
        // Each line is split at its first '=', so values may contain '='. Lines with no key are
        // skipped, and a repeated key keeps its last value.
        if (File.Exists(Conf))
            foreach (var l in File.ReadAllLines(Conf)) { int i = l.IndexOf('='); if (i > 0) conf[l.Substring(0, i)] = l.Substring(i + 1); }
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), s;
        // Favourites are stored joined by '|'. Empty pieces from a trailing or doubled separator
        // are dropped, and AddFav skips duplicates.
        if (conf.TryGetValue("favs", out s)) foreach (var f in s.Split('|')) if (f.Length > 0) AddFav(f);
        // 読み込みの返事には窓のハンドルが要るので、出てから開く
        Load += (o, e) => {
            left.Go(conf.TryGetValue("left", out s) && s.Length > 0 ? s : home);
            right.Go(conf.TryGetValue("right", out s) && s.Length > 0 ? s : home);
        };
        SetCur(left);
        ActiveControl = left.list;
        FormClosed += (o, e) => SaveConf();
    }

    static ToolStripMenuItem Group(string text, params ToolStripItem[] items) {
        var m = new ToolStripMenuItem(text); m.DropDownItems.AddRange(items); return m;
    }
    /// <summary>
    /// Keys.None with a display string shows a key such as Del in the menu without binding it;
    /// those keys are handled in the list's KeyDown in Join instead.
    /// </summary>
    static ToolStripMenuItem Cmd(string text, Keys keys, string keyText, Action run) {
        var m = new ToolStripMenuItem(text, null, (o, e) => run());
        if (keys != Keys.None) m.ShortcutKeys = keys;
        if (keyText != null) m.ShortcutKeyDisplayString = keyText;
        return m;
    }

    // 枠をつなぐ: 選ぶ、比べ直す、名前を変える、キー、落とす
    void Join(Pane p) {
        p.Activated += SetCur;
        p.Changed += x => { if (x.Comparing) Mark(); };
        p.RenameItem = (a, b) => Rename(p, a, b);
        // Mono の ListView は編集する行を同じ物で探すので、中身が同じなら前に渡した行を返す
        var rows = new Dictionary<int, ListViewItem>();
        // Rows are cached per index, and a fresh row that differs in colour, icon or any column
        // text replaces the cached one.
        p.list.RetrieveVirtualItem += (o, e) => {
            ListViewItem old;
            if (rows.TryGetValue(e.ItemIndex, out old) && Same(old, e.Item)) e.Item = old; else rows[e.ItemIndex] = e.Item;
        };
        // 文字を打つ欄の中では効かないキー
        p.list.KeyDown += (o, e) => {
            // Only the keys handled here are marked handled; any other key returns early and keeps
            // its normal behaviour. Esc first cancels a running load, and clears the filter only
            // when nothing is loading.
            if (e.KeyCode == Keys.Back) p.Up();
            else if (e.KeyCode == Keys.Delete) Delete(e.Shift);
            else if (e.KeyCode == Keys.Escape && p.Loading) p.Cancel();
            else if (e.KeyCode == Keys.Escape && p.filterBox.Text.Length > 0) p.filterBox.Text = "";
            else return;
            e.Handled = e.SuppressKeyPress = true;
        };
        // Bit 4 of KeyState is the Shift key, so a Shift drag moves and a plain drag copies. Data
        // without dropped file paths is refused.
        DragEventHandler over = (o, e) => e.Effect = !e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.None
                                                   : (e.KeyState & 4) != 0 ? DragDropEffects.Move : DragDropEffects.Copy;
        p.list.DragEnter += over; p.list.DragOver += over;
        p.list.DragDrop += (o, e) => {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // Dropped paths go to the same Run as the menu commands, with this pane's folder as
            // the target.
            if (files != null) Run(files, p.Dir, (e.KeyState & 4) != 0);
        };
    }
    static bool Same(ListViewItem a, ListViewItem b) {
        if (a.ForeColor != b.ForeColor || a.BackColor != b.BackColor || a.ImageIndex != b.ImageIndex || a.SubItems.Count != b.SubItems.Count) return false;
        for (int i = 0; i < a.SubItems.Count; i++) if (a.SubItems[i].Text != b.SubItems[i].Text) return false;
        return true;
    }

    /// <summary>
    /// Exactly one pane is active: the chosen one gets SetActive(true) and the other gets false.
    /// </summary>
    void SetCur(Pane p) { cur = p; left.SetActive(p == left); right.SetActive(p == right); }

    public void SetCompare(bool on) {
        compareItem.Checked = on;
        // Column 4 is shown at 86 pixels while comparing and hidden by zero width otherwise. Mark
        // then recomputes the marks, resetting them to 0 when comparing is off.
        foreach (var p in new[] { left, right }) { p.Comparing = on; p.list.Columns[4].Width = on ? 86 : 0; }
        Mark();
    }
    // 名前（大文字・小文字は見ない）で相手の枠と比べる
    void Mark() {
        foreach (var p in new[] { left, right }) {
            // If two names differ only in case, the last item seen wins.
            var other = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
            foreach (var y in p.Other.all) other[y.Name] = y;
            foreach (var x in p.all) {
                Item y;
                // For example, a file that is newer on this side gives 2 here and 3 on the other
                // side. Two folders of the same name give 4 whatever their times, and a name
                // missing on the other side gives 1.
                x.Mark = !p.Comparing ? 0 : !other.TryGetValue(x.Name, out y) ? 1
                       : x.IsDir && y.IsDir || x.Time == y.Time ? 4 : x.Time > y.Time ? 2 : 3;
            }
            p.list.Invalidate();
        }
    }

    public void AddFav() { AddFav(cur.Dir); }
    /// <summary>
    /// Null and already listed folders are ignored. The menu entry opens the folder in whichever
    /// pane is current when it is clicked, not the one that was current when it was added.
    /// </summary>
    void AddFav(string dir) {
        if (dir == null || favs.Contains(dir)) return;
        favs.Add(dir);
        favMenu.DropDownItems.Add(dir, null, (o, e) => cur.Go(dir));
    }

    public void SaveConf() {
        Directory.CreateDirectory(Path.GetDirectoryName(Conf));
        // Writes one key=value line each, in the same format the constructor parses, with
        // favourites joined by '|'.
        File.WriteAllText(Conf, "left=" + left.Dir + "\nright=" + right.Dir + "\nfavs=" + string.Join("|", favs) + "\n");
    }

    public void CopyMove(bool move) { Run(cur.SelectedPaths(), cur.Other.Dir, move); }

    // コピー・移動。置きかえるかは先に聞き、あとは裏で
    void Run(IEnumerable<string> paths, string dst, bool move) {
        var jobs = new List<string[]>();
        foreach (var src in paths) {
            string name = Path.GetFileName(src), to = Path.Combine(dst, name);
            // When the source is already in the target folder (compared ignoring case), a move
            // would do nothing and is skipped, and a copy gets a free name such as a (2).txt.
            if (string.Equals(Path.GetDirectoryName(src), dst, StringComparison.OrdinalIgnoreCase)) {
                if (move) continue;
                to = Path.Combine(dst, Free(dst, name, Directory.Exists(src)));
            } else if (Exists(to)) {
                var a = Testing ? DialogResult.Yes : MessageBox.Show(this, name + " はもうあります。置きかえますか？", Text,
                                                                     MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Cancel drops the whole batch, because no job starts before the loop ends, while
                // No skips only this item. In self-tests every overwrite is accepted.
                if (a == DialogResult.Cancel) return;
                if (a == DialogResult.No) continue;
            }
            jobs.Add(new[] { src, to });
        }
        // Each job is {source, target}. The true argument overwrites an existing target that the
        // user already agreed to replace.
        Work(jobs, j => {
            bool dir = Directory.Exists(j[0]);
            if (move && dir) FileSystem.MoveDirectory(j[0], j[1], true);
            else if (move) FileSystem.MoveFile(j[0], j[1], true);
            else if (dir) FileSystem.CopyDirectory(j[0], j[1], true);
            else FileSystem.CopyFile(j[0], j[1], true);
        });
    }

    void Work(List<string[]> jobs, Action<string[]> op) {
        // An empty list starts nothing, so busy and the panes stay as they are.
        if (jobs.Count == 0) return;
        busy++;
        ThreadPool.QueueUserWorkItem(_ => {
            var errs = new List<string>();
            // A failing job is recorded with its file name, and the remaining jobs still run.
            foreach (var j in jobs) try { op(j); } catch (Exception e) { errs.Add(Path.GetFileName(j[0]) + ": " + e.Message); }
            // The report is posted back to the UI thread, which owns the panes and message boxes.
            // Both panes reload because a move changes both the source and the target.
            BeginInvoke(new Action(() => {
                busy--; left.Reload(); right.Reload();
                if (errs.Count > 0) Fail(string.Join("\n", errs));
            }));
        });
    }

    // name が空いていなければ「名前 (2).拡張子」、(3)… の空いたもの
    static string Free(string dir, string name, bool isDir) {
        // Folders keep their dots whole, so folder a.b tries a.b (2), a.b (3). For memo.txt, with
        // memo.txt and memo (2).txt taken, the result is memo (3).txt.
        string stem = name.Substring(0, Logic.StemLength(name, isDir)), ext = name.Substring(stem.Length), r = name;
        for (int i = 2; Exists(Path.Combine(dir, r)); i++) r = stem + " (" + i + ")" + ext;
        return r;
    }
    static bool Exists(string path) { return File.Exists(path) || Directory.Exists(path); }

    public bool Rename(Pane p, string from, string to) {
        // A change of case alone skips the exists check below, since on a case-insensitive file
        // system b would find the source itself.
        bool caseOnly = string.Equals(from, to, StringComparison.OrdinalIgnoreCase);
        string why = to.Trim().Length == 0 ? "名前が空です" : to.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ? "名前に使えない文字があります" : null;
        // 使えない文字を調べてからパスにする（Windows では Path.Combine が例外を出す）
        string a = Path.Combine(p.Dir, from), b = why == null ? Path.Combine(p.Dir, to) : null;
        if (why == null && !caseOnly && Exists(b)) why = to + " はもうあります";
        // Validation problems are shown but not counted by Fail, and the false result tells the
        // caller that the edit was refused.
        if (why != null) { if (Testing) Console.WriteLine(why); else MessageBox.Show(this, why, Text); return false; }
        try {
            Action<string, string> mv = Directory.Exists(a) ? (Action<string, string>)Directory.Move : File.Move;
            // 大文字・小文字だけのときは、いったん別の名前を通す
            if (caseOnly) { string t = a + ".~" + Guid.NewGuid().ToString("N"); mv(a, t); mv(t, b); } else mv(a, b);
        } catch (Exception e) { Fail(e.Message); return false; }
        // Reopens the same folder, passing the new name to Go.
        p.Go(p.Dir, to);
        return true;
    }

    public void NewFolder() {
        // Passing isDir stops a dot in the name from being treated as an extension.
        string name = Free(cur.Dir, "新しいフォルダー", true);
        try { Directory.CreateDirectory(Path.Combine(cur.Dir, name)); } catch (Exception e) { Fail(e.Message); return; }
        cur.Go(cur.Dir, name);
    }

    public void Delete(bool permanent) {
        var paths = cur.SelectedPaths();
        if (paths.Count == 0) return;
        // A single item is named in the question, and several are counted instead, as in 3個の項目.
        string what = paths.Count == 1 ? Path.GetFileName(paths[0]) : paths.Count + "個の項目";
        if (!Testing && MessageBox.Show(this, what + (permanent ? " を完全に消しますか？" : " をごみ箱へ送りますか？"), Text,
                                        MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        var bin = permanent ? RecycleOption.DeletePermanently : RecycleOption.SendToRecycleBin;
        // Each path becomes its own job, so one failed delete does not stop the rest;
        // OnlyErrorDialogs hides the progress dialog.
        Work(paths.Select(x => new[] { x }).ToList(), j => {
            if (Directory.Exists(j[0])) FileSystem.DeleteDirectory(j[0], UIOption.OnlyErrorDialogs, bin);
            else FileSystem.DeleteFile(j[0], UIOption.OnlyErrorDialogs, bin);
        });
    }

    // 思わぬ失敗。数えて、人には見せる（自己テストでは止めない）
    static void Fail(string what) {
        // Every call is counted in Errors, in both modes.
        Errors++;
        if (Testing) Console.WriteLine("失敗: " + what);
        else MessageBox.Show(what, "ネコ2画面ファイラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
}
