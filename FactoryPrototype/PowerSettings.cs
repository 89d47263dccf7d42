/*
 * Holds fuel energy and generator output as values loaded from JSON. A kW is a kJ per second, so a
 * 100 kW generator at full output burns 2 units/s of 50 kJ fuel.
 */
namespace FactoryPrototype;

using Newtonsoft.Json;

public sealed class PowerSettings : ConfigurationSection
{
    [JsonProperty, Setting("Energy per unit of raw oil.", "kJ/fluid unit", 0.01, 100000)]
    public float OilEnergy { get; private set; }

    [JsonProperty, Setting("Energy per unit of processed fuel.", "kJ/fluid unit", 0.01, 100000)]
    public float FuelEnergy { get; private set; }

    [JsonProperty, Setting("Maximum electrical output per generator.", "kW", 0.01, 100000)]
    public float GeneratorKw { get; private set; }
}
