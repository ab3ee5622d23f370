/*
 * Two kinds of toll: a route charge or a vignette.
 */
namespace EvChargeTracker.Core.Models;

public enum TollKind
{
    Route,
    Vignette,
}
