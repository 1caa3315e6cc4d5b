namespace RenmeVia.Services;

/// <summary>
/// One entry of the text catalog: the lookup key, where the text is shown and its default value.
/// </summary>
internal sealed record LabelSeed(string Key, string Area, string Group, string Component, string Description, string DefaultText);
