/*
 * Runs an end-to-end self-test of the two-pane file window. It rebuilds a scratch folder tree and
 * settings file under the directory given in args[1], then opens App off-screen. It drives App
 * through navigation, filtering, sorting, comparing, copy, move, rename, delete, drag-drop and
 * saving settings, and then checks the pure helpers in Logic. Work that finishes later is awaited
 * with Pump, which keeps the message loop running until a condition holds. The steps must run in
 * this order, because each check relies on files that earlier steps created, copied or moved.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace AlvoRia
{
    // 起動するたび書き出し先を作り直し、たくさんの操作を順に走らせて、
    // 期待どおりに動いたか一件ずつ確かめる
    internal static class SelfTest
    {
        /// <summary>
        /// Polls until either the condition holds or ms milliseconds pass, calling DoEvents so
        /// window messages and queued UI work can run, with a 15 ms sleep to avoid spinning. A
        /// timeout returns silently, so the ok check that follows is what reports the failure.
        /// </summary>
        static void Pump(Func<bool> until, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (!until() && sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(15);
            }
        }
        /// <summary>
        /// args[1] must be a writable directory; the returned value is the number of failed checks,
        /// so 0 means every check passed.
        /// </summary>
        public static int Run(string[] args)
        {
            var launchSw = Stopwatch.StartNew();
            int ng = 0;
            // Prints each result and counts failures in ng, which the lambda captures.
            Action<bool, string> ok = (c, w) =>
            {
                Console.WriteLine((c ? "OK " : "NG ") + w);
                if (!c) ng++;
            };
            App.Testing = true;
            // The settings path is set before App is constructed, so the window starts from the
            // test settings written below (checked at the first ok).
            App.Conf = Path.Combine(args[1], "alvoria-test.txt");
            if (File.Exists(App.Conf)) File.Delete(App.Conf);
            var probe = Path.Combine(args[1], "filer-test");
            // The tree is deleted recursively so every run starts from the same contents.
            if (Directory.Exists(probe)) Directory.Delete(probe, true);
            string L = Path.Combine(probe, "左");
            string R = Path.Combine(probe, "右");
            Directory.CreateDirectory(Path.Combine(L, "資料"));
            Directory.CreateDirectory(R);
            // Each file's content is its own name, so sizes follow UTF-8 byte length: レポート.docx
            // 17, 見積書10.pdf 15, 見積書2.pdf 14, memo.txt 8.
            foreach (var f in new[] { "見積書10.pdf", "見積書2.pdf", "レポート.docx", "memo.txt" })
                File.WriteAllText(Path.Combine(L, f), f);
            File.WriteAllText(Path.Combine(R, "memo.txt"), "old");
            // The right-hand memo.txt is made three days older, so comparison later marks the left
            // copy newer and the right copy older.
            File.SetLastWriteTime(Path.Combine(R, "memo.txt"), DateTime.Now.AddDays(-3));
            File.WriteAllText(Path.Combine(R, "右だけ.txt"), "r");
            var hidden = Path.Combine(L, ".hidden");
            File.WriteAllText(hidden, "h");
            File.SetAttributes(hidden, FileAttributes.Hidden);
            // 前回の設定: 左は右のフォルダ、右は左のフォルダ、お気に入りは左のフォルダ
            File.WriteAllText(App.Conf, "left=" + R + "\nright=" + L + "\nfavs=" + L + "\n");
            var app = new App();
            app.StartPosition = FormStartPosition.Manual;
            // Location is honoured only with Manual start position; the window is shown but lies
            // outside the screen.
            app.Location = new Point(-5000, -5000);
            app.Show();
            Application.DoEvents();
            Console.WriteLine("窓まで " + launchSw.ElapsedMilliseconds + " ms");
            // Finds a menu item by its text in the second level of the main menu; First throws if
            // no item matches. The favourite's item text is the path L.
            Func<string, ToolStripMenuItem> menu = t => app.MainMenuStrip.Items.OfType<ToolStripMenuItem>()
                .SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>()).First(x => x.Text == t);
            ok(app.left.Dir == R && app.right.Dir == L, "前回の場所で開く");
            menu(L).PerformClick();
            ok(app.left.Dir == L, "お気に入りへ行く");
            app.left.Go(L, null);
            app.right.Go(R, null);
            // Expected counts: the left pane has the 資料 folder, four files and .hidden (6); the
            // right pane has two files.
            Pump(() => app.left.all.Count == 6 && app.right.all.Count == 2, 3000);
            // Folders come first, and digits compare as numbers, so 見積書2 precedes 見積書10.
            ok(string.Join(",", app.left.view.Select(x => x.Name)) ==
               "資料,memo.txt,レポート.docx,見積書2.pdf,見積書10.pdf",
               "フォルダが上・数は数として: " + string.Join(",", app.left.view.Select(x => x.Name)));
            ok(!app.left.view.Any(x => x.Name == ".hidden"), "隠しファイルはふだん出さない");
            // The counts exclude .hidden, giving 4 files and 1 folder.
            ok(app.left.status.Text.StartsWith("4ファイル・1フォルダ"), "下の行: " + app.left.status.Text);
            // Each assignment to the filter text re-filters view at once. A kanji's reading does
            // not match, while hiragana does match katakana.
            app.left.filterBox.Text = "みつもり"; ok(app.left.view.Count == 0, "読みの違う字は出ない");
            app.left.filterBox.Text = "見積"; ok(app.left.view.Count == 2 && app.left.status.Text.Contains("しぼり込み中"), "しぼり込み");
            app.left.filterBox.Text = "れぽーと"; ok(app.left.view.Count == 1, "ひらがなでカタカナ");
            app.left.filterBox.Text = "";
            menu("隠しファイルを出す").PerformClick();
            ok(app.left.view.Any(x => x.Name == ".hidden"), "隠しファイルを出す");
            menu("隠しファイルを出す").PerformClick();
            // OnColumnClick is protected, so it is called through reflection to simulate a header
            // click. Column 1 sorts by size, largest first on the first click: 17, 15, 14, 8 bytes
            // gives レポート, 見積書10, 見積書2, memo.
            var click = typeof(ListView).GetMethod("OnColumnClick",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            click.Invoke(app.left.list, new object[] { new ColumnClickEventArgs(1) });
            ok(string.Join(",", app.left.view.Select(x => x.Name)) == "資料,レポート.docx,見積書10.pdf,見積書2.pdf,memo.txt" &&
               app.left.list.Columns[1].Text.EndsWith("▼"), "見出しで大きさ順（大きい順）");
            // Clicking column 0 returns to name order.
            click.Invoke(app.left.list, new object[] { new ColumnClickEventArgs(0) });
            app.SetCompare(true);
            ok(app.left.all.First(x => x.Name == "memo.txt").Mark == 2 && app.right.all.First(x => x.Name == "右だけ.txt").Mark == 1 &&
                app.right.all.First(x => x.Name == "memo.txt").Mark == 3,
                "左右を比べる（新しい・古い・片方だけ）");
            app.SetCompare(false);
            app.left.list.Focus();
            app.left.Select(app.left.view.FindIndex(x => x.Name == "見積書2.pdf"));
            // SetCur is private; making the left pane current makes CopyMove copy from left to
            // right.
            typeof(App).GetMethod("SetCur",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(app, new object[] { app.left });
            // false copies and true moves; busy reaching 0 marks the end of the operation.
            app.CopyMove(false);
            Pump(() => app.busy == 0 && app.right.all.Any(x => x.Name == "見積書2.pdf"), 8000);
            ok(File.Exists(Path.Combine(R, "見積書2.pdf")) && File.Exists(Path.Combine(L, "見積書2.pdf")), "コピー（左は残る）");
            app.left.Select(app.left.view.FindIndex(x => x.Name == "memo.txt"));
            app.CopyMove(false);
            // The right memo.txt held "old", so content equal to "memo.txt" shows it was
            // overwritten.
            Pump(() => app.busy == 0 && File.ReadAllText(Path.Combine(R, "memo.txt")) == "memo.txt", 8000);
            ok(File.ReadAllText(Path.Combine(R, "memo.txt")) == "memo.txt", "あるファイルへのコピーは置きかえる");
            app.left.Select(app.left.view.FindIndex(x => x.Name == "レポート.docx"));
            app.CopyMove(true);
            Pump(() => app.busy == 0 && !app.left.all.Any(x => x.Name == "レポート.docx"), 8000);
            ok(File.Exists(Path.Combine(R, "レポート.docx")) && !File.Exists(Path.Combine(L, "レポート.docx")), "移動");
            // Both panes now show L, which holds 5 entries since レポート.docx has moved, so a copy
            // has to produce a second name in the same folder.
            app.right.Go(L, null);
            Pump(() => app.right.all.Count == 5, 3000);
            app.left.Select(app.left.view.FindIndex(x => x.Name == "memo.txt"));
            app.CopyMove(false);
            Pump(() => app.busy == 0 && (File.Exists(Path.Combine(L, "memo - コピー.txt")) ||
                      File.Exists(Path.Combine(L, "memo (2).txt"))), 8000);
            ok(Directory.GetFiles(L, "memo*").Length == 2, "同じ場所へのコピーは別の名前で複製: " +
               string.Join(" ", Directory.GetFiles(L, "memo*").Select(Path.GetFileName)));
            app.right.Go(R, null);
            // R now holds memo.txt, 右だけ.txt, 見積書2.pdf and レポート.docx, hence 4.
            Pump(() => app.right.Dir == R && app.right.all.Count == 4, 3000);
            ok(app.Rename(app.left, "memo.txt", "メモ.txt") && File.Exists(Path.Combine(L, "メモ.txt")), "名前を変える");
            // GetFiles returns the name with its stored case, which shows a case-only rename took
            // effect.
            ok(app.Rename(app.left, "メモ.txt", "メモ.TXT") &&
               Directory.GetFiles(L, "メモ.*")[0].EndsWith("メモ.TXT"), "大文字・小文字だけの変更");
            // Rename returns false for a taken name, a blank name and a name containing a slash,
            // and both files stay in place.
            ok(!app.Rename(app.left, "メモ.TXT", "memo (2).txt") && !app.Rename(app.left, "メモ.TXT", " ") && !app.Rename(app.left, "メモ.TXT", "a/b") &&
               File.Exists(Path.Combine(L, "メモ.TXT")) && File.Exists(Path.Combine(L, "memo (2).txt")), "使われている名前・空・使えない文字は断る");
            Pump(() => app.left.all.Any(x => x.Name == "memo (2).txt"), 3000);
            app.left.Select(app.left.view.FindIndex(x => x.Name == "memo (2).txt"));
            // false is the recycle-bin delete that this check's label names; Delete(true) below is
            // the outright removal.
            app.Delete(false);
            Pump(() => app.busy == 0 && !File.Exists(Path.Combine(L, "memo (2).txt")), 8000);
            ok(!File.Exists(Path.Combine(L, "memo (2).txt")), "ごみ箱へ");
            // The second call finds the name taken and gets the " (2)" suffix.
            app.NewFolder(); app.NewFolder();
            ok(Directory.Exists(Path.Combine(L, "新しいフォルダー")) &&
               Directory.Exists(Path.Combine(L, "新しいフォルダー (2)")), "新しいフォルダ");
            Pump(() => app.left.all.Any(x => x.Name == "新しいフォルダー (2)"), 3000);
            app.left.Select(app.left.view.FindIndex(x => x.Name == "新しいフォルダー (2)"));
            app.Delete(true);
            Pump(() => app.busy == 0 && !Directory.Exists(Path.Combine(L, "新しいフォルダー (2)")), 8000);
            ok(!Directory.Exists(Path.Combine(L, "新しいフォルダー (2)")), "消す");
            // The file is written outside the app, so it appears only if the pane refreshes by
            // itself.
            File.WriteAllText(Path.Combine(L, "外から.txt"), "x");
            Pump(() => app.left.all.Any(x => x.Name == "外から.txt"), 3000);
            ok(app.left.all.Any(x => x.Name == "外から.txt"), "外で増えたファイルが自動で出る");
            app.left.Go(Path.Combine(L, "資料"), null);
            Pump(() => app.left.Dir.EndsWith("資料"), 2000);
            app.left.Up();
            // After Up, the folder just left (資料) should be selected in the parent.
            Pump(() => app.left.Dir == L && !app.left.Loading && app.left.Selected().Count == 1, 3000);
            ok(app.left.Dir == L && app.left.Selected().Count == 1 && app.left.Selected()[0].Name == "資料",
                "上へ戻ると今いたフォルダを選んでいる");
            app.left.Back();
            ok(app.left.Dir.EndsWith("資料"), "戻る");
            app.left.Fwd();
            ok(app.left.Dir == L, "進む");
            // A missing folder sets Error and shows a not-found message in the status line.
            app.left.Go(Path.Combine(probe, "ない"), null);
            Pump(() => app.left.Error != null, 2000);
            ok(app.left.status.Text.Contains("見つかりません"), "無いフォルダ: " + app.left.status.Text);
            app.left.Go(L, null);
            Pump(() => app.left.all.Count >= 5, 2000);
            app.ClientSize = new Size(940, 360);
            app.SetCompare(true);
            Application.DoEvents();
            app.right.Select(0);
            // 見積書2.pdf was copied to R earlier, and equal times give mark 4; marks 1, 2 and 3 mean
            // one side only, newer and older.
            ok(app.left.all.First(x => x.Name == "見積書2.pdf").Mark == 4, "同じ時刻は同じ");
            var drop = Path.Combine(probe, "落とす.txt");
            File.WriteAllText(drop, "d");
            // OnDragDrop is protected; this simulates dropping a file onto the right list with a
            // Copy effect. The source must remain, and since comparison is still on, the reloaded
            // list must mark the new file as right-only.
            typeof(Control).GetMethod("OnDragDrop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(app.right.list, new object[] { new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { drop }),
                                                                         0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
            Pump(() => app.busy == 0 && app.right.all.Any(x => x.Name == "落とす.txt"), 8000);
            ok(File.Exists(Path.Combine(R, "落とす.txt")) && File.Exists(drop), "落としたファイルをコピー");
            ok(app.right.all.Any(x => x.Name == "落とす.txt" && x.Mark == 1), "読み直しても比べる");
            app.left.list.Focus();
            // Saves a picture of the window into args[1].
            using (var bmp = new Bitmap(app.Width, app.Height))
            {
                app.DrawToBitmap(bmp, new Rectangle(0, 0, app.Width, app.Height));
                bmp.Save(Path.Combine(args[1], "dual_filer.png"));
            }
            app.AddFav();
            app.SaveConf();
            var conftxt = File.ReadAllText(App.Conf);
            // AddFav stores the current left folder, and SaveConf must write both pane locations
            // and the favourites.
            ok(conftxt.Contains("left=" + L) && conftxt.Contains("favs=" + L), "左右の場所とお気に入りを覚える");
            // 決まりごと
            var t0 = new DateTime(2026, 12, 13, 9, 5, 0);
            var items = new[] {
                new Item { Name = "a.txt", Size = 30, Time = t0 }, new Item { Name = "B.log", Size = 10, Time = t0.AddHours(1) },
                new Item { Name = "c.doc", Size = 20, Time = t0.AddHours(-1) }, new Item { Name = "d", IsDir = true, Time = t0 } };
            Func<int, bool, string> order = (k, d) => string.Join(",", Logic.Sort(items, k, d).Select(x => x.Name));
            // Keys: 0 name (case ignored), 1 size, 2 extension, 3 time. The folder stays first
            // even in descending order, for example size ascending gives B 10, c 20, a 30.
            ok(order(0, false) == "d,a.txt,B.log,c.doc" && order(1, false) == "d,B.log,c.doc,a.txt" && order(1, true) == "d,a.txt,c.doc,B.log" &&
               order(2, false) == "d,c.doc,B.log,a.txt" && order(3, false) == "d,c.doc,a.txt,B.log", "並べ替え（名前・大きさ・逆順・種類・時刻）");
            // Below 1024 the unit is bytes; from 1 KB one decimal is shown, dropped at 10 units
            // and above.
            ok(Logic.SizeText(1023) == "1023 B" && Logic.SizeText(1024) == "1.0 KB" && Logic.SizeText(10240) == "10 KB" &&
               Logic.SizeText(1048576) == "1.0 MB", "大きさの書き方: " + Logic.SizeText(1024));
            // The second argument is the current time: the same day shows time only, the next day
            // month/day and time, and 30 days later a full date.
            ok(Logic.TimeText(t0, t0.AddHours(14)) == "09:05" && Logic.TimeText(t0, t0.AddDays(1)) == "12/13 09:05" &&
               Logic.TimeText(t0, t0.AddDays(30)) == "2026/12/13", "日時の書き方: " + Logic.TimeText(t0, t0.AddDays(1)));
            // Counts characters before the last dot, so "a.b.txt" gives 3. A name starting with a
            // dot counts whole, and with true "v1.2" also counts whole.
            ok(Logic.StemLength("a.b.txt", false) == 3 && Logic.StemLength(".hidden", false) == 7 && Logic.StemLength("v1.2", true) == 4,
               "拡張子の手前");
            ok(Logic.Parent(Path.GetPathRoot(probe)) == null && Logic.Parent(L) == probe, "根の上はない");
            // Surrounding spaces and quotes are stripped, "~" and relative names resolve against
            // the second argument, and a blank entry gives null.
            ok(Logic.ReadPath(" \"" + L + "\" ", "/") == L && Logic.ReadPath("~", probe) == probe && Logic.ReadPath("左", probe) == L &&
               Logic.ReadPath("  ", probe) == null, "パス欄の読み方");
            // An empty list gives an empty string; the sizes sum to 30+10+20+0 = 60 bytes.
            ok(Logic.SelText(new System.Collections.Generic.List<Item>()) == "" &&
               Logic.SelText(items.ToList()) == "4個を選択（60 B）", "選んだ数と大きさ: " + Logic.SelText(items.ToList()));
            ok(App.Errors == 0, "思わぬ失敗なし（" + App.Errors + "）");
            Console.WriteLine("メモリ " + (Process.GetCurrentProcess().WorkingSet64 / 1048576) + " MB");
            app.Close();
            // Cleanup failures are ignored so they cannot change the result.
            try { File.Delete(App.Conf); Directory.Delete(probe, true); }
            catch (Exception) { }
            Console.WriteLine(ng == 0 ? "ALL OK" : "NG " + ng);
            return ng;
        }
    }
}
