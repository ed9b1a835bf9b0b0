/*
 * Builds the rows of a contacts column and the geometry around it. Merge joins own people, loan-in
 * entries from the name table and people already talked to into one row per uid, then orders them.
 * WithCurrent can then pin one row to the top, and Filter narrows the rows by group and search
 * text. The JSON parsers turn pushed text into talk lists and name tables, and AcceptPush and Held
 * decide whether a push still fits the current state. The layout helpers estimate row heights,
 * clip text, clamp scroll offsets and place the list and its fold button; nothing is shared
 * between calls except constants and the Groups array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace FmLlm;

// 通讯录渲染的纯函数：按 uid 去重合并、组过滤、排序的显示行。
// 无 Unity 依赖，布局的数学（行尺寸 / 边界 / 钳制）也全在这里。
internal static class ContactsCore
{
    internal const float HeadH = 24f;             // 分组标题行
    internal const float RowH = 54f;              // 折叠行高
    internal const float TalkDateH = 15f;         // 情况条的日期行
    internal const float TalkLineH = 16f;         // 情况条的正文行
    internal const float TalkGap = 6f;            // 相邻两条往来之间的间隔
    internal const float ExpandPad = 8f;          // 展开区内边距（上下）
    /// <summary>
    /// Both Merge and ParseTalked cut a person's talks down to this many of the latest entries.
    /// </summary>
    internal const int MaxTalks = 3;              // 每人保留的往来条数
    // 折叠按钮的尺寸与位置
    internal const float FoldSize = 24f;          // 边长
    internal const float FoldPadX = 12f;          // 离列表边缘
    internal const float FoldPadTop = 10f;        // 离列顶部
    internal const float FoldTitleReserve = 36f;  // 完全折回时留作标题栏
    // 名册推送没带代次：多半来自旧版服务
    internal const string WhyNoGeneration = "no loadGeneration in the push (an older service)";

    // 入队日期 YYYY-MM-DD 的整数键（解析失败 = 0，倒序时落在最后）。
    internal static long DateKey(string s)
    {
        // Builds y*10000+m*100+d, so "5-3-7" and "5-03-07" both give 50307 and sort the same; a
        // trailing time after a space lands in p[3] and is ignored.
        if (string.IsNullOrWhiteSpace(s)) return 0;
        var p = s.Trim().Split('-', ' ');
        // Fewer than three parts, or any non-numeric part, yields 0; month and day are not
        // range-checked.
        if (p.Length < 3 || !int.TryParse(p[0], out int y) || !int.TryParse(p[1], out int m) || !int.TryParse(p[2], out int d)) return 0;
        return y * 10000L + m * 100L + d;
    }

    // 情况条日期行的显示：统一补零成 YYYY-MM-DD；解析不出就原样。
    internal static string ShortDate(string s)
    {
        long k = DateKey(s);
        // Rebuilds the padded form from the key, e.g. 50307 becomes "0005-03-07"; unparseable
        // input comes back trimmed, and null comes back as "".
        return k != 0 ? $"{k / 10000:0000}-{k / 100 % 100:00}-{k % 100:00}" : (s ?? "").Trim();
    }

    /// <summary>
    /// These ids match the cases in InGroup, and "all" falls through to its default, which accepts
    /// every row.
    /// </summary>
    internal static readonly string[] Groups = { "all", "player", "staff", "talked" };
    /// <summary>
    /// Produces talked rows first (newest first), then own rows not yet talked to, then one board
    /// row last; byUid makes sure each uid yields one row.
    /// </summary>
    internal static List<ContactRow> Merge(IEnumerable<OwnPerson> own, IEnumerable<TalkedPerson> talked, string boardName,
                                           IReadOnlyDictionary<uint, ContactName> names = null)
    {
        var byUid = new Dictionary<uint, ContactRow>();
        var ownRows = new List<ContactRow>();
        foreach (var o in own ?? Enumerable.Empty<OwnPerson>())
        {
            // Uid 0 is skipped, and for a repeated uid only the first entry is kept.
            if (o == null || o.Uid == 0 || byUid.ContainsKey(o.Uid)) continue;
            var r = new ContactRow { Key = "u" + o.Uid, Uid = o.Uid, Name = o.Name ?? "",
                                     Kind = o.Kind == "staff" ? "staff" : "player", Role = o.Role ?? "", Own = true };
            byUid[o.Uid] = r;
            ownRows.Add(r);
        }
        // 租借来的球员：名册里标为 loan "in" 且有名字的，按 uid 补一行自己人
        if (names != null)
            foreach (var kv in names.Where(x => x.Key != 0 && x.Value != null && x.Value.Loan == "in"
                                                && !string.IsNullOrWhiteSpace(x.Value.Name)).OrderBy(x => x.Key))
                if (!byUid.ContainsKey(kv.Key))
                {
                    var r = new ContactRow { Key = "u" + kv.Key, Uid = kv.Key, Name = kv.Value.Name.Trim(),
                                             Kind = "player", Role = kv.Value.Role ?? "", Own = true, LoanIn = true };
                    byUid[kv.Key] = r;
                    ownRows.Add(r);
                }
        // 讲过话的全部行（含已有的自己人行——并入原行，不另起一行）
        var talkedRows = new List<ContactRow>();
        foreach (var t in talked ?? Enumerable.Empty<TalkedPerson>())
        {
            if (t == null || t.Uid == 0) continue;
            // A uid with no own row becomes an outsider of kind "other"; it is never added to
            // ownRows, so it only appears in the talked section.
            if (!byUid.TryGetValue(t.Uid, out var r))
            {
                r = new ContactRow { Key = "u" + t.Uid, Uid = t.Uid, Name = t.Name ?? "", Kind = "other" };
                byUid[t.Uid] = r;
            }
            else if (r.Talked) // 同一个人出现两次：只取先到的那条
                continue;
            r.Talked = true;
            // 只有外人行才记下情况分类与身份依据
            if (r.Kind == "other")
            {
                r.TalkKind = DirectBind.TalkKind(t.Kind, t.Who);
                r.GameName = t.GameName ?? "";
                r.Dob = t.Dob ?? "";
            }
            // The talked name only fills an empty name, so a name from the own list takes
            // priority.
            if (r.Name.Length == 0) r.Name = t.Name ?? "";
            r.Last = t.Last ?? "";
            // Null and blank-summary talks are dropped before the last MaxTalks are kept, so the
            // newest entry stays at the end of the list.
            r.Talks = (t.Talks ?? new List<ContactTalk>()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.Summary))
                        .TakeLast(MaxTalks).ToList();
            // Without an explicit last date, the date of the newest kept talk is used instead.
            if (r.Last.Length == 0 && r.Talks.Count > 0) r.Last = r.Talks[r.Talks.Count - 1].Date ?? "";
            talkedRows.Add(r);
        }
        // 名册化名（按 uid 换显示名与职位）在排序之前套上；纯显示，原名不变
        foreach (var r in ownRows.Concat(talkedRows)) ApplyNames(r, names);
        var rows = new List<ContactRow>();
        // 讲过话的排在最前，按日期倒序，同日保持原序
        foreach (var r in talkedRows) r.Group = "talked";
        // Pairs each row with its input index so rows with the same date key keep their input
        // order; rows whose date does not parse get key 0 and sink to the end.
        rows.AddRange(talkedRows
            .Select((r, i) => (r, i))
            .OrderByDescending(x => DateKey(x.r.Last)).ThenBy(x => x.i)
            .Select(x => x.r));
        // Players sort as 0 and staff as 1 inside each not-yet group.
        int ordGroup(ContactRow r) => r.Kind == "player" ? 0 : 1;
        // A row is "first" only when the name table has a non-blank name for its uid; a role alone
        // does not count.
        bool ownNamed(ContactRow r) => names != null && names.TryGetValue(r.Uid, out var nl) && nl != null
                                           && !string.IsNullOrWhiteSpace(nl.Name);
        // 尚未讲过的自己人分两组：有化名的「first」排在其余行之前；组内球员先于职员，再按显示名
        var notYet = ownRows.Where(r => !r.Talked).ToList();
        foreach (var r in notYet) r.Group = ownNamed(r) ? "first" : "other";
        rows.AddRange(notYet
            .OrderBy(r => r.Group == "first" ? 0 : 1).ThenBy(ordGroup).ThenBy(r => r.Disp, StringComparer.OrdinalIgnoreCase));
        // The board row has uid 0, so ApplyNames only copies Name into Disp and never replaces it.
        var board = new ContactRow { Key = "board", Name = boardName ?? "", Kind = "board", Group = "board" };
        ApplyNames(board, names);
        rows.Add(board);
        return rows;
    }

    // 「当前页面」的人：已有的行移到置顶并标为当前，新人则拼成同样结构的一行。条件不满足时原样不动。
    internal static List<ContactRow> WithCurrent(List<ContactRow> rows, uint uid, string name, string kind)
    {
        // Any failed precondition leaves the list untouched, including a kind other than player or
        // staff.
        if (rows == null || uid == 0 || string.IsNullOrWhiteSpace(name) || (kind != "player" && kind != "staff"))
            return rows;
        // Matching on uid cannot hit the board row, because uid 0 has already been rejected.
        int i = rows.FindIndex(r => r.Uid == uid);
        ContactRow cr;
        if (i >= 0)
        {
            cr = rows[i];
            rows.RemoveAt(i);
            if (!cr.Talked) { cr.Talked = true; cr.Temp = true; } // 还没讲过的行：只此一次临时算作讲过
        }
        else
        {
            string n = name.Trim();
            // Disp is set directly here because ApplyNames is not run on this new row.
            cr = new ContactRow { Key = "u" + uid, Uid = uid, Name = n, Disp = n, Kind = kind, Talked = true, Temp = true };
        }
        cr.Group = "talked"; cr.Current = true;
        // The same list is mutated and returned, with the current person at index 0.
        rows.Insert(0, cr);
        return rows;
    }

    // 待定两组之前的标签："first" 或 "other"；该行之前不需要标签时返回 ""
    internal static string HeadingBefore(IReadOnlyList<ContactRow> shown, int i, bool anyNames)
    {
        // When no names are in play, no headings are returned at all.
        if (!anyNames || i < 0 || i >= shown.Count) return "";
        string g = shown[i].Group;
        if (g != "first" && g != "other") return ""; // 只有待定行两组
        // A heading appears only on the first row of each run; for groups [talked, first, first,
        // other], index 1 gets "first", index 3 gets "other", and the rest get "".
        return i == 0 || shown[i - 1].Group != g ? g : "";
    }

    // 显示名：名册有化名取化名，否则原名
    internal static string DisplayName(IReadOnlyDictionary<uint, ContactName> names, uint uid, string original)
    {
        // Uses the same rule as the Disp part of ApplyNames: a non-blank table name, trimmed, for
        // a nonzero uid.
        if (names != null && uid != 0 && names.TryGetValue(uid, out var n) && n != null
            && !string.IsNullOrWhiteSpace(n.Name))
            return n.Name.Trim();
        return original ?? "";
    }

    // 显示名与显示职位：名册有化名时替换，职位只替换球员的
    internal static void ApplyNames(ContactRow r, IReadOnlyDictionary<uint, ContactName> names)
    { r.Disp = r.Name; r.RoleShown = r.Role;
      if (names == null || r.Uid == 0 || !names.TryGetValue(r.Uid, out var n) || n == null) return;
      if (!string.IsNullOrWhiteSpace(n.Name)) r.Disp = n.Name.Trim();
      // Staff keep their own role even when the table gives one.
      if (r.Kind == "player" && !string.IsNullOrWhiteSpace(n.Role)) r.RoleShown = n.Role.Trim(); }

    /// <summary>
    /// Board rows count as staff, and any unknown group id, "all" included, accepts every row.
    /// </summary>
    internal static bool InGroup(ContactRow r, string group) => group switch
    {
        "player" => r.Kind == "player",
        "staff" => r.Kind == "staff" || r.Kind == "board",
        "talked" => r.Talked,
        _ => true
    };

    // 搜索用的归一化：去重音、转小写、去首尾空白
    internal static string Norm(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        try
        {
            var sb = new StringBuilder();
            // FormD splits an accented letter into its base letter plus a non-spacing mark, so
            // skipping the marks turns "é" into "e".
            string d = s.Normalize(NormalizationForm.FormD);
            foreach (char c in d)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString().ToLowerInvariant().Trim();
        }
        catch
        {
            // Normalize throws on invalid code points such as lone surrogates; the fallback then
            // only lowercases and trims.
            return s.ToLowerInvariant().Trim();
        }
    }

    // 搜索（姓名 / 职位）：空白分词，各词均命中即算（OR 跨字段，AND 跨词）
    internal static bool Matches(ContactRow r, string query)
    {
        // An empty or all-whitespace query matches every row.
        string q = Norm(query);
        if (q.Length == 0) return true;
        // Tokens contain no spaces, so the single-space joins keep any token from matching across
        // two fields.
        string hay = Norm(r.Disp) + " " + Norm(r.Name) + " " + Norm(r.RoleShown) + " " + Norm(r.Role);
        foreach (string tok in q.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (!hay.Contains(tok, StringComparison.Ordinal)) return false;
        return true;
    }

    internal static List<ContactRow> Filter(IEnumerable<ContactRow> rows, string group, string query)
        => rows.Where(r => InGroup(r, group) && Matches(r, query)).ToList();

    // 单行化：连续空白（含全角空格）压成一个空格，首尾空白去掉
    internal static string OneLine(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder();
        bool pendingSpace = false;
        foreach (char c in s)
        {
            // The full-width space is tested explicitly alongside char.IsWhiteSpace.
            if (char.IsWhiteSpace(c) || c == '\u3000')
            { pendingSpace = sb.Length > 0; continue; }
            if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
            sb.Append(c);
        }
        return sb.ToString();
    }

    // 单字的约略字宽（以字号为一）：CJK、韩文、全角形为整字，其余按 0.55 字
    static float Em(char c) =>
        c >= 0x2E80 && c <= 0xFAFF || c >= 0xFF00 && c <= 0xFFEF || c >= 0xAC00 && c <= 0xD7AF ? 1.0f : 0.55f;

    // 按估算字宽截成单行，放不下时尾部加省略号
    internal static string Clip(string text, float widthPx, float sizePx)
    {
        text = OneLine(text);
        // Never less than 2 em; for example 110 px at size 10 allows 11 em.
        float maxEm = Math.Max(2, widthPx / sizePx);
        float total = 0;
        foreach (var c in text) total += Em(c);
        if (total <= maxEm) return text;

        float acc = 0;
        int n = 0;
        for (int i = 0; i < text.Length; i++)
        {
            float w = Em(text[i]);
            acc += w;
            // With 11 em and CJK text, ten characters reach 10, the eleventh would reach 11 > 10,
            // so ten characters plus the ellipsis are kept.
            if (acc > maxEm - 1f) break; // 省略号本身占一字
            n = i + 1;
        }
        // Trailing spaces are trimmed before the ellipsis, and if nothing fits the result is "…"
        // alone.
        return text[..n].TrimEnd() + "…";
    }

    // 往来的显示文本：有 line 用 line，否则用摘要
    internal static string TalkText(ContactTalk t) =>
        t == null ? "" : string.IsNullOrWhiteSpace(t.Line) ? t.Summary ?? "" : t.Line.Trim();

    // 折叠态预览：最近一次往来，压成一行
    internal static string PreviewOf(ContactRow r) =>
        r.Talks.Count > 0 ? OneLine(TalkText(r.Talks[r.Talks.Count - 1])) : "";

    // 展开态的行高：每条往来是日期行加正文行数，正文行数按 TextEstimate 估算
    internal static float ExpandedHeight(ContactRow r, float width, float sizePx, bool wideLatin)
    {
        // A row with no talks gets a fixed 32 for its expanded area.
        if (r.Talks.Count == 0) return 32f;
        // One extra line height is added on top of the talks; two talks of 1 and 2 lines give 16 +
        // (15+16+6) + (15+32) = 100.
        float colH = TalkLineH;
        for (int i = 0; i < r.Talks.Count; i++)
        {
            // Each talk body counts as at least one line, even when the estimate returns 0.
            int lines = Math.Max(1, TextEstimate.Lines(TalkText(r.Talks[i]), width, sizePx, wideLatin));
            colH += TalkDateH + lines * TalkLineH + (i < r.Talks.Count - 1 ? TalkGap : 0);
        }
        return colH;
    }

    /// <summary>
    /// Content 500 in a 300 viewport gives 200; shorter content, or a negative viewport, gives 0 or
    /// the full height respectively.
    /// </summary>
    internal static float MaxOffset(float contentH, float viewportH) =>
        Math.Max(0f, contentH - Math.Max(0f, viewportH));

    internal static float ClampOffset(float offset, float contentH, float viewportH) =>
        Math.Clamp(offset, 0f, MaxOffset(contentH, viewportH));

    // 取评分最高者的名字；评分全不大于 0 时为空串
    internal static string BestPosition(IReadOnlyList<string> names, Func<int, int> rating)
    {
        // The comparison is strict, so on ties the earlier name wins; a rating of 0 or less is
        // never picked.
        string best = ""; int bestVal = 0;
        for (int i = 0; i < names.Count; i++)
        {
            int v = rating(i);
            if (v > bestVal) { bestVal = v; best = names[i]; }
        }
        return best;
    }

    // 列表开关：不在该页面时跟配置的开关，在页面上时跟页面自己的开关
    internal static bool WantOpen(bool configOpen, bool onPage, bool pageOpen) => !onPage && configOpen || onPage && pageOpen;
    /// <summary>
    /// The page flag only survives while the view stays on the page; arriving at or leaving the
    /// page resets it to false.
    /// </summary>
    internal static bool PageOpenAfter(bool wasOnPage, bool onPage, bool pageOpen) => onPage && wasOnPage && pageOpen;
    /// <summary>
    /// A new open state is written to the page flag while on the page, and to the config flag
    /// otherwise; the other flag is left unchanged.
    /// </summary>
    internal static (bool config, bool page) AfterSet(bool open, bool onPage, bool configOpen, bool pageOpen) =>
        onPage ? (configOpen, open) : (open, pageOpen);

    // 折叠按钮显示条件：列显示中、未脱出、反馈未开、不忙
    internal static bool ShowFold(bool columnShown, bool poppedOut, bool feedbackOpen, bool busy) =>
        columnShown && !poppedOut && !feedbackOpen && !busy;

    // 侧边联系人列表的展开方向（纯几何）：列在右半边时列表放左侧，反之放右侧
    internal static bool ListOnLeft(float colX, float colW, float hostW) =>
        colX + colW / 2f >= hostW / 2f;
    internal static float ListLeft(float colX, float colW, float hostW, float listW, float gap = 0)
    {
        // Continuing the example with list width 300 and gap 10 gives 600-300-10 = 290; the inner
        // Max keeps the clamp bounds valid when the list is wider than the host, since Math.Clamp
        // throws when max < min.
        float px = ListOnLeft(colX, colW, hostW) ? colX - listW - gap : colX + colW + gap;
        return Math.Clamp(px, 0, Math.Max(0, hostW - listW));
    }
    internal static float FoldLeft(float colX, float colW, float hostW, float listW, float gap = 0)
    {
        bool onLeft = ListOnLeft(colX, colW, hostW);
        float lpx = ListLeft(colX, colW, hostW, listW, gap);
        // The button sits at the end of the list nearest the column: 290+300-12-24 = 554 in the
        // example.
        float fpx = onLeft ? lpx + listW - FoldPadX - FoldSize : lpx + FoldPadX;
        return Math.Clamp(fpx, 0, Math.Max(0, hostW - FoldSize));
    }
    // 折叠按钮的顶边；给了窗口高度时钳在窗口内
    internal static float FoldTop(float colTop, float hostH = 0)
    {
        float fpx = colTop + FoldPadTop;
        // A host height of 0 or less means unknown, so only the top edge is clamped.
        return hostH > 0 ? Math.Clamp(fpx, 0, Math.Max(0, hostH - FoldSize)) : Math.Max(0, fpx);
    }

    // 折叠按钮的箭头方向
    internal static string FoldGlyph(bool listOpen, bool listLeftOfColumn) =>
        listOpen != listLeftOfColumn ? "‹" : "›";

    // 解析往来推送；解析失败返回 null
    internal static List<TalkedPerson> ParseTalked(string json, out string career)
        => ParseTalked(json, out career, out _);

    // career：这份名册属于谁（mgr<uid>）；gen：推送带的代次
    internal static List<TalkedPerson> ParseTalked(string json, out string career, out int? gen)
    {
        // Both outs are set before any return, so callers see "" and null on every failure path.
        career = ""; gen = null;
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Null signals unusable text; an object without a "people" array gives an empty list
            // instead.
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (root.TryGetProperty("career", out var c) && c.ValueKind == JsonValueKind.String) career = c.GetString() ?? "";
            // A fractional or out-of-range generation leaves gen null, the same as a missing one.
            if (root.TryGetProperty("loadGeneration", out var g) && g.ValueKind == JsonValueKind.Number && g.TryGetInt32(out int gv)) gen = gv;
            var list = new List<TalkedPerson>();
            if (!root.TryGetProperty("people", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
            foreach (var e in arr.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                uint uid = 0;
                if (e.TryGetProperty("uid", out var u))
                {
                    // Uid may be a number or a numeric string; negative, fractional or unparseable
                    // values leave 0 and the entry is skipped.
                    if (u.ValueKind == JsonValueKind.Number) u.TryGetUInt32(out uid);
                    else if (u.ValueKind == JsonValueKind.String) uint.TryParse(u.GetString(), out uid);
                }
                if (uid == 0) continue;
                var p = new TalkedPerson { Uid = uid, Name = Str(e, "name"), Last = Str(e, "last"), Who = Str(e, "who"), Kind = Str(e, "kind"),
                                            GameName = Str(e, "game_name"), Dob = Str(e, "dob") };
                if (e.TryGetProperty("talks", out var ts) && ts.ValueKind == JsonValueKind.Array)
                    foreach (var t in ts.EnumerateArray())
                    {
                        if (t.ValueKind != JsonValueKind.Object) continue;
                        string s = Str(t, "summary");
                        // Only empty summaries are dropped here; whitespace-only ones are filtered
                        // out later by Merge.
                        if (s.Length > 0) p.Talks.Add(new ContactTalk { Date = Str(t, "date"), Summary = s, Line = Str(t, "line") });
                    }
                // Keeps the last entries in array order.
                if (p.Talks.Count > MaxTalks) p.Talks = p.Talks.TakeLast(MaxTalks).ToList(); // 只留最近的几条
                list.Add(p);
            }
            return list;
        }
        catch (JsonException) { return null; }
    }

    // 旧服务的推送没有往来记录时，在「全部」与「讲过话」两组里给出提示
    internal static bool ShowOldServiceNote(bool oldServicePush, int talkedCount, string group) =>
        oldServicePush && talkedCount == 0 && (group == "all" || group == "talked");

    // 代次与名册归属都要与本档吻合；接受时返回 null，否则返回原因
    internal static string? AcceptPush(string career, int? gen, int currentGen, uint humanUid, long? pushHuman = null) =>
        gen == null ? WhyNoGeneration : gen != currentGen ? $"generation {gen} is not {currentGen}"
        : humanUid == 0 ? "the manager is not known yet" : pushHuman is long h && h != humanUid ? $"human {h} is not the manager ({humanUid})"
        : career != "mgr" + humanUid ? $"career '{career}' is not the manager's (mgr{humanUid})" : null;

    // 推送里的 human 字段；没有该字段或解析失败返回 null
    internal static long? ParseHuman(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing, non-numeric or out-of-range "human" value yields null.
            return root.ValueKind == JsonValueKind.Object && root.TryGetProperty("human", out var h)
                && h.ValueKind == JsonValueKind.Number && h.TryGetInt64(out long v) ? v : null;
        }
        catch (JsonException) { return null; }
    }

    // 两个都已知且不同时才算换了主教练
    internal static bool IsNewManager(uint current, uint incoming) => current != 0 && incoming != 0 && current != incoming;

    // 化名表（names：uid → {name, role[, loan]}）。解析失败 = null；
    // 非法 uid 与名字、职位都为空的项目不计入。没有 loanDate 时 loan 一律视作没有
    internal static Dictionary<uint, ContactName> ParseNames(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A missing or non-object "names" gives null, which stays distinct from an empty
            // table.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("names", out var arr)
                || arr.ValueKind != JsonValueKind.Object) return null;
            // Loan marks are read only when the push carries a non-blank loanDate.
            bool hasLoanDate = Str(doc.RootElement, "loanDate").Trim().Length > 0;
            var d = new Dictionary<uint, ContactName>();
            foreach (var p in arr.EnumerateObject())
                if (uint.TryParse(p.Name, out uint uid) && uid != 0 && p.Value.ValueKind == JsonValueKind.Object)
                {
                    var nm = new ContactName { Name = Str(p.Value, "name"), Role = Str(p.Value, "role"),
                                               Loan = hasLoanDate ? Str(p.Value, "loan") : "" };
                    // Any loan value other than "in" or "out" is stored as "".
                    if (nm.Loan != "in" && nm.Loan != "out") nm.Loan = "";
                    if (nm.Name.Length > 0 || nm.Role.Length > 0) d[uid] = nm; // 全空行不计入
                }
            return d;
        }
        catch (JsonException) { return null; }
    }

    // 推送里的 loanDate（YYYY-MM-DD）；没有或解析失败返回 ""
    internal static string ParseLoanDate(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return "";
        // The value is returned trimmed, as sent, without checking its format.
        try { using var doc = JsonDocument.Parse(json); return doc.RootElement.ValueKind == JsonValueKind.Object ? Str(doc.RootElement, "loanDate").Trim() : ""; }
        catch (JsonException) { return ""; }
    }

    // 某人的租借标记（"in" / "out" / ""）；名册里没有这人时返回 null
    internal static string? LoanMark(IReadOnlyDictionary<uint, ContactName>? names, uint uid) =>
        names != null && names.TryGetValue(uid, out var nm) && nm != null ? nm.Loan ?? "" : null;
    // 带租借标记的人数
    internal static int LoanMarks(IReadOnlyDictionary<uint, ContactName>? names) =>
        names == null ? 0 : names.Values.Count(n => n is { Loan: "in" or "out" });

    // 存下的推送是否还对得上现在（代次与 epoch 都得吻合）
    internal static bool Held(int storedGen, int storedEpoch, int gen, int epoch) =>
        storedGen == gen && storedEpoch == epoch;
    /// <summary>
    /// A missing or non-string property reads as "", so callers can use Length and Trim without
    /// null checks.
    /// </summary>
    static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
