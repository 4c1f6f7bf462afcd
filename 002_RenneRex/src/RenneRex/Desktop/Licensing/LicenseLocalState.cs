namespace RenneRex.Desktop.Licensing;

using RenneRex.Core;

/// <summary>
/// Persisted license snapshot. Generation and HighestObservedUtc are the only fields the store uses
/// to pick among saved copies.
/// </summary>
internal sealed record LicenseLocalState(
	string InstallationId,
	long Generation = 0,
	LicenseEnvelope? Envelope = null,
	string? DeviceToken = null,
	string? LicenseId = null,
	string? ActivationId = null,
	long Sequence = 0,
	DateTimeOffset ServerUtc = default,
	DateTimeOffset HighestObservedUtc = default,
	long ServerOffsetTicks = 0,
	LicenseClientEvent[]? PendingEvents = null);

/// <summary>
/// A client event waiting to be sent with the next online licence call, until the service
/// acknowledges its Id.
/// </summary>
internal sealed record LicenseClientEvent(string Id, string Type, DateTimeOffset OccurredUtc);
