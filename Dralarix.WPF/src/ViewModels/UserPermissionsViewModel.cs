using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.ComponentModel;
using Dralarix.Core.Entities;
using Dralarix.Core.Security;

namespace Dralarix.WPF.ViewModels;

/// <summary>One toggleable permission in the editor.</summary>
public partial class PermissionItem : ObservableObject
{
    [ObservableProperty] private bool _isGranted;

    public PermissionItem(PermissionDefinition definition) => Definition = definition;

    public PermissionDefinition Definition { get; }
    public string Title => Definition.Title;
    public string Description => Definition.Description;

    public void ReadFrom(AppUser user) => IsGranted = Definition.Read(user);
    public void WriteTo(AppUser user) => Definition.Write(user, IsGranted);
}

/// <summary>A titled group of toggles with an on/off summary.</summary>
public class PermissionGroupViewModel : ObservableObject
{
    public PermissionGroupViewModel(PermissionGroup group)
    {
        Title = group.Title;
        // An unknown or missing icon name falls back to the shield icon instead of throwing.
        Icon = Enum.TryParse(group.Icon, out MaterialDesignThemes.Wpf.PackIconKind k) ? k : MaterialDesignThemes.Wpf.PackIconKind.ShieldKeyOutline;
        Items = group.Permissions.Select(p => new PermissionItem(p)).ToList();
        foreach (var item in Items)
            item.PropertyChanged += (_, _) => Refresh();
    }

    public string Title { get; }
    public MaterialDesignThemes.Wpf.PackIconKind Icon { get; }
    public IReadOnlyList<PermissionItem> Items { get; }

    /// <summary>e.g. "5 / 7" — how many of this group's permissions are on.</summary>
    public string Summary => $"{Items.Count(i => i.IsGranted)} / {Items.Count}";

    /// <summary>
    /// Tri-state select-all: <c>true</c> when every toggle in the group is on, <c>false</c> when none
    /// are, <c>null</c> when partially granted (the indeterminate state). Setting it writes the same
    /// value to every toggle in the group; <c>null</c> clears them.
    /// </summary>
    public bool? AllGranted
    {
        get
        {
            var granted = Items.Count(i => i.IsGranted);
            // An empty group counts as fully granted, because zero granted equals a count of zero.
            return granted == Items.Count ? true : granted == 0 ? false : null;
        }
        set
        {
            // A null coming from the checkbox's indeterminate click is treated as false, so
            // toggling from partial clears the whole group.
            var to = value == true;
            // Each assignment raises PropertyChanged and calls Refresh, so bindings update once
            // per changed toggle.
            foreach (var item in Items)
                item.IsGranted = to;
        }
    }

    private void Refresh()
    {
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(AllGranted));
    }
}
