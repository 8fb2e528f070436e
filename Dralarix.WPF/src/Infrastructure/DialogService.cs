/*
 * Opens the app's modal dialogs and file pickers for view models and returns only the user's
 * outcome. Dialog view models are resolved from the service provider and initialized with their
 * data before the window is built. Each window is then shown modally with an owner window. The
 * main window owns most dialogs; the external-parts and gallery dialogs prefer the active window.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Models;
using Dralarix.WPF.ViewModels;
using Dralarix.WPF.Views;
using MessageBox = System.Windows.MessageBox;
using Window = System.Windows.Window;

namespace Dralarix.WPF.Infrastructure;

public class DialogService(IServiceProvider services) : IDialogService
{
    private readonly IServiceProvider _services = services;

    /// <summary>
    /// A right-to-left Yes/No warning box with No as the default button; only an explicit Yes
    /// returns true.
    /// </summary>
    public bool Confirm(string message, string title)
        => MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning,
               MessageBoxResult.No, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) == MessageBoxResult.Yes;

    public string? PickSaveFile(string title, string filter, string defaultFileName)
    {
        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = filter,
            FileName = defaultFileName
        };
        // ShowDialog returns a nullable bool, so cancel or close yields null here.
        return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FileName : null;
    }

    public string? PickOpenFile(string title, string filter)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = filter
        };
        return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FileName : null;
    }

    public IReadOnlyList<string> PickOpenFiles(string title, string filter)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = filter,
            Multiselect = true
        };
        // A cancelled pick returns an empty list rather than null.
        return dialog.ShowDialog(Application.Current.MainWindow) == true
            ? dialog.FileNames
            : [];
    }

    public bool ShowUpdateStatus(DeviceOrder order, DeviceStatus? presetStatus = null)
    {
        var viewModel = _services.GetRequiredService<UpdateStatusViewModel>();
        // Initialize runs before the dialog is constructed, so the view model already holds the
        // order and optional preset status when the window binds to it.
        viewModel.Initialize(order, presetStatus);
        var dialog = new UpdateStatusDialog(viewModel) { Owner = Application.Current.MainWindow };
        return dialog.ShowDialog() == true;
    }

    public ExternalPartsDisposition? AskExternalPartsDisposition(IReadOnlyList<string> parts)
    {
        // Owned by the active window so it sits above whichever window asked; if none is active,
        // the main window is used.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current.MainWindow;
        var dialog = new ExternalPartsDispositionWindow(parts) { Owner = owner };
        // Null means the user cancelled; otherwise the window's chosen disposition is returned.
        return dialog.ShowDialog() == true ? dialog.Choice : null;
    }

    public bool ShowImageGallery(DeviceOrder order)
    {
        var viewModel = _services.GetRequiredService<ImageGalleryViewModel>();
        viewModel.Initialize(order);
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current.MainWindow;
        var dialog = new ImageGalleryWindow(viewModel) { Owner = owner };
        dialog.ShowDialog();
        // The result comes from the view model, not the dialog result, so it reports added images
        // even when the window is simply closed.
        return viewModel.ImagesAdded;
    }

    public void ShowPattern(DeviceOrder order)
    {
        // Only pattern locks have something to draw; other orders open nothing.
        if (!order.IsPatternLock)
        {
            return;
        }
        var model = new PatternViewerModel(
            $"أمر رقم {order.Id}  •  {order.DeviceName}  •  {order.LockDisplay}",
            order.LockDisplay);
        new PatternViewerWindow(model) { Owner = Application.Current.MainWindow }.ShowDialog();
    }

    public bool ShowConnectionSettings()
    {
        var dialog = new ConnectionSettingsView(new ConnectionSettingsViewModel())
        {
            Owner = Application.Current.MainWindow
        };
        return dialog.ShowDialog() == true;
    }

    public bool ShowReceiveOrder(PurchaseOrder order)
    {
        var viewModel = _services.GetRequiredService<ReceiveOrderViewModel>();
        viewModel.Initialize(order);
        var dialog = new ReceiveOrderView(viewModel) { Owner = Application.Current.MainWindow };
        return dialog.ShowDialog() == true;
    }

    public void ShowSupplierStatement(int supplierId)
    {
        var viewModel = _services.GetRequiredService<SupplierStatementViewModel>();
        // The load is started but not awaited, so the statement window opens immediately while its
        // data loads.
        _ = viewModel.LoadAsync(supplierId);
        var dialog = new SupplierStatementView(viewModel)
        {
            Owner = Application.Current.MainWindow
        };
        dialog.ShowDialog();
    }

    public bool ShowTechnicianPayment(TechnicianSummary technician)
    {
        var viewModel = _services.GetRequiredService<TechnicianPaymentViewModel>();
        viewModel.Initialize(technician);
        var dialog = new TechnicianPaymentView(viewModel) { Owner = Application.Current.MainWindow };
        return dialog.ShowDialog() == true;
    }

    public bool ShowDeviceModelsManager(DevicePlatform? platform = null)
    {
        var viewModel = _services.GetRequiredService<DeviceModelsManagerViewModel>();
        viewModel.Initialize(platform);
        var dialog = new DeviceModelsManagerView(viewModel) { Owner = Application.Current.MainWindow };
        return dialog.ShowDialog() == true;
    }
}
