namespace GalriVo.Models;

/// <summary>Domain/E-Mail-Muster für den Mail-Spamfilter (Auszug aus Settings).</summary>
public sealed record TrustedSenderEntry(string Pattern, string Label, bool RequireAuthentication = true);

/// <summary>
/// Blocked entries carry no authentication flag; only trusted entries distinguish authenticated
/// senders.
/// </summary>
public sealed record BlockedSenderEntry(string Pattern, string Label);
