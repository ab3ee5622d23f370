/*
 * Immutable record pairing a nullable Id with a Name.
 */
namespace EvChargeTracker.Wpf;

public record VehicleChoice(int? Id, string Name);
