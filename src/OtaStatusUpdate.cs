/*
 * Immutable record pairing an OtaStatusCode with optional detail text.
 */
namespace JalraVel.Services;

public sealed record OtaStatusUpdate(OtaStatusCode Code, string? Detail = null);
