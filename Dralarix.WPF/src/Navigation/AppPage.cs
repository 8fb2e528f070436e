/*
 * Fourteen navigation targets with default values from 0 for Dashboard to 13 for Settings, in
 * declaration order.
 */
namespace Dralarix.WPF.Navigation;

/// <summary>الصفحات القابلة للتنقّل من الشريط الجانبي.</summary>
public enum AppPage
{
    Dashboard,
    NewOrder,
    Devices,
    Compatibilities,   
    Inventory,
    Purchasing,
    Suppliers,
    Reports,
    ShiftClosing,
    TechnicianAccounts,
    WhatsApp,
    Users,
    AuditLog,
    Settings
}
