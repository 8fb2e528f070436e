using System.Management;
using Dralarix.Core.Licensing;

namespace Dralarix.Services.Licensing;

/// <summary>
/// Derives a stable device identity from the Processor ID via WMI (Win32_Processor.ProcessorId)
/// with the product name appended.
/// </summary>
public class DeviceFingerprintService : IDeviceFingerprintService
{
    private const string ProductName = "dralarixv2";

    private string? _processorId;

    /// <summary>
    /// Returns the Win32_Processor ProcessorId, cached after the first lookup. Falls back to
    /// "UNKNOWN" if WMI is unavailable or returns no identifier.
    /// </summary>
    public string GetProcessorId()
    {
        if (_processorId is not null)
        {
            return _processorId;
        }

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            foreach (ManagementBaseObject item in searcher.Get())
            {
                string? processorId = item["ProcessorId"]?.ToString();
                if (!string.IsNullOrWhiteSpace(processorId))
                {
                    // With several processors, the first non-blank ID is used. The value is
                    // trimmed so stray padding does not change the device identity.
                    return _processorId = processorId.Trim();
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
        }

        // The fallback is cached too, so WMI is not queried again in this instance. Every machine
        // that falls back shares the same device ID.
        return _processorId = "UNKNOWN";
    }

    /// <summary>
    /// The processor ID followed by the product name.
    /// </summary>
    public string GetDeviceId() => GetProcessorId() + "-" + ProductName;
}
