/*
 * Serializes outgoing frames with camel-case property names and formats times as UTC ISO strings
 * with millisecond precision. Nulls are kept unless a property opts out, and date-like strings are
 * left unparsed. The frame classes and HostInfo build their JSON and timestamps through these
 * shared settings.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Velnoren.Iiko.Core.Protocol;

// Сериализация кадров и timestamp-а: имена полей — lowerCamelCase,
// null-поля шлются, кроме помеченных NullValueHandling.Ignore
internal static class Json
{
    public static readonly JsonSerializerSettings Settings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Include,
        DateParseHandling = DateParseHandling.None, // времена гейтвей шлёт строками — not DateTime
    };

    public static readonly JsonSerializer Serializer = JsonSerializer.Create(Settings);

    public static string Serialize(object value) => JsonConvert.SerializeObject(value, Settings);

    // ISO-timestamp: ms, Z в конце.
    public static string Timestamp(DateTime value)
    {
        // A Local or Unspecified value is converted to UTC first, and ToUniversalTime treats
        // Unspecified as local time.
        var utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
        // The output has three-digit milliseconds and a literal Z, and the invariant culture keeps
        // the separators fixed whatever the terminal's locale is.
        return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    public static string Now() => Timestamp(DateTime.UtcNow);
}
