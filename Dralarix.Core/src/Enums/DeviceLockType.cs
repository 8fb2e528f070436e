/*
 * Kinds of lock a repair order can record; None means no lock.
 */
namespace Dralarix.Core.Enums;

public enum DeviceLockType
{
    None = 0,
    Password = 1,
    Pattern = 2
}
