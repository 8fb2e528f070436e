/*
 * One amount paid by one payment method; several parts can make up one payment.
 */
using Dralarix.Core.Enums;

namespace Dralarix.Core.Models;

public record PaymentPart(decimal Amount, PaymentMethod Method);
