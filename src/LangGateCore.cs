namespace FmLlm;

/// <summary>The promises gate's rules, decided in one place so every caller reasons the same way.</summary>
static class LangGateCore
{
    /// <summary>Whether the data/ file family is read: outcome "oldnone" with a game in another language.</summary>
    public static bool UseData(string outcome, string game) =>
        outcome == "oldnone" && game == "other";

    /// <summary>Whether the player is on the promises page, by outcome: "agree" keeps the old answer,
    /// "oldnone" on a game in another language follows the node the visit came from, "differ"
    /// follows safer, and anything else keeps the old answer.</summary>
    public static bool OnPromisesPage(string outcome, string game, string? fromNode, bool oldPromises, bool safer) => outcome switch
    {
        "agree" => oldPromises,
        "oldnone" => game == "other" ? fromNode == "promises" : oldPromises,
        "differ" => safer,
        _ => oldPromises,
    };

    /// <summary>Whether the promises step is done: at once when the terms were, otherwise only on a
    /// game in another language with the gate on, nothing settled yet, not on the promises page,
    /// and the visit coming from the terms node. fromNode is asked only when all else holds.</summary>
    public static bool PromisesDone(
        bool oldTerms, string game, bool gateOn, bool oldPromises, bool oldSettled, bool onPromises,
        Func<string?>? fromNode)
    {
        // Done terms settle the step at once, before fromNode is ever called.
        if (oldTerms) return true;
        // fromNode is a delegate so that working out the source node is skipped unless every other
        // condition already holds. When fromNode is null, the step is not done.
        return game == "other" && gateOn && !oldPromises && !oldSettled && !onPromises
            && fromNode?.Invoke() == "terms";
    }
}
