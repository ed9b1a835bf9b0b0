using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace FmLlm;

/// <summary>
/// Give the plugin's own labels a font the game's interface can draw them with.
///
/// These labels hold Chinese or Korean text, and not every font the game's UI uses has those glyphs. Missing glyphs come out as
/// empty boxes.</summary>
internal static class Fonts
{
    private static bool _have;
    private static FontDefinition? _font;
    private static float _nextTry;
    private static bool _warned;
    private static int _searches, _walked, _systemBuilds;
    private static string _source = "";
    private static readonly List<VisualElement> Targets = new();   // pruned when it grows

    private static bool _systemTried;
    private static FontAsset? _system;
    private static FontAsset? _patched;  // the game font whose fallback list has the system font in it — put back if the language changes

    // Pruning side of the registry. _pruneAt doubles as the count rises so the list isn't filtered on every Use().
    private static int _pruneAt = 3000;

    private static bool _ko;

    // The system-font list and the two glyph probes depend on the script the interface is in.
    private static string[] OsFamilies => _ko ? OsFamiliesKo : OsFamiliesZh;
    private static string Probe => _ko ? ProbeKo : ProbeZh;
    private static string MixProbe => _ko ? MixProbeKo : MixProbeZh;

    private static bool IsScript(char c)
    {
        return _ko ? c is >= '\uAC00' and <= '\uD7A3' : c is >= '\u4E00' and <= '\u9FFF';
    }

    /// <summary>Characters a font must have to be usable, and the mixed sample whose suppliers are reported.</summary>
    private const string ProbeZh = "插件设置对话中文", ProbeKo = "플러그인설정대화한국어";
    private const string MixProbeZh = "对话服务模型没登录检查更新插件设置关系制表长期记忆", MixProbeKo = "대화서비스모델로그인확인업데이트플러그인설정관계장기기억";

    private static readonly string[] OsFamiliesZh = { "Microsoft YaHei UI", "Microsoft YaHei", "DengXian", "SimHei", "SimSun", "Microsoft JhengHei UI", "Yu Gothic UI", "Malgun Gothic" };
    private static readonly string[] OsFamiliesKo = { "Malgun Gothic", "Microsoft YaHei UI", "Microsoft YaHei", "DengXian", "SimHei", "SimSun", "Microsoft JhengHei UI", "Yu Gothic UI" };

    /// <summary>True when the font in use is a system font rather than one of the game's.</summary>
    internal static bool WideLatin => _have && _source.StartsWith("system font", System.StringComparison.Ordinal);

    /// <summary>Register a label for the font to be put on, and put it on now if one has been found.</summary>
    internal static void Use(VisualElement target)
    {
        if (target == null) return;
        if (Targets.Count >= _pruneAt)
        {
            // Only detached or collected labels are dropped. A label still on a panel stays
            // registered, so a later Take can reach it.
            Targets.RemoveAll(static t => t == null || t.WasCollected || t.panel == null);
            // The next prune waits until the list doubles, with a floor of 3000. For example, 5000
            // live labels left after pruning means no prune until 10000.
            _pruneAt = System.Math.Max(3000, Targets.Count * 2);
        }
        Targets.Add(target);
        if (Ensure()) target.style.unityFontDefinition = new StyleFontDefinition(_font!);
    }

    /// <summary>The language changed: forget the font, so the next label built searches again for the script the interface is now in.</summary>
    internal static void LanguageChanged()
    {
        var ko = Lang.Ko;
        // If the script is the same, the current font and any fallback patch stay.
        if (ko == _ko) return;
        Plugin.L.LogInfo($"Font: interface script changes to {(ko ? "Korean" : "Chinese")}, searching again");
        Forget();
    }

    /// <summary>Nothing found, nothing patched: as if the plugin had just loaded. The fallback patch is removed too.</summary>
    private static void Forget()
    {
        // Unpatch runs before _system is cleared, because it finds the inserted font by _system's
        // pointer.
        Unpatch();
        if (_system != null)
        {
            // The runtime system font is never unloaded by Unity, so it and its atlas are destroyed here.
            try { foreach (var tex in _system.atlasTextures) if (tex != null) UnityEngine.Object.Destroy(tex); } catch { }
            try { UnityEngine.Object.Destroy(_system); } catch { }
        }
        _have = false; _font = null; _nextTry = 0f; _warned = false; _source = ""; _systemTried = false; _system = null;
    }

