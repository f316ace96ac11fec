namespace DORDEDOR.Cache;

/// <summary>
/// What is known about one cached loop: the catalog version it was downloaded at, the account
/// it was encrypted for (null for entries from before accounts were recorded), the variant it was
/// encoded at (null for the master) and whether that variant is known for certain.
/// </summary>
public sealed record CacheEntry(int Version, string? Uid, string? Variant = null, bool Probed = false);
