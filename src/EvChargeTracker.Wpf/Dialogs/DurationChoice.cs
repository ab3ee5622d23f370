/*
 * Immutable record that pairs a count of days and months with a display name.
 */
namespace EvChargeTracker.Wpf.Dialogs;

public sealed record DurationChoice(int Days, int Months, string Name);
