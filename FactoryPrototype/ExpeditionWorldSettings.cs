/*
 * Holds the expedition map's generation and visibility tuning as read-only values loaded from
 * JSON. Map size and boundary fix the terrain array, and the spawn block places the ship and a
 * cleared rectangle. Terrain sets cavity odds and durability by distance band. The salvage,
 * discovery and visibility blocks control vein placement, discovery candidates and the reveal
 * radius.
 */
namespace FactoryPrototype;

using Newtonsoft.Json;
using System.Collections.Generic;

public sealed class ExpeditionWorldMapSettings
{
    [JsonProperty, Setting("Terrain array width.", "tiles", 16, 256)]
    public int Width { get; private set; }

    [JsonProperty, Setting("Terrain array height.", "tiles", 16, 256)]
    public int Height { get; private set; }

    /// <summary>
    /// Thickness of the unmineable rim of the terrain array, from 1 to 8 tiles.
    /// </summary>
    [JsonProperty, Setting("Unmineable boundary thickness.", "tiles", 1, 8)]
    public int Boundary { get; private set; }
}

public sealed class ExpeditionWorldSpawnClearingSizeSettings
{
    [JsonProperty, Setting("Cleared rectangle width.", "tiles", 1, 32)]
    public int Width { get; private set; }

    [JsonProperty, Setting("Cleared rectangle height.", "tiles", 1, 32)]
    public int Height { get; private set; }
}

public sealed class ExpeditionWorldSpawnClearingSettings
{
    /// <summary>
    /// The clearing extends from this bottom-left cell by the Size width and height.
    /// </summary>
    [JsonProperty, Setting("Bottom-left cleared cell.")] public Cell Origin { get; private set; }
    [JsonProperty, Setting("Size settings.")] public ExpeditionWorldSpawnClearingSizeSettings Size { get; private set; }
}

public sealed class ExpeditionWorldSpawnSettings
{
    [JsonProperty, Setting("Ship position; also the player spawn.")]
    public Point Ship { get; private set; }

    [JsonProperty, Setting("Clearing settings.")] public ExpeditionWorldSpawnClearingSettings Clearing { get; private set; }
}

public sealed class ExpeditionWorldTerrainSettings
{
    /// <summary>
    /// Capped at 0.25, so on average at most a quarter of interior cells start empty.
    /// </summary>
    [JsonProperty, Setting("Probability an interior cell starts empty.", "probability", 0, 0.25)]
    public double CavityChance { get; private set; }

    /// <summary>
    /// Near is strict and Middle is inclusive. With Near 10 and Middle 20, a distance of 9.9 is
    /// near, 10 and 20 are middle, and 20.5 is far.
    /// </summary>
    [JsonProperty, Setting("Strict near/middle durability boundary.", "tiles", 0.01, 400)]
    public float NearDistance { get; private set; }

    [JsonProperty, Setting("Inclusive middle/far durability boundary.", "tiles", 0.01, 400)]
    public float MiddleDistance { get; private set; }

    [JsonProperty, Setting("Near terrain hit points.", "damage", 0.01, 10000)]
    public float NearDurability { get; private set; }

    [JsonProperty, Setting("Middle terrain hit points.", "damage", 0.01, 10000)]
    public float MiddleDurability { get; private set; }

    [JsonProperty, Setting("Far terrain hit points.", "damage", 0.01, 10000)]
    public float FarDurability { get; private set; }
}

public sealed class ExpeditionWorldSalvageSettings
{
    /// <summary>
    /// Veins are generated in list order, so reordering them changes the generated world even for
    /// the same seed.
    /// </summary>
    [JsonProperty, Setting("Ordered salvage vein groups; generation order affects the seed.")]
    public IReadOnlyList<VeinGroup> Veins { get; private set; }

    /// <summary>
    /// A search square of radius 2 covers 5 × 5 cells centred on the vein.
    /// </summary>
    [JsonProperty, Setting("Search square radius around a vein center.", "tiles", 1, 16)]
    public int SearchRadius { get; private set; }
}

public sealed class ExpeditionWorldDiscoveriesSettings
{
    [JsonProperty, Setting("Discovery candidate inset on horizontal and bottom edges.", "tiles", 1, 32)]
    public int Inset { get; private set; }

    /// <summary>
    /// Candidates lie below this exclusive row and at least Inset tiles from the left, right and
    /// bottom edges.
    /// </summary>
    [JsonProperty, Setting("Exclusive top row for discovery candidates.", "tiles", 1, 255)]
    public int Top { get; private set; }

    /// <summary>
    /// An iron discovery is always placed within its range. The oil discovery appears only with
    /// probability OilChance, so 0.3 means about three maps in ten.
    /// </summary>
    [JsonProperty, Setting("Guaranteed iron discovery range.")]
    public DistanceRange Iron { get; private set; }

    [JsonProperty, Setting("Optional oil discovery range.")]
    public DistanceRange Oil { get; private set; }

    [JsonProperty, Setting("Probability of the oil discovery.", "probability", 0, 1)]
    public double OilChance { get; private set; }
}

public sealed class ExpeditionWorldVisibilitySettings
{
    [JsonProperty, Setting("Circular reveal radius.", "tiles", 1, 32)]
    public int Radius { get; private set; }
}

public sealed class ExpeditionWorldSettings : ConfigurationSection
{
    [JsonProperty, Setting("Map settings.")] public ExpeditionWorldMapSettings Map { get; private set; }
    [JsonProperty, Setting("Spawn settings.")] public ExpeditionWorldSpawnSettings Spawn { get; private set; }
    [JsonProperty, Setting("Terrain settings.")] public ExpeditionWorldTerrainSettings Terrain { get; private set; }
    [JsonProperty, Setting("Salvage settings.")] public ExpeditionWorldSalvageSettings Salvage { get; private set; }
    [JsonProperty, Setting("Discoveries settings.")] public ExpeditionWorldDiscoveriesSettings Discoveries { get; private set; }
    [JsonProperty, Setting("Visibility settings.")] public ExpeditionWorldVisibilitySettings Visibility { get; private set; }
}
