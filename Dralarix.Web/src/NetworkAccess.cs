using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Media;
using Dralarix.Services.Printing;
using ZXing;

namespace Dralarix.Web;

/// <summary>
/// الوصول من الشبكة المحلية: عنوان نسخة الويب ورمز QR له، وقاعدة جدار حماية Windows لمنفذها.
/// </summary>
public static class NetworkAccess
{
    private const string FirewallRuleName = "Dralarix Web 5000";

    /// <summary>
    /// The address a phone on the same network opens (http://&lt;LAN IPv4&gt;:5000/); empty when this
    /// machine has no LAN address.
    /// </summary>
    public static string GetAccessUrl()
    {
        // Interfaces with a gateway are the shop's network; the others (virtual adapters) come after.
        var address = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(n => n.GetIPProperties())
            .OrderByDescending(p => p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
            .SelectMany(p => p.UnicastAddresses.Select(u => u.Address))
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.ToString().StartsWith("169.254."));
        return address is null ? string.Empty : $"http://{address}:{LanWebServer.Port}/";
    }

    /// <summary>The QR image of <paramref name="text"/>, <paramref name="size"/> pixels square.</summary>
    public static ImageSource? CreateQrCode(string text, int size) =>
        PrintHelper.CreateBarcode(text, BarcodeFormat.QR_CODE, size, size);

    /// <summary>Whether the inbound rule for the web port exists (reading needs no elevation).</summary>
    public static async Task<bool> IsFirewallRuleInstalledAsync() =>
        await RunNetshAsync($"advfirewall firewall show rule name=\"{FirewallRuleName}\"", elevated: false);

    /// <summary>
    /// Adds the inbound rule for the local network; false when the administrator prompt is
    /// declined or the command fails.
    /// </summary>
    public static async Task<bool> InstallFirewallRuleAsync() =>
        await RunNetshAsync($"advfirewall firewall add rule name=\"{FirewallRuleName}\" dir=in action=allow " +
                            $"protocol=TCP localport={LanWebServer.Port} remoteip=localsubnet", elevated: true);

    /// <summary>Adds the rule when it is missing; true when it exists afterwards.</summary>
    public static async Task<bool> EnsureFirewallRuleAsync() =>
        await IsFirewallRuleInstalledAsync() || (await InstallFirewallRuleAsync() && await IsFirewallRuleInstalledAsync());

    private static async Task<bool> RunNetshAsync(string arguments, bool elevated)
    {
        // Only Windows has netsh and its firewall.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var process = Process.Start(new ProcessStartInfo("netsh", arguments)
            {
                // runas asks for administrator rights (UAC), which needs the shell.
                UseShellExecute = elevated,
                Verb = elevated ? "runas" : string.Empty,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = !elevated,
            });
            if (process is null) return false;
            if (!elevated) _ = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // The prompt was declined, or netsh could not run.
            return false;
        }
    }
}
