using EvChargeTracker.Core.Models;

namespace EvChargeTracker.Core.Services;

/// <summary>A computed, unsaved bonus award for a charging session.</summary>
public sealed record BonusProposal(ChargingSession Session, decimal Points, decimal EuroValue, BonusRate Rate);

/// <summary>A cash-value credit for one charging day.</summary>
public sealed record BonusCredit(DateOnly Day, decimal Euro, int? SessionId, string? CardName, string? NetworkName);

/// <summary>A point balance with the expiry summary laid on top.</summary>
public sealed record BonusBalance(
    decimal Points,
    decimal EuroValue,
    decimal EarnedPoints,
    decimal RedeemedPoints,
    decimal EuroValueEarned,
    DateOnly? NextExpiry,
    decimal ExpiringPoints);
