/*
 * Holds resource deposit tuning as read-only values loaded from JSON. It covers oil-well yield
 * during extraction, how many wells a discovered oil cluster gets and how far apart they sit, and
 * how far from the origin discoveries are placed. It also sets the size, richness and elliptical
 * shape of discovered iron patches.
 */
namespace FactoryPrototype;

using Newtonsoft.Json;

public sealed class DepositsOilWellSettings
{
    /// <summary>
    /// Yield starts at InitialRate and falls over DepletionSeconds of active extraction to
    /// MinimumRate. It never drops below that floor, so a well keeps producing forever.
    /// </summary>
    [JsonProperty, Setting("Oil yield before active extraction.", "fluid units/s", 0.001, 10000)]
    public float InitialRate { get; private set; }

    [JsonProperty, Setting("Inexhaustible yield floor.", "fluid units/s", 0.001, 10000)]
    public float MinimumRate { get; private set; }

    [JsonProperty, Setting("Active extraction time to reach yield floor.", "seconds", 0.01, 1000000)]
    public float DepletionSeconds { get; private set; }
}

public sealed class OilClusterSettings
{
    /// <summary>
    /// Both counts accept 3 to 7 wells. The expected count moves from MinimumWells at NearDistance
    /// to MaximumWells at FarDistance from the world origin.
    /// </summary>
    [JsonProperty, Setting("Minimum complete wells per discovery.", "wells", 3, 7)]
    public int MinimumWells { get; private set; }

    [JsonProperty, Setting("Maximum complete wells per discovery.", "wells", 3, 7)]
    public int MaximumWells { get; private set; }

    [JsonProperty, Setting("Distance for minimum expected count from world origin.", "tiles", 0, 100000)]
    public float NearDistance { get; private set; }

    [JsonProperty, Setting("Distance for maximum expected count from world origin.", "tiles", 1, 100000)]
    public float FarDistance { get; private set; }

    /// <summary>
    /// Clear-tile gap kept between well footprints and around each cluster.
    /// </summary>
    [JsonProperty, Setting("Clear tiles between well footprints and around clusters.", "tiles", 1, 16)]
    public int Spacing { get; private set; }
}

public sealed class DepositsDiscoveryPlacementSettings
{
    /// <summary>
    /// The base distance is Minimum plus a uniform random part of up to Span, so 50 plus up to 30
    /// gives 50 to 80 tiles before scaling.
    /// </summary>
    [JsonProperty, Setting("Minimum unscaled distance from world origin.", "tiles", 0, 10000)]
    public float Minimum { get; private set; }

    [JsonProperty, Setting("Uniform random distance above the minimum.", "tiles", 0, 10000)]
    public float Span { get; private set; }

    /// <summary>
    /// Scaling uses the previous reveal count raised to Growth, so a Growth of 0 leaves later
    /// discoveries at the base distance for any positive count.
    /// </summary>
    [JsonProperty, Setting("Exponent of previous reveal count.", "exponent", 0, 2)]
    public float Growth { get; private set; }
}

public sealed class DepositsIronPatchWidthSettings
{
    /// <summary>
    /// Width, height and ore ranges are inclusive at both ends: Minimum 3 and Maximum 5 allow 3, 4
    /// or 5.
    /// </summary>
    [JsonProperty, Setting("Minimum discovered patch width.", "tiles", 1, 128)]
    public int Minimum { get; private set; }

    [JsonProperty, Setting("Maximum discovered patch width, inclusive.", "tiles", 1, 128)]
    public int Maximum { get; private set; }
}

public sealed class DepositsIronPatchHeightSettings
{
    [JsonProperty, Setting("Minimum discovered patch height.", "tiles", 1, 128)]
    public int Minimum { get; private set; }

    [JsonProperty, Setting("Maximum discovered patch height, inclusive.", "tiles", 1, 128)]
    public int Maximum { get; private set; }
}

public sealed class DepositsIronPatchOrePerCellSettings
{
    [JsonProperty, Setting("Minimum ore per discovered tile.", "ore", 1, 10000)]
    public int Minimum { get; private set; }

    [JsonProperty, Setting("Maximum ore per discovered tile, inclusive.", "ore", 1, 10000)]
    public int Maximum { get; private set; }
}

public sealed class DepositsIronPatchShapeSettings
{
    /// <summary>
    /// Base sets the patch's normalized squared ellipse radius, and Jitter adds a random amount on
    /// top, so with Jitter 0 every patch uses exactly Base.
    /// </summary>
    [JsonProperty, Setting("Base normalized squared ellipse radius.", "ratio", 0.01, 2)]
    public float Base { get; private set; }

    [JsonProperty, Setting("Random addition to squared ellipse radius.", "ratio", 0, 2)]
    public float Jitter { get; private set; }
}

public sealed class DepositsIronPatchSettings
{
    [JsonProperty, Setting("Width settings.")] public DepositsIronPatchWidthSettings Width { get; private set; }
    [JsonProperty, Setting("Height settings.")] public DepositsIronPatchHeightSettings Height { get; private set; }
    [JsonProperty, Setting("Ore Per Cell settings.")] public DepositsIronPatchOrePerCellSettings OrePerCell { get; private set; }
    [JsonProperty, Setting("Shape settings.")] public DepositsIronPatchShapeSettings Shape { get; private set; }
}

public sealed class DepositsSettings : ConfigurationSection
{
    [JsonProperty, Setting("Oil Well settings.")]
    public DepositsOilWellSettings OilWell { get; private set; }

    [JsonProperty, Setting("Discovered Oil cluster count and access geometry.")]
    public OilClusterSettings OilCluster { get; private set; }

    [JsonProperty, Setting("Discovery Placement settings.")]
    public DepositsDiscoveryPlacementSettings DiscoveryPlacement { get; private set; }

    [JsonProperty, Setting("Iron Patch settings.")]
    public DepositsIronPatchSettings IronPatch { get; private set; }
}
