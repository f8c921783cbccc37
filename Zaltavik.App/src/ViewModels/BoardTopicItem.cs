/*
 * Holds one topic's card list for a board view and shows either a capped prefix or every card.
 * Expansion goes through the owner's callback, while show-all is flipped locally. Flipping ShowAll
 * raises change notices for VisibleCards and MoreText, so bindings refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zaltavik.Core.Localization;

namespace Zaltavik.App.ViewModels;

public sealed partial class BoardTopicItem : ObservableObject
{
    // Number of cards shown collapsed before "show more".
    public const int VisibleLimit = 10;

    private readonly Action<BoardTopicItem> _toggle;
    private ICommand? _toggleCommand;
    private ICommand?_toggleMore;

    public BoardTopicItem(string topic, string statusKey,
        IReadOnlyList<BoardCardItem> cards, Action<BoardTopicItem> toggle)
    {
        _toggle = toggle;
        Topic = topic;
        Path = string.Empty;
        StatusKey = statusKey;
        Cards = cards;
    }

    public string Topic { get; }
    public string Path { get; init; }

    public string StatusKey { get; }
    public IReadOnlyList<BoardCardItem> Cards { get; }
    public int Count => Cards.Count;

    /// <summary>
    /// Created on first read and cached. It passes this item to the owner's callback, so the owner
    /// decides how expansion changes.
    /// </summary>
    public ICommand Toggle => _toggleCommand ??= new RelayCommand(() => _toggle(this));
    [ObservableProperty] private bool _isExpanded;

    [ObservableProperty] private bool _isHighlighted;

    /// <summary>
    /// With 14 cards and ShowAll false, this yields a new list of the first 10; with ShowAll true,
    /// it returns all 14.
    /// </summary>
    public IReadOnlyList<BoardCardItem> VisibleCards =>
        ShowAll || Cards.Count <= VisibleLimit ? Cards : Cards.Take(VisibleLimit).ToList();

    public bool HasMore => Cards.Count > VisibleLimit;
    public string MoreText => ShowAll
        ? Loc.T("dashboard.board.less")
        : Loc.F("dashboard.board.more", Cards.Count - VisibleLimit);

    public ICommand ToggleMore => _toggleMore ??= new RelayCommand(
        () => ShowAll = !ShowAll);
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(VisibleCards))] [NotifyPropertyChangedFor(nameof(MoreText))] private bool _showAll;
}
