using EvChargeTracker.Core.Models;

namespace EvChargeTracker.Wpf.Views;

/// <summary>
/// Anzeige-Wrapper: kapselt ein <see cref="BonusProgram"/>
/// und bietet Name + Zusammenfassung für die UI.
/// </summary>
public sealed record ProgramItem(
    BonusProgram Program,
    string       Name,
    string       Summary);
