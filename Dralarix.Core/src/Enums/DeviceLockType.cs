namespace Dralarix.Core.Enums;

public enum DeviceLockType
{
    None = 0,
    Password = 1,
    /// <summary>
    /// None alongside a value makes DeviceOrder infer the type from that value.
    /// </summary>
    Pattern = 2
}
