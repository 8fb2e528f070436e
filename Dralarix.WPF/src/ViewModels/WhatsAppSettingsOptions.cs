/*
 * Wraps WhatsApp message templates for editing in the settings screen: each group holds a fixed
 * set of three numbered variants of one message kind, and each variant's text raises change
 * notifications so bound editors stay in sync.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dralarix.Core.Models;

namespace Dralarix.WPF.ViewModels;

/// <summary>إعداد إخفاء واتساب (الخيار والتسمية العربية).</summary>
public record HiddenModeOption(WhatsAppHiddenMode Mode, string Title);

/// <summary>صياغة رسالة واحدة قابلة للتحرير ضمن مجموعة.</summary>
public partial class TemplateVariant : ObservableObject
{
    public TemplateVariant(int number, string text)
    {
        Title = $"الصيغة {number}";
        _text = text;
    }

    public string Title { get; }

    /// <summary>
    /// The toolkit generates a Text property from this field that notifies on change.
    /// </summary>
    [ObservableProperty]
    private string _text;
}

/// <summary>مجموعة تحتوي ثلاث صيغ لنوع رسالة واحد.</summary>
public class TemplateGroup
{
    public const int VariantsPerGroup = 3;

    public TemplateGroup(WhatsAppTemplate kind, string title, IReadOnlyList<string> variants)
    {
        Kind = kind;
        Title = title;
        // Always yields exactly three variants: with two input strings the third is empty, and a
        // fifth input string is dropped.
        Variants = Enumerable.Range(0, VariantsPerGroup)
            .Select(i => new TemplateVariant(i + 1, i < variants.Count ? variants[i] : string.Empty))
            .ToList();
    }

    public WhatsAppTemplate Kind { get; }
    public string Title { get; }
    public IReadOnlyList<TemplateVariant> Variants { get; }
}
