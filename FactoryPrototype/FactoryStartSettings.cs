/*
 * Holds the starting factory's tuning as read-only values loaded from JSON. It covers the session
 * seed, the starting inventory, a rectangular iron deposit and a list of complete oil wells. It
 * also sets the radii that decide which tiles are revealed around the origin, buildings and
 * resources.
 */
namespace FactoryPrototype;

using Newtonsoft.Json;
using System.Collections.Generic;

public sealed class FactoryStartIronSizeSettings
{
    [JsonProperty, Setting("Starter iron rectangle width.", "tiles", 1, 128)]
    public int Width { get; private set; }

    [JsonProperty, Setting("Starter iron rectangle height.", "tiles", 1, 128)]
    public int Height { get; private set; }
}

public sealed class FactoryStartIronSettings
{
    [JsonProperty, Setting("Bottom-left starter iron cell.")] public Cell Origin { get; private set; }

    /// <summary>
    /// Total starter ore is width × height × OrePerCell, e.g. 4 × 3 × 500 = 6000.
    /// </summary>
    [JsonProperty, Setting("Initial iron per starter cell.", "ore", 1, 10000)]
    public int OrePerCell { get; private set; }

    [JsonProperty, Setting("Size settings.")] public FactoryStartIronSizeSettings Size { get; private set; }
}

public sealed class FactoryStartOilSettings
{
    [JsonProperty, Setting("Bottom-left cells of complete starter oil wells.")]
    public IReadOnlyList<Cell> Origins { get; private set; }
}

public sealed class FactoryExplorationSettings
{
    [JsonProperty, Setting("Permanently revealed radius around world origin at session start.", "tiles", 10, 64)]
    public int StartRadius { get; private set; }

    [JsonProperty, Setting("Supported reveal distance beyond every successfully placed building footprint, including belts and pipes.", "tiles", 10, 64)]
    public int BuildingRadius { get; private set; }

    /// <summary>
    /// Layers retreat one after another, so at 2 seconds per tile a boundary five layers beyond the
    /// supported area is concealed after 10 seconds. No progress is made while paused.
    /// </summary>
    [JsonProperty, Setting("Delay before each unsupported boundary tile layer is concealed after building removal. Pausing freezes retreat.", "seconds/tile", 0.1, 3600)]
    public float RetreatSecondsPerTile { get; private set; }

    [JsonProperty, Setting("Permanent working-space reveal beyond complete starter and discovered resource bounds.", "tiles", 10, 64)]
    public int ResourceRadius { get; private set; }
}

public sealed class FactoryStartSettings : ConfigurationSection
{
    [JsonProperty, Setting("Factory exploration and construction visibility.")]
    public FactoryExplorationSettings Exploration { get; private set; }

    /// <summary>
    /// Accepts the whole int range, so any value, including a negative one, is a valid seed.
    /// </summary>
    [JsonProperty, Setting("Session seed; trip seeds derive deterministically.", "seed", int.MinValue, int.MaxValue)]
    public int Seed { get; private set; }

    [JsonProperty, Setting("Initial global inventory.")]
    public IReadOnlyList<ItemAmount> Inventory { get; private set; }

    [JsonProperty, Setting("Iron settings.")] public FactoryStartIronSettings Iron { get; private set; }
    [JsonProperty, Setting("Oil settings.")] public FactoryStartOilSettings Oil { get; private set; }
}
