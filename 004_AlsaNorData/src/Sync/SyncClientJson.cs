using System.Text.Json;

using AlsaNor.Core.Sync.Wire;

namespace AlsaNor.Data.Sync;

/// <summary>
/// The client's parser for the server's wire: the shared wire options, with
/// `RespectRequiredConstructorParameters` switched on so a body missing a required
/// constructor parameter fails instead of silently deserializing to defaults.
/// </summary>
public static class SyncClientJson
{
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        // Copying the shared options leaves them untouched for other users; they keep their
        // settings.
        var options = new JsonSerializerOptions(SyncJson.Options)
        {
            RespectRequiredConstructorParameters = true
        };

        // Freezing makes the shared instance immutable, so no caller can change parsing for
        // everyone.
        options.MakeReadOnly();
        return options;
    }
}
