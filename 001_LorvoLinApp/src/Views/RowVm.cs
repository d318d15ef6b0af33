using System;
using System.ComponentModel;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LorvoLin.App.Theme;
using LorvoLin.Core.Catalog;

namespace LorvoLin.App.Views;

/// <summary>View-model base with the selection highlight shared by list rows and tabs.</summary>
public abstract class RowVm : INotifyPropertyChanged
{
    private bool _selected;

    public bool Selected
    {
        get => _selected;
        set
        {
            if (_selected == value) return;
            _selected = value;
            OnPropertyChanged(nameof(RowBg));
            OnSelectionChanged();
        }
    }

    public IBrush RowBg => Selected ? XtTheme.AccentBrush : Brushes.Transparent;

    /// <summary>Hook for subclasses to raise their selection-dependent properties.</summary>
    protected virtual void OnSelectionChanged() { }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// A collapsible group divider. Toggling it expands or collapses the group of
/// channels filed under it.
/// </summary>
public sealed class GroupHeaderVm : RowVm
{
    private long _lastToggleMs;

    public GroupHeaderVm(string name, int count, bool expanded, Action<GroupHeaderVm> onToggle)
    {
        Name = name;
        Count = count;
        Expanded = expanded;
        OnToggle = onToggle;
    }

    public string Name { get; }

    public int Count { get; }

    public bool Expanded { get; private set; }

    private Action<GroupHeaderVm> OnToggle { get; }

    /// <summary>▸ collapsed, ▾ expanded.</summary>
    public Avalonia.Media.Geometry? Chevron => Expanded ? Controls.XtIcons.ChevronDown : Controls.XtIcons.Chevron;

    /// <summary>
    /// Expand or collapse the group. Repeats within 400 ms are ignored so a held
    /// key doesn't bounce the group open and shut.
    /// </summary>
    public void Toggle()
    {
        var now = Environment.TickCount64;
        if (now - _lastToggleMs < 400L) return;
        _lastToggleMs = now;
        Expanded = !Expanded;
        OnPropertyChanged(nameof(Chevron));
        OnToggle(this);
    }
}

/// <summary>One channel row in the list.</summary>
public sealed class ChannelRowVm : RowVm
{
    private Bitmap? _logo;
    private bool _hasEpg;
    private bool _isFavorite;

    public ChannelRowVm(Channel channel, bool isFavorite)
    {
        Channel = channel;
        IsFavorite = isFavorite;
    }

    public Channel Channel { get; }

    public string Name => Channel.Name;

    public string Number => Channel.Number.ToString();

    public string Initials => Channel.Name.Length > 2 ? Channel.Name[..2].ToUpper() : Channel.Name.ToUpper();

    /// <summary>Decoded channel logo, or null while loading / when the channel has none.</summary>
    public Bitmap? Logo
    {
        get => _logo;
        set
        {
            _logo = value;
            OnPropertyChanged(nameof(Logo));
            OnPropertyChanged(nameof(HasLogo));
        }
    }

    /// <summary>True when a logo is present.</summary>
    public bool HasLogo => _logo != null;

    /// <summary>Whether the EPG holds programmes for this channel.</summary>
    public bool HasEpg
    {
        get => _hasEpg;
        set
        {
            if (_hasEpg == value) return;
            _hasEpg = value;
            OnPropertyChanged(nameof(HasEpg));
        }
    }

    /// <summary>Latch: a fetch has been kicked off (success or not), so stop retrying.</summary>
    public bool LogoRequested { get; set; }

    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            if (_isFavorite == value) return;
            _isFavorite = value;
            OnPropertyChanged(nameof(IsFavorite));
        }
    }

    /// <summary>Inverted (white) when highlighted.</summary>
    public IBrush NameBrush => Selected ? Brushes.White : XtTheme.TextBrush;

    public IBrush SecondaryBrush => Selected ? Brushes.White : XtTheme.TextSecondaryBrush;

    protected override void OnSelectionChanged()
    {
        OnPropertyChanged(nameof(NameBrush));
        OnPropertyChanged(nameof(SecondaryBrush));
    }
}

/// <summary>One left-rail navigation tab (Live TV / Favorites / ...).</summary>
public sealed class TabVm : RowVm
{
    public TabVm(string key, string title, Avalonia.Media.Geometry? icon)
    {
        Key = key;
        Title = title;
        Icon = icon;
    }

    public string Key { get; }

    public string Title { get; }

    public Avalonia.Media.Geometry? Icon { get; }

    public IBrush BarBrush => Selected ? XtTheme.AccentBrush : Brushes.Transparent;

    public IBrush IconBrush => Selected ? XtTheme.AccentBrush : XtTheme.TextSecondaryBrush;

    public IBrush TextBrush => Selected ? XtTheme.TextBrush : XtTheme.TextSecondaryBrush;

    protected override void OnSelectionChanged()
    {
        OnPropertyChanged(nameof(BarBrush));
        OnPropertyChanged(nameof(IconBrush));
        OnPropertyChanged(nameof(TextBrush));
    }
}
