// Stands in for the game's native module and its data: writes game_plugin.dll (a PE32+ image with
// MSVC x64 RTTI type descriptors, object locators and vtables, and the code byte patterns the plugin
// searches for) and GameAssembly.dll (a code area for the runtime's method pointers), maps both into
// this process so Process.Modules lists them, and lays the people of people.json out on the native
// heap the way the game keeps them. The bytes in .text are data, except the vtable slots the plugin calls
// directly (a FULL_TRANSFER_OFFER's value, slot 7, and the stub returning 0), which run as code:
// x86-64 code, or on an Arm machine (the process's architecture) the same pieces in A64 code. Slot 14
// (mov al, 2; ret) is only compared with its bytes by the hooks, so it stays x86-64 on Arm too.
//
// Host API:
//   var img = GameImage.Load(runDir, peopleJsonPath);   // once, before the plugin looks for the game
//     writes runDir/game_plugin.dll and runDir/GameAssembly.dll, maps them, lays the people out;
//     also kept in GameImage.Current; a second call returns Current unchanged.
//   img.Base, img.AssemblyBase               module bases (game_plugin.dll, GameAssembly.dll)
//   img.Data                                 the people file as read (PeopleFile)
//   img.ObjectOf(uid), img.PersonOf(uid)     object start / person part (player +0x288, staff +0x100,
//                                            manager +0); 0 for an unknown uid
//   img.Team(clubKey), img.Club(clubKey)     TEAM object of a club (its first team), the club's record
//   img.ContractManager                      the CONTRACT_MANAGER object
//   img.Vtable(rttiName, offset)             absolute vtable address of a class at a locator offset
//   img.Code(name)                           absolute address of a code piece in .text (see Pieces); the
//                                            functions they stand for are played by GameCode
//   img.Date (get/set)                       the game date, the word the date-load pattern points at
//   img.Morale(uid), img.RelationLevel(uid, toUid)   live values (the plugin may write them)
using System.Runtime.InteropServices;
using System.Text;

namespace StandIn.Native;

public sealed unsafe class GameImage
{
    public static GameImage Current { get; private set; }

    public long Base { get; private set; }
    public long AssemblyBase { get; private set; }
    public PeopleFile Data { get; }
    public long ContractManager { get; private set; }

    readonly Dictionary<uint, (long obj, long person)> _people = new();
    readonly Dictionary<string, long> _teams = new(), _clubs = new();
    // vtable RVAs, not addresses: no managed copy of a vtable address for the memory scans to meet
    readonly Dictionary<(string, uint), long> _vtables = new();
    readonly Dictionary<string, long> _code = new();
    long _date;

    // MSVC decorated class names with the offsets (in the complete object) of their vtables.
    static readonly (string Name, uint[] Offsets)[] Classes =
    {
        (".?AVACTUAL_PLAYER@db@@", new uint[] { 0, 0x288 }),
        (".?AVACTUAL_PLAYER_AND_NON_PLAYER@db@@", new uint[] { 0, 0x380 }),
        (".?AVFULL_CONTRACT@db@@", new uint[] { 0 }),
        (".?AVGAME_ACTUAL_PLAYER@@", new uint[] { 0 }),
        (".?AVACTUAL_NON_PLAYER@db@@", new uint[] { 0, 0x100, 0x128 }),
        (".?AVTEAM@db@@", new uint[] { 0 }),
        (".?AVHUMAN_NON_PLAYER@db@@", new uint[] { 0, 0x440 }),
        (".?AVFULL_TRANSFER_OFFER@@", new uint[] { 0 }),
        (".?AVCONTRACT_MANAGER@@", new uint[] { 0 }),
    };
    const int Slots = 40;

