namespace Dralarix.WPF.Views;

/// <summary>What the pattern viewer shows: a title and its pattern.</summary>
public record PatternViewerModel(string Title, string Pattern);
