using MaterialDesignThemes.Wpf;

namespace Dralarix.WPF.ViewModels
{
    /// <summary>
    /// صفحة مؤقتة لكل وحدة لم تُبنَ بعد: تسمح بتنقل كامل بين الشاشات من أول يوم،
    /// وتُستبدل كل صفحة بواجهتها الحقيقية واحدة تلو الأخرى دون مساس بهيكل المشروع.
    /// </summary>
    public class PlaceholderViewModel
    {
        /// <summary>
        /// Title and icon are fixed at construction; the view only reads them, so no change
        /// notification is needed.
        /// </summary>
        public PlaceholderViewModel(string title, PackIconKind icon)
        {
            Title = title;
            Icon = icon;
        }

        public string Title { get; }

        public PackIconKind Icon { get; }
    }
}
