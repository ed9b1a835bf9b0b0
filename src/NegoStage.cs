using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SI.Bindable;
using static SI.Bindable.Bindings;
using SI.Core;

namespace FmLlm;

/// <summary>
/// Which stage the negotiation screen is on, promises or terms, read off the type of the
/// session bound to the negotiation node above its rows.
/// </summary>
internal static class NegoStage
{
    /// <summary>
    /// Matched as "." + name + "]", so a type whose name only ends in one of these does not count.
    /// </summary>
    private const string PromisesType = "PreContractPromisesEditSessionReference";
    private const string TermsType = "ContractEditSessionReference";

    /// <summary>
    /// Which stage the bind node with this hex key is bound under.
    /// </summary>
    public static string FromRowKey(string hex)
        => Noted(Find(hex)).Item1;

    /// <summary>
    /// The key of the negotiation node the first of these rows with a known stage hangs under.
    /// </summary>
    public static ulong NodeFromRows(IEnumerable<NegoUi.Row> rows)
        => Noted(First(rows)).Item2;

    private static (string? Stage, ulong Node) First(IEnumerable<NegoUi.Row> rows)
    {
        foreach (var r in rows ?? Enumerable.Empty<NegoUi.Row>())
            foreach (var k in r.Keys)
            {
                var got = Find(k);
                // Rows and then their keys are tried in order; the first key with a stage wins.
                if (got.Stage != null) return got;
            }
        return (null, 0);
    }

    /// <summary>
    /// Records in the data gate whether a stage was found.
    /// </summary>
    private static (string? Stage, ulong Node) Noted((string? Stage, ulong Node) got)
    {
        // Every lookup overwrites the gate's state and tags it with the current game data
        // generation.
        DataGate.Set("negostage",
                      got.Stage != null ? DataGate.St.Ok : DataGate.St.NotReady,
                      got.Stage != null ? "" : "no negotiation node above the rows",
                      GameData.Generation);
        return got;
    }

    private static (string? Stage, ulong Node) Find(string hex)
    {
        // Empty, non-hex or zero keys give no stage and no node.
        if (string.IsNullOrEmpty(hex) || !ulong.TryParse(hex, NumberStyles.HexNumber, null, out ulong key) || key == 0)
            return (null, 0);
        string? stage = null;
        ulong got = 0;
        try
        {
            var bindings = GameSubsystems.Get<BindingSubsystem>();
            // Null when there is no binding subsystem, and the walk below then finds nothing.
            var nodeKey = new Key(key);
            IReadOnlyNode? n = bindings?.GetNode(ref nodeKey);
            // Walk up from the row's node and look, from the third ancestor on, for a child
            // named "negotiation"; the type bound to it tells the stage.
            for (int i = 0; n != null && i <= 6 && stage == null; i++, n = n.Parent)
            {
                // Levels 0 and 1, the row's node and its parent, are skipped; levels 2 to 6 are
                // searched.
                if (i < 2) continue;
                for (var c = n.FirstChild; c != null; c = c.NextSibling)
                {
                    if (c.Name != "negotiation") continue;
                    var type = BindingProbe.DescribeValue(c.Value) ?? "";
                    if (type.Contains("." + PromisesType + "]")) stage = "promises";
                    else if (type.Contains("." + TermsType + "]")) stage = "terms";
                    // Only the first child named "negotiation" at a level is read; when its type
                    // is neither, the walk climbs to the next ancestor.
                    if (stage == null) break;
                    // A node key is returned only together with a stage.
                    got = c.Key.m_key;
                    break;
                }
            }
        }
        catch (Exception ex) { Plugin.L.LogWarning("NegoStage: " + ex.Message); stage = null; }
        return (stage, got);
    }

    /// <summary>
    /// Which stage the rows' own keys name, when one of them does.
    /// </summary>
    public static string? FromRows(IEnumerable<NegoUi.Row> rows) => Noted(First(rows)).Stage;

    /// <summary>
    /// Whether the negotiation screen is on its promises page. The old answer stands while the
    /// gate is off or the old answer is settled; otherwise the stage read off the rows is
    /// weighed against it.
    /// </summary>
    public static bool OnPromisesPage(IEnumerable<NegoUi.Row> rows, bool oldPromises, bool oldTerms,
                                      bool oldSettled, bool safer, string who)
    {
        // Returns before any row lookup, so the gate's state is not updated here.
        if (!DataGate.On("negostage") || oldSettled) return oldPromises;
        var fresh = FromRows(rows);
        // Empty when neither old flag is set.
        var old = oldPromises ? "promises" : oldTerms ? "terms" : "";
        return LangGateCore.OnPromisesPage(DataGate.Watch("negostage." + who, fresh ?? "", old, ""),
                                           Lang.Game, fresh, oldPromises, safer);
    }
}
