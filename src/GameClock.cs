/*
 * Reads the game's current date straight from the loaded game module's memory. Locate scans the
 * module for a byte pattern and resolves the date's absolute address from it, keeping a failure
 * reason in _why; Today reads four bytes there and decodes them through GameDateWord; Read packs
 * the outcome with generation, session and gate state into a dictionary.
 */
using System;
using System.Collections.Generic;

namespace FmLlm;

internal static class GameClock
{
    private const string DateLoad = "44 0F B7 35 ?? ?? ?? ?? 45 89 F0 41 81 E0 FF 01 00 00";
    private static long _addr;
    private static bool Locate()
    {
        // bind the game data on first use; the scan result is memoized per module base
        if (GameData.Base == 0) GameData.Init();
        var gp = GameData.Base;
        if (gp == 0) { _why = "game_plugin.dll not loaded"; return false; }

        var r = Memo.Get(gp, () =>
        {
            var hits = NativeScan.Aob(gp, DateLoad, 2);
            // zero matches and several matches both fail, since only a unique match pins the
            // address
            if (hits.Count != 1) return (0L, $"date load: {hits.Count} pattern hits (want 1)");
            var b = GameData.Read(gp + hits[0] + 4, 4);
            if (b.Length != 4) return (0L, "date load unreadable");
            // the signed 32-bit value 4 bytes into the match is an offset from 8 bytes past the
            // match; a match at 0x1000 holding 0x200 gives gp + 0x1208
            return (gp + hits[0] + 8 + BitConverter.ToInt32(b, 0), "");
        });
        _addr = r.ok ? r.addr : 0L;
        _why = r.fail;
        return r.ok;
    }

    // the decoded current game date, or the reason it can't be read
    public static (bool ok, string date, string why) Today()
    {
        if (!Locate()) return (false, "", _why);
        var b = GameData.Read(_addr, 4);
        if (b.Length != 4) return (false, "", "date word unreadable");
        // the four bytes are split into a low and a high 16-bit word, read little-endian
        var date = GameDateWord.Decode(BitConverter.ToUInt16(b, 0), BitConverter.ToUInt16(b, 2), out var why);
        return date != null ? (true, date, "") : (false, "", why);
    }

    public static Dictionary<string, object> Read()
    {
        var (ok, date, why) = Today();
        return new() { ["ok"] = ok, ["date"] = date, ["why"] = why, ["gen"] = GameData.Generation,
            ["session"] = ChatPanel.Session, ["gate"] = DataGate.State("gamedate").ToString().ToLowerInvariant(),
            ["on"] = DataGate.On("gamedate") };
    }

    private static string _why = "";
    private static readonly ScanMemo Memo = new();
}
