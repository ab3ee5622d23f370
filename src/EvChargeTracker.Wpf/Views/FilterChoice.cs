/*
 * Pairs an optional filter value with the name shown for it.
 */
namespace EvChargeTracker.Wpf.Views;

public record FilterChoice(object? Value, string Name);
