namespace FmLlm;

/// <summary>Decides when a signature must be recomputed. A forced request always runs the
/// full scan. Otherwise the cached signature is kept while the form is unchanged, unless a
/// periodic check or a noted mismatch asks again. A cheap fingerprint then gates the full
/// scan, and a backstop forces one after Backstop unchanged passes.</summary>
internal sealed class HookScanCore
{
    public const string LoanSig = "";
    /// <summary>
    /// The 64-bit FNV-1a offset basis, the usual starting value for Mix.
    /// </summary>
    public const ulong Seed0 = 14695981039346656037UL;

    public enum How
    {
        Forced,
        Cached,
        Unchanged,
        Full,
        Loan,
    }

    public double Interval = 1;
    public int Backstop = 5;

    bool _have;
    long _form;
    string _cheap;
    int _since;
    bool _rescan;
    string _sig = "";
    /// <summary>
    /// Negative infinity makes the first Due() true whatever the clock reads.
    /// </summary>
    double _next = double.NegativeInfinity;

    public bool Due(double now) => now >= _next;

    public void Passed(double now) => _next = now + Interval;

    public void Forget()
    {
        _have = false;
        _cheap = null;
        _sig = "";
    }

    /// <summary>The stored signature no longer matches what was found: the next pass
    /// recomputes the fingerprint.</summary>
    public void Mismatch()
    {
        // With no stored signature there is nothing to invalidate, so this does nothing.
        if (_sig.Length > 0)
        {
            _cheap = null;
            _rescan = true;
        }
    }

    public void Seed(long form, string cheap, string sig, double now)
    {
        // An empty signature counts as having none, so the next Sig() treats the form as changed
        // and scans.
        _have = sig.Length > 0;
        _form = form;
        _cheap = cheap;
        _sig = sig;
        _since = 0;
        _next = now + Interval;
    }

    public string Sig(long form, bool forced, bool periodic, System.Func<string> cheap, System.Func<bool> isLoan, System.Func<string> full, out How how)
    {
        if (forced)
        {
            string s = full() ?? "";
            _have = s.Length > 0;
            _form = form;
            _sig = s;
            _cheap = null;
            _since = 0;
            _rescan = false;
            how = How.Forced;
            return s;
        }
        bool changed = !_have || form != _form;
        if (!changed && !periodic && !_rescan)
        {
            how = How.Cached;
            return _sig;
        }
        string fingerprint = cheap();
        bool run;
        // A matching fingerprint skips the full scan only while the form is unchanged, and null on
        // either side always scans. With Backstop 5, the fifth matching pass in a row runs the
        // full scan anyway.
        if (!changed && fingerprint != null && _cheap != null && fingerprint == _cheap)
            run = ++_since >= Backstop;
        else
            run = true;
        if (!run)
        {
            how = How.Unchanged;
            return _sig;
        }
        _form = form;
        _cheap = fingerprint;
        _since = 0;
        _rescan = false;
        // A loan counts as having a signature, so later passes with the same form return the
        // cached empty string instead of rescanning.
        if (isLoan())
        {
            _sig = "";
            _have = true;
            how = How.Loan;
            return "";
        }
        string result = full() ?? "";
        _sig = result;
        _have = result.Length > 0;
        // An empty result drops the fingerprint so the next uncached pass cannot skip the scan.
        if (!_have) _cheap = null;
        how = How.Full;
        return result;
    }

    /// <summary>FNV-1a over the string's characters, followed by a separator.</summary>
    public static ulong Mix(ulong h, string s)
    {
        if (s != null)
        {
            foreach (char c in s)
            {
                h ^= c;
                h *= 1099511628211UL;
            }
        }
        // The separator keeps ("ab","c") and ("a","bc") from hashing the same when strings are
        // mixed in sequence.
        h ^= 31UL;
        h *= 1099511628211UL;
        return h;
    }
}
