using System.Linq.Expressions;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;

namespace Dralarix.Services.Background;

/// <summary>
/// Sends, when WhatsAppOptions enable them, the pickup reminder for a repaired device not collected
/// ReminderAfterDays after the repair, and the feedback request FeedbackAfterHours after delivery;
/// each once per order (ReminderSentAt / FeedbackSentAt), raising ReminderSent / FeedbackSent.
/// Orders without a phone, and sends that fail, are left for a later pass.
/// </summary>
public class PickupReminderWorker : PeriodicWorker
{
    private readonly Func<IUnitOfWork> _unitOfWorkFactory;
    private readonly IWhatsAppService _whatsApp;
    private readonly WhatsAppOptions _options;

    public PickupReminderWorker(Func<IUnitOfWork> unitOfWorkFactory, IWhatsAppService whatsApp, WhatsAppOptions options)
        : base(TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(1))
    {
        _unitOfWorkFactory = unitOfWorkFactory;
        _whatsApp = whatsApp;
        _options = options;
    }

    /// <summary>A pickup reminder was sent for the order.</summary>
    public event EventHandler<DeviceOrder>? ReminderSent;

    /// <summary>A feedback request was sent for the order.</summary>
    public event EventHandler<DeviceOrder>? FeedbackSent;

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        if (_options.AutoReminderEnabled)
        {
            var repairedBefore = DateTime.Now.AddDays(-_options.ReminderAfterDays);
            await SendAsync(WhatsAppTemplate.PickupReminder,
                o => o.Status == DeviceStatus.Repaired && o.ReminderSentAt == null && o.RepairedAt <= repairedBefore,
                o => o.ReminderSentAt = DateTime.Now, ReminderSent, cancellationToken);
        }
        if (_options.AutoFeedbackEnabled)
        {
            var deliveredBefore = DateTime.Now.AddHours(-_options.FeedbackAfterHours);
            await SendAsync(WhatsAppTemplate.Feedback,
                o => o.Status == DeviceStatus.Delivered && o.FeedbackSentAt == null && o.DeliveredAt <= deliveredBefore,
                o => o.FeedbackSentAt = DateTime.Now, FeedbackSent, cancellationToken);
        }
    }

    private async Task SendAsync(WhatsAppTemplate template, Expression<Func<DeviceOrder, bool>> due, Action<DeviceOrder> stamp,
        EventHandler<DeviceOrder>? sent, CancellationToken cancellationToken)
    {
        await using var uow = _unitOfWorkFactory();
        foreach (var order in await uow.Devices.FindTrackedAsync(due, cancellationToken))
        {
            if (string.IsNullOrWhiteSpace(order.CustomerPhone)) continue;
            if (!await _whatsApp.SendTemplateAsync(template, order, cancellationToken)) continue;
            // Stamped at once, so a later failure in this pass can't send it twice.
            stamp(order);
            await uow.CommitAsync(cancellationToken);
            sent?.Invoke(this, order);
        }
    }
}
