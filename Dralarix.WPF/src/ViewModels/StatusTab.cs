namespace Dralarix.WPF.ViewModels;

/// <summary>A status tab: its Arabic label plus the <see cref="Dralarix.Core.Enums.DeviceStatus"/> it filters
/// (null = no status filter).</summary>
public record StatusTab(string Title, Dralarix.Core.Enums.DeviceStatus? Status);
