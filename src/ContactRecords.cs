namespace FmLlm;

#nullable disable

/// One past conversation: when, what it was about, and a line from it
internal sealed class ContactTalk { public string Date = "", Summary = "", Line = ""; }
internal sealed class ContactName { public string Name = "", Role = "", Loan = ""; }
/// <summary>
/// Kind starts as "player" until set otherwise.
/// </summary>
internal sealed class OwnPerson { public uint Uid; public string Name = "", Kind = "player", Role = ""; }
internal sealed class TalkedPerson
{
    public uint Uid; public string Name = "", Last = "", Who = "", Kind = "";
    /// What the game itself calls them, when it is not the same as what the chat window said
    public string GameName = "";
    public string Dob = "";
    /// <summary>
    /// Starts empty rather than null, so callers can add to it straight away.
    /// </summary>
    public System.Collections.Generic.List<ContactTalk> Talks = new();
}
/// <summary>One roster row: an own person, or a remembered contact.</summary>
internal sealed class ContactRow
{
    /// <summary>
    /// Uid with flags for on loan in, own, talked to, current and temp.
    /// </summary>
    public uint Uid; public bool LoanIn, Own, Talked, Current, Temp;
    /// <summary>
    /// Strings start empty and Kind starts as "player", so a fresh row has no null text.
    /// </summary>
    public string Key = "", Name = "", Kind = "player", Role = "", Disp = "", RoleShown = "";
    public string TalkKind = "", GameName = "", Dob = "";
    /// The group the row was sorted into
    public string Group = "";
    public string Last = "";
    public System.Collections.Generic.List<ContactTalk> Talks = new();
}
