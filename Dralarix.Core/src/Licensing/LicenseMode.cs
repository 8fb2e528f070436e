/*
 * License states: none, subscription, trial, or expired.
 */
namespace Dralarix.Core.Licensing;

public enum LicenseMode
{
    None,
    Subscription,
    Trial,
    Expired,
}
