/*
 * Holds the tuning for expedition progress as read-only values loaded from JSON: departure fuel
 * and cargo slots for the ship, a pack-strength curve, drill damage with and without an upgrade,
 * and the salvage price and effect of the hauling assist.
 */
namespace FactoryPrototype;

using Newtonsoft.Json;

public sealed class ExpeditionProgressionShipSettings
{
    [JsonProperty, Setting("Minimum drilling fuel required to depart; transferred without deduction.", "fluid units", 0.001, 100000)]
    public float MinimumDrillFuel { get; private set; }

    [JsonProperty, Setting("Ship salvage slots; carried weight is separate.", "salvage items", 1, 10000)]
    public int CargoCapacity { get; private set; }
}

public sealed class ExpeditionProgressionPackStrengthSettings
{
    /// <summary>
    /// Strength is Ceiling − Numerator / (packs + Offset). With Ceiling 2, Numerator 1 and Offset
    /// 1, it is 1 at zero packs, 1.5 at one pack and 1.75 at three, rising toward 2 without
    /// reaching it.
    /// </summary>
    [JsonProperty, Setting("Asymptotic pack-strength limit.", "multiplier", 0.01, 10)]
    public float Ceiling { get; private set; }

    [JsonProperty, Setting("Subtract numerator divided by packs plus offset.", "coefficient", 0, 100)]
    public float Numerator { get; private set; }

    [JsonProperty, Setting("Denominator offset in pack strength.", "packs", 0, 100)]
    public float Offset { get; private set; }
}

public sealed class ExpeditionProgressionDrillUpgradeSettings
{
    /// <summary>
    /// BaseDamage applies with no upgrade equipped and UpgradedDamage with one. The processed-fuel
    /// multiplier scales damage further, e.g. 3 × 1.5 = 4.5.
    /// </summary>
    [JsonProperty, Setting("Base drill damage without an equipped upgrade.", "damage", 0.001, 10000)]
    public float BaseDamage { get; private set; }

    [JsonProperty, Setting("Base drill damage with an equipped upgrade.", "damage", 0.001, 10000)]
    public float UpgradedDamage { get; private set; }

    [JsonProperty, Setting("Drill multiplier while processed fuel is loaded.", "multiplier", 0.001, 100)]
    public float ProcessedDamageMultiplier { get; private set; }
}

public sealed class ExpeditionProgressionHaulingAssistSettings
{
    [JsonProperty, Setting("Deposited salvage spent on hauling assist.", "salvage items", 1, 10000)]
    public int Cost { get; private set; }

    /// <summary>
    /// Scales the hauling SlowdownCoefficient, so 0.5 halves it; the maximum of 1 means the assist
    /// never makes hauling slower.
    /// </summary>
    [JsonProperty, Setting("Multiplier of slowdown coefficient after assist.", "multiplier", 0.001, 1)]
    public float SlowdownMultiplier { get; private set; }
}

public sealed class ExpeditionProgressionSettings : ConfigurationSection
{
    [JsonProperty, Setting("Ship settings.")] public ExpeditionProgressionShipSettings Ship { get; private set; }
    [JsonProperty, Setting("Pack Strength settings.")] public ExpeditionProgressionPackStrengthSettings PackStrength { get; private set; }
    [JsonProperty, Setting("Drill Upgrade settings.")] public ExpeditionProgressionDrillUpgradeSettings DrillUpgrade { get; private set; }
    [JsonProperty, Setting("Hauling Assist settings.")] public ExpeditionProgressionHaulingAssistSettings HaulingAssist { get; private set; }
}
