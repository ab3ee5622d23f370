using EvChargeTracker.Core.Models;

namespace EvChargeTracker.Wpf.Views;

/// <summary>
/// Display wrapper: holds a <see cref="BonusProgram"/>
/// and offers its name and a summary for the UI.
/// </summary>
public sealed record ProgramItem(
    BonusProgram Program,
    string       Name,
    string       Summary);
