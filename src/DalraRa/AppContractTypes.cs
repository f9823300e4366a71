using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalraRa;

/// <summary>
/// One choice of a settings list: the stored value and the label shown for it.
/// </summary>
internal sealed record AppEnvironmentOption(string Value, string Label);

/// <summary>
/// Reads a server flag sent as a boolean, a number or a string: true, a non-zero number and "1",
/// "true", "y" or "yes" in any case read as true; everything else reads as false.
/// </summary>
internal sealed class FlexibleBooleanJsonConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True:
                return true;
            case JsonTokenType.Number:
                return reader.TryGetDecimal(out var number) ? number != 0 : reader.GetDouble() != 0;
            case JsonTokenType.String:
                var text = (reader.GetString() ?? string.Empty).Trim();
                return text == "1"
                    || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(text, "y", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase);
            default:
                // An object or array is read past whole.
                reader.Skip();
                return false;
        }
    }

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
    {
        writer.WriteBooleanValue(value);
    }
}
