// Stand-in for the game's FM.UI conversation events: SpeakToActionEvent (what a picked conversation
// option says) and the contexts that fill it (from the conversation card, the quick actions or a
// dropdown), each owned by the element or event list that raised it.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace FM.UI;

public class SpeakToActionEvent : Il2CppSystem.Object
{
    public uint ActionId { get; set; }
    public uint Event { get; set; }
    public int ResponseId { get; set; }
    public int ResponseActionId { get; set; }
    public PersonReference NPC { get; set; }
    public bool IsExitButton { get; set; }
    public bool LaunchedFromQuickAction { get; set; }
    public bool LaunchedFromDropdown { get; set; }
}

public class SpeakToActionEventContext : Il2CppSystem.Object
{
    public Il2CppObjectBase Owner { get; set; }
    public uint ActionId { get; set; }
    public uint Event { get; set; }
    public int ResponseId { get; set; }
    public int ResponseActionId { get; set; }
    public PersonReference NPC { get; set; }
    public bool IsExitButton { get; set; }

    /// Raised with each event a context sends.
    public static event Action<SpeakToActionEventContext, SpeakToActionEvent> Sent;

    /// Writes this context's option into the event.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void FillEvent(SpeakToActionEvent evt) => Fill(evt);

    protected void Fill(SpeakToActionEvent evt)
    {
        evt.ActionId = ActionId;
        evt.Event = Event;
        evt.ResponseId = ResponseId;
        evt.ResponseActionId = ResponseActionId;
        evt.NPC = NPC;
        evt.IsExitButton = IsExitButton;
    }

    /// Makes the event of this context (as a click on its option does) and sends it.
    public SpeakToActionEvent Send()
    {
        var evt = new SpeakToActionEvent();
        FillEvent(evt);
        Sent?.Invoke(this, evt);
        return evt;
    }
}

public class SpeakToQuickActionEventContext : SpeakToActionEventContext
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void FillEvent(SpeakToActionEvent evt)
    {
        Fill(evt);
        evt.LaunchedFromQuickAction = true;
    }
}

public class SpeakToDropdownActionEventContext : SpeakToActionEventContext
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void FillEvent(SpeakToActionEvent evt)
    {
        Fill(evt);
        evt.LaunchedFromDropdown = true;
    }
}
