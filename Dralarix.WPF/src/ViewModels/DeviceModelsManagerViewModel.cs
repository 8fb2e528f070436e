/*
 * Keeps a cached list of every device model from the service and shows in Models only those on the
 * selected platform whose name contains the search text, ignoring case. Adding or deleting calls
 * the service, then reloads the whole cache and filters again. Changing the platform or the search
 * text filters the cache again without a reload. Any successful add or delete sets a flag that
 * Close passes to CloseRequested. Initialize picks the starting platform and starts the first
 * load.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.WPF.Infrastructure;

namespace Dralarix.WPF.ViewModels;

/// <summary>Settings → manage device models per system (add/delete/search).</summary>
public partial class DeviceModelsManagerViewModel : ObservableObject
{
    private readonly IDeviceModelService _models;
    private readonly IDialogService _dialogs;
    private readonly ISnackbarService _snackbar;
    /// <summary>
    /// Set to true after a successful add or delete and never reset here; Close reports it.
    /// </summary>
    private bool _changed;

    [ObservableProperty]
    private PlatformChoice _selectedPlatform = PlatformChoice.DeviceSystems[0];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddCommand))]
    private string _newModelName = string.Empty;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddCommand))]
    private bool _isBusy;

    public ObservableCollection<DeviceModel> Models { get; } = new();
    /// <summary>
    /// Unfiltered models across all platforms; Summary's total counts this list, not Models.
    /// </summary>
    private List<DeviceModel> _all = new();

    public DeviceModelsManagerViewModel(IDeviceModelService models, IDialogService dialogs, ISnackbarService snackbar)
    {
        _models = models;
        _dialogs = dialogs;
        _snackbar = snackbar;
    }

    public event EventHandler<bool>? CloseRequested;
    public IReadOnlyList<PlatformChoice> Platforms => PlatformChoice.DeviceSystems;
    public string Summary => $"{Models.Count} موديل في {SelectedPlatform.Title} • الإجمالي {_all.Count}";

    public void Initialize(DevicePlatform? platform)
    {
        // If no choice matches the given platform, the default first system stays selected.
        var choice = Platforms.FirstOrDefault(p => p.Platform == platform);
        if (choice is not null)
        {
            SelectedPlatform = choice;
        }
        // The load is started without awaiting it; LoadAsync catches its own errors and puts them
        // in ErrorMessage.
        _ = LoadAsync();
    }

    /// <summary>
    /// Re-evaluated whenever IsBusy or NewModelName change, because both fields notify AddCommand.
    /// </summary>
    private bool CanAdd() => !IsBusy && !string.IsNullOrWhiteSpace(NewModelName);

    [RelayCommand(CanExecute = nameof(CanAdd))]
    private async Task AddAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var model = await _models.AddAsync(SelectedPlatform.Platform, NewModelName);
            _changed = true;
            NewModelName = string.Empty;
            // Clearing the search re-filters at once, and the reload below then shows the new
            // model unfiltered by text.
            SearchText = string.Empty;
            await LoadAsync();
            _snackbar.Show($"أُضيف الموديل ({model.ModelName})");
        }
        catch (BusinessRuleException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"تعذرت إضافة الموديل: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeleteAsync(DeviceModel? model)
    {
        // A null model or a declined confirmation returns without clearing the error or calling
        // the service.
        if (model is null || !_dialogs.Confirm($"حذف الموديل ({model.ModelName})؟ ستُزال روابط توافقه مع قطع المخزن، ولا تتأثر الأجهزة المسجلة سابقاً.", "حذف موديل"))
        {
            return;
        }
        ErrorMessage = null;
        try
        {
            await _models.DeleteAsync(model.Id);
            _changed = true;
            await LoadAsync();
        }
        catch (BusinessRuleException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"تعذر حذف الموديل: {ex.Message}";
        }
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, _changed);

    private async Task LoadAsync()
    {
        try
        {
            var all = await _models.GetAllAsync();
            _all = all.ToList();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"تعذر تحميل الموديلات: {ex.Message}";
        }
    }

    private void ApplyFilter()
    {
        // Trimmed, so "  ab " matches "Lab-1"; an empty result matches every model of the
        // platform.
        var search = SearchText.Trim();
        Models.Clear();
        foreach (var model in _all.Where(m =>
                     m.Platform == SelectedPlatform.Platform &&
                     (search.Length == 0 || m.ModelName.Contains(search, StringComparison.OrdinalIgnoreCase))))
        {
            Models.Add(model);
        }
        // Summary is computed, so its change is raised by hand after each refilter.
        OnPropertyChanged(nameof(Summary));
    }

    /// <summary>
    /// Both hooks filter the cached list only; neither calls the service.
    /// </summary>
    partial void OnSelectedPlatformChanged(PlatformChoice value) => ApplyFilter();
    partial void OnSearchTextChanged(string value) => ApplyFilter();
}
