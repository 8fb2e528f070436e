namespace Dralarix.Core.Models;

/// <summary>One entry of a technician's internal ledger.</summary>
public record TechnicianLedgerRow(
    DateTime Date,
    string Operation,
    int? DeviceId,
    decimal Credit,
    decimal Debit,
    decimal Balance,
    string Notes);