    // Code pieces in .text, each 16-byte aligned: the byte patterns, immediates and call sites the
    // plugin's hooks look for, as few as each check needs. A {data:date} or {text:piece} token is a
    // 4-byte rip-relative displacement to that target, counted from the end of those 4 bytes (after
    // E8/E9 it makes a call or jump to that piece); @hex pads the piece with CC up to that offset.
    static readonly (string Name, string Bytes)[] Pieces =
    {
        ("ret", "31 C0 C3"),    // xor eax, eax; ret: nothing, 0 (no players in exchange, slot 33)
        ("ret2", "B0 02 C3"),   // mov al, 2; ret: FULL_TRANSFER_OFFER slot 14
        // mov eax, [rdi+58h]; add eax, [rdi+60h]; ret: fee + add-ons, FULL_TRANSFER_OFFER slot 7 (the
        // offer in rdi: .NET calls a function pointer here with the System V convention)
        ("offervalue", "8B 47 58 03 47 60 C3"),
        // movzx r14d, word [rip+date]; mov r8d, r14d; and r8d, 0x1FF
        ("dateload", "44 0F B7 35 {data:date} 45 89 F0 41 81 E0 FF 01 00 00 C3"),
        // the contract queue's walk: begin/end at +0x18/+0x20 of the CONTRACT_MANAGER, then a call
        ("queueuse", "49 8B 4C 24 18 49 8B 54 24 20 49 89 D0 49 29 C8 49 C1 F8 03 E8 {text:ret} C3"),
        // a player's interest in a club (GAME_ACTUAL_PLAYER slot 26): its prologue, then its constants
        ("interest", "41 57 41 56 41 55 41 54 56 57 55 53 48 83 EC 78 48 8B 05 00 00 00 00 " +
            "B8 14 00 01 00 B8 F0 00 10 00 B8 A0 86 01 00 B8 AF 47 00 00 C3"),
        // the talk outcome chooser: prologue, constants, and the statement type read at +0xF1
        ("talk", "55 41 57 41 56 41 55 41 54 56 57 53 48 81 EC 98 00 00 00 48 8D AC 24 80 00 00 00 48 C7 45 10 FE FF FF FF " +
            "4D 89 CF 4C 89 C3 48 89 55 C8 48 89 CF 48 83 3D 00 00 00 00 00 4C 89 4D D8 " +
            "B8 37 01 00 00 B8 87 04 00 00 B8 07 00 F0 00 B8 DB 05 00 00 B8 A0 28 00 00 B8 A1 28 00 00 " +
            "@F1 0F B6 93 80 00 00 00 48 89 F9 41 89 F0 E8 {text:ret} C3"),
        // the contract evaluation: A reads the bar at +0x43C and +0x440; B converts the bar to float
        ("contractA", "8B 81 3C 04 00 00 44 8B 91 40 04 00 00 41 83 FA 02 C3"),
        ("contractB", "41 57 41 56 56 57 55 53 48 83 EC 38 0F 29 74 24 20 44 89 C3 48 89 CE 0F 57 F6 F3 0F 2A B1 3C 04 00 00 C3"),
        // the agent's rating of a promise: reads the required rating at +0x448
        ("promise", "41 57 41 56 56 57 55 53 48 83 EC 38 48 89 D7 44 89 C3 48 89 CE 8B 81 48 04 00 00 C3"),
        // the offer commit (make offer, commit, a sale's new bid)
        ("submit", "55 41 57 41 56 41 55 41 54 56 57 53 48 81 EC 28 01 00 00 48 8D AC 24 80 00 00 00 0F 29 B5 90 00 00 00 " +
            "48 C7 85 88 00 00 00 FE FF FF FF 48 89 CF 48 8B 0A 48 85 C9 0F 84 00 00 00 00 48 89 D6 45 89 C7 C3"),
        // the selling club's answer to a bid: its prologue, the valuation's call site (E8 at +0x402)
        // and the named-price checks at +0xD8A and +0x148C
        ("respond", "41 57 41 56 41 55 41 54 56 57 55 53 48 81 EC 58 01 00 00 66 44 0F 29 94 24 40 01 00 00 " +
            "66 44 0F 29 8C 24 30 01 00 00 66 44 0F 29 84 24 20 01 00 00 66 0F 29 BC 24 10 01 00 00 66 0F 29 B4 24 00 01 00 00 " +
            "48 8B 05 00 00 00 00 48 31 E0 48 89 84 24 F8 00 00 00 48 85 D2 0F 84 00 00 00 00 4C 89 C7 48 89 D3 48 89 CD " +
            "44 88 4C 24 44 48 8B 42 08 48 63 40 08 4C 8B A4 02 88 00 00 00 4D 85 E4 74 11 49 8B 04 24 4C 89 E1 " +
            "FF 90 88 00 00 00 84 C0 74 03 45 31 E4 4C 8B 37 49 8B 76 40 4D 8B 7E 50 " +
            "@3F6 4C 89 EA 41 B8 FF FF FF FF 45 31 C9 E8 {text:value} " +
            "@D8A 48 8B B3 F8 00 00 00 48 85 F6 0F 84 00 00 00 00 48 8B 4E 50 48 85 C9 0F 84 00 00 00 00 4C 39 71 08 0F 85 00 00 00 00 4C 39 69 10 " +
            "@148C 48 8B 46 50 48 85 C0 74 17 8B 40 04 3B 44 24 60 C3"),
        // a club's valuation of a player, and an offer's status write
        ("value", "41 57 41 56 41 55 41 54 56 57 55 53 48 81 EC 48 01 00 00 0F 29 B4 24 30 01 00 00 44 89 CB 44 89 C5 49 89 D4 " +
            "48 89 CF 48 8B B4 24 B0 01 00 00 48 8B 05 00 00 00 00 C3"),
        ("status", "41 57 41 56 41 55 41 54 56 57 55 53 48 83 EC 58 48 8B 05 00 00 00 00 48 31 E0 48 89 44 24 50 0F B6 81 8D 00 00 00 38 C2 C3"),
        // the buying club's decision on a counter-offer, with the sites SellHook checks inside it:
        // the counter-offer fetch, its frame slot, the withdraw, ceiling and extra calls, the accept
        // path (a jump whose target calls submit at +0x233) and the raised bid's submit
        ("decide", "41 57 41 56 41 55 41 54 56 57 55 53 48 81 EC 48 02 00 00 66 44 0F 29 84 24 30 02 00 00 " +
            "66 0F 29 BC 24 20 02 00 00 0F 29 B4 24 10 02 00 00 48 89 CF 48 8B 05 00 00 00 00 48 31 " +
            "E0 48 89 84 24 08 02 00 00 48 8B 0A 48 85 C9 74 00 48 83 79 40 00 0F 84 00 00 00 00 48 " +
            "8B 41 38 48 85 C0 0F 84 00 00 00 00 48 89 D6 83 78 0C FF 74 00 45 89 C4 45 89 CD " +
            "@22E 48 63 40 64 48 85 C0 0F 88 00 00 00 00 48 8B 51 38 48 8B 49 40 48 29 D1 48 C1 F9 03 48 39 C1 0F 86 00 00 00 00 48 8B 1C C2 " +
            "@286 48 89 9C 24 F8 01 00 00 " +
            "@FEB 48 89 F9 4C 89 FA 45 31 C0 45 89 E9 E8 {text:withdraw} " +
            "@1736 4C 89 64 24 20 48 89 D9 48 89 EA 44 0F B6 44 24 68 45 89 F1 E8 {text:maxv} 89 44 24 68 " +
            "@18E8 48 89 DA 45 89 F8 E8 {text:extra} 41 89 C6 41 89 C4 44 03 64 24 68 48 8B 8C 24 F8 01 00 00 " +
            "@2E00 E8 {text:accept} @35EA E8 {text:submit} C3"),
        ("accept", "E9 {text:acceptbody}"),
        ("acceptbody", "@233 E8 {text:submit} C3"),
        // the buying club's ceiling for a player, its extra, and the withdraw of an offer
        ("maxv", "41 57 41 56 41 55 41 54 56 57 55 53 48 81 EC A8 00 00 00 0F 29 BC 24 90 00 00 00 0F 29 B4 24 80 00 00 00 " +
            "48 8B 05 00 00 00 00 48 31 E0 48 89 44 24 78 44 89 4C 24 6C C3"),
        ("extra", "55 41 56 56 57 53 48 81 EC 60 01 00 00 48 8D AC 24 80 00 00 00 0F 29 B5 D0 00 00 00 48 C7 85 C8 00 00 00 FE FF FF FF 44 89 C7 C3"),
        ("withdraw", "41 57 41 56 41 55 41 54 56 57 55 53 48 83 EC 48 44 89 C7 48 89 D6 48 89 CB 48 8B 05 00 00 00 00 C3"),
    };

