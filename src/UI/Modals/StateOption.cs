namespace CymeNia.UI.Modals;

/// <summary>
/// Single item in the state dropdown.
/// </summary>
public sealed record StateOption(string Code, string Name)
{
    /// <summary>
    /// Shown in the dropdown, e.g. Code "TX", Name "Texas" gives "TX - Texas".
    /// </summary>
    public string Label => $"{Code} - {Name}";
}