    private static bool Ensure()
    {
        if (_have) return true;
        var t = UnityEngine.Time.realtimeSinceStartup;
        if (t < _nextTry) return false;
        // The next attempt is scheduled before searching, so a search that throws also waits 5 s.
        _nextTry = t + 5f;
        _searches++;
        // This is the script the search ran for, and LanguageChanged compares against it.
        _ko = Lang.Ko;
        try
        {
            // Game fonts are preferred. A system font is built only when no game font would do, or
            // when the systemOnly switch is set.
            if (!_systemOnly && FromGame()) return true;
            if (FromSystem()) return true;
        }
        catch (Exception e) { Plugin.L.LogWarning($"Font search failed: {e.Message}"); }
        // The warning is logged once until Forget, however many retries fail.
        if (!_warned)
        {
            _warned = true;
            Plugin.L.LogWarning(
                $"No font that can draw {(_ko ? "Korean" : "Chinese")} found yet; the plugin's labels may show boxes. Retrying at most every 5 s.");
        }
        return false;
    }

    /// <summary>One pass over the game's UI text elements, looking for a font that can draw the interface's script.</summary>
    private static bool FromGame()
    {
        FontDefinition? best = null;
        string? origin = null;
        var seen = new HashSet<System.IntPtr>();
        var unreadable = 0;
        _walked = 0;
        foreach (var (_, _, e) in UiTracker.Walk(-1, 100000))
        {
            _walked++;
            if (UiTracker.TypeName(e) != "SIText") continue;
            try
            {
                var te = e.TryCast<TextElement>();
                if (te == null || string.IsNullOrEmpty(te.text)) continue;
                // This label's resolved font already draws the script, so it wins at once, even
                // over a font found earlier as best.
                if (!_skipChineseLabels && !_failAll && te.text.Any(IsScript))
                {
                    // A label in this interface's own script: take its font as it is.
                    var fd = te.resolvedStyle.unityFontDefinition;
                    if (fd != null) return Take(fd, $"game label '{te.text}'");
                    continue;
                }
                // At most 12 distinct font assets are probed, and the first that can draw the
                // probe is kept. After that, only a label in the script can still change the
                // result.
                if (best != null || seen.Count >= 12 || te.panel == null) continue;
                var d = te.resolvedStyle.unityFontDefinition;
                var fa = d?.fontAsset;
                // Assets are keyed by native pointer, so each one is probed once per pass.
                if (fa == null || !seen.Add(fa.Pointer)) continue;
                if (CanDraw(fa)) { best = d; origin = te.text; }   // no break: the loop keeps checking labels while it collects fonts
            }
            catch { unreadable++; }
        }
        if (unreadable > 0) Plugin.L.LogInfo($"Font search: {unreadable} game labels had no readable font");
        if (best == null) return false;
        var fa0 = best.fontAsset!;
        var name = Name(fa0);
        var supp = Suppliers(fa0);
        // One supplier counts only when it is a named font. "other", "none" and "?" mean the
        // source is unknown or missing.
        if (supp.Count == 1 && !supp.ContainsKey("other") && !supp.ContainsKey("none") && !supp.ContainsKey("?"))
            return Take(best, $"game font '{name}' (from '{origin}', Chinese from {Join(supp)})");

        // The characters come from more than one supplier, so sizes would be uneven. Put the system's Chinese font in front of the font's fallback list.
        Plugin.L.LogInfo($"Font '{name}' draws Chinese from {Join(supp)}: uneven sizes, adding the system's Chinese font in front");
        var sys = BuildSystem();
        // This changes the game's own font asset. _patched records it so Forget can take the
        // insertion back out.
        if (sys != null && PutFirst(fa0, sys))
        {
            // Check again which fonts now supply the characters.
            var supp2 = Suppliers(fa0); var sysName = Name(sys);
            // Passes only if every probe character now comes from the game face or the system
            // font.
            if (supp2.Keys.All(k => k == name || k == sysName))
                return Take(best, $"game font '{name}' with system Chinese font '{sysName}' first in its fallbacks (from '{origin}'; Chinese from {Join(supp2)})");
            Plugin.L.LogWarning($"Font: after adding '{Name(sys)}', Chinese still comes from {Join(supp2)}");
        }
        // Uneven sizes are accepted rather than falling back to a system font.
        return Take(best, $"game font '{name}' (from '{origin}', Chinese from {Join(supp)}, sizes may vary)");
    }

