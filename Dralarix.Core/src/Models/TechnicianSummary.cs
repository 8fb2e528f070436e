namespace Dralarix.Core.Models;

/// <summary>One technician card in the management grid.</summary>
public record TechnicianSummary(
    int Id,
    string Name,
    string CommissionLabel,
    bool IsActive,
    decimal Balance);
