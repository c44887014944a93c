/*
 * A sidebar entry that reports its Key through the given callback when it becomes selected.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace BrinoMex.App.ViewModels;

public sealed partial class NavItemViewModel : ObservableObject
{
    private readonly Action<string> _onSelected;

    public NavItemViewModel(string key, string title, string icon, Action<string> onSelected)
    {
        _onSelected = onSelected;
        Key = key;
        Title = title;
        Icon = icon;
    }

    public string Key { get; }
    public string Title { get; }
    public string Icon { get; }

    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// Only selection fires the callback, and deselecting an item calls nothing.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) { if (value) _onSelected(Key); }

    public override string ToString() => Title;
}
