using System.Text.Json;

namespace FmLlm;

// Who the contact picker may offer: the own club's people, scanned on a background thread and
// cached against the game generation and manager epoch, plus the talked-to contacts and names
// pushed in as JSON.
internal static class ContactsData {
    /// <summary>
    /// Gate guards every static below. GameData is read outside it where possible, since its
    /// readers may take locks of their own.
    /// </summary>
    static readonly object Gate = new();

    static int _gen = -1;                    // the generation the cache below belongs to
    static int _epoch = -1;                  // the manager epoch it belongs to
    static int _talkedEpoch = -1;
    static int _namesEpoch = -1;
    static List<OwnPerson> _own = new();
    static string _state = "idle";           // idle | scanning | ready | stale | a scan result | error: ...
    static DateTime _retryAt = DateTime.MinValue;

    // The office: the talked-to contacts, pushed over. Held in memory against the generation,
    // like the picker cache.
    static List<TalkedPerson> _talked = new();
    static int _talkedGen = -1;
    static string _career = "";

    // Names from the last push, held as a whole against the generation.
    static Dictionary<uint, ContactName> _names = new();
    static int _namesGen = -1;
    static string _loanDate = "";   // the loan date from the last push; "" when no name carries a loan mark

    static int _version;             // bumped on every state change the mod cares about
    internal static int Version { get { lock (Gate) return _version; } }
    internal static string State { get { lock (Gate) return _state; } }

    // The own-club picker. A cached value is only ever served for the key it was built under.
    internal static List<OwnPerson> Own() {
        // Held compares the key a cache was built under with the current one. On a mismatch the
        // caller gets a fresh empty list and never the old cache. The cached lists are only ever
        // replaced whole, never changed in place.
        lock (Gate) return ContactsCore.Held(_gen, _epoch, GameData.Generation, GameData.ManagerEpoch) ? _own : new();
    }
    // The last push carried no loadGeneration — an older service.
    internal static bool OldServicePush { get { lock (Gate) return _oldPush; } }
    internal static List<TalkedPerson> Talked() {
        lock (Gate) return ContactsCore.Held(_talkedGen, _talkedEpoch, GameData.Generation, GameData.ManagerEpoch) ? _talked : new();
    }
    internal static IReadOnlyDictionary<uint, ContactName> Names() {
        lock (Gate) return ContactsCore.Held(_namesGen, _namesEpoch, GameData.Generation, GameData.ManagerEpoch) ? _names : new Dictionary<uint, ContactName>();
    }
    // The loan label for a person.
    internal static string LoanOf(uint uid) => ContactsCore.LoanMark(Names(), uid);

    internal static void Request(bool force = false) {
        int gen = GameData.Generation;   // read outside the lock — the reader may itself take one
        int epoch = GameData.ManagerEpoch;
        lock (Gate) {
            // A new generation or manager epoch drops the picker, clears any back-off and bumps
            // the version, so watchers redraw with an empty list.
            if (gen != _gen || epoch != _epoch) {
                _gen = gen; _epoch = epoch;
                _own = new(); _state = "idle"; _retryAt = DateTime.MinValue; _version++;
            } else if (force && _state != "scanning") {
                // force bypasses the retry back-off, never the scanning guard.
                _state = "idle"; _retryAt = DateTime.MinValue;
            }
            if (_state == "ready" || _state == "scanning") return;   // stale does not short-circuit
            if (DateTime.UtcNow < _retryAt) return;
        }
        // The game is not ready yet, so the state is left as it is and the next Request tries
        // again.
        if (!GameData.Ready) return;
        // The index is not ready for contacts yet: mark stale and look again shortly.
        if (!GameData.IndexReadyForContacts()) {
            lock (Gate) { _state = "stale"; _retryAt = DateTime.UtcNow.AddSeconds(3); }
            return;
        }
        // The state is set to "scanning" before the thread starts, so a Request arriving meanwhile
        // returns at the guard above.
        lock (Gate) { _state = "scanning"; _scans++; }
        var t = new Thread(() => Scan(gen, epoch)) { IsBackground = true, Name = "FmLlmContacts", Priority = ThreadPriority.BelowNormal };
        try {
            t.Start();
        } catch (Exception e) {
            // If Start throws, the state leaves "scanning" so a scan can be tried again after 30
            // s.
            lock (Gate) { _state = "error: " + e.Message; _retryAt = DateTime.UtcNow.AddSeconds(30); }
        }
    }

