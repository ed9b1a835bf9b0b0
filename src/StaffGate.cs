namespace FmLlm;

/// <summary>Staff contract gate: only relationship writes, and only for the manager's own
/// staff unless the other scope is given.</summary>
internal static class StaffGate
{
    internal static string Check(bool allowStaff, string field, bool? works, bool otherScope)
    {
        if (!allowStaff)
            return "staff member: writes need staff=1";
        // Any field but relationship is refused, whatever the scope.
        if (field != "relationship")
            return "staff have no " + field;
        if (works == true)
            return null;
        // An unreadable contract is refused even with otherScope. A readable contract at another
        // club passes only with otherScope.
        return works == null
            ? "staff member: contract can't be read (his or the manager's)"
            : !otherScope
              ? "staff member: not at the manager's club"
              : null;
    }
}
