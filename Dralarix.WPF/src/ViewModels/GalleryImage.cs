namespace Dralarix.WPF.ViewModels;

/// <summary>One picture in the gallery.</summary>
public record GalleryImage(int Id, int Number, byte[] Content, DateTime CreatedAt);
