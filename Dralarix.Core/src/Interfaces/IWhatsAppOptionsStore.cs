/*
 * Persists WhatsApp options; the contract exposes saving only, not loading.
 */
using Dralarix.Core.Models;

namespace Dralarix.Core.Interfaces;

/// <summary>يحفظ خيارات واتساب.</summary>
public interface IWhatsAppOptionsStore
{
    void Save(WhatsAppOptions options);
}
