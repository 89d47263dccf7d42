/*
 * Holds belt, underground and inserter tuning for the factory as read-only values loaded from
 * JSON.
 */
namespace FactoryPrototype;

using Newtonsoft.Json;

public sealed class LogisticsTransportSettings
{
    /// <summary>
    /// Capacity grows with length: a 10-tile belt at 4 items per tile holds 40 items.
    /// </summary>
    [JsonProperty, Setting("Solid transport storage per tile of travel.", "items", 1, 100)]
    public int ItemsPerTile { get; private set; }

    [JsonProperty, Setting("Belt and underground travel speed.", "tiles/s", 0.01, 100)]
    public float TilesPerSecond { get; private set; }

    [JsonProperty, Setting("Minimum interval between transport dispatches.", "seconds", 0.01, 100)]
    public float DispatchSeconds { get; private set; }
}

public sealed class LogisticsInserterSettings
{
    /// <summary>
    /// At 0.5 s per item, an inserter moves 2 items per powered second.
    /// </summary>
    [JsonProperty, Setting("Powered time per single-item transfer.", "seconds", 0.01, 100)]
    public float Seconds { get; private set; }
}

public sealed class LogisticsUndergroundSettings
{
    /// <summary>
    /// A gap of 0 allows only ends with no cells between them.
    /// </summary>
    [JsonProperty, Setting("Maximum cells between aligned ends.", "tiles", 0, 32)]
    public int MaxGap { get; private set; }
}

public sealed class LogisticsSettings : ConfigurationSection
{
    [JsonProperty, Setting("Transport settings.")] public LogisticsTransportSettings Transport { get; private set; }
    [JsonProperty, Setting("Inserter settings.")] public LogisticsInserterSettings Inserter { get; private set; }
    [JsonProperty, Setting("Underground settings.")] public LogisticsUndergroundSettings Underground { get; private set; }
}
