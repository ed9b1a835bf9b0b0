using System;
using System.Collections.Generic;
using System.Linq;

namespace FmLlm;

// The button-form offer labels are placed over their icons by SI.Bindable.Ui.Markup. The AX holds the
// labels; the window holds the positions. Matching is game-frame geometry only: an icon belongs to a
// cell whose right edge is just left of it; the nearest wins, ties go left. No string is matched, no
// ownership word is issued — who pays is `.ClubName` in `BuyingClubTag`/`SellingClubTag`, bound twice.
internal static class OfferIconMatch
    {
        // How far left of the icon a label may sit to claim it. Proportional to the dialog: the layout's
        // gutter is measured in percent of the page, so an absolute cap left the wide details column
        // unmatched. 4% of the window width, never less than 24pt.
        public static float Reach(float pageWidth) => pageWidth > 100 ? Math.Max(24f, pageWidth * 0.04f) : float.MaxValue;

        private static bool Overlaps((float x, float y, float w, float h) a, (float x, float y, float w, float h) b) =>
            a.x < b.x + b.w && a.x + a.w > b.x && a.y < b.y + b.h && a.y + a.h > b.y;
        public static int[] Match(IReadOnlyList<(float x, float y, float w, float h, float r)> rows, IReadOnlyList<(float x, float y, float w, float h)> icons, float reach)
        {
            var assigned = Enumerable.Repeat(-1, rows.Count).ToArray();
            var candidates = new List<(int row, int icon, float dy, float gap)>();
            for (int r = 0; r < rows.Count; r++)
                for (int i = 0; i < icons.Count; i++)
                {
                    if (icons[i].w <= 0 || icons[i].h <= 0) continue;
                    float dy = Math.Abs(icons[i].y + icons[i].h / 2 - (rows[r].y + rows[r].h / 2));
                    if (dy >= rows[r].h / 2 + 6) continue;
                    if (icons[i].x <= rows[r].r || icons[i].x >= rows[r].x + rows[r].w + reach) continue;
                    candidates.Add((r, i, dy, Math.Abs(icons[i].x - (rows[r].x + rows[r].w))));
                }
            var used = new List<int>();
            foreach (var c in candidates.OrderBy(c => c.dy).ThenBy(c => c.gap))
            {
                if (assigned[c.row] >= 0 || used.Any(u => u == c.icon || Overlaps(icons[u], icons[c.icon]))) continue;
                assigned[c.row] = c.icon; used.Add(c.icon);
            }
            return assigned;
        }

        // Button form paints its UI as icons the AX never names: rows whose text is held — or never
        // arrived — are the candidates for matching. A label the tree does name must not claim an icon:
        // the club name "Real Madrid" would pull the transfer icon, and one text would fill two icons.
        public static List<int> IconRows(IReadOnlyList<(string Text, bool IconOwned)> rows)
        {
            var r = new List<int>();
            for (int i = 0; i < rows.Count; i++)
            {
                var t = rows[i];
                if (!t.IconOwned && !OfferUiText.IsWholeOfferLabel(t.Text) && !OfferUiText.IsOfferTypeTab(t.Text)
                    && !OfferUiText.IsBarButton(t.Text)) r.Add(i);
            }
            return r;
        }
        // Button form text sits a few points above its icon; the old 6pt slack is legitimate there. On
        // the desktop the drift runs to ~8. 0.5% of the window, never less than 6, keeps the hand
        // offer's gutter.
        public static float AlignTol(float pageWidth) => pageWidth > 100 ? Math.Max(6f, pageWidth * 0.005f) : 6f;

        // Icon-button description rows: which AX rows the icons may match. The grouped fees frame is
        // section-owned (its head at the left). The loan panel spans several heads and is not: every
        // free, non-whole-offer label below the type select is the candidate set, and the loan cluster
        // is a left-aligned column. minX: AX rows left of it are not owned by the frame.
        public static List<int> ListRows(IReadOnlyList<(float x, float y, string text, string section, bool free)> rows,
            bool loanForm, float firstLoanHeadY, float minX)
        {
            var r = new List<int>();
            for (int i = 0; i < rows.Count; i++)
            {
                var t = rows[i];
                if (t.free || OfferUiText.IsWholeOfferLabel(t.text) || OfferUiText.IsOfferTypeTab(t.text) || OfferUiText.IsBarButton(t.text)) continue;
                bool owned = loanForm ? (t.y > firstLoanHeadY + 2 && t.x >= minX) : (t.section == "fees" || t.section == "clauses");
                if (owned) r.Add(i);
            }
            return r;
        }

        // The set of x's a label may sit at: every free loan text, plus the frame head's own x — a long
        // grouped tail wraps onto two AX rows and the continuation sits left of the head while keeping
        // the icon's vertical centre, so aligning to one row dropped the label when that row won the
        // icon. No reference x's means only the head's column is tested, and no head means no
        // alignment test at all.
        public static Func<float, bool> LabelColumn(IReadOnlyList<float> refX, float headX, float pageWidth)
        {
            float tol = AlignTol(pageWidth);
            float lockCol = pageWidth > 100 ? pageWidth * 0.08f : float.MaxValue;
            bool head = !float.IsNaN(headX);
            if (refX.Count > 0) return x => refX.Any(r => Math.Abs(r - x) <= tol) || (head && Math.Abs(headX - x) <= tol);
            return x => !head || (x >= headX - tol && x <= headX + lockCol);
        }


        // Place one free label over its icon: the left-aligned text whose right edge lies left of it,
        // same row band, nearest in x wins. Only texts the column accepts may open a line — otherwise
        // a fee continuation wrapped one line up aligns with the cluster to its right and is stolen from
        // the row it belongs to. Candidates are texts inside (minX, icon.x + 2). The chosen label then
        // takes its leftmost free continuation in the same band between its right edge and the icon.
        // Returns (labelIdx, continuation), -1 where there is none.
        public static (int label, int cont) FlagLabel((float x, float y, float w, float h) icon,
            IReadOnlyList<(float x, float y, float w, float h, bool free, bool whole)> texts,
            IReadOnlyList<(float x, float y, float w, float h, float r)> rows, Func<float, bool> column,
            float maxGap, float minX)
        {
            if (icon.w <= 0 || icon.h <= 0) return (-1, -1);
            float cy = icon.y + icon.h / 2;
            bool Align((float x, float y, float w, float h, bool free, bool whole) t) => cy >= t.y - 6 && cy <= t.y + t.h + 6;
            var own = rows.Where(r => Math.Abs(cy - (r.y + r.h / 2)) < r.h / 2 + 6).ToList();
            int best = -1; float bestGap = float.MaxValue;
            for (int i = 0; i < texts.Count; i++)
            {
                var t = texts[i];
                if (t.free || t.whole || t.x < minX || t.x + t.w > icon.x + 2 || !Align(t)) continue;
                if (own.Any(r => r.x + r.w > t.x + t.w)) continue; // another row reaches right of it: hit test
                if (!column(t.x)) continue;
                if (icon.x - (t.x + t.w) < bestGap) { bestGap = icon.x - (t.x + t.w); best = i; }
            }
            if (best < 0 || bestGap > maxGap) return (-1, -1);
            float barL = texts[best].x + texts[best].w;
            int cont = -1;
            for (int i = 0; i < texts.Count; i++)
            {
                var t = texts[i];
                if (!t.free || !Align(t) || t.x < barL || t.x + t.w > icon.x + 2) continue;
                if (cont < 0 || t.x < texts[cont].x) cont = i;
            }
            return (best, cont);
        }

        // The last section head above a row: the frame ownership test. Heads come in order with their
        // vertical centres; a head counts when it sits no more than 2pt below the row.
        public static string SectionAbove(IReadOnlyList<(string text, float cy)> heads, float y)
        {
            string prev = "";
            foreach (var h in heads) if (h.cy <= y + 2) prev = h.text;
            return prev;
        }
}
