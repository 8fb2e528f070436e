/*
 * Drives the update window. It shows the product, local and new versions, release notes and size,
 * and downloads the installer through the update service with live progress and cancellation. A
 * download creates a cancellation source and restarts the stopwatch, and each progress report then
 * rewrites Progress and ProgressText. On success the installer is launched through the shell and
 * the app terminates. Cancellation and the listed failures end in a finally block that re-enables
 * the commands.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dralarix.Core.Updates;
using Dralarix.Services.Updates;

namespace Dralarix.WPF.ViewModels;

public partial class UpdateViewModel : ObservableObject
{
    private readonly IUpdateService _updates;
    private readonly UpdateInfo _update;
    private CancellationTokenSource? _download;

    /// <summary>
    /// Changing this re-queries both Download and Later, so neither can run while a download is in
    /// progress.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DownloadCommand), nameof(LaterCommand))]
    private bool _isDownloading;

    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string? _errorMessage;

    public UpdateViewModel(IUpdateService updates, UpdateInfo update)
    {
        _updates = updates;
        _update = update;
    }

    public string ProductTitle => _update.ProductTitle;
    public string NewVersion => _update.NewVersionText;
    public string LocalVersion => $"v{_updates.LocalVersion.Major}.{_updates.LocalVersion.Minor}.{_updates.LocalVersion.Build}";
    public string ReleaseNotes => string.IsNullOrWhiteSpace(_update.ReleaseNotes)
        ? "تحسينات وإصلاحات عامة."
        : _update.ReleaseNotes;
    public string FileSize => _update.FileSizeFormatted;

    /// <summary>Raised when the window should close; <c>Later</c> raises it with <c>false</c>.</summary>
    public event EventHandler<bool>? CloseRequested;

    private bool CanDownload() => !IsDownloading;

    [RelayCommand(CanExecute = nameof(CanDownload))]
    private async Task DownloadAsync()
    {
        ErrorMessage = null;
        IsDownloading = true;
        // Kept in a field so CancelDownload can reach it; it is null outside a download, which
        // makes cancelling then a no-op.
        _download = new CancellationTokenSource();

        // Speed tracking: bytes/sec averaged from a stopwatch restarted when the download begins.
        // The speed is hidden for the first half second so the early burst doesn't spike the readout.
        _clock.Restart();
        // Progress<T> posts reports to the synchronization context captured here, so OnProgress
        // runs on the thread that started the command.
        var progress = new Progress<UpdateDownloadProgress>(OnProgress);
        try
        {
            var installer = await _updates.DownloadAsync(_update, progress, _download.Token);
            ProgressText = "اكتمل التنزيل — جارٍ تشغيل ملف التثبيت…";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer) { UseShellExecute = true });
            // Reached only after Process.Start succeeds; a launch failure lands in the
            // Win32Exception catch instead.
            App.TerminateForUpdate();
        }
        catch (OperationCanceledException)
        {
            ProgressText = "أُلغي التنزيل";
            Progress = 0;
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException
                                     or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            ErrorMessage = "تعذر إكمال التحديث: " + ex.Message;
        }
        finally
        {
            IsDownloading = false;
            _download?.Dispose();
            _download = null;
        }
    }

    private void OnProgress(UpdateDownloadProgress p)
    {
        Progress = p.Percent;
        // A report with TotalBytes of 0 falls back to the size from the update info.
        var size = p.TotalBytes > 0 ? UpdateService.FormatSize(p.TotalBytes) : FileSize;
        var elapsed = _clock.Elapsed.TotalSeconds;
        // For example, 3,000,000 bytes received after 2 seconds reads as FormatSize(1,500,000) per
        // second.
        var speed = elapsed > 0.5
            ? "  •  " + UpdateService.FormatSize((long)(p.BytesReceived / elapsed)) + "/ث"
            : string.Empty;
        ProgressText = $"تم التنزيل: {UpdateService.FormatSize(p.BytesReceived)} / {size}  ({p.Percent:0}%){speed}";
    }

    /// <summary>Clock since the download began (drives the speed readout).</summary>
    private readonly System.Diagnostics.Stopwatch _clock = new();

    [RelayCommand]
    private void CancelDownload() => _download?.Cancel();

    [RelayCommand(CanExecute = nameof(CanDownload))]
    private void Later() => CloseRequested?.Invoke(this, false);
}
