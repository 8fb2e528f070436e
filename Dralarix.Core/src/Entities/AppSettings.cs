/*
 * Holds one record of shop-wide settings: contact details, receipt and sticker printing options,
 * the web server switch and tracking API credentials. WhatsApp auto-send and every sticker field
 * start enabled, while both auto-print flags and the web server start disabled.
 */
using Dralarix.Core.Enums;

namespace Dralarix.Core.Entities;

public class AppSettings
{
    public int Id { get; set; }
    public string? CompanyName { get; set; }
    public string? Phone1 { get; set; }
    public string? Phone2 { get; set; }
    public string? Address { get; set; }
    public string? ReceiptHeader { get; set; }
    public string? ReceiptFooter { get; set; }
    public string? PrinterName { get; set; }
    public string? ShopLogoPath { get; set; }
    /// <summary>
    /// With no explicit default, this starts as A5 because A5 is the enum member with value 0.
    /// </summary>
    public ReceiptPaperSize ReceiptPaperSize { get; set; }
    public bool AutoSendWhatsAppOnSave { get; set; } = true;
    public string? StickerPrinter { get; set; }
    public bool AutoPrintOnSave { get; set; } = false;
    public bool AutoPrintDeviceSticker { get; set; } = false;

    // إعدادات طباعة ملصق الباركود الحراري (Sticker)
    public bool StickerShowDeviceType { get; set; } = true;
    public bool StickerShowProblem { get; set; } = true;
    public bool StickerShowInvoiceNumber { get; set; } = true;
    public bool StickerShowDate { get; set; } = true;
    public bool StickerShowCost { get; set; } = true;
    /// <summary>
    /// Sticker layout defaults are 50 wide, 25 high and font size 11.
    /// </summary>
    public double StickerWidth { get; set; } = 50;
    public double StickerHeight { get; set; } = 25;
    public double StickerFontSize { get; set; } = 11;

    // إعدادات السيرفر
    public bool IsWebServerEnabled { get; set; } = false;

    // إعدادات المزامنة السحابية (Supabase Edge Functions)
    public string? TrackingApiUrl { get; set; }
    public string? TrackingApiKey { get; set; } // API Key header value
    public string? TrackingSecretKey { get; set; } // HMAC Secret Key
}
