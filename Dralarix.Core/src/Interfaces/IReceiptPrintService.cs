/*
 * Printing contract for customer receipts, warranty slips, shift reports and supplier statements;
 * each call takes the app settings and returns a bool.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Models;

namespace Dralarix.Core.Interfaces;

public interface IReceiptPrintService
{
    bool PrintReceipt(DeviceOrder order, AppSettings settings);
    bool PrintWarrantySlip(DeviceOrder order, AppSettings settings);
    bool PrintShiftReport(ShiftClosing shift, AppSettings settings);
    bool PrintSupplierStatement(SupplierStatement statement, AppSettings settings);
}
