/*
 * An immutable record pairing a label and value with a color slot.
 */
namespace EvChargeTracker.Wpf.Controls;

public record PieSlice(string Label, double Value, int ColorSlot);
