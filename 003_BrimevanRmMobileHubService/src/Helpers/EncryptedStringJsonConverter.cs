using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brimevan.Rm.MobileHub.Service.Helpers;

// Unprotects an encrypted string property during JSON deserialization and protects it
// again on serialization. A value that cannot be unprotected is passed through unchanged.
public sealed class EncryptedStringJsonConverter : JsonConverter<string>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string? raw = reader.GetString();
        // Null and empty values skip unprotection and come back exactly as read, so they
        // round-trip unchanged.
        if (string.IsNullOrEmpty(raw))
            return raw;
        return SecretProtector.TryUnprotect(raw, out string plaintext) ? plaintext : raw;
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
    {
        // Null and empty values are written unprotected, which mirrors Read.
        if (string.IsNullOrEmpty(value))
        {
            writer.WriteStringValue(value);
            return;
        }
        writer.WriteStringValue(SecretProtector.Protect(value));
    }
}
