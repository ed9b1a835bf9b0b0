namespace FmLlm;

/// <summary>
/// Stateless checks only. Across them a uid, root or key of 0 counts as absent, and a negative
/// index counts as no person.
/// </summary>
internal static class CardRead
{
    /// <summary>
    /// PollMayTake gates only polls of this kind. Any other kind passes whatever the service lists.
    /// </summary>
    internal const string Kind   = "card";
    /// <summary>
    /// Matched as one whole token after splitting on comma, space or semicolon, with case-sensitive
    /// comparison. "a; cardread" matches, while "CardRead" or "cardreader" do not.
    /// </summary>
    internal const string Cap    = "cardread";
    /// <summary>
    /// ShouldQueue, StillValid and ShouldReRoot all return false unless the screen name equals this
    /// exactly, so renaming it silently disables queueing, validation and re-rooting.
    /// </summary>
    internal const string Screen = "QuickChatDynamicCard";

    // ── Capability ─────────────────────────────────────────────────────────
    // True only when the service lists the card-read capability.
    internal static bool ServiceKnows(string? caps)
        => !string.IsNullOrEmpty(caps)
           && System.MemoryExtensions.Contains(
                new System.ReadOnlySpan<string>(
                    caps.Split(new[] { ',', ' ', ';' },
                               System.StringSplitOptions.RemoveEmptyEntries)),
                Cap);

    // A card poll is only taken when the service knows how to read cards.
    internal static bool PollMayTake(string kind, string? caps) => kind != Kind || ServiceKnows(caps);

    // ── Queueing ───────────────────────────────────────────────────────────
    // A person is queued only from the card screen, for a player context, when it differs
    // from what was already sent and the card is not the manager's works panel.
    internal static bool ShouldQueue(
        string  screen,   string contextKind,
        uint    uid,      int    personIndex,
        uint    sentUid,  int    sentIndex,
        bool    worksForManager = false)
        => screen == Screen
           && contextKind == "player"
           && uid != 0u && personIndex >= 0
           && (sentUid != uid || sentIndex != personIndex)
           && !worksForManager;

    // ── Provenance ─────────────────────────────────────────────────────────
    // A native item whose key still names the old root must be re-addressed to the new one.
    internal static bool NeedsReaddress(string kind, string itemKeyHex,
                                        uint itemUid, uint columnUid,
                                        ulong oldRoot, ulong newRoot)
        => kind == "native"
           && oldRoot != 0 && newRoot != 0 && oldRoot != newRoot
           && itemUid != 0 && itemUid == columnUid
           && System.String.Equals(itemKeyHex, oldRoot.ToString("X"),
                                   System.StringComparison.OrdinalIgnoreCase);

    // The card state is still valid only for the same item uid and the same generation.
    internal static bool StillValid(string screen, uint columnUid, uint itemUid,
                                    int gen, int itemGen)
        => screen == Screen && itemUid != 0 && columnUid == itemUid && gen == itemGen;

    // Re-root only when the item is at the same coordinate under a different key.
    internal static bool ShouldReRoot(string screen, ulong boundKey,
                                      int boundIndex, uint boundUid,
                                      ulong newRoot, int newIndex, uint newUid)
        => screen == Screen
           && boundKey != 0 && newRoot != 0 && newRoot != boundKey
           && boundIndex >= 0 && boundUid != 0
           && newIndex >= 0 && newUid != 0
           && newIndex == boundIndex && newUid == boundUid;

    // A reply made under a re-rooted key reports the original key.
    internal static ulong ReplyKey(ulong contextKey, ulong reRootedTo, ulong original)
        => (reRootedTo != 0 && contextKey == reRootedTo) ? original : contextKey;
}
