using System;
using System.Collections.Generic;
using System.Linq;

namespace FmLlm
{
    /// <summary>Pure re-locate logic: after the screen redraws, an unchanged label can pair with a different
    /// negotiation row than the one that was committed.</summary>
    internal static class PickAgainCore
    {
        public sealed class R { public bool Shows, Kept; public string Label = "", Sig = ""; }

        /// <summary>Index of the surviving sibling whose sig replaced <paramref name="oldSig"/>, or -1 when no single row can
        /// be shown to reproduce the committed clause.</summary>
        public static int Moved(bool money, string oldSig, string label, IList<(string Label, string Sig)> before,
            IList<R> now)
        {
            // Only money rows are relocated.
            if (!money || string.IsNullOrEmpty(oldSig) || before == null || now == null) return -1;
            var target = before.Where(b => b.Label == label).Select(b => b.Sig).ToList();
            // A row with this label added or removed means no one-to-one match, so -1.
            if (!target.Contains(oldSig) || target.Count != now.Count(r => r.Label == label)) return -1;
            var gone = target.GroupBy(s => s).ToDictionary(g => g.Key, g => g.Count());
            var moved = new List<int>();
            for (int i = 0; i < now.Count; i++)
            {
                var r = now[i];
                if (r.Label != label) continue;
                // Each unchanged sig cancels one earlier occurrence. Before [a,b,b] with oldSig b,
                // now [a,c,b]: c is the one moved row, b is left once, result 1.
                if (gone.TryGetValue(r.Sig, out var n) && n > 0) gone[r.Sig] = n - 1;
                else moved.Add(i);
            }
            var left = gone.Where(kv => kv.Value > 0).ToList();
            if (moved.Count != 1 || left.Count != 1 || left[0].Key != oldSig || left[0].Value != 1) return -1;
            var r2 = now[moved[0]];
            // The replacement must also be shown and kept.
            return r2.Shows && r2.Kept ? moved[0] : -1;
        }
    }
}
