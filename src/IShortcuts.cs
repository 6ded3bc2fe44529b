using System.Windows.Input;

namespace CymeNia;

/// <summary>
/// Handles a keyboard shortcut; <c>true</c> means it was used up.
/// </summary>
public interface IShortcuts
{
    /// <summary>
    /// Returning false lets the key pass on to normal handling.
    /// </summary>
    bool Handle(Key key, bool ctrl, bool alt);
}
