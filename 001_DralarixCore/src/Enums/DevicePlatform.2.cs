namespace Dralarix.Core.Enums;

public enum DevicePlatform
{
    /// <summary>
    /// All marks something as fitting every platform, unlike a single platform value.
    /// </summary>
    All = 0,
    Android = 1,
    iOS = 2,
    Windows = 3,
    Mac = 4
}