    /// <summary>No game font would do: use a system font.</summary>
    private static bool FromSystem()
    {
        var fa = BuildSystem();
        return fa != null && Take(FontDefinition.FromSDFFont(fa), $"system font '{Name(fa)}'");
    }

    /// <summary>The CJK system font, built once and cached: first from the whole family list, else from the first single family that can draw the probe.</summary>
    private static FontAsset? BuildSystem()
    {
        // The result is cached even when it is null, so a failed build is not retried until
        // Forget.
        if (_systemTried) return _system;
        _systemTried = true;
        _systemBuilds++;
        FontAsset? fa = null;
        try { fa = FontAsset.CreateFontAssetWithOSFallbackList(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray(OsFamilies), 90); }
        catch (Exception e) { Plugin.L.LogWarning($"System font list: {e.Message}"); }
        // A list font missing probe characters is dropped. Single families are then tried in list
        // order, and the Korean list puts Malgun Gothic first.
        if (fa == null || !CanDraw(fa))
        {
            fa = null;
            foreach (var fam in OsFamilies)
            {
                FontAsset? one = null;
                try { one = FontAsset.CreateFontAssetFromFamilyName(fam, 90); }
                catch (Exception e) { Plugin.L.LogWarning($"System font {fam}: {e.Message}"); }
                if (one != null && CanDraw(one)) { fa = one; break; }
            }
        }
        if (fa != null)
        {
            // Unity will neither save this runtime asset nor unload it as unused.
            fa.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            try { fa.name = _ko ? "FM LLM system Korean font" : "FM LLM system Chinese font"; } catch { }
        }
        _system = fa;
        return fa;
    }

    /// <summary>Put the given font first in a game font's fallback list. Returns whether the insertion was made.</summary>
    private static bool PutFirst(FontAsset game, FontAsset first)
    {
        try
        {
            var tbl = game.fallbackFontAssetTable;
            if (tbl == null) { tbl = new Il2CppSystem.Collections.Generic.List<FontAsset>(); game.fallbackFontAssetTable = tbl; }
            // Earlier copies are removed so that repeated calls leave the font in the list exactly
            // once.
            for (var i = tbl.Count - 1; i >= 0; i--)
                if (tbl[i] != null && tbl[i].Pointer == first.Pointer) tbl.RemoveAt(i);
            tbl.Insert(0, first);
            // HasCharacter's third argument lets the asset add glyphs on demand.
            try { game.ClearFallbackCharacterTable(); } catch { }    // cached lookups may predate the insertion
            _patched = game;
            return true;
        }
        catch (Exception e) { Plugin.L.LogWarning($"Font fallback: {e.Message}"); return false; }
    }

    /// <summary>Remove the system font from the fallback list it was put into.</summary>
    private static void Unpatch()
    {
        // Without the system font there is nothing to remove, so only the record is cleared.
        if (_patched == null || _system == null) { _patched = null; return; }
        try
        {
            var tbl = _patched.fallbackFontAssetTable;
            if (tbl != null)
                for (var i = tbl.Count - 1; i >= 0; i--)
                    if (tbl[i] != null && tbl[i].Pointer == _system.Pointer) tbl.RemoveAt(i);
            try { _patched.ClearFallbackCharacterTable(); } catch { }
        }
        catch (Exception e) { Plugin.L.LogWarning($"Font fallback undo: {e.Message}"); }
        _patched = null;
    }

    /// <summary>Whether the font, with its fallbacks, has every character of the probe.</summary>
    private static bool CanDraw(FontAsset fa)
    {
        if (_failAll) return false;
        // The probe counts fallbacks, so a face drawing it only through its fallback list passes.
        try { return Probe.All(c => fa.HasCharacter(c, true, true)); }
        catch { return false; }
    }

