/*
 * Loads up to 1000 recent audit entries into a private list, then rebuilds the shown Logs
 * collection from that list each time the search text changes, so typing never fetches again.
 * LoadAsync fills the list and applies the current filter, while OnSearchTextChanged only applies
 * it again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.WPF.Infrastructure;
using Dralarix.WPF.Navigation;

namespace Dralarix.WPF.ViewModels;

/// <summary>
/// The audit log screen: the latest activity, filtered as the user types.
/// </summary>
public partial class AuditLogViewModel : ObservableObject, ISearchHost
{
    private const int MaxEntries = 1000;

    private readonly ILogService _logs;
    private readonly ISnackbarService _snackbar;

    /// <summary>
    /// Holds the last successful load, since a failed load returns before assigning and leaves the
    /// previous entries and Logs as they were.
    /// </summary>
    private IReadOnlyList<AuditLog> _allLogs = [];

    public AuditLogViewModel(ILogService logs, ISnackbarService snackbar)
    {
        _logs = logs;
        _snackbar = snackbar;
    }

    /// <summary>The log entries shown — already filtered.</summary>
    public ObservableCollection<AuditLog> Logs { get; } = [];

    /// <summary>Text in the search box, filtering what is shown.</summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var logs = await _logs.GetRecentAsync(MaxEntries);
            _allLogs = logs;
            // Applies the current search so that text typed while loading was running still takes
            // effect.
            ApplyFilter();
        }
        catch (Exception ex)
        {
            _snackbar.Show($"تعذر تحميل سجل المراقبة: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        var search = SearchText.Trim();
        Logs.Clear();
        // A blank or whitespace-only search shows every entry. Otherwise user, entity name and
        // changes match without regard to case, the action label must contain the text with its
        // case as typed, and the entity key must equal it exactly, so "inv" matches an entity
        // named "Invoice".
        var visible = _allLogs.Where(l =>
            search.Length == 0
            || (l.UserName?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
            || l.EntityName.Contains(search, StringComparison.OrdinalIgnoreCase)
            || EnumLabels.ToLabel(l.Action).Contains(search)
            || l.EntityKey == search
            || (l.Changes?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false));
        foreach (var log in visible) Logs.Add(log);
    }
}
