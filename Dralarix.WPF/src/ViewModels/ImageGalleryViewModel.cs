using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.WPF.Infrastructure;

namespace Dralarix.WPF.ViewModels;

/// <summary>
/// معرض صور حالة الجهاز — عرض مع تقريب وحفظ وإرفاق صور جديدة.
/// </summary>
public partial class ImageGalleryViewModel : ObservableObject
{
    public const double MinZoom = 0.25;
    public const double MaxZoom = 5.0;
    private const double ZoomStep = 0.25;
    private const int MaxImagesPerDevice = DeviceImage.MaxPerDevice;

    private readonly Func<IUnitOfWork> _unitOfWorkFactory;
    private readonly IDialogService _dialogs;
    private readonly ISnackbarService _snackbar;
    private readonly IImageProcessor _imageProcessor;
    private readonly IUserSession _session;
    private DeviceOrder? _order;

    public ImageGalleryViewModel(
        Func<IUnitOfWork> unitOfWorkFactory,
        IDialogService dialogs,
        ISnackbarService snackbar,
        IImageProcessor imageProcessor,
        IUserSession session)
    {
        _unitOfWorkFactory = unitOfWorkFactory;
        _dialogs = dialogs;
        _snackbar = snackbar;
        _imageProcessor = imageProcessor;
        _session = session;
    }

    public ObservableCollection<GalleryImage> Images { get; } = new();

    /// <summary>صحيح إن أُضيفت صور جديدة ليعيد المستدعي تحديث القائمة.</summary>
    public bool ImagesAdded { get; private set; }

    /// <summary>
    /// Changing the selection refreshes Position and HasSelection and re-evaluates Next, Previous
    /// and Save, so the navigation and save buttons follow whichever image is shown.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Position), nameof(HasSelection))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand), nameof(PreviousCommand), nameof(SaveCommand))]
    private GalleryImage? _selected;

    /// <summary>
    /// Zoom is a scale factor, where 1.0 is actual size, kept by the zoom commands between MinZoom
    /// and MaxZoom; ZoomPercent is re-raised with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZoomPercent))]
    private double _zoom = 1.0;

    /// <summary>
    /// While a load or add is running, AddImagesCommand is disabled through CanAddImages.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddImagesCommand))]
    private bool _isBusy;

    /// <summary>عنوان يصف الجهاز المعروض.</summary>
    [ObservableProperty]
    private string _title = string.Empty;

    /// <summary>
    /// HasSelection is also the CanExecute of SaveCommand.
    /// </summary>
    public bool HasSelection => Selected is not null;
    public bool IsEmpty => Images.Count == 0;

    /// <summary>نص «الموقع من مجموع» مثل «2 / 3».</summary>
    public string Position => Selected is null
        ? string.Empty
        : $"{Selected.Number} / {Images.Count}";

    /// <summary>النسبة المئوية للتكبير.</summary>
    public string ZoomPercent => $"{Zoom * 100:0}%";

    /// <summary>
    /// Every change of selection, including the one made after reloading, resets the view to 100%
    /// so a new image never inherits the previous zoom.
    /// </summary>
    partial void OnSelectedChanged(GalleryImage? value) => Zoom = 1.0;

    public void Initialize(DeviceOrder order)
    {
        _order = order;
        Title = $"أمر رقم {order.Id}  •  {order.CustomerName}  •  {order.DeviceName}";
        // The load is started without awaiting; LoadAsync catches its own exceptions and reports
        // them on the snackbar.
        _ = LoadAsync();
    }

