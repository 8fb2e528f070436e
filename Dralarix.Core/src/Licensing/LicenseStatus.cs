/*
 * Reports license mode, validity, banner text, an optional message and an offline flag.
 */
using Dralarix.Core.Enums;

namespace Dralarix.Core.Licensing
{
    public record LicenseStatus(
        LicenseMode Mode,
        bool IsValid,
        string Banner,
        string? Message = null,
        bool IsOffline = false);
}
