/*
 * Converts messages to and from UTF-8 JSON bytes with System.Text.Json, for the producer to
 * publish and the consumer to read.
 */
using Sellerix.MB.RabbitMq.Interfaces;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sellerix.MB.RabbitMq.Serialization;
public class RabbitMqSerialization<TValue> : IRabbitMqSerialization<TValue>
    where TValue : class
{
    /// <summary>
    /// Builds a new options instance on every access. It writes camelCase names, writes enums as
    /// camelCase strings and leaves out null properties, and when reading it matches names
    /// case-insensitively and accepts quoted numbers and trailing commas.
    /// </summary>
    public JsonSerializerOptions JsonSerializerOptions => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public virtual byte[] Serialize<T>(T data)
    {
        return System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data, typeof(T), JsonSerializerOptions));
    }

    /// <summary>
    /// Returns null when the body is the JSON literal null.
    /// </summary>
    public virtual T? Deserialize<T>(byte[] bytes)
    {
        return JsonSerializer.Deserialize<T>(System.Text.Encoding.UTF8.GetString(bytes), JsonSerializerOptions);
    }
}