    /// <summary>State of the font search for the debug endpoint; optionally resets it with the given test switches.</summary>
    internal static System.Collections.Generic.Dictionary<string, object?> Debug(bool reset, bool noChinese, bool systemOnly, bool failAll)
    {
        if (reset)
        {
            Forget();
            _skipChineseLabels = noChinese; _systemOnly = systemOnly; _failAll = failAll;
            var now = UnityEngine.Time.realtimeSinceStartup;
            // Forget reset _nextTry, so this search runs at once and its time is logged.
            var had = Ensure();
            Plugin.L.LogInfo($"/debug/font reset: {(had ? _source : "nothing found")} in {(UnityEngine.Time.realtimeSinceStartup - now) * 1000f:0} ms");
        }
        // Counts live labels. The "targets" entry reports the raw list size.
        var targets = Targets.Count(t => t != null && !t.WasCollected && t.panel != null);
        var t0 = UnityEngine.Time.realtimeSinceStartup;
        // This measures a repeat call. It is cheap once found, and while nothing is found the 5 s
        // throttle usually returns false without searching.
        var ensure = Ensure();
        string chinese = "";
        try { if (_have && _font!.fontAsset != null) chinese = Join(Suppliers(_font.fontAsset)); } catch { }

        return new Dictionary<string, object?>
        {
            ["have"] = _have, ["source"] = _source, ["searches"] = _searches, ["walked"] = _walked,
            ["targets"] = Targets.Count, ["targetsOnScreen"] = targets, ["systemBuilds"] = _systemBuilds,
            ["script"] = _ko ? "ko" : "zh", ["patched"] = Name(_patched), ["chineseFrom"] = chinese,
            ["skipChineseLabels"] = _skipChineseLabels, ["systemOnly"] = _systemOnly, ["failAll"] = _failAll,
            ["secondCallMs"] = Math.Round((UnityEngine.Time.realtimeSinceStartup - t0) * 1000f, 1), ["secondCall"] = ensure,
        };
    }

    private static bool _skipChineseLabels, _systemOnly, _failAll;   // test switches, set through Debug

    /// <summary>Which font in the asset's chain supplies each character of the mixed probe, grouped by supplier.</summary>
    private static Dictionary<string, string> Suppliers(FontAsset fa)
    {
        var d = new Dictionary<string, string>();
        Il2CppSystem.Collections.Generic.List<FontAsset>? chain = null;
        try { chain = fa.fallbackFontAssetTable; } catch { }
        var probe = MixProbe;
        for (var i = 0; i < probe.Length; i++)
        {
            var ch = probe[i];
            string? who = null;
            // The face itself, then its direct fallbacks; anything deeper counts as "other", nothing at all as "none".
            try
            {
                // Only the face itself is checked here, not its fallbacks.
                if (fa.HasCharacter(ch, false, true)) who = Name(fa);
                else if (chain != null)
                {
                    for (var k = 0; k < chain.Count && who == null; k++)
                    {
                        var f2 = chain[k];
                        if (f2 != null && f2.HasCharacter(ch, false, true)) who = Name(f2);
                    }
                }
                // "other" means only a deeper fallback has the character. "none" means nothing in
                // the chain has it.
                who ??= fa.HasCharacter(ch, true, true) ? "other" : "none";
            }
            catch { who = "?"; }
            // Characters are appended per supplier in probe order. For example, two found in one
            // font and one missing gives two entries, such as the font name with two characters
            // and "none" with one.
            d[who] = d.TryGetValue(who, out var s) ? s + ch : ch.ToString();
        }
        return d;
    }

    private static string Join(Dictionary<string, string> d) =>
        string.Join(", ", d.Select(kv => $"{kv.Key}: {kv.Value}"));

    private static string Name(FontAsset? fa) { try { return fa?.name ?? ""; } catch { return ""; } }

    private static bool Take(FontDefinition fd, string source)
    {
        if (fd == null) return false;
        _font = fd; _have = true; _source = source;
        Plugin.L.LogInfo($"Using font from {source} (search {_searches}, {_walked} elements walked)");
        // Labels registered before the font was found get it now.
        var n = 0;
        // Labels not on a panel get the font too. Only collected ones are skipped.
        foreach (var t in Targets) if (t != null && !t.WasCollected) { t.style.unityFontDefinition = new StyleFontDefinition(_font); n++; }
        if (n > 0) Plugin.L.LogInfo($"Font applied to {n} labels made before it was found");
        return true;
    }


}
