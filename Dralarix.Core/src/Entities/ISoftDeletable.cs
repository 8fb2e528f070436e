/*
 * Gives entities a shared deletion flag and deletion time.
 */
namespace Dralarix.Core.Entities;

public interface ISoftDeletable
{
    bool IsDeleted { get; set; }
    DateTime? DeletedAt { get; set; }
}
