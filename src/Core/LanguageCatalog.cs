namespace ValriNor.Core;

/// <summary>
/// Backward-compatible alias for the recognition-language list.
/// </summary>
public static class LanguageCatalog{public static readonly (string Code,string Name)[] All=ProductDesign.RecognitionLanguages;}