    // The pieces the plugin calls through vtable slots, in A64 code for an Arm process (first argument
    // in x0, result in w0; little-endian words): mov w0, #0; ret /
    // ldr w1, [x0, #0x58]; ldr w2, [x0, #0x60]; add w0, w1, w2; ret. The slots point at these there;
    // written in the file before it is mapped executable, they need no instruction-cache flush. Slot 14's
    // ret2 is searched for by its x86-64 bytes (B0 02 C3) and never called, so it has no A64 piece.
    static readonly bool Arm = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
    static readonly (string Name, string Bytes)[] ArmPieces =
    {
        ("arm ret", "00 00 80 52 C0 03 5F D6"),
        ("arm offervalue", "01 58 40 B9 02 60 40 B9 20 00 02 0B C0 03 5F D6"),
    };

    // Vtable slots that hold a code piece; every other slot holds the stub returning 0.
    static readonly (string Class, int Slot, string Piece)[] SlotPieces =
    {
        (".?AVFULL_TRANSFER_OFFER@@", 7, "offervalue"),
        (".?AVFULL_TRANSFER_OFFER@@", 14, "ret2"),
        (".?AVGAME_ACTUAL_PLAYER@@", 26, "interest"),
    };

    internal const int O_POS = 0x150, O_ATTR = 0x15F, O_HEIGHT = 0x22E, O_SHARP = 0x258, O_FIT = 0x25C, O_REP_CUR = 0x25E,
        O_REP_WORLD = 0x260, O_CA = 0x264, O_PA = 0x266, O_MORALE = 0x26C;
    internal const int P_INDEX = 0x08, P_UID = 0x0C, P_FIRST = 0x50, P_SECOND = 0x58, P_COMMON = 0x60, P_PERSONALITY = 0x70,
        P_RELATIONS = 0x78, P_DOB = 0x88, P_CONTRACT = 0xA8;
    const int K_TEAM = 0x10, K_FIRST_TEAM = 0x18, K_WAGE = 0x20, K_JOB = 0x26, K_START = 0x44, K_END = 0x48, K_JOINED = 0x4C;

