namespace EvChargeTracker.Core.Services;

/// <summary>A found place: its display name and coordinates.</summary>
public record GeoResult(string DisplayName, double Latitude, double Longitude);
