namespace EvChargeTracker.Core.Services;

/// <summary>Finds places (<see cref="GeoResult"/>); the app holds one shared instance (AppState.Geo).</summary>
public class GeocodingService
{
}
