using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlsaNor.Data.Sync;

/// <summary>
/// Builds an outbox payload as canonical JSON: one flat object, keys in ordinal order, no whitespace, ids
/// in lowercase <c>D</c> form, absent values as <c>null</c> — so the same values always give the same bytes,
/// and so the same row hash.
/// </summary>
public sealed class CanonicalJsonBuilder
{
    private readonly SortedDictionary<string, object?> _values = new(StringComparer.Ordinal);

    public CanonicalJsonBuilder Add(string name, string? value) => Set(name, value);

    public CanonicalJsonBuilder Add(string name, long value) => Set(name, value);

    public CanonicalJsonBuilder Add(string name, long? value) => Set(name, value);

    public CanonicalJsonBuilder Add(string name, bool value) => Set(name, value);

    public CanonicalJsonBuilder Add(string name, bool? value) => Set(name, value);

    /// <summary>An id, in lowercase <c>D</c> form; null for none.</summary>
    public CanonicalJsonBuilder AddId(string name, Guid? value) => Set(name, value?.ToString("D"));

    /// <summary>The JSON text.</summary>
    public string Build()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
        {
            writer.WriteStartObject();
            foreach ((string name, object? value) in _values)
            {
                switch (value)
                {
                    case null:
                        writer.WriteNull(name);
                        break;
                    case string text:
                        writer.WriteString(name, text);
                        break;
                    case long number:
                        writer.WriteNumber(name, number);
                        break;
                    case bool flag:
                        writer.WriteBoolean(name, flag);
                        break;
                }
            }

            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>SHA-256 of <paramref name="json"/>'s UTF-8 bytes, in standard Base64.</summary>
    public static string Sha256Base64(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    private CanonicalJsonBuilder Set(string name, object? value)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        _values[name] = value;
        return this;
    }
}
