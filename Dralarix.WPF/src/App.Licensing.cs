using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Dralarix.Core.Licensing;
using Dralarix.WPF.ViewModels;
using Dralarix.WPF.Views;

namespace Dralarix.WPF;

public partial class App
{
    /// <summary>
    /// The licence gate at startup. True only for a valid saved subscription, or a sign-in or a
    /// running trial chosen in the cloud-login window; the status is stored with UpdateLicense.
    /// False ends the app.
    /// </summary>
    private async Task<bool> EnsureLicenseAsync()
    {
        var status = await _services!.GetRequiredService<IAuthenticationService>().VerifyOnStartupAsync();
        if (status.IsValid)
        {
            UpdateLicense(status);
            return true;
        }

        var viewModel = _services!.GetRequiredService<CloudLoginViewModel>();
        viewModel.Initialize(status.Message);
        var window = new CloudLoginWindow(viewModel);

        // No other window is open yet: under the default mode closing this one would end the app.
        var shutdownMode = ShutdownMode;
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        bool? signedIn;
        try
        {
            signedIn = window.ShowDialog();
        }
        finally
        {
            ShutdownMode = shutdownMode;
        }

        if (signedIn == true && viewModel.Result is { IsValid: true } result)
        {
            UpdateLicense(result);
            return true;
        }
        return false;
    }
}