    static void Scan(int gen, int epoch) {
        var own = new List<OwnPerson>();
        string result;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try { result = GameData.ScanOwn(gen, own); }
        catch (Exception e) { result = "error: " + e.Message; }
        lock (Gate) {
            // Both the key the cache was reset to and the live key must still equal the scan's
            // key; either alone can move.
            if (gen != _gen || gen != GameData.Generation || epoch != _epoch || epoch != GameData.ManagerEpoch) {
                // The key moved during the scan: drop the result. Only the scanner itself turns
                // "scanning" back.
                if (_state == "scanning") _state = "idle";
                return;
            }
            if (result == "ok") { _own = own; _state = "ready"; _version++; }
            else { _state = result; _retryAt = DateTime.UtcNow.AddSeconds(result == "manager_unknown" ? 10 : 5); if (result.StartsWith("error")) _retryAt = DateTime.UtcNow.AddSeconds(30); }
        }
        Plugin.L.LogInfo($"Contacts: scan of generation {gen}: {result}{(result == "ok" ? $", {own.Count} people" : "")} in {sw.ElapsedMilliseconds} ms");
    }

    // —— the office (talked-to contacts) —————————————————————————————————————————————
    static bool _oldPush;

    internal static Dictionary<string, object> SetTalked(string json) {
        var people = ContactsCore.ParseTalked(json, out var career, out var loadGen);
        if (people is null) return new() { ["error"] = "not the contacts JSON" };
        var dropped = ContactsCore.AcceptPush(
            career, loadGen, GameData.Generation, GameData.HumanUid, ContactsCore.ParseHuman(json));
        if (dropped is not null) {
            // No loadGeneration at all — an older service. Remember that it is there.
            if (dropped == "no loadGeneration in the push (an older service)")
                lock (Gate) if (!_oldPush) { _oldPush = true; _version++; }
            // The reason is logged only when it changes, so a run of identical drops writes one
            // line.
            if (dropped != _lastDrop) Plugin.L.LogInfo("Contacts: push dropped: " + dropped);
            _lastDrop = dropped;
            return new() { ["error"] = "dropped: " + dropped };
        }
        _lastDrop = "";
        // An accepted push clears the older-service mark.
        lock (Gate) _oldPush = false;
        var names = ContactsCore.ParseNames(json);
        lock (Gate) {
            // This is keyed to the push's loadGeneration when it carries one, otherwise to the
            // current generation. The epoch is always the current one.
            _talked = people; _talkedGen = loadGen ?? GameData.Generation; _talkedEpoch = GameData.ManagerEpoch;
            _career = career; _pushes++; _version++;
            // A push without names keeps the previous names and loan date.
            if (names != null) {
                _names = names; _namesGen = loadGen ?? GameData.Generation; _namesEpoch = GameData.ManagerEpoch;
                // Only read once a loan mark exists at all.
                _loanDate = ContactsCore.LoanMarks(names) > 0 ? ContactsCore.ParseLoanDate(json) : "";
            }
        }
        // "names" is -1 when the push carried none.
        return new() { ["people"] = people.Count, ["career"] = career, ["names"] = names?.Count ?? -1 };
    }
    static string _lastDrop = "";

    internal static Dictionary<string, object> OwnJson(bool force) {
        Request(force);
        string state; List<OwnPerson> snap; int gen;
        // The fields are snapshotted under the lock after Request, so state and people agree.
        // People are listed only when ready; otherwise the list is empty and pending is true.
        lock (Gate) { state = _state; snap = _own; gen = _gen; }
        bool ready = state == "ready";
        // stale: the index was not ready for contacts yet.
        return new() { ["generation"] = gen, ["state"] = state, ["stale"] = state == "stale",
            ["pending"] = !ready, ["people"] = ready ? snap.Select(o => new Dictionary<string, object> {
                ["uid"] = o.Uid, ["name"] = o.Name, ["kind"] = o.Kind, ["role"] = o.Role }).ToList() : new List<Dictionary<string, object>>() };
    }

    internal static Dictionary<string, object> StateJson() {
        // Counts are raw and not checked against the current key. Only loanMarks is gated by Held.
        lock (Gate) return new() { ["state"] = _state, ["own"] = _own.Count, ["scans"] = _scans,
            ["talked"] = _talked.Count, ["talkedGeneration"] = _talkedGen, ["names"] = _names.Count,
            ["namesGeneration"] = _namesGen, ["generation"] = _gen, ["managerEpoch"] = _epoch,
            ["career"] = _career, ["pushes"] = _pushes, ["version"] = _version,
            ["loanMarks"] = ContactsCore.Held(_namesGen, _namesEpoch, GameData.Generation, GameData.ManagerEpoch) ? ContactsCore.LoanMarks(_names) : 0,
            ["loanDate"] = _loanDate };
    }
    static int _scans;
    static int _pushes;
}
