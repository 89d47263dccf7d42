/*
 * Builds one immutable set of gameplay settings from a map of section names to JSON text. Parse
 * checks that the map holds exactly the fixed section names. The constructor then parses each
 * section, runs validation across sections and derives the recipe lookup, and the remaining
 * methods answer per-item questions from the loaded sections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace FactoryPrototype {
  public sealed class GameplayConfiguration {
    public const int ExpectedVersion = 6;
    public BuildingsSettings Buildings { get; }
    public RecipesSettings RecipeSettings { get; }
    public LogisticsSettings Logistics { get; }
    public PowerSettings Power { get; }
    public FactoryStartSettings FactoryStart { get; }
    public DepositsSettings Deposits { get; }
    public ExpeditionWorldSettings World { get; }
    public ExpeditionPlayerSettings Player { get; }
    public ExpeditionProgressionSettings Progression { get; }
    public IReadOnlyDictionary<Item, Recipe> Recipes { get; }

    /// <summary>
    /// Every property except Recipes must be assigned before ConfigurationValidation.Check receives
    /// this object.
    /// </summary>
    GameplayConfiguration(IReadOnlyDictionary<string, string> files) {
      Buildings = Load<BuildingsSettings>("buildings");
      RecipeSettings = Load<RecipesSettings>("recipes");
      Logistics = Load<LogisticsSettings>("logistics");
      Power = Load<PowerSettings>("power");
      FactoryStart = Load<FactoryStartSettings>("factory-start");
      Deposits = Load<DepositsSettings>("deposits");
      World = Load<ExpeditionWorldSettings>("expedition-world");
      Player = Load<ExpeditionPlayerSettings>("expedition-player");
      Progression = Load<ExpeditionProgressionSettings>("expedition-progression");
      ConfigurationValidation.Check(this);
      // Recipes are keyed by output, so two solid recipes with the same output make ToDictionary
      // throw. Ingredients are flattened into item-count pairs: A×2 and B×3 become {(int)A, 2,
      // (int)B, 3}.
      Recipes = new ReadOnlyDictionary<Item, Recipe>(RecipeSettings.Solids.ToDictionary(r => r.Output, r => new Recipe(r.Output, r.Count, r.Seconds, r.Ingredients.SelectMany(i => new[] { (int)i.Item, i.Count }).ToArray())));

      T Load<T>(string name) => (T)ConfigurationContract.Parse(name, files[name]);
    }

    public static GameplayConfiguration Parse(IReadOnlyDictionary<string, string> files) {
      // Both checks run before construction, so the files[name] lookups in Load cannot miss. A
      // missing section is reported as its name plus .json, and an unknown one under its key as
      // given.
      foreach (var required in ConfigurationContract.Sections.Keys)
        if (!files.ContainsKey(required))
          throw new ConfigurationException(required + ".json", "$", "required section file", "missing");
      foreach (var actual in files.Keys)
        if (!ConfigurationContract.Sections.ContainsKey(actual))
          throw new ConfigurationException(actual, "$", "fixed gameplay section", "unknown file");
      return new GameplayConfiguration(files);
    }

    public BuildingDefinition Building(Item item) => Buildings.For(item);
    /// <summary>
    /// Items that are not buildings are 1×1. A 3×2 footprint gives (3,2) at rotation 0 or 2, and
    /// odd rotations swap it to (2,3).
    /// </summary>
    public Vector2Int Size(Item item, int rotation = 0) => !Catalog.IsBuilding(item) ? Vector2Int.one : rotation % 2 == 0 ? new Vector2Int(Building(item).Footprint.Width, Building(item).Footprint.Height) : new Vector2Int(Building(item).Footprint.Height, Building(item).Footprint.Width);
    /// <summary>
    /// Building kinds other than these four yield null, which Demand turns into zero.
    /// </summary>
    public ProductionSettings Production(Item item) => Building(item) switch { MinerDefinition b => b.Production, SolidProducerDefinition b => b.Production, RefineryDefinition b => b.Production, InserterDefinition b => b.Production, _ => null };
    public float Demand(Item item) => Production(item)?.DemandKw ?? 0;
    public float Energy(Liquid kind) => kind == Liquid.Fuel ? Power.FuelEnergy : Power.OilEnergy;
    /// <summary>
    /// The result rises toward Ceiling as packs grows: with Ceiling 1, Numerator 1 and Offset 1,
    /// zero packs give 0 and one pack gives 0.5.
    /// </summary>
    public float PackStrength(int packs) => Progression.PackStrength.Ceiling - Progression.PackStrength.Numerator / (packs + Progression.PackStrength.Offset);
  }
}
