namespace FmLlm;

/// <summary>The own-contract rule relationship writes apply to players: with scope=own the
/// player must be at the manager's club, unless it is a loan-in.</summary>
internal static class PlayerGate
{
    internal static string Check(string field, bool ownScope, bool? works, bool loanIn = false)
    {
        // null means allowed; only scope=own restricts.
        if (!ownScope)
            return null;
        if (works == true || loanIn)
            return null;
        // An unreadable contract is refused, not assumed to be at the club.
        return works == null
            ? $"player: contract can't be read (his or the manager's); scope=own refused"
            : $"player: not at the manager's club; scope=own refused ({field})";
    }
}
