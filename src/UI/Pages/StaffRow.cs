using CymeNia.Api;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;

namespace CymeNia.UI.Pages;

/// <summary>One row in both the Active and the Waiting card on the Staff page. A waiting row — someone
/// who just registered but hasn't been passed on for activation yet — differs from an active one in its
/// Status pill ("Waiting" instead of "Active").</summary>
/// <param name="Waiting">True while this person hasn't been passed on for activation yet.</param>
/// <param name="IsOwner">True for this shop's owner.</param>
/// <param name="CanSwitchOff">Whether the Actions column's Inactive toggle is live.</param>
/// <param name="CanSwitchOn">Whether turning this toggle on is allowed right now.</param>
public sealed record StaffRow(StaffLogin Login, string Name, string Initials, string Role, string Email,
                              string Status, string StatusColor, string StatusBg, string AvatarBg, string AvatarColor,
                              bool IsOwner, bool Waiting, bool CanSwitchOff, bool CanSwitchOn);
