/*
 * Defines the settings tree that Newtonsoft.Json fills from the configuration files:
 * BuildingsSettings holds one definition for each building type, and each definition is built from
 * nested sections such as footprint, production, input buffer and mining. Each property has a
 * private setter marked JsonProperty, so only deserialization writes it and other code only reads
 * it. Each property also carries a SettingAttribute giving its description, unit and allowed
 * range. Callers reach a building's definition through BuildingsSettings.For, and
 * ConfigurationException gives one message format for invalid values.
 */
namespace FactoryPrototype {
using System;
using Newtonsoft.Json;
/// <summary>
/// Can be placed only on properties, which matches the settings classes below.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SettingAttribute : Attribute {
 /// <summary>
 /// Ids is set only by a named argument in the attribute. None of the properties here set it.
 /// </summary>
 public readonly string Description,Unit; public readonly double Minimum,Maximum; public string Ids { get; set; }
 /// <summary>
 /// By default there is no unit and the range is 0 to 100000.
 /// </summary>
 public SettingAttribute(string description,string unit="",double minimum=0,double maximum=100000){Description=description;Unit=unit;Minimum=minimum;Maximum=maximum;}
}
/// <summary>
/// The sizes are before rotation, each from 1 to 16 tiles. A private setter would hide these values
/// from Newtonsoft.Json without JsonProperty.
/// </summary>
public sealed class Footprint { [JsonProperty][Setting("Unrotated footprint width. Transport has fixed geometry; see configuration guide.",unit:"tiles",minimum:1,maximum:16)] public int Width { get; private set; } [JsonProperty][Setting("Unrotated footprint height.",unit:"tiles",minimum:1,maximum:16)] public int Height { get; private set; } }
public sealed class ProductionSettings { [JsonProperty][Setting("Electrical demand while working.",unit:"kW",minimum:0,maximum:100000)] public float DemandKw { get; private set; } [JsonProperty][Setting("Multiplier of configured batch work per second.",unit:"multiplier",minimum:0.01,maximum:100)] public float Speed { get; private set; } }
/// <summary>
/// Both values count per ingredient. One is a floor in items, the other a count of batches.
/// </summary>
public sealed class InputBufferSettings { [JsonProperty][Setting("Minimum per-ingredient input storage.",unit:"items",minimum:1,maximum:10000)] public int MinimumPerIngredient { get; private set; } [JsonProperty][Setting("Per-ingredient input limit also accommodates this many batches.",unit:"batches",minimum:1,maximum:100)] public int Batches { get; private set; } }