    static readonly string[] Positions = { "GK", "SW", "DL", "DC", "DR", "DM", "ML", "MC", "MR", "AML", "AMC", "AMR", "ST", "WBL", "WBR" };
    static readonly string[] Attrs =
    {
        "Crossing", "Dribbling", "Finishing", "Heading", "Long Shots", "Marking", "Off The Ball", "Passing", "Penalties", "Tackling", "Vision",
        "Handling", "Aerial Reach", "Command Of Area", "Communication", "Kicking", "Throwing", "Anticipation", "Decisions", "One On Ones",
        "Positioning", "Reflexes", "First Touch", "Technique", "Left Foot", "Right Foot", "Flair", "Corners", "Teamwork", "Work Rate",
        "Long Throws", "Eccentricity", "Rushing Out", "Tendency To Punch", "Acceleration", "Free Kicks", "Strength", "Stamina", "Pace", "Jumping",
        "Leadership", "Dirtiness", "Balance", "Bravery", "Consistency", "Aggression", "Agility", "Important Matches", "Injury Proneness", "Versatility",
        "Natural Fitness", "Determination", "Composure", "Concentration",
    };
    static readonly string[] Personality = { "Adaptability", "Ambition", "Loyalty", "Pressure", "Professionalism", "Sportsmanship", "Temperament", "Controversy" };

    GameImage(PeopleFile data) => Data = data;

    public static GameImage Load(string runDir, string peopleJson)
    {
        if (Current != null) return Current;   // one game per process, as the plugin binds its base once
        var img = new GameImage(PeopleFile.Read(peopleJson));
        Directory.CreateDirectory(runDir);
        img.MapGame(Path.Combine(runDir, "game_plugin.dll"));
        img.MapAssembly(Path.Combine(runDir, "GameAssembly.dll"));
        img.LayOut();
        img.Date = D(img.Data.Date);
        Current = img;
        GameCode.Register(img);
        return img;
    }

    public long ObjectOf(uint uid) => _people.TryGetValue(uid, out var p) ? p.obj : 0;
    public long PersonOf(uint uid) => _people.TryGetValue(uid, out var p) ? p.person : 0;
    public long Team(string clubKey) => _teams.TryGetValue(clubKey, out var t) ? t : 0;
    public long Club(string clubKey) => _clubs.TryGetValue(clubKey, out var c) ? c : 0;
    public long Vtable(string rttiName, uint offset) => _vtables.TryGetValue((rttiName, offset), out var v) ? Base + v : 0;
    public long Code(string name) => _code.TryGetValue(name, out var c) ? c : 0;

    public DateTime Date
    {
        get => new DateTime(*(ushort*)(_date + 2), 1, 1).AddDays((*(ushort*)_date & 0x1FF) - 1);
        set => *(uint*)_date = Date16(value);
    }

    public int Morale(uint uid) => Data.Person(uid) is { IsPlayer: true } ? *(byte*)(ObjectOf(uid) + O_MORALE) : -1;

    public int RelationLevel(uint uid, uint toUid)
    {
        long p = PersonOf(uid), to = PersonOf(toUid);
        if (p == 0 || to == 0) return -1;
        long vec = *(long*)(p + P_RELATIONS);
        for (long q = *(long*)vec; q < *(long*)(vec + 8); q += 16)
            if (*(long*)q == to) return *(byte*)(q + 12);
        return -1;
    }

