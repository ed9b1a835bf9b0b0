// Stands in for the game's conversation card (a DynamicCard panel): the person's name and role,
// body language (under TextColourSetter), personality (under Personality), the person's line, and
// the options in groups (each an ActionButton holding a button and its text; the exit button is
// marked by an IsExitButton element). Picking an option fills the game's SpeakTo event through the
// option's event context (owned by the button), then the person answers with the line the game's
// talk chooser (GameCode.Talk) picks of the option's answers; the exit ends the conversation and
// closes the card. The card is bound to a node with the
// person's PersonReference under Player.
using FM.UI;
using SI.Bindable;
using SI.Core;
using StandIn.Native;
using UnityEngine.UIElements;

namespace StandIn.Screens;

public sealed class ConversationCard : GameScreen
{
    /// An option: its group, text, the game's ids for it, which context raises it (0 the card,
    /// 1 a quick action, 2 a dropdown), and the person's answer with the body language it comes with;
    /// its statement type, and for some a first, warmer answer (id Response + 10) the chooser may give.
    sealed record Option(string Group, string Text, uint Action, uint Event, int Response, int Kind, string Reply, string Body,
        int Type = 1, string Warm = null, string WarmBody = null);

    static readonly Option[] Options =
    {
        new("Conversation", "Praise recent performances", 101, 7, 1, 0, "Thanks, boss. I've been working hard in training.", "Pleased"),
        new("Conversation", "Discuss playing time", 102, 7, 2, 0, "I want to be playing more often than I am.", "Frustrated",
            2, "Fair enough, boss. I'll keep working for my chance.", "Content"),
        new("Future", "Ask about future plans", 103, 8, 3, 2, "I'm happy here, but I want to be winning things.", "Relaxed"),
        new("Quick Actions", "Tell them to keep it up", 104, 9, 4, 1, "I will, boss.", "Confident"),
    };

    public PersonData Person { get; }
    SIText _line, _body;

    public ConversationCard(PersonData person) { Person = person; }

    protected internal override void Build()
    {
        var p = Person;
        Key = NewNode("speak-to-card");
        Bindings.SetAt(Key, "Player", new ReferenceTypedValue(new PersonReference(p.Index)));
        Panel = NewPanel("SpeakToDynamicCard", 460, 120, 900, 760);

        var card = new BindingRoot { name = "card-content", Path = "conversation" }.At(24, 16, 852, 0);
        card.Add(Ui.Row("card-header", 36).With(
            Ui.Text("person-name", p.Name, 0, 20),
            Ui.Text("person-role", p.IsPlayer ? "Player" : "Staff", 0, 14).Gap(left: 12)));
        _body = Ui.Text("body-language", "Relaxed");
        card.Add(Ui.Row("TextColourSetter", 24).With(_body));
        var top = p.Personality.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault() ?? "Balanced";
        card.Add(Ui.Row("Personality", 24).With(Ui.Text("personality-title", "Personality", 120), Ui.Text("personality-value", top)));
        _line = Ui.Text("text", "You wanted to see me, boss?", 0, 16, "body-md", "global-text-primary").Gap(top: 12);
        card.Add(_line);

        var options = Ui.Box("card-options").Gap(top: 16);
        foreach (var group in Options.GroupBy(o => o.Group))
        {
            options.Add(Ui.Text("GroupTitle", group.Key, 0, 14).Gap(top: 8));
            foreach (var o in group)
            {
                var holder = Ui.Box("ActionButton");
                var b = Ui.Make<SIButton>("option-button");
                b.style.height = 32;
                b.Add(Ui.Text("text", o.Text).Gap(left: 8));
                b.clicked += () => Pick(o, b);
                options.Add(holder.With(b).Gap(top: 4));
            }
        }
        var exit = Ui.Make<SIButton>("exit-button");
        exit.style.flexDirection = FlexDirection.Row;
        exit.style.alignItems = Align.Center;
        exit.style.height = 32;
        exit.clicked += () => Exit(exit);
        exit.With(Ui.Box("IsExitButton").Sized(16, 16).Gap(left: 8), Ui.Text("text", "End conversation").Gap(left: 8));
        options.Add(exit.Gap(top: 16));
        card.Add(options);
        Panel.Add(card);
    }

    SpeakToActionEventContext Context(int kind, SIButton owner) => Owned(kind switch
    {
        1 => new SpeakToQuickActionEventContext(),
        2 => new SpeakToDropdownActionEventContext(),
        _ => new SpeakToActionEventContext(),
    }, owner);

    SpeakToActionEventContext Owned(SpeakToActionEventContext c, SIButton owner)
    {
        // The card raises its option's events as a list owned by the button.
        c.Owner = new EventList(owner);
        c.NPC = new PersonReference(Person.Index);
        return c;
    }

    void Pick(Option o, SIButton b)
    {
        // The game's chooser picks the person's answer of those the option has.
        int[] answers = o.Warm != null ? new[] { o.Response + 10, o.Response } : new[] { o.Response };
        int answer = GameCode.Talk(Person, o.Type, o.Action, answers);
        bool warm = answer != o.Response;
        var c = Context(o.Kind, b);
        c.ActionId = o.Action; c.Event = o.Event; c.ResponseId = answer; c.ResponseActionId = (int)o.Action * 10 + answer;
        c.Send();
        // The person answers a moment later.
        Panel.schedule.Execute(() => { _line.text = warm ? o.Warm : o.Reply; _body.text = warm ? o.WarmBody : o.Body; }).StartingIn(400);
    }

    void Exit(SIButton b)
    {
        var c = Owned(new SpeakToActionEventContext(), b);
        c.ActionId = 199; c.Event = 10; c.IsExitButton = true;
        c.Send();
        Panel.schedule.Execute(() => { if (Game.Current == this) Game.Close(); }).StartingIn(300);
    }
}