/// <summary>
/// Reach is also shown to players through Catalog.Description for the miner.
/// </summary>
public sealed class MiningSettings { [JsonProperty][Setting("Full-speed time to mine one ore unit.",unit:"seconds",minimum:0.01,maximum:10000)] public float Seconds { get; private set; } [JsonProperty][Setting("Extra coverage around the rotated miner footprint.",unit:"tiles",minimum:0,maximum:16)] public int Reach { get; private set; } }
public sealed class ExtractionSettings { [JsonProperty][Setting("Multiplier of configured batch work per second.",unit:"multiplier",minimum:0.01,maximum:100)] public float Speed { get; private set; } [JsonProperty][Setting("Supply or conduit fluid capacity.",unit:"fluid units",minimum:0.01,maximum:100000)] public float OilCapacity { get; private set; } }
/// <summary>
/// Gives every definition a Footprint, so code that holds the BuildingDefinition returned by For
/// can read a size without knowing the building type.
/// </summary>
public abstract class BuildingDefinition { [JsonProperty][Setting("Footprint settings.")] public Footprint Footprint { get; private set; } }
public sealed class MinerDefinition : BuildingDefinition { [JsonProperty][Setting("Production settings.")] public ProductionSettings Production { get; private set; } [JsonProperty][Setting("Local solid output storage.",unit:"items",minimum:1,maximum:10000)] public int OutputCapacity { get; private set; } [JsonProperty][Setting("Mining settings.")] public MiningSettings Mining { get; private set; } }
public sealed class SolidProducerDefinition : BuildingDefinition { [JsonProperty][Setting("Production settings.")] public ProductionSettings Production { get; private set; } [JsonProperty][Setting("Input settings.")] public InputBufferSettings Input { get; private set; } [JsonProperty][Setting("Local solid output storage.",unit:"items",minimum:1,maximum:10000)] public int OutputCapacity { get; private set; } }
public sealed class ExtractorDefinition : BuildingDefinition { [JsonProperty][Setting("Maximum placement-center distance to an unclaimed well center.",unit:"tiles",minimum:0,maximum:16)] public float SnapDistance { get; private set; } [JsonProperty][Setting("Extraction settings.")] public ExtractionSettings Extraction { get; private set; } }
public sealed class FluidBuildingDefinition : BuildingDefinition { [JsonProperty][Setting("Supply or conduit fluid capacity.",unit:"fluid units",minimum:0.01,maximum:100000)] public float FluidCapacity { get; private set; } }
/// <summary>
/// TransportDefinition and HubDefinition add nothing beyond the footprint.
/// </summary>
public sealed class TransportDefinition : BuildingDefinition {}
public sealed class InserterDefinition : BuildingDefinition { [JsonProperty][Setting("Production settings.")] public ProductionSettings Production { get; private set; } }
public sealed class ChestDefinition : BuildingDefinition { [JsonProperty][Setting("Local solid output storage.",unit:"items",minimum:1,maximum:10000)] public int StorageCapacity { get; private set; } }
public sealed class HubDefinition : BuildingDefinition {}
/// <summary>
/// Oil input and fuel output are two separate capacities.
/// </summary>
public sealed class RefineryDefinition : BuildingDefinition { [JsonProperty][Setting("Production settings.")] public ProductionSettings Production { get; private set; } [JsonProperty][Setting("Supply or conduit fluid capacity.",unit:"fluid units",minimum:0.01,maximum:100000)] public float OilCapacity { get; private set; } [JsonProperty][Setting("Separate refinery product buffer.",unit:"fluid units",minimum:0.01,maximum:100000)] public float FuelCapacity { get; private set; } }
/// <summary>
/// Pack storage is limited to 1–64, a smaller upper limit than the other capacities.
/// </summary>
public sealed class LaunchDepotDefinition : BuildingDefinition { [JsonProperty][Setting("Equipment-pack storage capacity.",unit:"packs",minimum:1,maximum:64)] public int PackCapacity { get; private set; } [JsonProperty][Setting("Supply or conduit fluid capacity.",unit:"fluid units",minimum:0.01,maximum:100000)] public float FuelCapacity { get; private set; } }
/// <summary>
/// Several buildings share one definition class but keep their own JSON property. Smelter and
/// Assembler share SolidProducerDefinition. Generator, Pipe, Tank and UndergroundPipe share
/// FluidBuildingDefinition. Belt, Splitter and Underground share TransportDefinition.
/// </summary>
public sealed class BuildingsSettings : ConfigurationSection {[JsonProperty][Setting("Miner settings.")] public MinerDefinition Miner { get; private set; } [JsonProperty][Setting("Smelter settings.")] public SolidProducerDefinition Smelter { get; private set; } [JsonProperty][Setting("Assembler settings.")] public SolidProducerDefinition Assembler { get; private set; } [JsonProperty][Setting("Extractor settings.")] public ExtractorDefinition Extractor { get; private set; } [JsonProperty][Setting("Generator settings.")] public FluidBuildingDefinition Generator { get; private set; } [JsonProperty][Setting("Pipe settings.")] public FluidBuildingDefinition Pipe { get; private set; } [JsonProperty][Setting("Belt settings.")] public TransportDefinition Belt { get; private set; } [JsonProperty][Setting("Inserter settings.")] public InserterDefinition Inserter { get; private set; } [JsonProperty][Setting("Chest settings.")] public ChestDefinition Chest { get; private set; } [JsonProperty][Setting("Tank settings.")] public FluidBuildingDefinition Tank { get; private set; } [JsonProperty][Setting("Hub settings.")] public HubDefinition Hub { get; private set; } [JsonProperty][Setting("Splitter settings.")] public TransportDefinition Splitter { get; private set; } [JsonProperty][Setting("Underground settings.")] public TransportDefinition Underground { get; private set; } [JsonProperty][Setting("Refinery settings.")] public RefineryDefinition Refinery { get; private set; } [JsonProperty][Setting("Underground pipe endpoint settings.")] public FluidBuildingDefinition UndergroundPipe { get; private set; } [JsonProperty][Setting("Launch Depot settings.")] public LaunchDepotDefinition LaunchDepot { get; private set; }
 /// <summary>
 /// Covers exactly the items in Catalog.Buildings. Any other item, such as Ore, throws
 /// ArgumentOutOfRangeException. A building left out of the JSON gives null, because
 /// Newtonsoft.Json leaves an absent property unset.
 /// </summary>
 public BuildingDefinition For(Item item) => item switch {Item.Miner=>Miner,Item.Smelter=>Smelter,Item.Assembler=>Assembler,Item.Extractor=>Extractor,Item.Generator=>Generator,Item.Pipe=>Pipe,Item.Belt=>Belt,Item.Inserter=>Inserter,Item.Chest=>Chest,Item.Tank=>Tank,Item.Hub=>Hub,Item.Splitter=>Splitter,Item.Underground=>Underground,Item.UndergroundPipe=>UndergroundPipe,Item.Refinery=>Refinery,Item.LaunchDepot=>LaunchDepot,_=>throw new ArgumentOutOfRangeException(nameof(item),item,"Existing building required")};
}

/// <summary>
/// The message joins the file, the JSON path ("$" when the path is empty), the expected rule and
/// the actual value. For example, file "buildings.json", path "Miner.Mining.Reach", rule "0 to 16"
/// and actual "got 20" give "buildings.json:Miner.Mining.Reach — expected 0 to 16; got 20."
/// </summary>
public sealed class ConfigurationException : Exception { public ConfigurationException(string file,string path,string rule,string actual):base(file+":"+(string.IsNullOrEmpty(path)?"$":path)+" — expected "+rule+"; "+actual+"."){} }
}
