namespace CymeNia.UI;

/// <summary>The screens that stand between the till opening and a pharmacy using it.</summary>
public enum ShellState
{
    /// <summary>Before the server has been reached.</summary>
    Loading,

    /// <summary>Nobody could be reached.</summary>
    Offline,

    /// <summary>Reached.</summary>
    Ready,
}
