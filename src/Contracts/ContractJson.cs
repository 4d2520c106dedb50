using System.Text.Json;
using System.Text.Json.Serialization;

namespace DradeFen.Rendezvous.Contracts;

/// <summary>The one JSON shape both the client and the service use for every contract type.</summary>
public static class ContractJson
{
    /// <summary>Web defaults (camelCase), with enums written as their names.</summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };
}
