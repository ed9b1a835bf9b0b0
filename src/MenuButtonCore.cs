using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;

namespace FmLlm;

/// <summary>The parent conditions a menu button places its add control by.</summary>
internal static class MenuButtonCore
{
    internal sealed class Rule
    {
        public string Name;
        public bool Contains;          // read the parent's name for this, not equal it
        public string Type; public int MaxUp;
        public bool AddFrame, NoLtb;   // AddFrame is checked per chain; NoLtb before the match
        public string TextName;        // which child of the dropdown is the button's own text
    }
    public const string BonusElement = "AddBonusSelectedValue";
    public const string ClauseElement = "AddClauseSelectedValue";

    static readonly string[] BonusNames = { "增加奖金", "Add Bonus", "보너스 추가", "bonus", "bonuses" };
    static readonly string[] ClauseNames = { "增加条款", "Add Clause", "부대 조항 추가", "clause", "clauses" };

    /// <summary>Contract menus carry the same add buttons; the element name is where the clicks go.</summary>
    public static string ContractElement(string menu)
    {
        string m = Plain(menu);
        // Matched whole and ignoring case after stripping, so "Bonuses" matches but "Add bonus
        // now" does not.
        if (BonusNames.Any(x => string.Equals(x, m, StringComparison.OrdinalIgnoreCase))) return BonusElement;
        if (ClauseNames.Any(x => string.Equals(x, m, StringComparison.OrdinalIgnoreCase))) return ClauseElement;
        return null;
    }
    public static Rule ContractRule(string menu)
    {
        string e = ContractElement(menu);
        // Contract buttons need an exact name and the BindingVariables type on the same ancestor.
        return e == null ? null : new Rule { Name = e, Type = "BindingVariables", MaxUp = 6, TextName = "label" };
    }

    /// <summary>The text without its zero-width characters, trimmed.</summary>
    static string Plain(string s) =>
        new string((s ?? "").Where(c => c != '\u200b' && c != '\u200c' && c != '\u200d' && c != '\ufeff').ToArray()).Trim();
    static readonly int FrameUp = 6;
    public static Rule OfferRule(string section)
    {
        switch (section)
        {
            case "fees":       return new Rule { Name = "fees-add-dropdown", MaxUp = 6, NoLtb = true, TextName = "secondary-combobox-text" };
            case "clauses":    return new Rule { Name = "clauses-add-dropdown", MaxUp = 6, NoLtb = true, TextName = "secondary-combobox-text" };
            case "loanclauses":return new Rule { Name = "loan-clauses-template", MaxUp = 14, AddFrame = true, NoLtb = true, TextName = "secondary-combobox-text" };
            case "loanoptions":return new Rule { Name = "loan-options-template", MaxUp = 14, AddFrame = true, NoLtb = true, TextName = "secondary-combobox-text" };
            // The three ltb sections share one rule: any ancestor whose name contains "ltb" is the
            // place, so NoLtb stays off.
            case "ltbfees": case "ltb": case "ltbclauses":
                                return new Rule { Name = "ltb", Contains = true, MaxUp = 14, AddFrame = true, TextName = "secondary-combobox-text" };
            default:           return null;
        }
    }

    static bool Has(string name, string part) => (name ?? "").IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
    /// <summary>
    /// The suffix test is case-sensitive, unlike the rule's name test.
    /// </summary>
    static bool IsAddFrame(string name) =>
        name == "Frame_AddDropdown" || (name ?? "").EndsWith("-add-dropdown", StringComparison.Ordinal);

    /// <param name="chain">An element and its ancestors, closest first, as (type, name).</param>
    /// <summary>True if an element this text belongs to is the place the rule names.</summary>
    public static bool Matches(Rule r, IReadOnlyList<(string type, string name)> chain)
    {
        // A rule without a name never matches anything.
        if (r == null || chain == null || string.IsNullOrEmpty(r.Name)) return false;
        int self = -1;
        // Index 0 is the text itself and never counts as the place; only ancestors 1 to MaxUp are
        // searched.
        for (int i = 1; i < chain.Count && i <= r.MaxUp; i++)
        {
            var a = chain[i];
            if (r.Contains ? !Has(a.name, r.Name) : a.name != r.Name) continue;
            if (r.Type != null && a.type != r.Type) continue;
            // The closest matching ancestor is the one used.
            self = i; break;
        }
        if (self < 0) return false;
        // a list outside the one the text is in means the text is not the list's own wording
        if (r.NoLtb) for (int i = 1; i < self; i++) if (Has(chain[i].name, "ltb")) return false;
        // the add control sits in a container; within the rule's own reach, since far out the same names
        // show on lists that have nothing to do with this one
        if (r.AddFrame)
        {
            bool ok = false;
            // The container is looked for within FrameUp levels, whatever the rule's MaxUp, so a
            // rule reaching 14 still needs it within 6.
            for (int i = 1; i < chain.Count && i <= FrameUp; i++) if (IsAddFrame(chain[i].name)) { ok = true; break; }
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>The row to use when the list holds rows with more than one name.</summary>
    /// <returns>-1 when the choice cannot be made.</returns>
    public static int PickOne(IReadOnlyList<string> names, string prefer)
    {
        if (names == null || names.Count == 0) return -1;
        // A single hit is taken whatever its name.
        if (names.Count == 1) return 0;
        if (prefer == null) return -1;
        // With several hits exactly one must carry the preferred name: ["label","x"] gives 0,
        // ["label","label"] gives -1.
        var rows = Enumerable.Range(0, names.Count).Where(i => names[i] == prefer).ToList();
        return rows.Count == 1 ? rows[0] : -1;
    }

    public enum Pick { None, Words, Elements }
    /// <summary>Which of the two readings to use this time - the words decide when there are any, the
    /// elements step in only where there are no words and the rest allows it.</summary>
    public static Pick Use(bool words, bool elements, bool other, bool on)
        => words ? Pick.Words : (on && other && elements ? Pick.Elements : Pick.None);
}
