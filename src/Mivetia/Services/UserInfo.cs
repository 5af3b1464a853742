/*
 * Immutable positional record carrying a user's identity, display details and byte counts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mivetia.Services;

/// <summary>
/// Records compare by value across all seven properties.
/// </summary>
public record UserInfo(
    string Id,
    string Username,
    string DisplayName,
    string AvatarUrl,
    bool IsUnlimited,
    long UsedBytes,
    long? QuotaBytes
);
