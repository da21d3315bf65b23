using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MeasureApi.Models;

namespace MeasureApi.Services.Api;

/// <summary>
/// Opens the temporary execution payload of a profile: base64 of the UTF-8 JSON of a partial
/// profile whose connection settings (db, api, local file) replace those of the profile. No cipher
/// or key source is defined for this host, so the payload is only encoded, not encrypted.
/// Stateless (registered as a singleton).
/// </summary>
public class TemporaryExecutionProfileResolver : ITemporaryExecutionProfileResolver
{
    private static readonly JsonSerializerOptions PayloadJsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    /// <summary>
    /// A profile without a payload is returned as is (the same instance). Otherwise returns a new
    /// profile and leaves the input untouched. Throws InvalidOperationException when the payload has
    /// expired and FormatException when it is not base64 or not a JSON profile.
    /// </summary>
    public ProfileConnectionConfig DecryptProfile(ProfileConnectionConfig profile)
    {
        if (string.IsNullOrEmpty(profile.TemporaryExecutionPayload))
            return profile;

        if (profile.TemporaryExecutionExpiresAt < DateTimeOffset.UtcNow)
            throw new InvalidOperationException(
                $"Perfil temporário de execução expirado em {profile.TemporaryExecutionExpiresAt:O}");

        var json = Encoding.UTF8.GetString(Convert.FromBase64String(profile.TemporaryExecutionPayload));
        ProfileConnectionConfig? payload;
        try
        {
            payload = JsonSerializer.Deserialize<ProfileConnectionConfig>(json, PayloadJsonOptions);
        }
        catch (JsonException ex)
        {
            throw new FormatException(ex.Message, ex);
        }
        if (payload == null)
            throw new FormatException("o payload não contém um perfil");

        return new ProfileConnectionConfig
        {
            Id = profile.Id,
            Name = profile.Name,
            ConnectionType = profile.ConnectionType ?? payload.ConnectionType,
            WebhookToken = profile.WebhookToken,
            TemporaryExecutionKey = profile.TemporaryExecutionKey,
            TemporaryExecutionExpiresAt = profile.TemporaryExecutionExpiresAt,
            DbConnectionSettings = payload.DbConnectionSettings ?? profile.DbConnectionSettings,
            ApiConnectionSettings = payload.ApiConnectionSettings ?? profile.ApiConnectionSettings,
            LocalFileConnectionSettings = payload.LocalFileConnectionSettings ?? profile.LocalFileConnectionSettings
        };
    }
}
