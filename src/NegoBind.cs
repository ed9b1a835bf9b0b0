using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FmLlm;

/// <summary>
/// Who the negotiation column is about, decided from the header the screen shows, the uid
/// the game named and what the column is bound to now.
/// </summary>
internal static class NegoBind
{
    /// <summary>
    /// What to do about the node behind the negotiation column, decided from what it is now
    /// bound to.
    /// </summary>
    public enum Act { Wait, Same, Rebind, Adopt, GiveUp }
    /// <summary>
    /// A Rebind with Uid 0 rebinds by name. KeepNode is true only on verdicts that carry a uid.
    /// </summary>
    public sealed class Verdict { public Act Act; public uint Uid; public bool KeepNode; public string Why = ""; }

    /// <summary>
    /// Accepts half- or full-width parentheses, and the parenthesised part must end the text.
    /// Example: "Li Wei (Agent)" gives ("Li Wei", "Agent").
    /// </summary>
    private static readonly Regex Header =
        new(@"^(.*?)\s*[（(]\s*(.+?)\s*[）)]\s*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Splits a header of the form <c>Name(Role)</c> into its two parts; both empty when the
    /// header has no such form.
    /// </summary>
    public static (string Person, string Role) ParseHeader(string text)
    {
        // Zero-width spaces are removed first so they cannot stop the match.
        var m = Header.Match((text ?? "").Replace("\u200B", "").Trim());
        return m.Success ? (m.Groups[1].Value.Trim(), m.Groups[2].Value.Trim()) : ("", "");
    }

    // Drops spaces, middle dots, full stops and hyphens and lowercases, so one name compares
    // the same however it is segmented.
    private static string Norm(string? s)
        => new string((s ?? "").Where(c => !char.IsWhiteSpace(c)
                                          && c != '\u00B7' && c != '\u30FB'
                                          && c != '.' && c != '-' && c != '‧').ToArray()).ToLowerInvariant();

    /// <summary>Same person across scripts and segmentation.</summary>
    public static bool NamesMatch(string? a, string? b)
    {
        // Example: "Jean-Luc Picard" and "jeanluc picard" both normalise to "jeanlucpicard".
        var x = Norm(a); var y = Norm(b);
        // A name that normalises to nothing matches nothing, not even another empty one.
        if (x.Length == 0 || y.Length == 0) return false;
        if (x == y) return true;
        // Containment lets a surname match a full name, as "silva" in "joaosilva"; a single
        // character never matches this way.
        return Math.Min(x.Length, y.Length) >= 2 && (x.Contains(y) || y.Contains(x));
    }

    /// <summary>
    /// Every character from U+2E80 up counts, so full-width forms and Hangul count as well.
    /// </summary>
    private static bool HasCjk(string? s) => (s ?? "").Any(c => c >= '\u2E80');

    /// <summary>Targets that count as speaking in the negotiation.</summary>
    public static bool ForThePerson(string target)
        => target == "auto" || target == "player" || target == "agent" || target == "both";

    /// <summary>A say for the negotiation typed after its header was shown.</summary>
    public static bool TypedForNegotiation(string kind, string target, float typedAt, float shownAt)
        => kind == "say" && ForThePerson(target) && typedAt >= shownAt;

    /// <summary>
    /// Whether to hold while the column, in the same script as the header, still shows
    /// somebody other than the header names.
    /// </summary>
    public static bool HoldWhileWaiting(string? negName, string colName)
        => Comparable(negName, colName) && !NamesMatch(negName, colName);

    /// <summary>
    /// When the header the negotiation column shows came into being: the last event when it
    /// came less than two seconds before our first look, otherwise our first look.
    /// </summary>
    public static float ShownAt(float firstLook, float lastEvent)
        => lastEvent > 0f && firstLook - lastEvent < 2f ? Math.Min(firstLook, lastEvent) : firstLook;

    /// <summary>Both in CJK script, or neither, so a check that fails is about the person
    /// and not about the script their two labels were written in.</summary>
    public static bool Comparable(string? a, string? b) => !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
        && HasCjk(a) == HasCjk(b);

    /// <summary>
    /// What to do about the node behind the negotiation column, from the uid the game named,
    /// the catalogue names for it, the header's name and what the column is bound to.
    /// </summary>
    public static Verdict Judge(uint rawUid, IEnumerable<string?> dbNames, string? negName,
                                uint colUid, string? colName, bool colPending, float waited)
    {
        Verdict v(Act a, uint uid, bool keep, string why)
            => new() { Act = a, Uid = uid, KeepNode = keep, Why = why };

        // This is checked before the header, so a column already on the named uid is kept even
        // when no header is drawn yet.
        if (rawUid != 0 && rawUid == colUid)
            return v(Act.Same, rawUid, keep: true, "same uid as the column");

        if (string.IsNullOrEmpty(negName))
        {
            // Waits up to 3 s for the header, then leaves the column alone.
            return waited < 3f
                ? v(Act.Wait, 0, false, "header not drawn yet")
                : v(Act.GiveUp, 0, false, "no header in 3 s: column left as it was");
        }
        if (rawUid != 0)
        {
            // Blank catalogue names are dropped, so an empty catalogue never discards the uid.
            var db = (dbNames ?? Array.Empty<string?>()).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            // The uid is dropped only when some catalogue name is in the header's script and none
            // of them matches; when every name is in another script, the uid stands.
            if (db.Any(n => Comparable(n, negName)) && !db.Any(n => NamesMatch(n, negName)))
                rawUid = 0;   // a uid whose label is in the catalogue and is not this person's
            // A dropped uid falls through to the name-only checks below, the same way a uid of
            // zero does.
            if (rawUid != 0)
            {
                // Another person is resolved outright, so the column was showing the wrong one.
                if (colUid != 0) return v(Act.Rebind, rawUid, true, $"another person (uid {colUid} → {rawUid})");
                // While the column's person is still resolving, wait up to five seconds before
                // trusting its name.
                if (colPending)
                {
                    // While the column is pending, wait below 5 s; from 5 s the names decide, and
                    // names in different scripts get until 30 s before a rebind.
                    if (waited < 5f) return v(Act.Wait, 0, false, "the column's person still resolving");
                    return NamesMatch(negName, colName) ? v(Act.Same, rawUid, true, "the column's person still resolving, same name")
                         // Names in different scripts never match, so wait longer before rebinding on them.
                         : !Comparable(negName, colName) && waited < 30f ? v(Act.Wait, 0, false, "the column's person still resolving, names not comparable")
                         : v(Act.Rebind, rawUid, true, "the column's person still resolving, another name");
                }
                // Here the column is not pending and has no uid.
                return NamesMatch(negName, colName) ? v(Act.Adopt, rawUid, true, "the column was on him by name only")
                     : v(Act.Rebind, rawUid, true, "the column was on nobody resolved");
            }
            // The same steps as the no-uid path at the end; none of them binds a uid, so KeepNode
            // is false.
            if (colPending && colUid == 0 && waited < 5f) return v(Act.Wait, 0, false, "the column's person still resolving");
            if (string.IsNullOrEmpty(colName)) return v(Act.Rebind, 0, false, "by name only, the column on nobody");
            // Names in different scripts cannot be compared: the column is left as it is.
            if (!Comparable(negName, colName)) return v(Act.Same, 0, false, "by name only, names in different scripts: column left as it was");
            return NamesMatch(negName, colName) ? v(Act.Same, 0, false, "by name only, same name")
                 : v(Act.Rebind, 0, false, "by name only, another name");
        }
        if (colPending && colUid == 0 && waited < 5f) return v(Act.Wait, 0, false, "the column's person still resolving");
        if (string.IsNullOrEmpty(colName)) return v(Act.Rebind, 0, false, "by name only, the column on nobody");
        // Names in different scripts cannot be compared: the column is left as it is.
        if (!Comparable(negName, colName)) return v(Act.Same, 0, false, $"by name only, names in different scripts: column left as it was");
        return NamesMatch(negName, colName) ? v(Act.Same, 0, false, "by name only, same name")
             : v(Act.Rebind, 0, false, "by name only, another name");
    }
}
