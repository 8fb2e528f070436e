/*
 * Message records; SearchFocusBehavior focuses its search box on FocusSearchMessage.
 */
using Dralarix.Core.Entities;

namespace Dralarix.WPF.Navigation;

public record NavigateMessage(AppPage Page, object? Parameter = null);

public record FocusSearchMessage;

public record OrdersChangedMessage;

public record SettingsChangedMessage;
