using Dralarix.Core.Entities;
using System;
using System.Collections.Generic;

namespace Dralarix.Core.Models;

/// <summary>الرصيد: opening balance / the period's commissions / its payments → closing balance.</summary>
public record TechnicianStatement(
    TechnicianSummary Technician, DateTime From, DateTime To,
    decimal OpeningBalance, decimal PeriodCommissions, decimal PeriodPayments, decimal ClosingBalance,
    IReadOnlyList<TechnicianDeviceRow> Devices, IReadOnlyList<TechnicianLedgerRow> Ledger);
