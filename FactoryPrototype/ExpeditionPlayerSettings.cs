/*
 * Holds the expedition player's tuning as read-only properties that Json.NET fills from nested
 * JSON objects. The root section groups the flight, drill, hauling, pickup, drop and
 * ship-interaction blocks. Each property has a private setter, so only the JsonProperty attribute
 * lets the deserializer assign it, and nothing outside these classes can change a loaded value.
 */
namespace FactoryPrototype;

using Newtonsoft.Json;

/// <summary>
/// Carried weight slows the player, and carried objects trail behind in a line whose spacing and
/// catch-up rate are set here.
/// </summary>
public sealed class ExpeditionPlayerHaulingSettings
{
    /// <summary>
    /// The allowed range starts at 0.001, so this floor is always a positive fraction of unloaded
    /// speed.
    /// </summary>
    [JsonProperty, Setting("Loaded speed floor.", "ratio", 0.001, 1)]
    public float MinimumSpeedFraction { get; private set; }

    [JsonProperty, Setting("Coefficient of triangular carried weight.", "ratio", 0, 1)]
    public float SlowdownCoefficient { get; private set; }

    [JsonProperty, Setting("Hauling weight of one salvage object.", "weight", 0.01, 100)]
    public float SalvageWeight { get; private set; }

    [JsonProperty, Setting("Hauling weight of one discovery object.", "weight", 0.01, 100)]
    public float DiscoveryWeight { get; private set; }

    /// <summary>
    /// With TrailDistance 1.5 and TrailSpacing 0.5, each further object sits another 0.5 tiles
    /// back, so the third trails 2.5 tiles away.
    /// </summary>
    [JsonProperty, Setting("First carried object trailing distance.", "tiles", 0, 4)]
    public float TrailDistance { get; private set; }

    [JsonProperty, Setting("Extra distance per carried object.", "tiles", 0, 2)]
    public float TrailSpacing { get; private set; }

    /// <summary>
    /// A larger rate makes the trail catch up faster; 4 per second corresponds to a time scale of
    /// 0.25 s.
    /// </summary>
    [JsonProperty, Setting("Carried-object following rate.", "1/seconds", 0.01, 100)]
    public float TrailResponse { get; private set; }
}

public sealed class ExpeditionPlayerPickupSettings
{
    [JsonProperty, Setting("Player distance for pickup.", "tiles", 0.1, 16)]
    public float Reach { get; private set; }
}

public sealed class ExpeditionPlayerShipInteractionSettings
{
    [JsonProperty, Setting("Player distance for ship interaction.", "tiles", 0.1, 16)]
    public float Reach { get; private set; }

    /// <summary>
    /// Reach measures the player's distance to the ship, while DepositReach measures the distance
    /// of loose items.
    /// </summary>
    [JsonProperty, Setting("Loose-item distance for automatic depositing.", "tiles", 0.1, 16)]
    public float DepositReach { get; private set; }

    [JsonProperty, Setting("Distance beside ship where unloaded cargo appears.", "tiles", 0.1, 20)]
    public float UnloadDistance { get; private set; }
}

public sealed class ExpeditionPlayerSettings : ConfigurationSection
{
    [JsonProperty, Setting("Flight settings.")] public ExpeditionPlayerFlightSettings Flight { get; private set; }
    [JsonProperty, Setting("Drill settings.")] public ExpeditionPlayerDrillSettings Drill { get; private set; }
    [JsonProperty, Setting("Hauling settings.")] public ExpeditionPlayerHaulingSettings Hauling { get; private set; }
    [JsonProperty, Setting("Pickup settings.")] public ExpeditionPlayerPickupSettings Pickup { get; private set; }
    [JsonProperty, Setting("Drop settings.")] public ExpeditionPlayerDropSettings Drop { get; private set; }
    [JsonProperty, Setting("Ship Interaction settings.")] public ExpeditionPlayerShipInteractionSettings ShipInteraction { get; private set; }
}