    private async Task LoadAsync(int? selectId = null)
    {
        if (_order is null) return;
        IsBusy = true;
        try
        {
            await using var unitOfWork = _unitOfWorkFactory();
            // The order id is copied into a local so the query predicate captures a plain value.
            var deviceId = _order.Id;
            // Sorting by Id gives a stable order, and Number is the 1-based position in that
            // order, so the first stored image is 1.
            var photos = (await unitOfWork.Images.FindAsync(i => i.DeviceId == deviceId))
                .OrderBy(i => i.Id).ToList();

            Images.Clear();
            for (var index = 0; index < photos.Count; index++)
            {
                Images.Add(new GalleryImage(
                    photos[index].Id, index + 1, photos[index].Content, photos[index].CreatedAt));
            }

            // A null or unmatched selectId falls back to the first image; with no images Selected
            // becomes null.
            Selected = Images.FirstOrDefault(i => i.Id == selectId) ?? Images.FirstOrDefault();
            // IsEmpty and Position read Images, whose contents are not observed, so their changes
            // are raised by hand after the rebuild.
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(Position));
        }
        catch (Exception ex)
        {
            _snackbar.Show("تعذر تحميل الصور: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// SelectedIndex is -1 when nothing is selected or the selected item is no longer in Images,
    /// which disables both navigation commands.
    /// </summary>
    private int SelectedIndex => Selected is null ? -1 : Images.IndexOf(Selected);
    private bool CanGoNext() => SelectedIndex >= 0 && SelectedIndex < Images.Count - 1;
    private bool CanGoPrevious() => SelectedIndex > 0;

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void Next() => Selected = Images[SelectedIndex + 1];

    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    private void Previous() => Selected = Images[SelectedIndex - 1];

    [RelayCommand]
    private void ZoomIn() => Zoom = Math.Min(MaxZoom, Math.Round(Zoom + ZoomStep, 2));

    [RelayCommand]
    private void ZoomOut() => Zoom = Math.Max(MinZoom, Math.Round(Zoom - ZoomStep, 2));

    [RelayCommand]
    private void ResetZoom() => Zoom = 1.0;

    /// <summary>حفظ الصورة المعروضة إلى قرص المستخدم.</summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Save()
    {
        if (Selected is null || _order is null) return;
        var deviceId = _order.Id;
        var suggested = $"جهاز-{deviceId}-صورة-{Selected.Number}.jpg";
        var path = _dialogs.PickSaveFile("حفظ الصورة", "صورة JPEG|*.jpg", suggested);
        if (path is null) return;
        try
        {
            // The stored bytes are written unchanged; only IO and access errors are reported, and
            // any other exception propagates.
            File.WriteAllBytes(path, Selected.Content);
            _snackbar.Show("تم حفظ الصورة");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _snackbar.Show("تعذر حفظ الصورة: " + ex.Message);
        }
    }

    /// <summary>
    /// Images.Count is not observed, so this is re-evaluated only when IsBusy changes or the
    /// command is notified explicitly.
    /// </summary>
    private bool CanAddImages() => !IsBusy && Images.Count < MaxImagesPerDevice;

    /// <summary>
    /// إرفاق صور إضافية للجهاز مع الحد الأقصى 6.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddImages))]
    private async Task AddImagesAsync()
    {
        if (_order is null) return;
        // Either permission is enough to attach images.
        if (!_session.Can(u => u.CanAddOrder) && !_session.Can(u => u.CanChangeStatus))
        { _snackbar.Show("لا تملك صلاحية إرفاق صور للأجهزة"); return; }

        var files = _dialogs.PickOpenFiles(
            "اختر صور حالة الجهاز", "الصور|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.heic");
        if (files.Count == 0) return;

        // Only the remaining room is used. For example, with a limit of 6, 4 existing images and 5
        // picked files, room is 2, the snackbar warns, and only the first 2 files are processed.
        var room = MaxImagesPerDevice - Images.Count;
        if (files.Count > room)
            _snackbar.Show($"أُضيفت أول {room} صور فقط (الحد {MaxImagesPerDevice} لكل جهاز)");

        IsBusy = true;
        int? firstNewId = null;
        try
        {
            // معالجة الصور خارج خيط الواجهة.
            var prepared = await Task.Run(() =>
                files.Take(room).Select(_imageProcessor.PrepareForStorage).ToList());

            await using var unitOfWork = _unitOfWorkFactory();
            var added = prepared
                .Select(content => new DeviceImage { DeviceId = _order.Id, Content = content })
                .ToList();
            foreach (var photo in added)
                await unitOfWork.Images.AddAsync(photo);
            // Nothing is saved until CommitAsync, and ImagesAdded is set only after it succeeds.
            await unitOfWork.CommitAsync();
            // The Id of the first added image is read after the commit and passed to the reload so
            // that image becomes the selection.
            firstNewId = added.FirstOrDefault()?.Id;
            ImagesAdded = true;
        }
        catch (BusinessRuleException ex)
        {
            _snackbar.Show(ex.Message);
        }
        catch (Exception ex)
        {
            _snackbar.Show("تعذر إضافة الصور: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }

        // The reload runs even after a failure, and after IsBusy is cleared because LoadAsync sets
        // it again; afterwards the command is re-checked against the new count.
        await LoadAsync(firstNewId);
        AddImagesCommand.NotifyCanExecuteChanged();
    }
}
