using System.Collections.Generic;
using System.Threading;

namespace FmLlm;

/// <summary>Watches the shell screens for a save loading, and says what a people-list reader
/// must do about it. The main menu and the load screen stamp the moment a load became
/// pending. The career's first screen afterwards clears that stamp. While the stamp is younger
/// than MenuQuietSeconds, lookups must not rebuild.
///
/// Off-thread readers meet an on-thread writer, so the field is read and written through
/// Volatile.</summary>
internal sealed class LoadWatch
{
    public enum Act
    {
        /// <summary>Not a loading/entry screen: nothing.</summary>
        None,
        /// <summary>A loading screen: reset the generation and treat reads as stale.</summary>
        Stale,
        /// <summary>A career entry screen after a load: reset, and run the start-up build.</summary>
        StaleAndIndex,
        /// <summary>First career screen and nothing is pending: run the start-up build.</summary>
        Index,
    }

    /// <summary>
    /// Stamps are always 0 or more, so -1 can mark "no load pending" and Pending can test &gt;= 0.
    /// </summary>
    const double _unseen = -1; // no load pending
    double _since = _unseen;

    /// <summary>True while a load is pending, i.e. a menu or load screen was seen and the
    /// career has not come back yet.</summary>
    public bool Pending => System.Threading.Volatile.Read(ref _since) >= 0;
    /// <summary>The moment the current wait started; only meaningful while Pending.</summary>
    public double PendingSince => System.Threading.Volatile.Read(ref _since);

    /// <summary>One screen activation. neverIndexed: whether the start-up build has never
    /// run.</summary>
    public Act Screen(string id, double now, bool neverIndexed)
    {
        // A later menu or load screen restamps, so the quiet time counts from the latest one. In
        // the self-test, a load screen at 30 keeps lookups quiet until 150.
        if (id == "MainMenu" || id == "LoadGameLoadingScreen")
        {
            System.Threading.Volatile.Write(ref _since, now < 0 ? 0 : now); // a clock that has not started reads as 0: this is not the same as "none"
            return Act.Stale;
        }
        if (id == "PortalScreen" || id == "OverviewTitleBar")
        {
            // Clearing the stamp here makes a second career panel of the same load return None, so
            // the build is asked for once per load.
            if (Pending) { System.Threading.Volatile.Write(ref _since, _unseen); return Act.StaleAndIndex; }
            // With no load pending, only a career screen seen before any build asks for one.
            if (neverIndexed) return Act.Index;
        }
        return Act.None;
    }

    /// <summary>How long a load must have been pending before a lookup may rebuild the table
    /// anyway, so that a lookup can still answer if the career never comes back.</summary>
    public const double MenuQuietSeconds = 120;
    /// <summary>The settle delay before the start-up build begins.</summary>
    public const double AutoDelaySeconds = 2;

    /// <summary>A forced rebuild may run when no load is pending, or it has been pending for
    /// MenuQuietSeconds.</summary>
    public bool LookupMayRebuild(double now)
    {
        double s = System.Threading.Volatile.Read(ref _since);
        // Stamped at 30, a lookup at 149 stays quiet and one at 150 may rebuild, even if the
        // career never comes back.
        return s < 0 || now - s >= MenuQuietSeconds;
    }

    /// <summary>True while readers must stay away from game memory.</summary>
    public bool QuietNow(double now) => !LookupMayRebuild(now);

    /// <summary>The start-up build begins only while its generation is still the asked one,
    /// has not been started, nothing is indexing or loading, and its due time has come.</summary>
    public static bool AutoStart(int want, int gen, int genStarted, bool indexing, bool loadPending, double now, double dueAt) =>
        want >= 0 && want == gen && genStarted != gen && !indexing && !loadPending && now >= dueAt;

    /// <summary>
    /// Returns the names of failed checks; an empty list means all passed.
    /// </summary>
    internal static List<string> SelfTest()
    {
        var bad = new List<string>();
        void Chk(bool ok, string what) { if (!ok) bad.Add(what); }
        var w = new LoadWatch();
        Chk(!w.Pending && w.PendingSince < 0 && w.LookupMayRebuild(0) && !w.QuietNow(0), "at start: not pending");
        Chk(w.Screen("PortalScreen", 1, true) == Act.Index, "first career screen, menu never seen, never indexed: build");
        Chk(w.Screen("PortalScreen", 2, false) == Act.None, "first career screen again, already indexed: nothing");
        Chk(w.Screen("MainMenu", 10, false) == Act.Stale && w.Pending && w.PendingSince == 10, "main menu: stale, pending");
        Chk(!w.LookupMayRebuild(20) && w.QuietNow(20), "menu up 10 s: a lookup doesn't rebuild (quiet)");
        Chk(w.Screen("LoadGameLoadingScreen", 30, false) == Act.Stale && w.PendingSince == 30, "load screen: stale again, the quiet time counts from it");
        Chk(!w.LookupMayRebuild(149) && w.LookupMayRebuild(150), "quiet for 120 s after the load screen, then lookups may rebuild (safety valve)");
        Chk(w.Screen("LoadingScreen", 31, false) == Act.None && w.Pending, "other loading screens: nothing");
        Chk(w.Screen("OverviewTitleBar", 40, false) == Act.StaleAndIndex && !w.Pending && w.PendingSince < 0, "career's first screen after a load: stale and build");
        Chk(w.Screen("PortalScreen", 40.1, false) == Act.None, "its second panel in the same load: once only");
        Chk(w.LookupMayRebuild(41), "in the career: lookups rebuild as before");

        var w2 = new LoadWatch();
        w2.Screen("MainMenu", 0, true);
        Chk(w2.Pending && w2.PendingSince == 0, "pending since 0 (the clock's start) is pending");
        Chk(!w2.LookupMayRebuild(60) && w2.LookupMayRebuild(121) && !w2.QuietNow(121), "never left the pending state: lookups may rebuild after 120 s");

        // The first case passes; each later one changes a single condition from it.
        Chk(AutoStart(5, 5, 4, false, false, 12, 12), "asked for this generation, nothing started, due: start");
        Chk(!AutoStart(5, 5, 4, false, false, 11.9, 12), "not due yet");
        Chk(!AutoStart(5, 5, 4, true, false, 13, 12), "an older build still running: wait");
        Chk(!AutoStart(5, 5, 5, false, false, 13, 12), "a lookup already started this generation's: enough");
        Chk(!AutoStart(5, 6, 4, false, false, 13, 12), "the generation moved on (menu again): wait for the next load");
        Chk(!AutoStart(5, 5, 4, false, true, 13, 12), "the menu is up again: wait");
        Chk(!AutoStart(-1, 5, 4, false, false, 13, 12), "nothing asked");
        return bad;
    }
}