    // ---- the images ----

    /// One section of an image being written: its bytes and the RVA it goes to.
    sealed class Sec
    {
        public string Name; public uint Rva; public uint Flags; public List<byte> B = new();
        public int Align(int a) { while (B.Count % a != 0) B.Add(Name == ".text" ? (byte)0xCC : (byte)0); return B.Count; }
    }

    const uint CodeFlags = 0x60000020, RData = 0x40000040, RwData = 0xC0000040;

    void MapGame(string path)
    {
        var text = new Sec { Name = ".text", Flags = CodeFlags };
        var rdata = new Sec { Name = ".rdata", Flags = RData };
        var data = new Sec { Name = ".data", Flags = RwData };
        // .data: the type descriptors (vtable pointer, spare, decorated name) and the date word.
        var td = new Dictionary<string, int>();
        foreach (var (name, _) in Classes)
        {
            td[name] = data.Align(16);
            data.B.AddRange(new byte[16]);
            data.B.AddRange(Encoding.ASCII.GetBytes(name + "\0"));
        }
        int dateOff = data.Align(16);
        data.B.AddRange(new byte[4]);
        data.B.AddRange(new byte[0x60]);   // names are read 0x60 bytes at a time
        // .text: the code pieces, with their rip-relative targets patched once every RVA is known.
        var pieceOff = new Dictionary<string, int>();
        var rel = new List<(int at, string target)>();
        foreach (var (name, bytes) in Arm ? Pieces.Concat(ArmPieces) : Pieces)
        {
            int start = pieceOff[name] = text.Align(16);
            foreach (var tok in bytes.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                if (tok.StartsWith('{')) { rel.Add((text.B.Count, tok.Trim('{', '}'))); text.B.AddRange(new byte[4]); }
                else if (tok.StartsWith('@'))
                {
                    int to = start + Convert.ToInt32(tok[1..], 16);
                    if (text.B.Count > to) throw new InvalidDataException($"piece {name}: already past {tok}");
                    while (text.B.Count < to) text.B.Add(0xCC);
                }
                else text.B.Add(Convert.ToByte(tok, 16));
        }
        text.Align(16);
        text.Rva = 0x1000;
        rdata.Rva = text.Rva + Round(text.B.Count);
        // .rdata: complete object locators, then each vtable with the locator pointer before it.
        // Absolute pointers are written as RVAs and listed in fix, to get the base added after mapping.
        var fix = new List<(Sec, int)>();
        var col = new Dictionary<(string, uint), int>();
        foreach (var (name, offs) in Classes)
            foreach (var off in offs)
            {
                int at = rdata.Align(4);
                col[(name, off)] = at;
                U32(rdata, 1); U32(rdata, off); U32(rdata, 0); U32(rdata, 0); U32(rdata, 0); U32(rdata, (uint)(rdata.Rva + at));
            }
        var vtOff = new Dictionary<(string, uint), int>();
        foreach (var (name, offs) in Classes)
            foreach (var off in offs)
            {
                rdata.Align(8);
                fix.Add((rdata, rdata.B.Count)); U64(rdata, rdata.Rva + (uint)col[(name, off)]);
                vtOff[(name, off)] = rdata.B.Count;
                for (int s = 0; s < Slots; s++)
                {
                    var stub = SlotPieces.FirstOrDefault(x => x.Class == name && x.Slot == s).Piece ?? "ret";
                    if (pieceOff.ContainsKey("arm " + stub)) stub = "arm " + stub;
                    fix.Add((rdata, rdata.B.Count)); U64(rdata, text.Rva + (uint)pieceOff[stub]);
                }
            }
        rdata.Align(16);
        data.Rva = rdata.Rva + Round(rdata.B.Count);
        // type descriptor RVAs into the locators (+0x0C)
        foreach (var ((name, off), at) in col) Put32(rdata, at + 12, data.Rva + (uint)td[name]);
        foreach (var (at, target) in rel)
        {
            var parts = target.Split(':');
            uint to = parts[0] == "data" ? data.Rva + (uint)dateOff : text.Rva + (uint)pieceOff[parts[1]];
            Put32(text, at, (uint)((int)to - (int)(text.Rva + at + 4)));
        }
        Base = Map(path, new[] { text, rdata, data }, fix);
        foreach (var (k, at) in vtOff) _vtables[k] = rdata.Rva + at;
        foreach (var (k, at) in pieceOff) _code[k] = Base + text.Rva + at;
        _date = Base + data.Rva + dateOff;
    }

    void MapAssembly(string path)
    {
        // Room for 65536 method bodies of 16 bytes; the runtime stand-in hands out method pointers here.
        var text = new Sec { Name = ".text", Flags = CodeFlags, Rva = 0x1000 };
        text.B.AddRange(Enumerable.Repeat((byte)0xCC, 0x100000));
        AssemblyBase = Map(path, new[] { text }, new());
    }

    static uint Round(int n) => (uint)((n + 0xFFF) & ~0xFFF);
    static void U32(Sec s, uint v) => s.B.AddRange(BitConverter.GetBytes(v));
    static void U64(Sec s, long v) => s.B.AddRange(BitConverter.GetBytes(v));
    static void Put32(Sec s, int at, uint v) { var b = BitConverter.GetBytes(v); for (int i = 0; i < 4; i++) s.B[at + i] = b[i]; }

    /// Reserves the image's address range, writes the file for that base and maps it over the
    /// reservation section by section (file alignment = section alignment = 0x1000).
    static long Map(string path, Sec[] secs, List<(Sec s, int at)> fix)
    {
        uint size = secs[^1].Rva + Round(secs[^1].B.Count);
        long b = mmap(0, size, 0, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
        if (b == -1) throw new IOException("mmap reserve failed: " + Marshal.GetLastPInvokeError());
        foreach (var (s, at) in fix)
        {
            var v = BitConverter.GetBytes(b + BitConverter.ToInt64(s.B.GetRange(at, 8).ToArray()));
            for (int i = 0; i < 8; i++) s.B[at + i] = v[i];
        }
        var file = new byte[size];
        Headers(file, secs, b, size);
        foreach (var s in secs) s.B.CopyTo(file, (int)s.Rva);
        var tmp = path + "." + Environment.ProcessId + ".tmp";
        File.WriteAllBytes(tmp, file);
        File.Move(tmp, path, true);
        int fd = open(path, 0);
        if (fd < 0) throw new IOException("open failed: " + path);
        try
        {
            MapAt(b, 0x1000, PROT_READ, fd, 0);
            foreach (var s in secs)
                MapAt(b + s.Rva, Round(s.B.Count), PROT_READ | (s.Flags == CodeFlags ? PROT_EXEC : 0) | (s.Flags == RwData ? PROT_WRITE : 0), fd, s.Rva);
        }
        finally { close(fd); }
        return b;
    }

    static void MapAt(long at, long len, int prot, int fd, long off)
    {
        if (mmap(at, len, prot, MAP_PRIVATE | MAP_FIXED, fd, off) != at) throw new IOException("mmap failed: " + Marshal.GetLastPInvokeError());
    }

    /// MZ header, PE signature, COFF header, PE32+ optional header and the section table.
    static void Headers(byte[] f, Sec[] secs, long imageBase, uint size)
    {
        void W16(int o, int v) => BitConverter.GetBytes((ushort)v).CopyTo(f, o);
        void W32(int o, uint v) => BitConverter.GetBytes(v).CopyTo(f, o);
        void W64(int o, long v) => BitConverter.GetBytes(v).CopyTo(f, o);
        f[0] = (byte)'M'; f[1] = (byte)'Z';
        const int pe = 0x80, opt = pe + 24, optSize = 0xF0;
        W32(0x3C, pe);
        f[pe] = (byte)'P'; f[pe + 1] = (byte)'E';
        W16(pe + 4, 0x8664);                 // machine: x64
        W16(pe + 6, secs.Length);
        W16(pe + 20, optSize);
        W16(pe + 22, 0x2022);                // executable, large-address aware, DLL
        uint codeSize = 0, dataSize = 0;
        foreach (var s in secs) if (s.Flags == CodeFlags) codeSize += Round(s.B.Count); else dataSize += Round(s.B.Count);
        W16(opt, 0x20B);                     // PE32+
        f[opt + 2] = 14;                     // linker version
        W32(opt + 4, codeSize);
        W32(opt + 8, dataSize);
        W32(opt + 20, 0x1000);               // base of code
        W64(opt + 24, imageBase);
        W32(opt + 32, 0x1000);               // section alignment
        W32(opt + 36, 0x1000);               // file alignment
        W16(opt + 40, 6); W16(opt + 48, 6);  // OS and subsystem version 6.0
        W32(opt + 56, size);                 // size of image
        W32(opt + 60, 0x1000);               // size of headers
        W16(opt + 68, 2);                    // subsystem: Windows GUI
        W16(opt + 70, 0x160);                // high-entropy VA, dynamic base, NX compatible
        W64(opt + 72, 0x100000); W64(opt + 80, 0x1000); W64(opt + 88, 0x100000); W64(opt + 96, 0x1000);
        W32(opt + 108, 16);                  // data directories (all empty)
        int st = opt + optSize;
        for (int i = 0; i < secs.Length; i++)
        {
            int o = st + 40 * i; var s = secs[i];
            Encoding.ASCII.GetBytes(s.Name).CopyTo(f, o);
            W32(o + 8, (uint)s.B.Count); W32(o + 12, s.Rva); W32(o + 16, Round(s.B.Count)); W32(o + 20, s.Rva);
            W32(o + 36, s.Flags);
        }
    }

    // ---- the people on the native heap ----

    static long Alloc(int size) => (long)NativeMemory.AllocZeroed((nuint)size);

    void LayOut()
    {
        // A club's record (id at +8) and its first team (TEAM: index and uid at +8/+0xC, a byte
        // 0 at +0x2F for a team of a club, the club's record at +0x30).
        foreach (var c in Data.Clubs)
        {
            long club = Alloc(0x40), t = Alloc(0x40);
            *(int*)(club + 8) = c.Index; *(uint*)(club + 0xC) = c.Uid;
            *(long*)t = Vtable(".?AVTEAM@db@@", 0);
            *(int*)(t + 8) = c.Index; *(uint*)(t + 0xC) = c.Uid;
            *(long*)(t + 0x30) = club;
            _teams[c.Key] = t; _clubs[c.Key] = club;
        }
        // A player object's +8 points at a small table whose int at +8 is the offset (from the
        // object) of the holder of its contract pointer, less 0x88: the person's +0xA8.
        long contractAt = Alloc(16);
        *(int*)(contractAt + 8) = 0x288 + P_CONTRACT - 0x88;
        // First every object, so relations can point at any person.
        foreach (var p in Data.People)
        {
            long obj, person;
            switch (p.Kind)
            {
                case "player":
                    obj = Alloc(0x400); person = obj + 0x288;
                    *(long*)obj = Vtable(".?AVACTUAL_PLAYER@db@@", 0);
                    *(long*)person = Vtable(".?AVACTUAL_PLAYER@db@@", 0x288);
                    *(long*)(obj + 8) = contractAt;
                    break;
                case "staff":
                    obj = Alloc(0x200); person = obj + 0x100;
                    *(long*)obj = Vtable(".?AVACTUAL_NON_PLAYER@db@@", 0);
                    *(long*)person = Vtable(".?AVACTUAL_NON_PLAYER@db@@", 0x100);
                    *(long*)(obj + 0x128) = Vtable(".?AVACTUAL_NON_PLAYER@db@@", 0x128);
                    break;
                case "manager":
                    obj = Alloc(0x480); person = obj;
                    *(long*)obj = Vtable(".?AVHUMAN_NON_PLAYER@db@@", 0);
                    *(long*)(obj + 0x440) = Vtable(".?AVHUMAN_NON_PLAYER@db@@", 0x440);
                    break;
                default: throw new InvalidDataException($"person {p.Uid}: unknown kind '{p.Kind}'");
            }
            _people[p.Uid] = (obj, person);
        }
        foreach (var p in Data.People)
        {
            var (obj, person) = _people[p.Uid];
            *(int*)(person + P_INDEX) = p.Index; *(uint*)(person + P_UID) = p.Uid;
            *(long*)(person + P_FIRST) = Name(p.First);
            *(long*)(person + P_SECOND) = Name(p.Last);
            *(long*)(person + P_COMMON) = Name(p.Common);
            for (int i = 0; i < Personality.Length; i++) *(byte*)(person + P_PERSONALITY + i) = (byte)Get(p.Personality, Personality[i], 10);
            *(uint*)(person + P_DOB) = Date16(D(p.Dob));
            *(long*)(person + P_RELATIONS) = Relations(p);
            if (p.Contract != null) *(long*)(person + P_CONTRACT) = Contract(p);
            if (!p.IsPlayer) continue;
            for (int i = 0; i < Positions.Length; i++) *(byte*)(obj + O_POS + i) = (byte)Get(p.Positions, Positions[i], 1);
            for (int i = 0; i < Attrs.Length; i++) *(byte*)(obj + O_ATTR + i) = (byte)(5 * Get(p.Attributes, Attrs[i], 10));
            *(ushort*)(obj + O_HEIGHT) = (ushort)p.Height;
            *(short*)(obj + O_SHARP) = (short)p.Sharpness;
            *(short*)(obj + O_FIT) = (short)p.Fitness;
            *(ushort*)(obj + O_REP_CUR) = (ushort)p.RepCurrent;
            *(ushort*)(obj + O_REP_WORLD) = (ushort)p.RepWorld;
            *(short*)(obj + O_CA) = (short)p.Ca;
            *(short*)(obj + O_PA) = (short)p.Pa;
            *(byte*)(obj + O_MORALE) = (byte)p.Morale;
        }
        // The contract queue: the vector of 8-byte records {person index, day | code << 9, year} at +0x18/+0x20.
        long cm = ContractManager = Alloc(0x40);
        *(long*)cm = Vtable(".?AVCONTRACT_MANAGER@@", 0);
        long q = Alloc(Math.Max(8, 8 * Data.ContractQueue.Count));
        for (int i = 0; i < Data.ContractQueue.Count; i++)
        {
            var e = Data.ContractQueue[i];
            var who = Data.Person(e.Person) ?? throw new InvalidDataException($"queue: unknown person {e.Person}");
            *(int*)(q + 8 * i) = who.Index;
            *(uint*)(q + 8 * i + 4) = Date16(D(e.Date)) | (uint)(e.Code << 9);
        }
        *(long*)(cm + 0x18) = q; *(long*)(cm + 0x20) = q + 8 * Data.ContractQueue.Count;
    }

    static DateTime D(string s) => DateTime.ParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    static int Get(Dictionary<string, int> d, string k, int dflt) => d.TryGetValue(k, out var v) ? v : dflt;

    /// Date16: day of the year (1 = January 1st) in the low 9 bits of the first word, the year in the second.
    static uint Date16(DateTime d) => (uint)d.DayOfYear | (uint)d.Year << 16;

    /// A name field: pointer → pointer → length-prefixed UTF-8 text; 0 for no name.
    static long Name(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        var b = Encoding.UTF8.GetBytes(s);
        long str = Alloc(4 + b.Length);
        *(int*)str = b.Length;
        Marshal.Copy(b, 0, (nint)(str + 4), b.Length);
        long holder = Alloc(8);
        *(long*)holder = str;
        return holder;
    }

    /// The relation vector: a {begin, end} header and 16-byte entries {target person, u16 kind @+8, u8 level @+12}.
    long Relations(PersonData p)
    {
        long hdr = Alloc(16), v = Alloc(Math.Max(16, 16 * p.Relations.Count));
        for (int i = 0; i < p.Relations.Count; i++)
        {
            var r = p.Relations[i];
            long e = v + 16 * i;
            *(long*)e = PersonOf(r.To) is var to && to != 0 ? to : throw new InvalidDataException($"person {p.Uid}: relation to unknown {r.To}");
            *(ushort*)(e + 8) = (ushort)r.Kind;
            *(byte*)(e + 12) = (byte)r.Level;
        }
        *(long*)hdr = v; *(long*)(hdr + 8) = v + 16 * p.Relations.Count;
        return hdr;
    }

    long Contract(PersonData p)
    {
        var k = p.Contract;
        long c = Alloc(0x60);
        *(long*)c = Vtable(".?AVFULL_CONTRACT@db@@", 0);
        long team = p.Club.Length > 0 ? Team(p.Club) : 0;
        if (p.Club.Length > 0 && team == 0) throw new InvalidDataException($"person {p.Uid}: unknown club '{p.Club}'");
        *(long*)(c + K_TEAM) = team; *(long*)(c + K_FIRST_TEAM) = team;
        *(int*)(c + K_WAGE) = k.Wage;
        *(ushort*)(c + K_JOB) = (ushort)k.Job;
        *(uint*)(c + K_START) = Date16(D(k.Start));
        *(uint*)(c + K_END) = Date16(D(k.End));
        *(uint*)(c + K_JOINED) = Date16(D(k.Joined));
        return c;
    }

    const int PROT_READ = 1, PROT_WRITE = 2, PROT_EXEC = 4, MAP_PRIVATE = 2, MAP_FIXED = 0x10, MAP_ANONYMOUS = 0x20;
    [DllImport("libc", SetLastError = true)] static extern long mmap(long addr, long len, int prot, int flags, int fd, long off);
    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
    [DllImport("libc")] static extern int close(int fd);
}
