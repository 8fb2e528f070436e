/*
 * Shows snackbar messages and exposes the MaterialDesign queue behind them.
 */
using MaterialDesignThemes.Wpf;

namespace Dralarix.WPF.Infrastructure;

public interface ISnackbarService
{
    ISnackbarMessageQueue Queue { get; }
    void Show(string message);
}
