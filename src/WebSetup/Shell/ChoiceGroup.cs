using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraTro.WebSetup.Pages;

/// <summary>
/// Cards of which at most one is selected, like radio buttons. <see cref="Changed"/> fires
/// whenever the selection moves to another card (or to none).
/// </summary>
internal sealed class ChoiceGroup
{
    private readonly List<ChoiceCard> _cards = new();

    public event Action? Changed;

    public ChoiceCard? SelectedCard { get; private set; }

    /// <summary>The selected card's value, null while nothing is selected.</summary>
    public object? Value => SelectedCard?.Value;

    public ChoiceCard Add(ChoiceCard card)
    {
        _cards.Add(card);
        // A disabled card gets no clicks, so only an enabled card selects itself.
        card.Click += (_, _) => Select(card);
        return card;
    }

    /// <summary>The card with this value, or null.</summary>
    public ChoiceCard? Card(object value) => _cards.FirstOrDefault(c => Equals(c.Value, value));

    /// <summary>Selects the card with this value; a value no card has clears the selection.</summary>
    public void SelectValue(object value) => Select(Card(value));

    private void Select(ChoiceCard? card)
    {
        if (ReferenceEquals(card, SelectedCard)) return;
        SelectedCard = card;
        foreach (var c in _cards) c.Selected = ReferenceEquals(c, card);
        Changed?.Invoke();
    }
}
