/*
 * Holds the UI-free helpers behind a pane's list: one row per entry, back/forward history, the
 * name filter, sorting with folders first and digit runs compared by value, size and time text,
 * extension splitting, and turning typed text into a full path. Item.Ext and the free names built
 * for copies and new folders both rely on StemLength, so changing it affects both extension
 * sorting and naming.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AlvoRia {
// 一覧の一行
class Item {
    public string Name; public bool IsDir; public long Size; public DateTime Time; public FileAttributes Attr;
    public int Mark;                                // 比べた結果: 0 なし 1 片方だけ 2 新しい 3 古い 4 同じ
    /// <summary>
    /// Skips the dot and lowercases, so Report.PDF gives pdf and archive.tar.gz gives gz, while a
    /// folder or .profile gives an empty string.
    /// </summary>
    public string Ext { get { int n = Logic.StemLength(Name, IsDir); return n < Name.Length ? Name.Substring(n + 1).ToLowerInvariant() : ""; } }
    public bool Hidden { get { return (Attr & FileAttributes.Hidden) != 0; } }
}

// 戻る・進むの履歴
class History {
    readonly List<string> list = new List<string>();
    int at = -1;
    /// <summary>
    /// Going somewhere new drops the forward entries: with A, B, C and the position on B, Go(D)
    /// leaves A, B, D with the position on D.
    /// </summary>
    public void Go(string path) { list.RemoveRange(at + 1, list.Count - at - 1); list.Add(path); at++; }
    /// <summary>
    /// Back and Fwd return null at either end and leave the position unchanged.
    /// </summary>
    public string Back() { return at > 0 ? list[--at] : null; }
    public string Fwd() { return at < list.Count - 1 ? list[++at] : null; }
}

static class Logic {
    static readonly string[] marks = { "", "片方だけ", "新しい", "古い", "同じ" };
    static readonly CultureInfo inv = CultureInfo.InvariantCulture;

    // 大文字・小文字、全角・半角、ひらがな・カタカナを区別せず含むか
    public static Func<string, bool> Filter(string text) {
        string q = (text ?? "").Trim();
        // An empty or blank query matches everything.
        if (q.Length == 0) return s => true;
        var opt = CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;
        return s => inv.CompareInfo.IndexOf(s, q, opt) >= 0;
    }

    // フォルダが上。同じ値なら名前で
    public static List<Item> Sort(IEnumerable<Item> items, int key, bool desc) {
        var r = items.ToList();
        r.Sort((a, b) => {
            // The folder test comes before the direction flip, so folders stay on top in
            // descending order too.
            if (a.IsDir != b.IsDir) return a.IsDir ? -1 : 1;
            // Key 1 sorts by size, 2 by extension and 3 by time; any other key gives 0 here and
            // falls through to the name comparison.
            int c = key == 1 ? a.Size.CompareTo(b.Size) : key == 2 ? string.CompareOrdinal(a.Ext, b.Ext) : key == 3 ? a.Time.CompareTo(b.Time) : 0;
            if (c == 0) c = NameCompare(a.Name, b.Name);
            return desc ? -c : c;
        });
        return r;
    }

    // 数字の続きは数として比べる（見積書2 が 見積書10 より前）
    static int NameCompare(string a, string b) {
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length) {
            if (IsNum(a[i]) && IsNum(b[j])) {
                int si = i, sj = j;
                while (i < a.Length && IsNum(a[i])) i++;
                while (j < b.Length && IsNum(b[j])) j++;
                string x = a.Substring(si, i - si).TrimStart('0'), y = b.Substring(sj, j - sj).TrimStart('0');
                // Leading zeros are trimmed, and then a longer digit run is the larger number, so
                // 007 sorts before 10 because 7 is shorter. Runs of equal length compare digit by
                // digit, so long runs never need parsing.
                int c = x.Length != y.Length ? x.Length - y.Length : string.CompareOrdinal(x, y);
                if (c != 0) return c;
            } else {
                int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (c != 0) return c;
                i++; j++;
            }
        }
        // When one name is a prefix of the other, the shorter one comes first.
        return (a.Length - i) - (b.Length - j);
    }
    static bool IsNum(char c) { return c >= '0' && c <= '9'; }

    public static string SizeText(long n) {
        if (n < 1024) return n + " B";
        string[] u = { "KB", "MB", "GB" };
        double v = n / 1024.0; int k = 0;
        // Stops at GB, so 1536 bytes gives 1.5 KB, 20480 gives 20 KB, and 2 TB shows as 2048 GB.
        while (v >= 1024 && k < u.Length - 1) { v /= 1024; k++; }
        return v.ToString(v < 10 ? "0.0" : "0", inv) + " " + u[k];
    }

    // 今日は時刻だけ、今年は月/日と時刻、それより前は日付
    public static string TimeText(DateTime t, DateTime now) {
        return t.ToString(t.Date == now.Date ? "HH:mm" : t.Year == now.Year ? "M/d HH:mm" : "yyyy/MM/dd", inv);
    }

    public static string MarkText(int mark) { return marks[mark]; }

    public static string SelText(List<Item> sel) {
        if (sel.Count == 0) return "";
        // Only files add to the total size; folders add to the count but not to the size.
        return sel.Count + "個を選択（" + SizeText(sel.Where(x => !x.IsDir).Sum(x => x.Size)) + "）";
    }

    // 拡張子の手前までの長さ。フォルダと「.」で始まるだけの名前は全体
    public static int StemLength(string name, bool isDir) {
        int i = name.LastIndexOf('.');
        return isDir || i <= 0 ? name.Length : i;
    }

    public static string Parent(string dir) { return Path.GetDirectoryName(dir); }

    // パス欄に打った文字から行き先を作る。パスにならなければ null
    public static string ReadPath(string text, string home) {
        // Surrounding spaces and double quotes are removed, so a pasted quoted path works.
        string s = (text ?? "").Trim().Trim('"').Trim();
        if (s.Length == 0) return null;
        s = Environment.ExpandEnvironmentVariables(s);
        if (s == "~" || s.StartsWith("~/") || s.StartsWith("~\\")) s = home + s.Substring(1);
        try {
            // Path.Combine returns s unchanged when it is rooted, so home is used only for
            // relative text. Trailing separators are trimmed except on a bare root such as C:\.
            s = Path.GetFullPath(Path.Combine(home, s));
            return s.Length > Path.GetPathRoot(s).Length ? s.TrimEnd('/', '\\') : s;
        } catch (Exception) { return null; }
    }
}
}
