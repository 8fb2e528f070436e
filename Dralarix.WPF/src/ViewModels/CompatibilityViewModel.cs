/*
 * Drives a compatibility lookup screen through three flows: browse categories then parts, search
 * one selected part against a device name, and search all parts against a device model, with a
 * details panel on top. Category and part selection reset the part search so results never outlive
 * the selection they came from. Both searches run either live, after a 250 ms pause in typing, or
 * at once from a command. They share the same cancel-and-replace token pattern, so a newer search
 * always marks older ones as stale. Stale searches do not write results, messages or busy flags.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dralarix.Core.Models.Compatibility;
using Dralarix.Services.Compatibility;
using Dralarix.WPF.Infrastructure;
using Dralarix.WPF.Navigation;

namespace Dralarix.WPF.ViewModels
{
    /// <summary>
    /// يغذّي الواجهة من قاعدة البيانات: التصنيفات -> القطع -> البحث النوعي -> البحث العام + تفاصيل.
    /// </summary>
    public partial class CompatibilityViewModel : ObservableObject, INavigationAware, ISearchHost
    {
        private readonly ICompatibilityService _service;
        private readonly ISnackbarService _snackbar;
        /// <summary>
        /// Replaced on every part search; cancelling the previous source is how an older debounce
        /// or service call learns it has been superseded.
        /// </summary>
        private CancellationTokenSource? _specificSearchCts;
        /// <summary>
        /// Same role as the part-search source, shared by live typing, the search command and
        /// load-more, so any of them cancels the others.
        /// </summary>
        private CancellationTokenSource? _globalSearchCts;

        public CompatibilityViewModel(ICompatibilityService service, ISnackbarService snackbar)
        {
            _service = service;
            _snackbar = snackbar;
        }

        public void OnNavigatedTo(object? parameter)
        {
            // Categories load only once per view-model lifetime; navigating back reuses the loaded
            // list.
            if (Categories.Count == 0) _ = LoadCategoriesAsync();
            if (parameter is string term && !string.IsNullOrWhiteSpace(term))
            {
                // Setting the text starts the debounced live search, and the direct call below
                // then cancels that token and searches immediately. The direct call still runs
                // when the trimmed term equals the current text and no change event fires.
                GlobalSearchText = term.Trim();
                _ = SearchGlobalAsync();
            }
        }

        // ==========================
        // تحميل التصنيفات والقطع
        // ==========================
        [ObservableProperty] private ObservableCollection<CompatibilityCategory> _categories = [];
        [ObservableProperty] private CompatibilityCategory? _selectedCategory;
        [ObservableProperty] private bool _isLoadingCategories;
        [ObservableProperty] private string _categoryStatusMessage = string.Empty;
        [ObservableProperty] private ObservableCollection<CompatibilityPart> _parts = [];
        [ObservableProperty] private CompatibilityPart? _selectedPart;
        [ObservableProperty] private bool _isLoadingParts;
        [ObservableProperty] private string _partStatusMessage = "اختر علامة تجارية أولاً.";

        [RelayCommand]
        public async Task LoadCategoriesAsync()
        {
            IsLoadingCategories = true;
            CategoryStatusMessage = "جارٍ تحميل التصنيفات...";
            try
            {
                var list = await _service.GetCategoriesAsync(includeServiceParts: false);
                // The collection is replaced rather than refilled, so the view rebinds once
                // instead of receiving one notification per item.
                Categories = new ObservableCollection<CompatibilityCategory>(list);
                CategoryStatusMessage = Categories.Count > 0 ? string.Empty : "لا توجد تصنيفات متاحة.";
            }
            catch (Exception ex) { CategoryStatusMessage = "تعذر تحميل التصنيفات: " + ex.Message; }
            finally { IsLoadingCategories = false; }
        }

        [RelayCommand]
        public async Task SelectCategoryAsync(CompatibilityCategory? category)
        {
            if (category is null) return;
            SelectedCategory = category;
            // Cleared before the reset below, so the cleared-text handler sees no part and shows
            // the "choose a part first" message.
            SelectedPart = null;
            // Searching waits until a part of the new category is chosen.
            IsSpecificSearchEnabled = false;
            Parts.Clear();
            // Cancels any in-flight part search and empties the text, which also clears results
            // through the text-change handler.
            ResetSpecificSearch();
            IsLoadingParts = true;
            PartStatusMessage = "جارٍ تحميل القطع...";
            try
            {
                var list = await _service.GetPartsForCategoryAsync(category.Id, includeServiceParts: false);
                Parts = new ObservableCollection<CompatibilityPart>(list);
                PartStatusMessage = Parts.Count > 0 ? string.Empty : "لا توجد قطع في هذا التصنيف.";
            }
            catch (Exception ex) { PartStatusMessage = "تعذر تحميل القطع: " + ex.Message; }
            finally { IsLoadingParts = false; }
        }

        [RelayCommand]
        public void SelectPart(CompatibilityPart? part)
        {
            if (part is null) return;
            SelectedPart = part;
            IsSpecificSearchEnabled = true;
            SpecificStepTitle = part.Name + " — التوافقات";
            // The message is set explicitly afterwards because the reset only triggers the text
            // handler when the old text was non-empty.
            ResetSpecificSearch();
            SpecificSearchMessage = "ابحث باسم الجهاز أو الموديل لعرض التوافقات الحقيقية.";
        }

        // ==========================
        // البحث بالقطعة
        // ==========================
        [ObservableProperty] private string _specificSearchText = string.Empty;
        [ObservableProperty] private ObservableCollection<CompatibilityMatchResult> _specificResults = [];
        [ObservableProperty] private bool _isSearchingSpecific;
        [ObservableProperty] private string _specificSearchMessage = "اختر القطعة ثم ابحث باسم الجهاز أو الموديل.";
        [ObservableProperty] private bool _isSpecificSearchEnabled;
        [ObservableProperty] private string _specificStepTitle = "التوافقات";

        partial void OnSpecificSearchTextChanged(string value)
        {
            // Cancelled before the empty-text check, so clearing the box also stops a pending or
            // running search.
            _specificSearchCts?.Cancel();
            _specificSearchCts = new CancellationTokenSource();
            var token = _specificSearchCts.Token;

            if (string.IsNullOrWhiteSpace(value))
            {
                SpecificResults.Clear();
                IsSearchingSpecific = false;
                SpecificSearchMessage = SelectedPart is null
                    ? "اختر القطعة ثم ابحث باسم الجهاز أو الموديل."
                    : "ابحث باسم الجهاز أو الموديل لعرض التوافقات الحقيقية.";
                return;
            }

            SpecificSearchMessage = "جارٍ البحث عن التوافقات...";
            // The delay runs on the thread pool; a newer keystroke within 250 ms cancels it, so
            // typing "A", "AB", "ABC" quickly yields one search for "ABC".
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(250, token);
                    if (token.IsCancellationRequested) return;
                    var d = Application.Current?.Dispatcher;
                    // After Task.Run the code is normally off the UI thread, so the search is
                    // marshalled to the dispatcher before it touches bound collections. With no
                    // application dispatcher it runs in place.
                    if (d is not null && !d.CheckAccess()) await d.InvokeAsync(() => RunSpecificSearchAsync(value, token));
                    else await RunSpecificSearchAsync(value, token);
                }
                catch (OperationCanceledException) { }
            }, token);
        }

        [RelayCommand]
        public Task TriggerSpecificSearchAsync()
        {
            _specificSearchCts?.Cancel();
            _specificSearchCts = new CancellationTokenSource();
            return RunSpecificSearchAsync(SpecificSearchText, _specificSearchCts.Token);
        }

        private async Task RunSpecificSearchAsync(string term, CancellationToken ct)
        {
            // Without a selected part there is nothing to match against, and a blank term is
            // handled by the text-change handler instead.
            if (SelectedPart is null || string.IsNullOrWhiteSpace(term)) return;
            IsSearchingSpecific = true;
            try
            {
                // A missing category is passed as an empty id rather than blocking the search,
                // since only the part is required.
                var matches = await _service.SearchSpecificAsync(SelectedCategory?.Id ?? string.Empty, SelectedPart.Id, term, ct);
                // A newer search may have started while this one awaited; returning here keeps its
                // older results from overwriting the newer ones.
                if (ct.IsCancellationRequested) return;

                SpecificResults = new ObservableCollection<CompatibilityMatchResult>(matches);
                if (matches.Count == 0)
                    SpecificSearchMessage = "لم يتم العثور على مكونات متوافقة.\nجرّب اسماً آخر أو تأكد من اختيار القطعة الصحيحة.";
                else
                    SpecificSearchMessage = $"{matches.Count} نتيجة متوافقة";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!ct.IsCancellationRequested) SpecificSearchMessage = "حدث خطأ أثناء البحث: " + ex.Message; }
            finally { if (!ct.IsCancellationRequested) IsSearchingSpecific = false; }
        }

        private void ResetSpecificSearch()
        {
            _specificSearchCts?.Cancel();
            SpecificSearchText = string.Empty;
            SpecificResults.Clear();
            IsSearchingSpecific = false;
        }

        // ==========================
        // البحث العام (كل القطع مقابل هذا الجهاز فقط)
        // ==========================
        [ObservableProperty] private string _globalSearchText = string.Empty;
        [ObservableProperty] private ObservableCollection<CompatibilityMatchResult> _globalResults = [];
        [ObservableProperty] private bool _isGlobalSearching;
        [ObservableProperty] private string _globalStatusMessage = "اكتب موديل الجهاز ثم اضغط بحث لعرض توافقاته.";
        /// <summary>
        /// True only while the service reports more pages and the last page was non-empty; it gates
        /// the load-more command in the view.
        /// </summary>
        [ObservableProperty] private bool _canLoadMoreGlobal;

        partial void OnGlobalSearchTextChanged(string value)
        {
            // أي تغيير في النص يلغي أي بحث جارٍ (حتى لا يتداخل بحث قديم مع مسح جديد).
            _globalSearchCts?.Cancel();
            _globalSearchCts = new CancellationTokenSource();
            var token = _globalSearchCts.Token;

            // فراغ: تفريغ فوري بدون ترحيل للخيط الخلفي (واجهة تبدأ فارغة).
            if (string.IsNullOrWhiteSpace(value))
            {
                // Empty text clears immediately, with no delay or background hop, so the list
                // empties as soon as the box is blank.
                GlobalResults.Clear();
                CanLoadMoreGlobal = false;
                IsGlobalSearching = false;
                GlobalStatusMessage = "اكتب موديل الجهاز ثم اضغط بحث لعرض توافقاته.";
                return;
            }

            // بحث حي مع تأخير تنعيم 250 مللي ثانية.
            GlobalStatusMessage = "جارٍ البحث عن القطع والتوافقات...";
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(250, token);
                    if (token.IsCancellationRequested) return;
                    var d = Application.Current?.Dispatcher;
                    if (d is not null && !d.CheckAccess())
                        await d.InvokeAsync(() => ExecuteGlobalSearchAsync(fresh: true, token));
                    else
                        await ExecuteGlobalSearchAsync(fresh: true, token);
                }
                catch (OperationCanceledException) { }
            }, token);
        }

        [RelayCommand]
        public Task SearchGlobalAsync()
        {
            _globalSearchCts?.Cancel();
            _globalSearchCts = new CancellationTokenSource();
            return ExecuteGlobalSearchAsync(fresh: true, _globalSearchCts.Token);
        }

        [RelayCommand]
        public Task LoadMoreGlobalAsync()
        {
            // Cancels any live or fresh search still in flight before requesting the next page
            // with the same text.
            _globalSearchCts?.Cancel();
            _globalSearchCts = new CancellationTokenSource();
            return ExecuteGlobalSearchAsync(fresh: false, _globalSearchCts.Token);
        }

        private async Task ExecuteGlobalSearchAsync(bool fresh, CancellationToken token)
        {
            // Guards both commands, since they can be invoked with blank text even though live
            // typing never reaches here blank.
            if (string.IsNullOrWhiteSpace(GlobalSearchText))
            {
                GlobalStatusMessage = "يرجى كتابة موديل الجهاز أولاً (مثال: Redmi 9A).";
                return;
            }
            IsGlobalSearching = true;
            GlobalStatusMessage = "جارٍ البحث عن القطع والتوافقات...";

            // Only a new search clears the list up front; load-more keeps the current results
            // visible until the service answers.
            if (fresh)
            {
                GlobalResults.Clear();
                CanLoadMoreGlobal = false;
            }

            try
            {
                // The fresh flag is forwarded so the service can tell a new query from a request
                // for its next page of 60.
                var result = await _service.SearchGlobalAsync(GlobalSearchText, fresh, pageSize: 60, token);
                if (token.IsCancellationRequested) return;

                // The list is replaced with whatever the service returns for this call, and its
                // status message is shown as is.
                GlobalResults = new ObservableCollection<CompatibilityMatchResult>(result.Matches);
                GlobalStatusMessage = result.StatusMessage;
                // For example, IsFinished false with 60 matches enables load-more, while
                // IsFinished false with 0 matches disables it.
                CanLoadMoreGlobal = !result.IsFinished && result.Matches.Count > 0;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // A failure after cancellation belongs to a superseded search, so it neither
                // reports an error nor disables load-more.
                if (!token.IsCancellationRequested)
                {
                    GlobalStatusMessage = "تعذر إتمام البحث: " + ex.Message;
                    CanLoadMoreGlobal = false;
                }
            }
            finally { if (!token.IsCancellationRequested) IsGlobalSearching = false; }
        }

        // ==========================
        // التفاصيل
        // ==========================
        [ObservableProperty] private bool _isDetailsOpen;
        [ObservableProperty] private CompatibilityMatchResult? _selectedDetailResult;

        [RelayCommand]
        public void OpenDetails(CompatibilityMatchResult? result)
        {
            if (result is null) return;
            // The result is assigned before the panel opens, so the view never shows an open panel
            // bound to nothing.
            SelectedDetailResult = result;
            IsDetailsOpen = true;
        }

        [RelayCommand]
        public void CloseDetails()
        {
            IsDetailsOpen = false;
            // Cleared after closing so the panel does not keep the last result while hidden.
            SelectedDetailResult = null;
        }
    }
}
