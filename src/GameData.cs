/*
 * Locates the game plugin module, checks the player, contract and staff class layouts by their
 * RTTI names, and then reads player and staff records straight from process memory through
 * operating-system copies that fail soft. A background build fills uid-keyed dictionaries under
 * Gate. Every reader goes through TryEntry or StaffPerson, which check the index generation and
 * the object's vtables, uid and index before any field is used. A generation counter, bumped when
 * NoteScreen reports a screen, retires the index of a previous save, and AutoIndexTick starts the
 * rebuild once the load watch reports quiet. The bound human manager record (_manager) is found as
 * a side effect of relationship scans and drives the works-for-manager answers and the checked
 * writes in Poke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using BepInEx.Core.Logging.Interpolation;
using UnityEngine;


namespace FmLlm;

/// <summary>
/// Reads ACTUAL_PLAYER objects from the game's memory. Each class's vtable is
/// located by its MSVC RTTI name; if the layout does not match, GameData.Init
/// does not enable itself and nothing is read from game memory. If an object's
/// identity no longer checks out at read time, the read is refused and the
/// index is rebuilt in the background.
/// </summary>
internal static partial class GameData
{
    // MSVC RTTI type names (decorated) of the player classes
    const string RT_PLAYER = ".?AVACTUAL_PLAYER@db@@";
    /// <summary>
    /// Init passes all five names to NativeScan.Vtables and keeps a vtable only when exactly one
    /// distinct one sits at the expected offset inside the object.
    /// </summary>
    const string RT_PNP = ".?AVACTUAL_PLAYER_AND_NON_PLAYER@db@@";
    const string RT_CONTRACT = ".?AVFULL_CONTRACT@db@@";
    const string RT_GAME_PLAYER = ".?AVGAME_ACTUAL_PLAYER@@";
    const string RT_NON_PLAYER = ".?AVACTUAL_NON_PLAYER@db@@";

    // offsets of the two vtables inside an ACTUAL_NON_PLAYER object (person, second)
    const uint NP_PERSON_OFF = 0x100;
    /// <summary>
    /// The second vtable lies 0x128 − 0x100 = 0x28 bytes after the person part, which is why
    /// StaffPerson reads it at obj + 0x28.
    /// </summary>
    const uint NP_SECOND_OFF = 0x128;

    /// <summary>
    /// These vtable fields hold offsets from the module base, not addresses; every comparison adds
    /// _gp first, and 0 means not found.
    /// </summary>
    static long VT_PLAYER;
    static long VT_PLAYER_PERSON;
    static long VT_PNP;
    static long VT_PNP_PERSON;
    static long VT_FULL_CONTRACT;
    /// <summary>
    /// Same convention as the fields above: an offset from _gp, exposed for other parts of the
    /// add-on.
    /// </summary>
    internal static long VtGamePlayer;
    internal static string GameVersion = "";

    /// <summary>
    /// Stays 0 when the staff lookup fails. StaffPerson then answers 0 for every pure staff uid,
    /// while player reads keep working.
    /// </summary>
    static long VT_NP_PERSON;   // person subobject of a non-player (0 = not available in this build)
    static long VT_NP_SECOND;
    internal static string StaffLayout = "not looked up";

    // record offsets relative to the ACTUAL_PLAYER object start
    const int O_POS = 0x150;     // position grades, in the order of Positions
    /// <summary>
    /// Fifteen position grades start at 0x150 and end at 0x15E, so the 54 attribute bytes follow
    /// directly, from 0x15F through 0x194.
    /// </summary>
    const int O_ATTR = 0x15F;    // attributes, in the order of Attrs
    const int O_HEIGHT = 0x22E;
    const int O_SHARP = 0x258;
    const int O_FIT = 0x25C;
    const int O_REP_CUR = 0x25E;   // current reputation
    const int O_REP_WORLD = 0x260; // world reputation
    const int O_CA = 0x264;
    const int O_PA = 0x266;
    /// <summary>
    /// Player also reads the byte after this one as morale_aux. Both lie inside the 0x2A0-byte
    /// record read by TryEntry.
    /// </summary>
    const int O_MORALE = 0x26C;

    // ACTUAL_PLAYER subobject offsets
    const int P_UID = 0x0C;
    /// <summary>
    /// Each name field holds a pointer to a pointer to a length-prefixed string, hence the double
    /// U64 before every LStr call.
    /// </summary>
    const int P_FIRST = 0x50;        // first name
    const int P_SECOND = 0x58;       // last name
    const int P_COMMON = 0x60;       // known as
    const int P_PERSONALITY = 0x70;  // 8 bytes, in the order of Personality
    /// <summary>
    /// The field holds a pointer to a begin/end pair of a vector of 16-byte entries;
    /// ManagerRelation and Relations walk it.
    /// </summary>
    const int P_RELATIONS = 0x78;    // +0: entry array begin, +8: entry array end
    const int P_DOB = 0x88;          // date of birth (see Date16)
    const int P_CONTRACT = 0xA8;     // pointer to the contract object

    // FULL_CONTRACT
    const int K_WAGE = 0x20;       // weekly basic salary in GBP (signed 32-bit)
    const int K_JOB = 0x26;        // job
    const int K_START = 0x44;      // contract start date
    const int K_END = 0x48;        // contract expiry date
    const int K_JOINED = 0x4C;     // date joined

    const int MaxCandidates = 2000000;

    /// <summary>
    /// Set once by Init. Since Init returns early when it is non-zero, the layout lookup runs only
    /// once per process.
    /// </summary>
    static long _gp;                 // game_plugin.dll base, 0 when not loaded yet
    static string _disabled;         // reason when the layout assertion failed
    /// <summary>
    /// Reads the flag with Volatile so the game thread sees the background builder's reset without
    /// a lock.
    /// </summary>
    static bool _indexing => Volatile.Read(ref _indexingFlag) != 0; // a rebuild is running
    static int _indexingFlag; // 1 while a rebuild is being built
    /// <summary>
    /// Compared with _indexGen everywhere: any difference makes IndexFresh refuse lookups until a
    /// build for the current generation finishes.
    /// </summary>
    static int _gen; // bumped whenever the player objects may belong to another save
    static int _indexGen; // generation the current index was built for
    internal static long Base => _gp;
    internal static int Generation => Volatile.Read(ref _gen);
    internal static bool LoadPending => _watch.Pending;
    /// <summary>
    /// False while a build runs, even if the finished index would match, so callers can tell "being
    /// replaced" from "current".
    /// </summary>
    internal static bool IndexCurrent => _indexGen == _gen && !_indexing;
    /// <summary>
    /// The index belongs to a previous generation and the load watch reports
    /// the game as quiet now.
    /// </summary>
    internal static bool QuietForLoad => _indexGen != _gen && _watch.QuietNow(NowS);
    static double NowS => Mono.Elapsed.TotalSeconds; // monotonic, so the two-second pause survives a system clock change

    /// <summary>
    /// Gives the object and person-subobject addresses for a uid after a light identity check (no
    /// record bytes are read). Both outputs stay 0 on failure.
    /// </summary>
    internal static bool PlayerAddrs(uint uid, out long obj, out long person)
    {
        obj = person = 0;
        if (!TryEntry(uid, -1, false, out var e, out _, out _)) return false;
        obj = e.obj;
        // A plain ACTUAL_PLAYER has its person subobject at +0x288, a player-and-non-player at
        // +0x380; the same choice recurs in every reader below.
        person = e.obj + (e.vt == _gp + VT_PLAYER ? 0x288 : 0x380); // A.person / PNP.person
        return true; // the identity was just checked by TryEntry
    }
    /// <summary>
    /// Read only by ContractTeams and FirstTeamPtr; the first-team pointer is what decides whether
    /// two people share a club.
    /// </summary>
    const int K_TEAM = 0x10;       // contract team pointer
    const int K_FIRST_TEAM = 0x18; // contract first-team pointer

    /// <summary>
    /// Bookkeeping for the automatic build: the due time on the monotonic clock, how many were
    /// started, and frame-time figures gathered in AutoIndexTick while a build runs.
    /// </summary>
    static double _autoDue;
    static int _autoBuilds;
    static int _buildFrames;
    static float _buildFrameMaxMs;
    static float _buildFrameSumMs;
    /// <summary>
    /// The bound human manager's record. It is set by ManagerRelation and cleared on a new
    /// generation or a manager change; 0 means not found yet.
    /// </summary>
    static long _manager;
    /// <summary>
    /// 0 means no human manager has been declared through SetHuman. Several answers then become
    /// null instead of false.
    /// </summary>
    internal static uint HumanUid;

    /// <summary>
    /// All reads and writes target this same process, so ReadProcessMemory acts as a copy that
    /// returns failure instead of faulting on unmapped memory.
    /// </summary>
    [DllImport("kernel32.dll")] static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll")] static extern bool ReadProcessMemory(nint h, nint addr, byte[] buf, nint size, out nint read);
    [DllImport("kernel32.dll")] static extern nint VirtualQuery(nint addr, out MBI mbi, nint len);
    [DllImport("kernel32.dll")] static extern bool WriteProcessMemory(nint h, nint addr, byte[] buf, nint size, out nint written);
    [DllImport("kernel32.dll", EntryPoint = "ReadProcessMemory")] static extern bool ReadProcessMemoryPtr(nint h, nint addr, nint buf, nint size, out nint read);

    /// <summary>
    /// Laid out as the 64-bit Windows MEMORY_BASIC_INFORMATION structure that VirtualQuery fills.
    /// </summary>
    struct MBI
    {
        public nint BaseAddress;
        public nint AllocationBase;
        public uint AllocationProtect;
        public ushort PartitionId;
        public nint RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }

    /// <summary>
    /// A pseudo-handle for the current process, so it needs no closing.
    /// </summary>
    static readonly nint Self = GetCurrentProcess(); // this process, for the guarded reads below

    /// <summary>
    /// Copy up to <paramref name="n"/> bytes from the game. The copy is done by
    /// the operating system, which fails soft on a range that is not readable;
    /// an unreadable address gives an empty array.
    /// </summary>
    public static byte[] Read(long addr, int n)
    {
        // Addresses below 64 KB are never mapped on Windows, so they are treated as null pointers
        // without a system call.
        if (addr < 0x10000) return Array.Empty<byte>();
        var buf = new byte[n];
        if (!ReadProcessMemory(Self, (nint)addr, buf, (nint)n, out var got)) return Array.Empty<byte>();
        // A partial copy is cut to the bytes actually read, so callers must check Length before
        // indexing, as every caller here does.
        if ((long)got < n) Array.Resize(ref buf, (int)(long)got);
        // Only reads longer than one word are scrubbed. U64 uses exactly 8 bytes, so every vtable
        // check in this class sees the real pointer.
        if (n > 8) ScrubVtables(buf); // a whole-record read: replace the identifying vtable words with zero
        return buf;
    }

    /// <summary>
    /// Inside a word-aligned read, every word equal to one of the identifying
    /// vtable pointers is replaced with zero. Reads of 8 bytes (U64) are left as they are.
    /// </summary>
    static void ScrubVtables(byte[] b)
    {
        // The three words are copied into locals once, so a concurrent Init cannot change them
        // halfway through the loop.
        var a = _scrubA; var c = _scrubB; var d = _scrubC;
        if (a == 0 && c == 0 && d == 0) return; // the assertion has not been run
        // Only whole 8-byte words from offset 0 are examined; a trailing partial word is left
        // alone. For a 0x2A0-byte record that is 84 words.
        for (int o = 0; o + 8 <= b.Length; o += 8)
        {
            var w = BitConverter.ToInt64(b, o);
            // Only the two player object vtables and the staff person vtable are scrubbed. Player
            // person-subobject vtables survive, which is why IsPlayerPerson's 16-byte read can
            // still compare them.
            if (w != 0 && (w == a || w == c || w == d)) Array.Clear(b, o, 8);
        }
    }
    // the three vtable words placed over read bytes; set only by Init once the assertion has passed
    static long _scrubA, _scrubB, _scrubC;

    /// <summary>u64 at a, 0 if not readable.</summary>
    public static long U64(long a)
    {
        var b = Read(a, 8);
        // A short or failed read yields 0, which every caller treats as a null pointer or a
        // missing vtable.
        return b.Length == 8 ? BitConverter.ToInt64(b, 0) : 0;
    }

    /// <summary>ACTUAL_PLAYER* for an ACTUAL_PLAYER or ACTUAL_PLAYER_AND_NON_PLAYER object, 0 if it is another class.</summary>
    internal static long PersonSubobject(long obj)
    {
        // Returns 0 before Init has found the module or the player vtable, so nothing is compared
        // against a meaningless base.
        if (_gp == 0 || obj < 0x10000 || VT_PLAYER == 0) return 0;
        var vt = U64(obj) - _gp;
        if (vt == VT_PLAYER) return obj + 0x288;
        if (vt == VT_PNP) return obj + 0x380;
        // Lets callers pass either the object start or an already-adjusted person pointer and get
        // the same answer.
        if (vt == VT_PLAYER_PERSON || vt == VT_PNP_PERSON) return obj; // already an ACTUAL_PLAYER subobject pointer
        return 0;
    }

    /// <summary>Reads the 16 bytes at an ACTUAL_PLAYER* and checks its vtable and uid.</summary>
    public static bool IsPlayerPerson(long person, uint uid)
    {
        // The uid sits at +0x0C within the 16 bytes, right after the 8-byte vtable and the 4-byte
        // index at +8.
        if (!Ready || person < 0x10000) return false;
        var b = Read(person, 0x10); // vtable + uid
        if (b.Length < 0x10) return false;
        var vt = BitConverter.ToInt64(b, 0);
        return (vt == _gp + VT_PLAYER_PERSON || vt == _gp + VT_PNP_PERSON) && BitConverter.ToUInt32(b, P_UID) == uid;
    }

    // Length-prefixed string: a 32-bit length, then the UTF-8 characters.
    static string LStr(long a)
    {
        // Lengths outside 1..200 are taken as a stray pointer and give an empty string rather than
        // a large read.
        var b = Read(a, 4);
        if (b.Length < 4) return "";
        int len = BitConverter.ToInt32(b, 0);
        if (len <= 0 || len > 200) return "";
        var c = Read(a + 4, len);
        return Encoding.UTF8.GetString(c);
    }

    /// <summary>
    /// RTTI type name of a vtable at vt (vt[-1] is the RTTI pointer, the decorated
    /// name is at TypeDescriptor+0x10; the descriptor is an offset from the module base).
    /// </summary>
    static string RttiName(long vt)
    {
        // vt − 8 holds the complete-object-locator pointer; its 32-bit field at +0x0C is the type
        // descriptor's offset from the module base, and the decorated name starts 0x10 into the
        // descriptor.
        var b = Read(U64(vt - 8) + 0x0C, 4);
        if (b.Length < 4) return "";
        var n = Read(_gp + BitConverter.ToUInt32(b, 0) + 0x10, 0x60);
        // The name is cut at the first NUL within 0x60 bytes; a longer or unterminated name is
        // returned as read.
        int e = Array.IndexOf(n, (byte)0);
        return Encoding.ASCII.GetString(n, 0, e < 0 ? n.Length : e);
    }

    /// <summary>
    /// Finds the game plugin module, resolves and verifies every class vtable, and records either a
    /// reason in _disabled or success. The result is cached: later calls only repeat the stored
    /// outcome.
    /// </summary>
    public static string Init()
    {
        // After the first successful module lookup this returns at once, so AutoIndexTick can call
        // Init every time without a second scan.
        if (_gp != 0) return _disabled ?? "ok";
        foreach (ProcessModule m in Process.GetCurrentProcess().Modules)
        {
            if (m.ModuleName.Equals("game_plugin.dll", StringComparison.OrdinalIgnoreCase))
            {
                var gp = m.BaseAddress;
                _gp = gp.ToInt64();
            }
        }
        // Nothing is cached here, so a later call tries again once the module has loaded.
        if (_gp == 0) return "game_plugin.dll not loaded yet";
        // The version string goes only into logs and Status; a failure to read it must not stop
        // the layout lookup.
        try
        {
            foreach (ProcessModule m in Process.GetCurrentProcess().Modules)
                if (m.ModuleName.Equals("game_plugin.dll", StringComparison.OrdinalIgnoreCase))
                    GameVersion = m.FileVersionInfo.FileVersion + " / " + new FileInfo(m.FileName).Length;
        }
        catch { }

        // Map each class vtable by its own RTTI name instead of taking RVA literals
        // on trust, and check that every one resolves back to the expected name.
        var sw = Stopwatch.StartNew();
        Dictionary<string, List<(long vt, uint off)>> vts;
        // A scan failure disables all game-data reads. _gp stays set, so later Init calls return
        // this same reason.
        try { vts = NativeScan.Vtables(_gp, RT_PLAYER, RT_PNP, RT_CONTRACT, RT_GAME_PLAYER, RT_NON_PLAYER); }
        catch (Exception e) { _disabled = "game data layout lookup failed: " + e.Message; Plugin.L.LogWarning("GameData: " + _disabled); return _disabled; }
        // Takes the single distinct vtable found at the given offset. Zero or several candidates
        // record the first failure in _disabled, and 0 is returned so the field stays unusable.
        long One(string name, uint off)
        {
            var v = vts[name].Where(t => t.off == off).Select(t => t.vt).Distinct().ToList();
            if (v.Count != 1 && _disabled == null) _disabled = $"{name} +0x{off:X}: {v.Count} vtables";
            return v.Count == 1 ? v[0] : 0;
        }
        // For each class, the vtable at offset 0 identifies the object and the one at 0x288 or
        // 0x380 identifies its person subobject.
        VT_PLAYER = One(RT_PLAYER, 0);
        VT_PLAYER_PERSON = One(RT_PLAYER, 0x288);
        VT_PNP = One(RT_PNP, 0);
        VT_PNP_PERSON = One(RT_PNP, 0x380);
        VT_FULL_CONTRACT = One(RT_CONTRACT, 0);
        VtGamePlayer = One(RT_GAME_PLAYER, 0);
        // A second, independent check: each chosen vtable must lead back through RttiName to the
        // name it was found under. The first mismatch stops the loop.
        if (_disabled == null)
            foreach (var (vt, name) in new[] { (VT_PLAYER, RT_PLAYER), (VT_PLAYER_PERSON, RT_PLAYER), (VT_PNP, RT_PNP),
                (VT_PNP_PERSON, RT_PNP), (VT_FULL_CONTRACT, RT_CONTRACT), (VtGamePlayer, RT_GAME_PLAYER) })
            {
                var got = RttiName(_gp + vt);
                if (got != name) { _disabled = $"layout mismatch at 0x{vt:X}: {got}"; break; }
            }
        if (_disabled != null) _disabled = "game data layout not found (game updated?): " + _disabled;

        // ACTUAL_NON_PLAYER: the vtables at +0x100 and +0x128 (person, second) identify staff objects.
        try
        {
            // Staff lookup is separate and optional: failing it only sets StaffLayout and leaves
            // the player reads enabled.
            var vp = vts[RT_NON_PLAYER].Where(t => t.off == NP_PERSON_OFF).Select(t => t.vt).Distinct().ToList();
            var vpnp = vts[RT_NON_PLAYER].Where(t => t.off == NP_SECOND_OFF).Select(t => t.vt).Distinct().ToList();
            // Both vtables must be unique and name ACTUAL_NON_PLAYER; otherwise VT_NP_PERSON stays
            // 0 and StaffPerson answers 0 for every pure staff uid.
            if (vp.Count == 1 && vpnp.Count == 1 && RttiName(_gp + vp[0]) == RT_NON_PLAYER && RttiName(_gp + vpnp[0]) == RT_NON_PLAYER) { VT_NP_PERSON = vp[0]; VT_NP_SECOND = vpnp[0]; StaffLayout = "ok"; }
            else StaffLayout = $"{RT_NON_PLAYER} +0x{NP_PERSON_OFF:X}/+0x{NP_SECOND_OFF:X}: {vp.Count}/{vpnp.Count} vtables";
        }
        catch (Exception e) { StaffLayout = "lookup failed: " + e.Message; }
        Plugin.L.LogInfo("GameData staff layout: " + StaffLayout + (VT_NP_PERSON != 0 ? $" (person vtable 0x{VT_NP_PERSON:X})" : ""));
        Plugin.L.LogInfo($"GameData ({GameVersion}, {sw.ElapsedMilliseconds} ms): " + (_disabled ?? $"vtables player 0x{VT_PLAYER:X}/0x{VT_PLAYER_PERSON:X} pnp 0x{VT_PNP:X}/0x{VT_PNP_PERSON:X} contract 0x{VT_FULL_CONTRACT:X} game_player 0x{VtGamePlayer:X}"));
        // The scrub words are armed only after every check passed. Before that, ScrubVtables
        // returns at once because all three are 0.
        if (_disabled == null)
        {
            _scrubA = _gp + VT_PLAYER;
            _scrubB = _gp + VT_PNP;
            // 0 when the staff layout was not found, so a zero word is never matched (ScrubVtables
            // skips zero words anyway).
            _scrubC = VT_NP_PERSON != 0 ? _gp + VT_NP_PERSON : 0;
        }
        return _disabled ?? "ok";
    }

    /// <summary>
    /// Player reads are allowed only when the module is known and no layout check failed.
    /// </summary>
    public static bool Ready => _gp != 0 && _disabled == null;

    /// <summary>
    /// Lookups take this lock only for the dictionary access itself; memory reads and identity
    /// checks happen outside it.
    /// </summary>
    static readonly object Gate = new(); // guards the dictionaries; swapped as a whole on rebuild
    /// <summary>
    /// uid → (object start, object vtable). The vtable tells a plain player from a
    /// player-and-non-player and so picks the 0x288 or 0x380 person offset.
    /// </summary>
    static Dictionary<uint, (long obj, long vt)> _byUid = new();
    static Dictionary<long, uint> _uidByAddr = new();
    static Dictionary<int, uint> _uidByPersonIndex = new();
    static Dictionary<uint, int> _idxByUid = new();
    /// <summary>
    /// Uids met more than once during a build, with each copy's object, vtable and index; read by
    /// Duplicates.
    /// </summary>
    static Dictionary<uint, List<(long, long, int)>> _dups = new();
    /// <summary>
    /// Staff entries hold the address of the +0x100 person part, not the object start; StaffPerson
    /// and Mismatch rely on that.
    /// </summary>
    static Dictionary<uint, long> _staffByUid = new();
    static Dictionary<uint, int> _staffIdxByUid = new();
    static Dictionary<uint, List<(long, int)>> _staffDups = new();
    /// <summary>
    /// Rate-limits rebuilds asked for by identity failures; IndexFresh uses key 0 and Mismatch uses
    /// the failing uid.
    /// </summary>
    static readonly IdentityGuard.Limiter Rebuilds = new();

    static readonly LoadWatch _watch = new();
    static readonly Stopwatch Mono = Stopwatch.StartNew();
    /// <summary>
    /// The generation for which an automatic build is wanted; −1 means none is pending.
    /// </summary>
    static int _autoWant = -1;
    static string _autoWhy = "";
    static string _autoNote = "none yet";
    static string _buildFramesNote = "no build measured yet";
    /// <summary>
    /// Starts at MinValue so the first build is never held back by the 30-second throttle.
    /// </summary>
    static DateTime _lastIndex = DateTime.MinValue;

    /// <summary>"building" while the index is being built, then "ready".</summary>
    public static string IndexState { get; private set; } = "not built";
    /// <summary>The generation the index currently being built (or last built) was started under.</summary>
    static int _genStarted = -1;
    /// <summary>
    /// Start the background index build. One build runs at a time; readers keep
    /// the old index until it finishes.
    /// </summary>
    public static void StartIndex(bool force = false, bool ignoreThrottle = false, bool playerAsked = false)
    {
        // Checked again below with a compare-exchange; this cheap read only spares the remaining
        // work when a build is already running.
        if (_indexing || !Ready) return; // one build at a time (readers get the old index until it finishes)
        // Unless the player asked, the load watch can veto a build while a save is still loading.
        if (!playerAsked && !_watch.LookupMayRebuild(NowS)) return;
        // Without force an existing index is kept; force is used whenever the generation changed
        // or an identity check failed.
        if (!force && _byUid.Count > 0) return;
        // Two unforced builds within 30 seconds are refused, but only when an index already
        // exists.
        if (!ignoreThrottle && (DateTime.UtcNow - _lastIndex).TotalSeconds < 30 && _byUid.Count > 0) return;
        // Claims the flag atomically: of two callers that both passed the checks above, only one
        // starts a thread.
        if (Interlocked.CompareExchange(ref _indexingFlag, 1, 0) != 0) return;
        _lastIndex = DateTime.UtcNow; IndexState = "building";
        // The generation is captured before the thread starts, so a save loaded during the build
        // makes that build's result belong to the old generation.
        int genAtStart = _gen;
        _genStarted = genAtStart;
        RebuildsStarted++;
        _buildFrames = 0; _buildFrameMaxMs = 0; _buildFrameSumMs = 0;
        // A background, below-normal thread keeps the game thread responsive and does not keep the
        // process alive at exit.
        var th = new Thread(() => BuildIndex(genAtStart)) { IsBackground = true, Name = "FmLlmIndex", Priority = ThreadPriority.BelowNormal };
        // If the thread cannot start, the flag is released here, since BuildIndex never runs to
        // release it.
        try { th.Start(); } catch (Exception ex) { IndexState = "failed: " + ex.Message; Volatile.Write(ref _indexingFlag, 0); }
    }

    /// <summary>
    /// Accepts a person that has at least one name field pointing through two valid pointers and a
    /// date of birth that Date16 accepts.
    /// </summary>
    static bool LooksLikeRealPerson(long person)
    {
        // Only the pointer chain is checked here, not the string contents, so this stays cheap.
        bool StrOk(int off) { long s = U64(person + off); return s >= 0x10000 && U64(s) >= 0x10000; }
        if (!StrOk(P_FIRST) && !StrOk(P_SECOND) && !StrOk(P_COMMON)) return false; // no name at all
        var dob = Date16(Read(person + P_DOB, 4), 0); return dob.Length > 0; // and a valid date of birth
    }

    /// <summary>
    /// Scores 0..3: 2 for a contract whose vtable matches, 1 for any non-empty name. A contracted,
    /// named person scores 3.
    /// </summary>
    static int PersonScore(long person)
    {
        int s = 0;
        var c = U64(person + P_CONTRACT);
        if (c != 0 && U64(c) == _gp + VT_FULL_CONTRACT) s += 2; // a contract counts more than a name
        if (LStr(U64(U64(person + P_FIRST))).Length + LStr(U64(U64(person + P_SECOND))).Length + LStr(U64(U64(person + P_COMMON))).Length > 0) s += 1;
        return s;
    }

    // VirtualQuery answers: only committed, private, plain read-write memory is walked (the game's heap)
    const uint MEM_COMMIT = 0x1000, MEM_PRIVATE = 0x20000, PAGE_READWRITE = 0x04;
    const int ScanChunk = 0x100000;

    /// <summary>
    /// The background build. Walks the committed private read-write memory for objects whose first
    /// word is the player or player-and-non-player vtable, and for staff person parts (person vtable
    /// at +0x100 with the second one 0x28 further on), keeps those that look like real people,
    /// settles duplicate uids by PersonScore, and swaps the finished maps in under Gate.
    /// </summary>
    static unsafe void BuildIndex(int genAtStart)
    {
        var sw = Stopwatch.StartNew();
        nint buf = 0;
        try
        {
            long vtA = _gp + VT_PLAYER, vtP = _gp + VT_PNP;
            // staff are looked for only when their layout was found
            bool staff = VT_NP_PERSON != 0 && VT_NP_SECOND != 0;
            long vtS = _gp + VT_NP_PERSON, vtS2 = _gp + VT_NP_SECOND;
            bool Wanted(long v) => v == vtA || v == vtP || (staff && v == vtS);
            // addresses only: a managed list of the vtable words would be met by the next walk
            var found = new List<long>();
            // The chunks are copied into native memory, so the walk never meets its own copies of the
            // vtable words in the managed heap; the buffer's own range is skipped.
            buf = (nint)NativeMemory.Alloc(ScanChunk);
            long bufEnd = buf + ScanChunk;
            int mbiSize = Marshal.SizeOf<MBI>();
            long at = 0x10000;
            bool capped = false;
            while (!capped && VirtualQuery((nint)at, out var mbi, mbiSize) != 0)
            {
                long start = mbi.BaseAddress, end = start + mbi.RegionSize;
                if (end <= at) break;
                if (mbi.State == MEM_COMMIT && mbi.Type == MEM_PRIVATE && mbi.Protect == PAGE_READWRITE)
                    for (long o = start, n; o < end && !capped; o += n)
                    {
                        if (o >= buf && o < bufEnd) { n = bufEnd - o; continue; }
                        n = Math.Min(ScanChunk, end - o);
                        if (o < buf && o + n > buf) n = buf - o;   // stop short of the buffer
                        if (!ReadProcessMemoryPtr(Self, (nint)o, buf, (nint)n, out var got)) continue;
                        long* w = (long*)buf;
                        for (long i = 0, words = (long)got / 8; i < words; i++)
                        {
                            if (!Wanted(w[i])) continue;
                            found.Add(o + 8 * i);
                            if (found.Count >= MaxCandidates) { capped = true; break; }
                        }
                    }
                at = end;
            }
            NativeMemory.Free((void*)buf); buf = 0;

            var byUid = new Dictionary<uint, (long obj, long vt)>();
            var uidByAddr = new Dictionary<long, uint>();
            var uidByPersonIndex = new Dictionary<int, uint>();
            var idxByUid = new Dictionary<uint, int>();
            var dups = new Dictionary<uint, List<(long, long, int)>>();
            var staffByUid = new Dictionary<uint, long>();
            var staffIdxByUid = new Dictionary<uint, int>();
            var staffDups = new Dictionary<uint, List<(long, int)>>();
            var score = new Dictionary<long, int>();
            int Score(long person) => score.TryGetValue(person, out var s) ? s : score[person] = PersonScore(person);
            foreach (var addr in found)
            {
                // The word may have changed since the chunk was copied, so the candidate is read again.
                long vt = U64(addr);
                if (!Wanted(vt)) continue;
                if (vt == vtS)
                {
                    // a staff person part: the second vtable, then the identity block at +8
                    if (U64(addr + (NP_SECOND_OFF - NP_PERSON_OFF)) != vtS2 || !LooksLikeRealPerson(addr)) continue;
                    var sb = Read(addr + 8, 8);
                    if (sb.Length < 8) continue;
                    int sIdx = BitConverter.ToInt32(sb, 0); uint sUid = BitConverter.ToUInt32(sb, 4);
                    if (sUid == 0) continue;
                    if (staffByUid.TryGetValue(sUid, out var had))
                    {
                        if (!staffDups.TryGetValue(sUid, out var sl)) staffDups[sUid] = sl = new List<(long, int)> { (had, staffIdxByUid[sUid]) };
                        sl.Add((addr, sIdx));
                        // the better-scored copy stays; on a tie the first one met
                        if (Score(addr) <= Score(had)) continue;
                        uidByAddr.Remove(had); uidByAddr.Remove(had - NP_PERSON_OFF);
                    }
                    staffByUid[sUid] = addr; staffIdxByUid[sUid] = sIdx;
                    uidByAddr[addr] = sUid; uidByAddr[addr - NP_PERSON_OFF] = sUid;
                    continue;
                }
                // a player object: its person part must carry the matching person vtable
                long person = addr + (vt == vtA ? 0x288 : 0x380);
                if (U64(person) != _gp + (vt == vtA ? VT_PLAYER_PERSON : VT_PNP_PERSON) || !LooksLikeRealPerson(person)) continue;
                var idB = Read(person + 8, 8);
                if (idB.Length < 8) continue;
                int idx = BitConverter.ToInt32(idB, 0); uint uid = BitConverter.ToUInt32(idB, 4);
                if (uid == 0) continue;
                if (byUid.TryGetValue(uid, out var prev))
                {
                    long prevPerson = prev.obj + (prev.vt == vtA ? 0x288 : 0x380);
                    if (!dups.TryGetValue(uid, out var l)) dups[uid] = l = new List<(long, long, int)> { (prev.obj, prev.vt, idxByUid[uid]) };
                    l.Add((addr, vt, idx));
                    if (Score(person) <= Score(prevPerson)) continue;
                    uidByAddr.Remove(prev.obj); uidByAddr.Remove(prevPerson);
                    if (uidByPersonIndex.TryGetValue(idxByUid[uid], out var pu) && pu == uid) uidByPersonIndex.Remove(idxByUid[uid]);
                }
                byUid[uid] = (addr, vt); idxByUid[uid] = idx; uidByPersonIndex[idx] = uid;
                uidByAddr[addr] = uid; uidByAddr[person] = uid;
            }
            // Staff take a person index only where no player holds it, so a player-and-non-player
            // resolves to its player entry.
            foreach (var (sUid, sIdx) in staffIdxByUid) uidByPersonIndex.TryAdd(sIdx, sUid);

            lock (Gate)
            {
                _byUid = byUid; _uidByAddr = uidByAddr; _uidByPersonIndex = uidByPersonIndex; _idxByUid = idxByUid;
                _dups = dups; _staffByUid = staffByUid; _staffIdxByUid = staffIdxByUid; _staffDups = staffDups;
                _indexGen = genAtStart;
            }
            IndexState = "ready";
            Plugin.L.LogInfo($"GameData: index built for generation {genAtStart} in {sw.ElapsedMilliseconds} ms: {byUid.Count} players, {staffByUid.Count} staff, "
                + $"{dups.Count + staffDups.Count} duplicate uids, {found.Count} candidates" + (capped ? $" (stopped at {MaxCandidates})" : ""));
        }
        catch (Exception e)
        {
            IndexState = "failed: " + e.Message;
            Plugin.L.LogWarning("GameData: index build failed: " + e);
        }
        finally
        {
            if (buf != 0) NativeMemory.Free((void*)buf);
            _buildFramesNote = $"{_buildFrames} frames during the last build ({sw.ElapsedMilliseconds} ms): max {_buildFrameMaxMs:F1} ms, mean {(_buildFrames > 0 ? _buildFrameSumMs / _buildFrames : 0):F1} ms";
            Volatile.Write(ref _indexingFlag, 0);
        }
    }

    /// <summary>
    /// Gives exactly one entry per requested index, in request order. An index with no uid, or
    /// whose player fails the identity check, gives a "missing" entry instead.
    /// </summary>
    public static List<Dictionary<string, object>> PlayersByIndex(IEnumerable<int> indices)
    {
        var list = new List<Dictionary<string, object>>();
        foreach (var idx in indices)
        {
            uint uid = UidFromPersonIndex(idx);
            // Passing idx as the expected index makes TryEntry also check that the object still
            // holds that index.
            var p = uid == 0 ? null : Player(uid, idx);
            if (p == null)
            {
                list.Add(new Dictionary<string, object> { ["index"] = idx, ["missing"] = true });
                continue;
            }
            // The common name wins; otherwise first and last names are joined and trimmed, so a
            // player with only a last name gives no leading space.
            var cn = (string)p["common_name"];
            var fn = (string)p["first_name"];
            var ln = (string)p["last_name"];
            list.Add(new Dictionary<string, object>
            {
                ["index"] = idx,
                ["uid"] = uid,
                ["name"] = cn.Length > 0 ? cn : (fn + " " + ln).Trim(),
                ["date_of_birth"] = p["date_of_birth"],
                ["positions"] = p["positions"],
            });
        }
        return list;
    }

    /// <summary>
    /// Bumping the generation makes IndexFresh refuse every lookup from here on. _manager is
    /// cleared because that record may belong to the save just left.
    /// </summary>
    internal static void NoteMainMenu(string why = "main menu")
    {
        Interlocked.Increment(ref _gen);
        _manager = 0;
        Plugin.L.LogInfo($"GameData: {why} (generation {_gen}); the player index of the previous generation is not used any more");
    }

    internal static void NoteScreen(string id)
    {
        // The load watch is told whether no build has ever started in this session and none is
        // running; the action it returns decides whether the generation moves, a build is asked
        // for, or both.
        switch (_watch.Screen(id, NowS, _genStarted == -1 && !_indexing))
        {
            case LoadWatch.Act.Stale:
                NoteMainMenu(id + " shown");
                return;
            case LoadWatch.Act.StaleAndIndex:
                NoteMainMenu(id + " shown after a load");
                RequestAutoIndex(id + " shown after a load");
                return;
            case LoadWatch.Act.Index:
                RequestAutoIndex(id + " shown, no index built yet");
                return;
        }
    }

    /// <summary>
    /// Asks once per generation: a repeated request for the same generation keeps the first due
    /// time and reason.
    /// </summary>
    static void RequestAutoIndex(string why)
    {
        if (_autoWant == _gen) return;
        _autoWant = _gen;
        // Two seconds on the monotonic clock give the game time to finish settling after the
        // screen appears.
        _autoDue = NowS + 2;
        _autoWhy = why;
        Plugin.L.LogInfo($"GameData: {why}: the player index is built in the background in 2 s (generation {_gen})");
    }

    /// <summary>
    /// Called once per frame with the unscaled frame time, in seconds. It records build frame times
    /// and starts a wanted automatic build once the load watch allows it.
    /// </summary>
    internal static void AutoIndexTick(float unscaledDt)
    {
        if (_indexing)
        {
            // For example, a 0.025 s frame adds 25 ms to the sum and raises the maximum if 25 is
            // larger.
            float ms = unscaledDt * 1000f;
            _buildFrames++;
            _buildFrameSumMs += ms;
            if (ms > _buildFrameMaxMs) _buildFrameMaxMs = ms;
        }
        int want = _autoWant;
        if (want < 0) return;
        // A request is dropped when a newer generation has replaced it or a build has already
        // started for the current generation.
        if (want != _gen || _genStarted == _gen) { _autoWant = -1; return; }
        if (!LoadWatch.AutoStart(want, _gen, _genStarted, _indexing, _watch.Pending, NowS, _autoDue)) return;
        _autoWant = -1;
        // Init is cheap after the first success. Calling it here also covers the case where the
        // module loaded after the game started.
        var init = Init();
        if (init != "ok") { _autoNote = _autoWhy + ": game data not readable (" + init + ")"; return; }
        _autoBuilds++;
        // force and ignoreThrottle skip the index and time checks, but the load watch can still
        // refuse since playerAsked stays false. _autoNote then records "not started".
        StartIndex(force: true, ignoreThrottle: true);
        _autoNote = $"{_autoWhy} at {DateTime.Now:HH:mm:ss}: build {(_indexing && _genStarted == _gen ? "started" : "not started")} for generation {_gen}";
        Plugin.L.LogInfo("GameData: automatic index build: " + _autoNote);
    }

    /// <summary>True when the index belongs to the current generation; otherwise asks for a rebuild (when allowed) and returns false.</summary>
    static bool IndexFresh()
    {
        // This is the only path that returns true; all others make the caller act as if the uid
        // were unknown.
        if (_indexGen == _gen) return true;
        if (_indexing || !Ready) return false;
        if (!_watch.LookupMayRebuild(NowS)) return false;
        // The first lookup in a new generation starts a build right away; once one has started for
        // this generation, further starts need the limiter's consent.
        if (_genStarted != _gen || Rebuilds.Allow(0, DateTime.UtcNow)) StartIndex(force: true, ignoreThrottle: true);
        return false;
    }

    public static uint UidFromPersonIndex(int index)
    {
        // Gives 0 while the index belongs to another generation; 0 is also the "not found" answer
        // below.
        if (!IndexFresh()) return 0;
        lock (Gate) return _uidByPersonIndex.TryGetValue(index, out var uid) ? uid : 0;
    }

    /// <summary>
    /// Turns an opaque 64-bit key into a uid and says which rule matched. A pointer match is tried
    /// first, then the low half, then the high half.
    /// </summary>
    public static (uint uid, string how) UidFromKey(ulong key)
    {
        if (!IndexFresh()) return (0, "index is being rebuilt (save changed)");
        lock (Gate)
        {
            if (_uidByAddr.TryGetValue((long)key, out var u)) return (u, "key is object/person pointer");
            // For example, key 0x0000000700000031 that is not a pointer tries uid 49 first and
            // then uid 7.
            if (_byUid.ContainsKey((uint)key)) return ((uint)key, "key low 32 bits = uid");
            if (_byUid.ContainsKey((uint)(key >> 32))) return ((uint)(key >> 32), "key high 32 bits = uid");
        }
        return (0, "no match");
    }

    /// The date stored as the game's date type: low 9 bits = day of the year
    /// (1..366, January 1st is 1), then an unsigned 16-bit year.
    static string Date16(byte[] b, int off)
    {
        // Needs four bytes at off: the day word, then the year word.
        if (b.Length < off + 4) return "";
        // Only the low 9 bits hold the day of the year, so any higher bits in the first word are
        // ignored. For example, day 60 of year 2000 gives 2000-02-29.
        int day = BitConverter.ToUInt16(b, off) & 0x1FF, year = BitConverter.ToUInt16(b, off + 2);
        // Years up to 1900 or beyond 2500, and days outside 1..366, give an empty string, which
        // LooksLikeRealPerson treats as no date of birth.
        if (year <= 1900 || year > 2500 || day < 1 || day > 366) return "";
        return new DateTime(year, 1, 1).AddDays(day - 1).ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Looks up a uid in the index and checks the object's identity (vtables, uid
    /// and index). With <paramref name="full"/> the object record and person block
    /// are read too. On a mismatch, Mismatch logs it and arranges a rebuild.
    /// </summary>
    static bool TryEntry(uint uid, int expectIdx, bool full, out (long obj, long vt) e, out byte[] d, out byte[] P)
    {
        // The byte arrays stay null unless every check passed and full was asked for.
        d = P = null;
        int have;
        // Only the dictionary lookups run under the lock; the reads below work on the tuple copied
        // out, so a concurrent rebuild cannot swap it halfway.
        lock (Gate) { if (!_byUid.TryGetValue(uid, out e)) return false;
                      if (!_idxByUid.TryGetValue(uid, out have)) have = -1; }
        // Checked after the lookup, so a uid known only to an older index is still refused.
        if (!IndexFresh()) return false; // the index is of another game state or is being rebuilt
        // The caller's expected index takes precedence; without one, the index recorded at build
        // time is checked.
        int idxWant = expectIdx >= 0 ? expectIdx : have;
        // identity block at person +8: index, then uid
        bool isA = e.vt == _gp + VT_PLAYER;
        long person = e.obj + (isA ? 0x288 : 0x380);
        var obj0 = U64(e.obj);
        var person0 = U64(person);
        // Eight bytes at person + 8: the index as a signed 32-bit value, then the uid at +12.
        var idB = Read(person + 8, 8);
        string why = idB.Length < 8 ? "memory not readable"
            : IdentityGuard.Verify(obj0, e.vt, person0,
                  _gp + (isA ? VT_PLAYER_PERSON : VT_PNP_PERSON),
                  BitConverter.ToUInt32(idB, 4), uid, BitConverter.ToInt32(idB, 0), idxWant);
        // The bulk reads happen only after the identity check, and a short read of either block
        // counts as a mismatch too.
        if (why == null && full)
        {
            // Here ScrubVtables zeroes the object vtable word at offset 0 of d, but no field read
            // from d uses that word.
            d = Read(e.obj, 0x2A0);
            P = Read(person, 192);
            if (d.Length < 0x2A0 || P.Length < 192) why = "memory not readable";
        }
        if (why == null) return true;
        // Any failure, including unreadable memory, goes through Mismatch so that a rebuild is
        // arranged.
        Mismatch(uid, e.obj, person, why, expectIdx, idxWant);
        return false;
    }

    /// <summary>
    /// Used only in diagnostics: anything that does not look like a decorated class name of
    /// reasonable length is reported generically instead of printing stray bytes.
    /// </summary>
    static string ClassName(long vt)
    {
        try { var n = RttiName(vt); return n.StartsWith(".?A") && n.Length < 60 ? n : "not a known class"; }
        catch { return "unreadable"; }
    }

    /// <summary>
    /// Last warning time per uid, so repeated failures of one uid log once a minute; the map is
    /// guarded by Gate.
    /// </summary>
    static readonly Dictionary<uint, DateTime> _warnAt = new();
    internal static int Mismatches, RebuildsStarted;
    internal static string LastMismatch = "";

    /// <summary>
    /// The object's identity no longer checks out. A rebuild is arranged (unless
    /// one was asked for lately) and the caller gets nothing.
    /// </summary>
    static void Mismatch(uint uid, long obj, long person, string why, int expectIdx, int idxWant, string what = "player")
    {
        var now = DateTime.UtcNow;
        Mismatches++;
        bool shout;
        // When more than 2000 uids are tracked, the whole map is emptied, which lets some uids
        // warn again early.
        lock (Gate) { shout = !_warnAt.TryGetValue(uid, out var at) || now - at > TimeSpan.FromMinutes(1); if (shout) { if (_warnAt.Count > 2000) _warnAt.Clear(); _warnAt[uid] = now; } } // the map is capped so it cannot grow without bound
        string others = "";
        try
        {
            // Reads what sits at the address now, so the warning shows which class, uid, index and
            // name took the indexed slot.
            var pi = Read(person, 0x10);
            var nm = (LStr(U64(U64(person + P_FIRST))) + " " + LStr(U64(U64(person + P_SECOND)))).Trim();
            // For staff the object address is derived, so only the person part's class is named.
            others = $"; read there: object {(what == "player" ? ClassName(U64(obj)) : "-")}, person {ClassName(U64(person))}, " +
                $"uid {(uint)(pi.Length >= 0x10 ? BitConverter.ToInt32(pi, P_UID) : 0)}, index {(pi.Length >= 0x10 ? BitConverter.ToInt32(pi, 8) : -1)}, name '{nm}'";
        }
        catch { }
        LastMismatch = $"uid {uid} at {obj:X}: {why}";
        // The limiter, keyed by uid, decides whether this failure may start a build; a refused one
        // only logs "asked for lately".
        bool rebuild = Rebuilds.Allow(uid, now);
        if (shout) Plugin.L.LogWarning($"GameData: {what} uid {uid} (index {(expectIdx >= 0 ? expectIdx : idxWant)}) at {obj:X} no longer checks out: {why}{others}; " + (rebuild ? "rebuilding the index in the background" : "rebuild already asked for lately"));
        if (rebuild) Metrics.Count("identity_rebuild");
        // A build already running will replace the index anyway, so none is started on top of it.
        if (rebuild && !_indexing) StartIndex(force: true, ignoreThrottle: true);
    }

    /// <summary>Raw ACTUAL_PLAYER fields + contract data for one uid. expectIdx: the index the caller got this uid with.</summary>
    public static Dictionary<string, object> Player(uint uid, int expectIdx = -1)
    {
        // With full set, d holds 0x2A0 bytes of the object and P 192 bytes of the person part,
        // both already identity-checked.
        if (!TryEntry(uid, expectIdx, true, out var e, out var d, out var P)) return null;
        bool isA = e.vt == _gp + VT_PLAYER;
        long person = e.obj + (isA ? 0x288 : 0x380);     // A.person / PNP.person
        var r = new Dictionary<string, object>
        {
            ["uid"] = uid,
            ["addr"] = e.obj.ToString("X"),
            ["person_addr"] = person.ToString("X"),
            ["person_index"] = BitConverter.ToInt32(P, 8),
            ["first_name"] = LStr(U64(U64(person + P_FIRST))),
            ["last_name"] = LStr(U64(U64(person + P_SECOND))),
            ["common_name"] = LStr(U64(U64(person + P_COMMON))),
            ["date_of_birth"] = Date16(P, P_DOB),
            ["ca"] = BitConverter.ToInt16(d, O_CA),
            ["pa"] = BitConverter.ToInt16(d, O_PA),
            ["reputation_current"] = BitConverter.ToUInt16(d, O_REP_CUR),
            ["reputation_world"] = BitConverter.ToUInt16(d, O_REP_WORLD),
            ["height_cm"] = BitConverter.ToUInt16(d, O_HEIGHT),
            ["morale_raw"] = (int)d[O_MORALE],
            ["morale_aux"] = (int)d[O_MORALE + 1],
            ["relationship_with_manager"] = ManagerRelationAddr(person) is var ra && ra != 0 ? Read(ra, 1)[0] : -1,
            ["manager"] = Manager(),
            ["fitness_raw"] = BitConverter.ToInt16(d, O_FIT),
            ["sharpness_raw"] = BitConverter.ToInt16(d, O_SHARP),
        };
        var pers = new Dictionary<string, int>();
        for (int i = 0; i < Personality.Length; i++) pers[Personality[i]] = P[P_PERSONALITY + i];
        r["personality"] = pers;
        var attrs = new Dictionary<string, int>();
        // Raw values are mapped to 1..20 by (raw + 2) / 5 and clamped: 98 gives 20, 57 gives 11,
        // and 0 gives 1.
        for (int i = 0; i < Attrs.Length; i++) attrs[Attrs[i]] = Math.Max(1, Math.Min(20, (d[O_ATTR + i] + 2) / 5));
        r["attributes"] = attrs;
        var pos = new Dictionary<string, int>();
        for (int i = 0; i < Positions.Length; i++) pos[Positions[i]] = d[O_POS + i];
        r["positions"] = pos;
        // The contract is used only when its own vtable matches; otherwise "contract" is left out
        // of the result.
        var c = U64(person + P_CONTRACT);
        if (c != 0 && U64(c) == _gp + VT_FULL_CONTRACT)
        {
            var K = Read(c, 0x60);
            // At least 0x50 bytes are needed, since the last date field ends at 0x50.
            if (K.Length >= 0x50)
                r["contract"] = new Dictionary<string, object>
                {
                    ["wage_per_week_gbp"] = BitConverter.ToInt32(K, K_WAGE),
                    ["job"] = BitConverter.ToUInt16(K, K_JOB),
                    ["start"] = Date16(K, K_START),
                    ["end"] = Date16(K, K_END),
                    ["joined"] = Date16(K, K_JOINED),
                };
        }
        long managerPt = _manager;
        // Without a bound manager, the person's own relationship table is searched for the manager
        // record before giving up.
        if (HumanUid != 0 && c != 0 && managerPt == 0)
        {
            long m = ManagerRelation(person).person;
            managerPt = m != 0 ? m : _manager;
        }
        // null when no manager is declared, false when the person has no contract, otherwise the
        // first-team comparison, which may itself be null.
        r["works_for_manager"] = HumanUid != 0 ? (c == 0 ? false : WorksForManager(person, managerPt)) : (bool?)null;
        r["human_known"] = HumanUid != 0; // a false above can mean "not yet", not always "no"
        return r;
    }

    /// <summary>The staff person for a non-player uid, 0 if it is not a staff member of the current save.</summary>
    static long StaffPerson(uint uid)
    {
        // Looks up a staff uid and checks it, giving the address of the non-player person part or
        // 0. Player-and-non-player uids are answered through their player entry.
        long obj; int expect = -1;
        lock (Gate)
        {
            if (_byUid.TryGetValue(uid, out var pl))
            {
                // A plain ACTUAL_PLAYER uid is never staff, even if the staff map also held it.
                if (pl.vt != _gp + VT_PNP) return 0; // a plain player has no staff part
                // −1 marks the player-and-non-player case for after the lock is released.
                obj = -1; // a player-and-non-player: read through its player entry
            }
            else
            {
                if (!_staffByUid.TryGetValue(uid, out obj)) return 0;
                if (!_staffIdxByUid.TryGetValue(uid, out expect)) expect = -1;
            }
        }
        if (obj == -1)
        {
            // The person part of a player-and-non-player is at +0x380 of the object, checked like
            // any player read.
            return TryEntry(uid, -1, false, out var e, out _, out _) ? e.obj + 0x380 : 0;
        }
        // a staff entry is checked before it is read (both vtables, the uid and the index)
        if (VT_NP_PERSON == 0 || VT_NP_SECOND == 0 || !IndexFresh()) return 0;
        // The same identity block as for players, at person + 8: the index, then the uid.
        var s = Read(obj + 8, 8);
        string why = s.Length < 8 ? "memory not readable"
            : IdentityGuard.VerifyStaff(U64(obj), _gp + VT_NP_PERSON, U64(obj + 0x28),
                  _gp + VT_NP_SECOND, BitConverter.ToUInt32(s, 4), uid,
                  BitConverter.ToInt32(s, 0), expect);
        if (why == null) return obj;
        // obj − 0x100 is reported as the object start, since the entry points at the +0x100 person
        // part.
        Mismatch(uid, obj - 0x100, obj, why, -1, expect, "staff member");
        return 0;
    }

    /// <summary>The index stored at +8 of the bound manager's record; <c>-1</c> until the manager is found.</summary>
    public static int ManagerPersonIndex()
    {
        // Stays −1 until a relationship scan has bound the manager, or when the record can no
        // longer be read.
        var m = _manager;
        if (m == 0) return -1;
        var b = Read(m + 8, 4);
        return b.Length == 4 ? BitConverter.ToInt32(b, 0) : -1;
    }


    /// <summary>True when this uid is a non-player (coach, scout, physio...).</summary>
    public static bool IsStaff(uint uid) => StaffPerson(uid) != 0;

    /// <summary>Raw ACTUAL_NON_PLAYER (person part) fields for one staff uid.</summary>
    public static Dictionary<string, object> Staff(uint uid)
    {
        // Staff results carry no attributes or position grades: only the person part is read.
        long tp = StaffPerson(uid);
        if (tp == 0) return null;
        // The 192-byte read starts on the person vtable, so ScrubVtables zeroes the first word;
        // only later offsets are used.
        var P = Read(tp, 192);
        if (P.Length < 192) return null;
        var r = new Dictionary<string, object>
        {
            ["kind"] = "staff",
            ["uid"] = uid,
            ["person_addr"] = tp.ToString("X"),
            ["person_index"] = BitConverter.ToInt32(P, 8),
            ["first_name"] = LStr(U64(U64(tp + P_FIRST))),
            ["last_name"] = LStr(U64(U64(tp + P_SECOND))),
            ["common_name"] = LStr(U64(U64(tp + P_COMMON))),
            ["date_of_birth"] = Date16(P, P_DOB),
            ["relationship_with_manager"] = ManagerRelationAddr(tp) is var ra2 && ra2 != 0 ? Read(ra2, 1)[0] : -1,
            ["manager"] = Manager(),
        };
        var pers = new Dictionary<string, int>();
        for (int i = 0; i < Personality.Length; i++) pers[Personality[i]] = P[P_PERSONALITY + i];
        r["personality"] = pers;
        var c = U64(tp + P_CONTRACT);
        if (c != 0 && U64(c) == _gp + VT_FULL_CONTRACT)
        {
            var K = Read(c, 0x60);
            if (K.Length >= 0x50)
                r["contract"] = new Dictionary<string, object>
                {
                    ["wage_per_week_gbp"] = BitConverter.ToInt32(K, K_WAGE),
                    ["job"] = BitConverter.ToUInt16(K, K_JOB),
                    ["start"] = Date16(K, K_START),
                    ["end"] = Date16(K, K_END),
                    ["joined"] = Date16(K, K_JOINED),
                };
        }
        // Prefers the manager found through this person's own relationships, then the bound
        // record; 0 leaves manager_employer null.
        long managerPerson = ManagerRelation(tp).person;
        if (managerPerson == 0) managerPerson = _manager;
        r["works_for_manager"] = WorksForManager(tp, managerPerson);
        r["employer"] = ContractTeams(tp);
        r["manager_employer"] = managerPerson == 0 ? null : ContractTeams(managerPerson);
        return r;
    }

    static long ContractFirstTeam(long person) // the contract's first team, 0 if it is not a TEAM object
    {
        // Gives the team pointer only when both the contract vtable and the team's RTTI name check
        // out.
        if (person == 0) return 0;
        var ptr = U64(person + P_CONTRACT);
        if (ptr == 0 || U64(ptr) != _gp + VT_FULL_CONTRACT) return 0;
        long ft = U64(ptr + K_FIRST_TEAM);
        return ft != 0 && RttiName(U64(ft)) == ".?AVTEAM@db@@" ? ft : 0;
    }

    static bool? WorksForManager(long staffPerson, long manager)
    {
        long a = ContractFirstTeam(staffPerson), b = ContractFirstTeam(manager);
        // null when either side has no valid contract or team; otherwise true only when both point
        // at the same team object.
        return a == 0 || b == 0 ? null : a == b; // same first-team pointer
    }

    static Dictionary<string, object> ContractTeams(long person)
    {
        // Diagnostic view of a person's contract: its class name, and for each team pointer the
        // class, index and uid found there.
        long ptr = person == 0 ? 0 : U64(person + P_CONTRACT);
        var r = new Dictionary<string, object> { ["contract_class"] = ptr == 0 ? "" : RttiName(U64(ptr)) };
        foreach (var (name, off) in new[] { ("team", K_TEAM), ("first_team", K_FIRST_TEAM) })
        {
            long t = ptr == 0 ? 0 : U64(ptr + off);
            // the team's class, then the index and uid at +8 and +12
            var db = t == 0 ? Array.Empty<byte>() : Read(t + 8, 8);
            // A missing team is null; an unreadable index block shows index −1 and uid 0 in the
            // text.
            r[name] = t == 0 ? null : RttiName(U64(t)) + $" index {(db.Length == 8 ? BitConverter.ToInt32(db, 0) : -1)} uid {(uint)(db.Length == 8 ? BitConverter.ToUInt32(db, 4) : 0)}";
        }
        return r;
    }

    /// <summary>
    /// Lets other parts of the add-on ask for freshness, with the same side effect of starting a
    /// rebuild when allowed.
    /// </summary>
    internal static bool IndexReadyForContacts() => IndexFresh();

    /// <summary>
    /// Unlike ContractFirstTeam, this skips the TEAM class check and only compares pointers, which
    /// is enough for ScanOwn's equality tests.
    /// </summary>
    static long FirstTeamPtr(long person)
    {
        if (person == 0) return 0;
        var c = U64(person + P_CONTRACT);
        return (c != 0 && U64(c) == _gp + VT_FULL_CONTRACT) ? U64(c + K_FIRST_TEAM) : 0;
    }
    static string FullName(long person)
    {
        var cn = LStr(U64(U64(person + P_COMMON)));
        return cn.Length > 0 ? cn : (LStr(U64(U64(person + P_FIRST))) + " " + LStr(U64(U64(person + P_SECOND)))).Trim();
    }

    /// <summary>
    /// Collects the players and staff whose contract's first team is the manager's club into the
    /// list. The returned status is "ok", "stale", "manager_unknown" or an error text. Anything
    /// already added stays in the list when it stops early.
    /// </summary>
    internal static string ScanOwn(int gen, List<OwnPerson> into)
    {
        try
        {
            // gen is the caller's generation; a mismatch with the current or the index generation
            // means the snapshot would mix two saves.
            if (!Ready || gen != _gen || _indexGen != _gen) return "stale"; // new generation or an index of another generation
            var manager = _manager;
            if (HumanUid == 0 || manager == 0) return "manager_unknown";
            long club = ContractFirstTeam(manager);
            if (club == 0) return "manager_unknown";
            (uint uid, long obj, long vt)[] players;
            (uint uid, long obj)[] staff;
            // Copies are taken under the lock, and the long scan then works without holding it.
            lock (Gate) { players = _byUid.Select(kv => (kv.Key, kv.Value.Item1, kv.Value.Item2)).ToArray(); // snapshot: the dictionary may be rebuilt by the indexer while we read
                          staff = _staffByUid.Select(kv => (kv.Key, kv.Value)).ToArray(); }
            var roleOrder = Positions;
            // Checked before each entry, so a save loaded during the scan stops it with "stale"
            // rather than mixing saves.
            bool still() => gen == _gen;
            foreach (var (uid, obj0, vt) in players)
            {
                if (!still()) return "stale";
                long person = obj0 + (vt == _gp + VT_PLAYER ? 0x288 : 0x380);
                // A cheap filter on the unverified entry first. Only club members pay for
                // TryEntry's identity check and record read.
                if (FirstTeamPtr(person) != club) continue;
                if (!TryEntry(uid, -1, true, out var ep, out var pd, out var _)) continue; // identity re-checked at read time
                long eperson = ep.obj + (ep.vt == _gp + VT_PLAYER ? 0x288 : 0x380);
                // The club is checked again on the verified entry, since the object may have
                // changed between the two reads.
                if (FirstTeamPtr(eperson) != club) continue;
                var op = new OwnPerson { Uid = uid, Kind = "player", Name = FullName(eperson) };
                // The role is picked from the verified position grades in the order of Positions.
                op.Role = ContactsCore.BestPosition(roleOrder, i => pd[O_POS + i]);
                if (op.Name.Length > 0) into.Add(op);
            }
            foreach (var (uid, obj) in staff)
            {
                if (!still()) return "stale";
                // For staff the stored address is the person part, so its contract can be checked
                // before StaffPerson does the identity check.
                if (FirstTeamPtr(obj) != club) continue;
                long person = StaffPerson(uid);
                if (person == 0 || FirstTeamPtr(person) != club) continue;
                var op = new OwnPerson { Uid = uid, Kind = "staff", Name = FullName(person) };
                if (op.Name.Length > 0) into.Add(op);
            }
            return still() ? "ok" : "stale";
        }
        catch (Exception e) { return "error: " + e.Message; }
    }

    /// <summary>ACTUAL_PLAYER* or staff person for a uid, for relationship queries (same rules as Player/Staff).</summary>
    static long PersonOf(uint uid)
    {
        // Players are resolved through TryEntry, every other uid through StaffPerson; either way 0
        // means unknown or failed.
        bool player;
        lock (Gate) player = _byUid.ContainsKey(uid);
        if (player)
            return TryEntry(uid, -1, false, out var e, out _, out _) ? e.obj + (e.vt == _gp + VT_PLAYER ? 0x288 : 0x380) : 0;
        return StaffPerson(uid);
    }

    static bool WriteBytes(long addr, byte[] data)
    {
        if (addr < 0x10000) return false;
        // Succeeds only when every byte was written; a partial write counts as failure.
        return WriteProcessMemory(Self, (nint)addr, data, (nint)data.Length, out var wrote) && (long)wrote == data.Length;
    }
    /// <summary>
    /// Reads 1, 2 or 4 bytes and throws when they are unreadable, so Poke and RawWrite pass the
    /// exception to their caller. One byte gives 0..255; two and four bytes are sign-extended.
    /// </summary>
    static int ReadInt(long addr, int size)
    {
        var b = Read(addr, size);
        if (b.Length < size) throw new InvalidOperationException($"cannot read {size} bytes at {addr:X}");
        return size == 1 ? b[0] : size == 2 ? BitConverter.ToInt16(b, 0) : size == 4 ? BitConverter.ToInt32(b, 0) : throw new ArgumentException("size");
    }
    /// <summary>
    /// Only the low byte or low 16 bits are kept for sizes 1 and 2, so the range checks must come
    /// first.
    /// </summary>
    static byte[] Bytes(int v, int size) =>
        size == 1 ? new[] { (byte)v } : size == 2 ? BitConverter.GetBytes((short)v) : size == 4 ? BitConverter.GetBytes(v) : throw new ArgumentException("size");

    /// <summary>Address of the relationship-level byte in the person's relationship entry with the human manager (16 bytes per entry: target pointer, then u16 kind at +8, level at +12); 0 if there is no such entry.</summary>
    static long ManagerRelationAddr(long person) => ManagerRelation(person).level;
    /// <summary>
    /// Walks the person's relationship vector looking for the entry whose target is the human
    /// manager. It returns the level byte's address and the target, or zeros. As a side effect it
    /// binds _manager to the target found.
    /// </summary>
    static (long level, long person) ManagerRelation(long person)
    {
        long ep = U64(person + P_RELATIONS);
        if (ep == 0) return (0, 0);
        long b = U64(ep), e = U64(ep + 8);
        // The vector must be non-null, ordered, whole 16-byte entries, and at most 64000 bytes,
        // that is 4000 entries.
        if (b == 0 || e < b || e - b > 64000 || (e - b) % 16 != 0) return (0, 0); // bounds of a live relationship vector
        for (long q = b; q < e; q += 16)
        {
            var c = U64(q);
            var kind = Read(q + 8, 8);
            // Entries with a null target or an unreadable kind are skipped rather than ending the
            // walk.
            if (c == 0 || kind.Length < 8) continue;
            var kv = BitConverter.ToUInt16(kind, 0);
            // While no human uid is declared, only kind 6 entries are considered, and the first
            // one whose target is a HUMAN_NON_PLAYER becomes the manager.
            if (kv != 6 && HumanUid == 0) continue;
            // the entry's target must be a HUMAN_NON_PLAYER object
            long h = U64(c);
            if (h == 0 || RttiName(h) != ".?AVHUMAN_NON_PLAYER@db@@") continue;
            var uid = Read(c + 12, 4);
            uint pu = uid.Length == 4 ? BitConverter.ToUInt32(uid, 0) : 0;
            // only the entry whose target is the bound human manager counts as the manager
            if (HumanUid != 0 && pu != HumanUid)
            {
                // Each foreign human uid is logged only once per session, through _otherHumans.
                if (_otherHumans.Add(pu)) Plugin.L.LogInfo($"Relationship table lists another human-manager object (uid {pu}, '{LStr(U64(U64(c + P_FIRST)))} {LStr(U64(U64(c + P_SECOND)))}'), not the manager {HumanUid}: ignored");
                continue;
            }
            // The manager is bound even by an entry of another kind; only a kind 6 entry returns a
            // level address, at q + 12.
            _manager = c;
            if (kv == 6) return (q + 12, c);
        }
        return (0, 0);
    }

    /// <summary>
    /// Uids already logged as other human managers; it is never cleared.
    /// </summary>
    static readonly HashSet<uint> _otherHumans = new();

    /// <summary>Relationship entries of a person: target, its class, kind, level and the raw entry bytes.</summary>
    public static List<Dictionary<string, object>> Relations(uint uid)
    {
        // Lists every relationship entry of a uid as it lies in memory, for inspection. Unlike
        // ManagerRelation, it does not require whole 16-byte entries.
        var list = new List<Dictionary<string, object>>();
        long person = PersonOf(uid);
        if (person == 0) return list;
        long ep = U64(person + P_RELATIONS);
        if (ep == 0) return list;
        long b = U64(ep), e = U64(ep + 8);
        if (b == 0 || e < b || e - b > 64000) return list;
        for (long q = b; q < e; q += 16)
        {
            var tgt = U64(q);
            // The eight bytes from q + 8 hold the kind at +0 and the level at +4, the same byte
            // ManagerRelation addresses at q + 12.
            var kind = Read(q + 8, 8);
            if (tgt == 0 || kind.Length < 8) continue;
            // the target's uid at +0x0C
            var idb = Read(tgt + P_UID, 4);
            uint utl = idb.Length == 4 ? BitConverter.ToUInt32(idb, 0) : 0;
            list.Add(new Dictionary<string, object>
            {
                ["target"] = tgt.ToString("X"),
                ["class"] = RttiName(U64(tgt)),
                ["kind"] = BitConverter.ToUInt16(kind, 0),
                ["level"] = kind[4],
                ["bytes"] = BitConverter.ToString(kind),
                ["index"] = (Read(tgt + 8, 8) is var db && db.Length == 8) ? BitConverter.ToInt32(db, 0) : -1,
                ["uid"] = utl,
                ["name"] = (LStr(U64(U64(tgt + P_FIRST))) + " " + LStr(U64(U64(tgt + P_SECOND)))).Trim(),
            });
        }
        return list;
    }

    /// <summary>
    /// Incremented on each change of manager, so other parts of the add-on can tell when their
    /// manager-specific data belongs to a previous manager.
    /// </summary>
    internal static int ManagerEpoch => Volatile.Read(ref _epoch);
    static int _epoch;

    /// <summary>Declares the uid of the human manager; his record is found by the next relationship pass.</summary>
    public static Dictionary<string, object> SetHuman(uint uid)
    {
        // a new manager starts a new era; a repeated call for the same uid keeps it
        bool era = ContactsCore.IsNewManager(HumanUid, uid);
        // Set before the checks below, so the stale-record test compares against the new uid.
        HumanUid = uid;
        if (era)
        {
            Interlocked.Increment(ref _epoch);
            _manager = 0;
            Plugin.L.LogInfo($"Human manager changed (era {_epoch}): the club's list, the people talked to and the names of the first manager are dropped");
        }
        // Even without a new era, a bound record whose own uid differs from the declared one is
        // dropped. The next relationship scan then binds the right one.
        var cur = _manager;
        if (cur != 0)
        {
            // a record of another uid must not keep answering for the manager
            var b = Read(cur + P_UID, 4);
            if (b.Length < 4 || BitConverter.ToUInt32(b, 0) != uid) _manager = 0;
        }
        Plugin.L.LogInfo($"Human manager uid set to {uid}");
        return new Dictionary<string, object> { ["human"] = uid, ["manager"] = Manager() };
    }
    /// <summary>The bound manager's record, 0 until it has been found.</summary>
    internal static long ManagerObject => _manager;

    /// <summary>
    /// Decorated class name of the object at obj, or empty when its first word is 0.
    /// </summary>
    public static string ClassOf(long obj) { long vt = U64(obj); return vt == 0 ? "" : RttiName(vt); }

    /// <summary>
    /// Returns null when no manager is declared, a uid with empty names while the record is not
    /// bound yet, and the record's own uid and names once it is.
    /// </summary>
    public static Dictionary<string, object> Manager()
    {
        long m = _manager;
        if (m == 0)
        {
            // the uid is known before the record is found: names stay empty until then
            if (HumanUid != 0) return new Dictionary<string, object> { ["uid"] = HumanUid, ["first_name"] = "", ["last_name"] = "" };
            return null;
        }
        // The uid is read from the bound record itself, so it can show if that record now holds
        // someone else.
        var P = Read(m + P_UID, 4);
        if (P.Length < 4) return null;
        return new Dictionary<string, object>
        {
            ["uid"] = BitConverter.ToUInt32(P, 0),            // record's own uid at +0x0C
            ["first_name"] = LStr(U64(U64(m + P_FIRST))),
            ["last_name"] = LStr(U64(U64(m + P_SECOND))),
        };
    }

    // Writable characteristics only, with their allowed ranges
    static readonly Dictionary<string, (int off, int size, int min, int max)> Writable = new()
    {
        ["morale"] = (O_MORALE, 1, 0, 20),
        ["relationship"] = (0, 1, 0, 100),           // resolved per uid via ManagerRelationAddr
    };

    /// <summary>
    /// Eight names matching the eight personality bytes at P_PERSONALITY.
    /// </summary>
    public static readonly string[] Personality = { "Adaptability", "Ambition", "Loyalty", "Pressure", "Professionalism", "Sportsmanship", "Temperament", "Controversy" };
    /// <summary>
    /// Fifteen names matching the fifteen grade bytes from O_POS, which end where O_ATTR begins.
    /// </summary>
    public static readonly string[] Positions = { "GK", "SW", "DL", "DC", "DR", "DM", "ML", "MC", "MR", "AML", "AMC", "AMR", "ST", "WBL", "WBR" };
    // Attributes in game order
    public static readonly string[] Attrs =
    {
        "Crossing", "Dribbling", "Finishing", "Heading", "Long Shots", "Marking", "Off The Ball", "Passing", "Penalties", "Tackling", "Vision",
        "Handling", "Aerial Reach", "Command Of Area", "Communication", "Kicking", "Throwing", "Anticipation", "Decisions", "One On Ones",
        "Positioning", "Reflexes", "First Touch", "Technique", "Left Foot", "Right Foot", "Flair", "Corners", "Teamwork", "Work Rate",
        "Long Throws", "Eccentricity", "Rushing Out", "Tendency To Punch", "Acceleration", "Free Kicks", "Strength", "Stamina", "Pace", "Jumping",
        "Leadership", "Dirtiness", "Balance", "Bravery", "Consistency", "Aggression", "Agility", "Important Matches", "Injury Proneness", "Versatility",
        "Natural Fitness", "Determination", "Composure", "Concentration",
    };

    /// <summary>Write a writable characteristic of a uid. expect: current value (int.MinValue = no check). allowStaff: also
    /// write a uid that is a non-player; only the relationship level is accepted there.
    /// Returns before/after or an error.</summary>
    public static Dictionary<string, object> Poke(uint uid, string field, int expect, int value, bool allowStaff = false, bool otherScope = false, bool ownScope = false)
    {
        // Every answer carries uid and field. Once a value has been read it also carries "before",
        // even when an error follows.
        var r = new Dictionary<string, object> { ["uid"] = uid, ["field"] = field };
        // Only names in Writable are accepted; a null field is looked up as an empty string and
        // refused.
        if (!Writable.TryGetValue(field ?? "", out var w)) { r["error"] = "field not writable: " + field; return r; }
        bool player;
        // Membership in the player map decides the path: any other uid is treated as possible
        // staff.
        lock (Gate) player = _byUid.TryGetValue(uid, out _);
        if (!player)
        {
            long p = StaffPerson(uid);
            if (p == 0) { r["error"] = "uid not in index"; return r; }
            if (!allowStaff) { r["error"] = "staff member: writes need staff=1"; return r; }
            if (field != "relationship") { r["error"] = "staff have no " + field; return r; }
            // The relationship entry and the manager record it names are both found here, and
            // sharedClub comes from comparing their contracts.
            var (lvl, lpt) = ManagerRelation(p);
            long sa = lvl;
            if (sa == 0) { r["error"] = "no relationship entry with the human manager"; return r; }
            var sharedClub = WorksForManager(p, lpt);
            // StaffGate decides whether a write to this staff member is allowed in the requested
            // scope; any message it returns is passed on as the error.
            var scopeErr = StaffGate.Check(allowStaff, field, sharedClub, otherScope);
            if (scopeErr != null) { r["error"] = scopeErr; return r; }
            if (otherScope) r["scope"] = sharedClub is false ? "other" : "other (not needed: he is at the manager's club)";
            int sb = ReadInt(sa, 1);
            r["before"] = sb;
            // int.MinValue skips the comparison. Otherwise a stale expectation stops the write, so
            // two writers cannot overwrite each other unseen.
            if (expect != int.MinValue && sb != expect) { r["error"] = $"current value {sb} != expected {expect}"; return r; }
            // The range is checked after the current value is read. A morale of 25, for example,
            // is refused as outside 0..20 with "before" already set.
            if (value < w.min || value > w.max) { r["error"] = $"value {value} outside {w.min}..{w.max}"; return r; }
            if (!WriteBytes(sa, Bytes(value, 1))) { r["error"] = "write failed"; return r; }
            r["after"] = ReadInt(sa, 1);
            r["addr"] = sa.ToString("X");
            r["staff"] = true;
            return r;
        }
        // Writes get the same identity check as reads; a failure has already started a rebuild
        // through Mismatch.
        if (!TryEntry(uid, -1, false, out var e, out _, out _)) { r["error"] = "object moved or holds another player now (identity check failed); index is being rebuilt"; return r; }
        if (ownScope)
        {
            // the own-scope gate, rechecked at write time on the record's own bytes
            var bad = PlayerGate.Check(field, true, PlayerWorksForManager(e.obj, e.vt), ContactsData.LoanOf(uid) == "in");
            if (bad != null) { r["error"] = bad; return r; }
            r["scope"] = "own";
        }
        // For morale, the address is the fixed offset in the identity-checked object; relationship
        // replaces it below.
        long addr = e.obj + w.off;
        if (field == "relationship")
        {
            // The relationship level lives in the person's relationship vector, reached through
            // the person offset for this class.
            addr = ManagerRelationAddr(e.obj + (e.vt == _gp + VT_PLAYER ? 0x288 : 0x380)); // no generic field offset for the manager relationship
            if (addr == 0) { r["error"] = "no relationship entry with the human manager"; return r; }
        }
        int before = ReadInt(addr, w.size);
        r["before"] = before;
        if (expect != int.MinValue && before != expect) { r["error"] = $"current value {before} != expected {expect}"; return r; }
        if (value < w.min || value > w.max) { r["error"] = $"value {value} outside {w.min}..{w.max}"; return r; }
        if (!WriteBytes(addr, Bytes(value, w.size))) { r["error"] = "write failed"; return r; }
        // "after" is read back from memory, so it shows what the game holds now, not just what was
        // sent.
        r["after"] = ReadInt(addr, w.size);
        r["addr"] = addr.ToString("X");
        return r;
    }

    /// <summary>Whether the player's contract is with the manager's club: null while the manager is unknown, false without a contract.</summary>
    static bool? PlayerWorksForManager(long obj, long vt)
    {
        // Works out whether the player is at the manager's club, for the own-scope gate in Poke;
        // the rules match Player's works_for_manager.
        long person = obj + (vt == _gp + VT_PLAYER ? 0x288 : 0x380);
        long contract = U64(person + P_CONTRACT);
        if (HumanUid == 0) return null;          // no manager to compare with yet
        if (contract == 0) return false;         // known: no contract, no employer
        long manager = _manager;
        // As in Player, the player's own relationship table is tried when no manager is bound yet.
        if (manager == 0) { long m = ManagerRelation(person).person; manager = m != 0 ? m : _manager; }
        return WorksForManager(person, manager);
    }

    /// <summary>Raw bytes at an address, with 16-bit and 32-bit views</summary>
    public static Dictionary<string, object> RawRead(long addr, int n)
    {
        // Requests are clamped to 1..4096 bytes. Reads longer than 8 bytes pass through
        // ScrubVtables, so the listed vtable words show as zero.
        var b = Read(addr, Math.Clamp(n, 1, 4096));
        var l16 = new List<int>();
        var l32 = new List<int>();
        // Trailing bytes that do not fill a whole view are left out of that view: 6 bytes give
        // three 16-bit values and one 32-bit value.
        for (int i = 0; i + 2 <= b.Length; i += 2) l16.Add(BitConverter.ToInt16(b, i));
        for (int i = 0; i + 4 <= b.Length; i += 4) l32.Add(BitConverter.ToInt32(b, i));
        return new Dictionary<string, object> { ["addr"] = addr.ToString("X"), ["hex"] = BitConverter.ToString(b).Replace("-", ""), ["i16"] = l16, ["i32"] = l32 };
    }

    /// <summary>Write 1/2/4 bytes at an address, verifying the current value first</summary>
    public static Dictionary<string, object> RawWrite(long addr, int size, int expect, int value)
    {
        // Unlike Poke, this has no field list, range or identity check; it writes only when the
        // current value equals expect exactly.
        var r = new Dictionary<string, object> { ["addr"] = addr.ToString("X") };
        // Unreadable memory throws from ReadInt instead of giving an error entry.
        int before = ReadInt(addr, size);
        r["before"] = before;
        if (before != expect) { r["error"] = $"current value {before} != expected {expect}"; return r; }
        if (!WriteBytes(addr, Bytes(value, size))) { r["error"] = "write failed"; return r; }
        r["after"] = ReadInt(addr, size);
        return r;
    }

    /// <summary>
    /// A snapshot for diagnostics, assembled without the lock, so its fields may come from slightly
    /// different moments.
    /// </summary>
    public static Dictionary<string, object> Status() => new()
    {
        ["base"] = _gp.ToString("X"),
        ["disabled"] = _disabled ?? "",
        ["game"] = GameVersion,
        ["vtables"] = $"0x{VT_PLAYER:X} 0x{VT_PLAYER_PERSON:X} 0x{VT_PNP:X} 0x{VT_PNP_PERSON:X} 0x{VT_FULL_CONTRACT:X} 0x{VtGamePlayer:X}",
        ["contract_hook"] = ContractHook.Status,
        ["interest_hook"] = InterestHook.Status,
        ["promise_hook"] = PromiseHook.Status,
        ["index"] = IndexState,
        ["staff_layout"] = StaffLayout,
        ["generation"] = $"{_gen} (index built in {_indexGen})",
        ["load_pending"] = _watch.Pending,
        ["auto_index"] = $"{_autoBuilds} started; last: {_autoNote}" + (_autoWant >= 0 ? $"; waiting to start for generation {_autoWant}" : ""),
        ["index_frames"] = _buildFramesNote,
        ["identity_mismatches"] = Mismatches,
        ["index_builds"] = RebuildsStarted,
        ["last_mismatch"] = LastMismatch,
    };

    /// <summary>The uids that were met more than once while indexing, with every copy's details.</summary>
    public static List<Dictionary<string, object>> Duplicates(int max)
    {
        // Takes at most max player uids and at most max staff uids, each with every copy met
        // during the build.
        var list = new List<Dictionary<string, object>>();
        List<KeyValuePair<uint, List<(long, long, int)>>> players;
        // Only the copy of the list is taken under the lock; memory is read afterwards.
        lock (Gate) players = _dups.Take(max).ToList();
        foreach (var kv in players)
        {
            var copies = new List<object>();
            foreach (var (o, vt, idx) in kv.Value)
            {
                long person = o + (vt == _gp + VT_PLAYER ? 0x288 : 0x380);
                var P = Read(person, 192);
                // 0x270 bytes cover the CA field at 0x264..0x265; a shorter read shows CA as −1.
                var d = Read(o, 0x270);
                long c = P.Length >= 192 ? BitConverter.ToInt64(P, P_CONTRACT) : 0;
                copies.Add(new Dictionary<string, object>
                {
                    ["addr"] = o.ToString("X"),
                    ["index"] = idx,
                    ["pnp"] = vt == _gp + VT_PNP,
                    ["name"] = (LStr(U64(U64(person + P_COMMON))) + "|" + LStr(U64(U64(person + P_FIRST))) + " " + LStr(U64(U64(person + P_SECOND)))).Trim(),
                    ["dob"] = P.Length >= 192 ? Date16(P, P_DOB) : "",
                    ["ca"] = d.Length < 0x270 ? -1 : BitConverter.ToInt16(d, O_CA),
                    ["contract_ok"] = c != 0 && U64(c) == _gp + VT_FULL_CONTRACT,
                    ["score"] = PersonScore(person),
                    ["in_index"] = _byUid.TryGetValue(kv.Key, out var cur) && cur.obj == o,
                });
            }
            list.Add(new Dictionary<string, object> { ["uid"] = kv.Key, ["copies"] = copies });
        }
        List<KeyValuePair<uint, List<(long, int)>>> staff;
        lock (Gate) staff = _staffDups.Take(max).ToList();
        foreach (var kv in staff)
        {
            var copies = new List<object>();
            foreach (var (x, idx) in kv.Value)
            {
                // Staff copies are person-part addresses, so the person fields are read from x
                // directly.
                var P = Read(x, 192);
                long c = P.Length >= 192 ? BitConverter.ToInt64(P, P_CONTRACT) : 0;
                copies.Add(new Dictionary<string, object>
                {
                    ["addr"] = x.ToString("X"),
                    ["index"] = idx,
                    ["name"] = (LStr(U64(U64(x + P_COMMON))) + "|" + LStr(U64(U64(x + P_FIRST))) + " " + LStr(U64(U64(x + P_SECOND)))).Trim(),
                    ["dob"] = P.Length >= 192 ? Date16(P, P_DOB) : "",
                    ["contract_ok"] = c != 0 && U64(c) == _gp + VT_FULL_CONTRACT,
                    ["score"] = PersonScore(x),
                    ["in_index"] = _staffByUid.TryGetValue(kv.Key, out var cur) && cur == x,
                });
            }
            list.Add(new Dictionary<string, object> { ["uid"] = kv.Key, ["staff"] = true, ["copies"] = copies });
        }
        return list;
    }

    /// <summary>Points the index entry of uid at other's object, to exercise the identity checks.</summary>
    public static Dictionary<string, object> DebugCorrupt(uint uid, uint other)
    {
        // Staff is tried first and needs both uids in the staff map; otherwise both must be player
        // uids.
        lock (Gate)
        {
            if (_staffByUid.TryGetValue(uid, out var was) && _staffByUid.TryGetValue(other, out var now))
            {
                // After the swap, the next StaffPerson call for uid finds other's object and
                // compares its identity block with uid and the expected index.
                _staffByUid[uid] = now;
                return new Dictionary<string, object> { ["uid"] = uid, ["staff"] = true, ["was"] = was.ToString("X"), ["now"] = now.ToString("X") };
            }
            if (!_byUid.TryGetValue(other, out var o) || !_byUid.ContainsKey(uid))
                return new Dictionary<string, object> { ["error"] = "uid or other not in the index" };
            var old = _byUid[uid];
            // The next TryEntry for uid then reads other's object and compares its uid with uid,
            // which goes through Mismatch and arranges a rebuild.
            _byUid[uid] = o;
            return new Dictionary<string, object> { ["uid"] = uid, ["was"] = old.obj.ToString("X"), ["now"] = o.obj.ToString("X") };
        }
    }
}
