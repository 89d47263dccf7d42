/*
 * Turns one named settings section from JSON text into its typed object, then cross-checks the
 * assembled configuration. Parse loads the whole text into a token tree and rejects duplicate
 * keys, trailing content and a wrong version. It then walks the tree against the section type's
 * JsonProperty-marked properties, using each property's SettingAttribute limits, and checks the
 * schema link before deserializing. ConfigurationValidation.Check runs once every section exists
 * and applies rules that span sections. Every failure becomes a ConfigurationException carrying
 * the file, a JSON path, the expected rule and what was found, and the first failure stops the
 * run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace FactoryPrototype {
    public static class ConfigurationContract {
        /// <summary>
        /// Section name to root settings type. Parse rejects any name that is not a key here, and
        /// it derives both the file name and the required schema path from the key, for example
        /// "power" gives "power.json" and "schemas/power.schema.json".
        /// </summary>
        public static readonly IReadOnlyDictionary<string, Type> Sections = new ReadOnlyDictionary<string, Type>(
            new Dictionary<string, Type> {
                ["buildings"] = typeof(BuildingsSettings),
                ["recipes"] = typeof(RecipesSettings),
                ["logistics"] = typeof(LogisticsSettings),
                ["power"] = typeof(PowerSettings),
                ["factory-start"] = typeof(FactoryStartSettings),
                ["deposits"] = typeof(DepositsSettings),
                ["expedition-world"] = typeof(ExpeditionWorldSettings),
                ["expedition-player"] = typeof(ExpeditionPlayerSettings),
                ["expedition-progression"] = typeof(ExpeditionProgressionSettings),
            });

        public static IEnumerable<PropertyInfo> Properties(Type type)
        {
            // Only properties carrying JsonPropertyAttribute count as fields. Sorting by metadata
            // token gives a stable order, so missing-field errors are reported in the same
            // sequence on every run.
            return type.GetProperties()
                .Where(p => p.GetCustomAttribute<JsonPropertyAttribute>() != null)
                .OrderBy(p => p.MetadataToken);
        }

        public static string Name(PropertyInfo property)
        {
            // Uses the explicit JSON name if one is set, otherwise lowercases only the first
            // letter, so PackSpeedCoefficient becomes packSpeedCoefficient. This matches the
            // camel-case resolver Parse deserializes with, so validation and deserialization look
            // for the same keys.
            return property.GetCustomAttribute<JsonPropertyAttribute>().PropertyName
                ?? char.ToLowerInvariant(property.Name[0]) + property.Name.Substring(1);
        }

        public static string[] Identifiers(Type type, SettingAttribute setting)
        {
            // The attribute's Ids value picks the allowed set. "buildings" means the catalog's
            // buildings, and "recipes" means Plate, Gear, Pack, DrillUpgrade and every building
            // item. Any other value means all enum names except "None". Check reuses the recipe
            // set to demand a complete recipe list.
            if (setting.Ids == "buildings") return Catalog.Buildings.Select(i => i.ToString()).ToArray();
            if (setting.Ids == "recipes")
                return Enum.GetValues(typeof(Item)).Cast<Item>()
                    .Where(i => i == Item.Plate || i == Item.Gear || i == Item.Pack || i == Item.DrillUpgrade
                        || Catalog.IsBuilding(i))
                    .Select(i => i.ToString()).ToArray();
            return Enum.GetNames(type).Where(n => n != "None").ToArray();
        }

        public static object Parse(string name, string json)
        {
            string file = name + ".json";
            if (!Sections.TryGetValue(name, out var type))
                throw new ArgumentException("Unknown configuration section", nameof(name));

            try {
                using (var reader = new GameplayJsonReader(json, file)) {
                    // Duplicate keys raise a JsonException instead of the last value winning, so
                    // they end in the catch below with the reader's path.
                    JToken token = JToken.Load(reader, new JsonLoadSettings {
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                        CommentHandling = CommentHandling.Load,
                    });
                    // After the first complete document any further successful read means trailing
                    // content, such as a second object, and that is rejected.
                    if (reader.Read())
                        throw new ConfigurationException(file, reader.Path, "one JSON document", "extra content");
                    // The version must be an Integer token equal to ExpectedVersion, so 2.0 is
                    // refused even when the number matches, because it is a Float token. A root
                    // without "version" passes this check and is left to Validate.
                    if (token is JObject gameplayVersioned && gameplayVersioned.TryGetValue("version", out var gameplayVersion)
                        && (gameplayVersion.Type != JTokenType.Integer
                            || System.Math.Abs((double)gameplayVersion - GameplayConfiguration.ExpectedVersion) >= 1e-9))
                        throw new ConfigurationException(file, "version",
                            "format version " + GameplayConfiguration.ExpectedVersion
                                + "; use a matching complete version-" + GameplayConfiguration.ExpectedVersion
                                + " file set and reapply custom edits",
                            "incompatible version " + gameplayVersion.ToString(Formatting.None));
                    // The synthetic root setting only supplies limits if the root itself were
                    // numeric or a list. For an object root, each field's own SettingAttribute
                    // drives the checks.
                    Validate(token, type, new SettingAttribute("section", "", 0, 100000), file);
                    // This check comes after Validate, so "$schema" has already had to be a
                    // declared field of the section type. Here its text must also name this
                    // section's own schema.
                    if ((string)token["$schema"] != $"schemas/{name}.schema.json")
                        throw new ConfigurationException(file, "$schema",
                            $"schemas/{name}.schema.json", "wrong schema association");
                    // Deserialization uses the same naming rules, refuses unknown members and
                    // refuses integer enum values, so it accepts no more than Validate did. The
                    // private setters are filled because the properties carry JsonProperty.
                    var settings = new JsonSerializerSettings {
                        ContractResolver = new CamelCasePropertyNamesContractResolver(),
                        MissingMemberHandling = MissingMemberHandling.Error,
                    };
                    settings.Converters.Add(new StringEnumConverter { AllowIntegerValues = false });
                    var serializer = JsonSerializer.Create(settings);
                    return token.ToObject(type, serializer);
                }
            } catch (JsonException exception) {
                throw new ConfigurationException(file,
                    (exception as JsonReaderException)?.Path ?? "$", "valid JSON matching the contract",
                    exception.Message);
            }
        }

        private static void Fail(string file, JToken token, string rule)
        {
            // The actual value is reported as the token type plus its compact text, for example
            // "Integer 5".
            throw new ConfigurationException(file, token.Path, rule,
                token.Type + " " + token.ToString(Formatting.None));
        }

        /// <summary>
        /// Dispatches on the CLR type in this order: string, enum, int/float/double,
        /// IReadOnlyList&lt;T&gt;, and everything else as an object. A list's elements are checked
        /// with the list property's own setting, so a list of numbers inherits the property's
        /// range.
        /// </summary>
        private static void Validate(JToken token, Type type, SettingAttribute setting, string file)
        {
            if (type == typeof(string)) {
                if (token.Type != JTokenType.String) Fail(file, token, "string");
                return;
            }
            if (type.IsEnum) {
                if (token.Type != JTokenType.String || !Identifiers(type, setting).Contains((string)token))
                    Fail(file, token, "existing identifier: " + string.Join(", ", Identifiers(type, setting)));
                return;
            }
            if (type == typeof(int) || type == typeof(float) || type == typeof(double)) {
                // An int field needs an Integer token, so 3.0 fails. float and double fields
                // accept Integer or Float tokens.
                if (type == typeof(int) ? token.Type != JTokenType.Integer
                    : token.Type != JTokenType.Integer && token.Type != JTokenType.Float)
                    Fail(file, token, type == typeof(int) ? "integer" : "number");
                double value = (double)token;
                // NaN and infinities are tested on their own because NaN compares false both below
                // the minimum and above the maximum.
                if (double.IsNaN(value) || double.IsInfinity(value) || value < setting.Minimum || value > setting.Maximum)
                    Fail(file, token, $"finite {setting.Unit} in [{setting.Minimum}, {setting.Maximum}]");
                return;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IReadOnlyList<>)) {
                if (!(token is JArray array)) {
                    Fail(file, token, "array");
                    // The return is needed because the compiler does not know Fail always throws.
                    // Without it, array would not be definitely assigned.
                    return;
                }
                // A list may have at most 256 elements, whatever its element type.
                if (array.Count > 256) Fail(file, token, "at most 256 entries");
                foreach (var item in array)
                    Validate(item, type.GetGenericArguments()[0], setting, file);
                return;
            }
            if (!(token is JObject obj)) {
                Fail(file, token, "object");
                return;
            }
            // Maps each JSON field name to its property. Unknown keys are rejected before missing
            // ones, then each present value is checked recursively with that property's
            // SettingAttribute.
            var fields = Properties(type).ToDictionary(Name);
            foreach (var unknown in obj.Properties())
                if (!fields.ContainsKey(unknown.Name))
                    throw new ConfigurationException(file, unknown.Path, "known field", "unknown field");
            foreach (var field in fields) {
                if (!obj.TryGetValue(field.Key, out var value))
                    throw new ConfigurationException(file,
                        string.IsNullOrEmpty(obj.Path) ? field.Key : obj.Path + "." + field.Key,
                        "required field", "missing");
                Validate(value, field.Value.PropertyType,
                    field.Value.GetCustomAttribute<SettingAttribute>(), file);
            }
        }
    }

    internal static class ConfigurationValidation {
        /// <summary>
        /// The file argument is a section name without its extension, and ".json" is added here.
        /// </summary>
        private static void Require(bool condition, string file, string path, string rule, string actual)
        {
            if (!condition)
                throw new ConfigurationException(file + ".json", path, rule, actual);
        }

        private static void Unique<T>(IEnumerable<T> ids, string file, string path)
        {
            // The sequence is copied to a list so it is enumerated only once. Duplicates are found
            // with the type's default equality.
            var values = ids.ToList();
            Require(values.Distinct().Count() == values.Count, file, path,
                "unique definitions", "duplicate identifier");
        }

        /// <summary>
        /// The order is buildings, recipes, refining, the starting inventory, deposits, starter
        /// well placement, progression and player rules, simulation-step timing and then the world.
        /// Later rules can rely on earlier ones having passed, for example the cycle search runs
        /// only on unique outputs whose ingredients all resolve.
        /// </summary>
        public static void Check(GameplayConfiguration c)
        {
            CheckBuildings(c);
            var recipes = c.RecipeSettings.Solids;
            Unique(recipes.Select(r => r.Output), "recipes", "solids");
            var recipeNames = ConfigurationContract.Identifiers(typeof(Item),
                new SettingAttribute("", "", 0, 100000) { Ids = "recipes" });
            // Together with the uniqueness check above, an equal count plus every name matched
            // means each recipe item appears exactly once. With 5 names, the list must hold 5
            // recipes with 5 distinct matching outputs.
            Require(recipes.Count == recipeNames.Length &&
                recipeNames.All(n => recipes.Any(r => r.Output.ToString() == n)),
                "recipes", "solids", "all existing recipes exactly once", "incomplete recipe set");
            foreach (var recipe in recipes) {
                // The index is used only to build paths such as "solids[2].ingredients".
                string id = "solids[" + recipes.ToList().IndexOf(recipe) + "]";
                Unique(recipe.Ingredients.Select(i => i.Item), "recipes", id + ".ingredients");
                Require(recipe.Ingredients.Count > 0 && recipe.Ingredients.Sum(i => i.Count) <= 10000,
                    "recipes", id + ".ingredients", "1 to 10000 total committed solid units", "empty or oversized batch");
                // Each ingredient must be a raw resource, Ore or Salvage, or the output of some
                // recipe in this list.
                foreach (var i in recipe.Ingredients)
                    Require(i.Item == Item.Ore || i.Item == Item.Salvage ||
                        recipes.Any(other => other.Output == i.Item),
                        "recipes", id + ".ingredients", "raw resource or defined recipe reference", i.Item.ToString());
                // Plate batches run in the Smelter and every other recipe runs in the Assembler.
                // One batch's Count must fit that building's output capacity.
                var producer = recipe.Output == Item.Plate ? c.Buildings.Smelter : c.Buildings.Assembler;
                Require(producer.OutputCapacity >= recipe.Count,
                    "recipes", id + ".count", "batch fits producer output capacity", recipe.Count.ToString());
                // Widening to long keeps Count × Batches from overflowing int before the
                // comparison. Count 40 with 300 batches gives 12000, which is over 10000 and
                // fails.
                Require(recipe.Ingredients.All(i => (long)i.Count * producer.Input.Batches <= 10000),
                    "recipes", id + ".ingredients", "per-ingredient input limit at most 10000", "oversized input allocation");
            }
            // Depth-first cycle search. visiting holds the current chain and visited holds
            // finished items. Raw items have no recipe, so they end the recursion. If Gear needs
            // Plate and Plate needs Gear, then Visit(Gear) reaches Visit(Gear) again, Add returns
            // false and the error is "cycle at Gear".
            var visiting = new HashSet<Item>(); var visited = new HashSet<Item>();
            void Visit(Item item)
            {
                if (visited.Contains(item)) return;
                Require(visiting.Add(item), "recipes", "solids", "acyclic recipe references", "dependency cycle at " + item);
                var recipe = recipes.FirstOrDefault(r => r.Output == item);
                if (recipe != null) foreach (var i in recipe.Ingredients) Visit(i.Item);
                visiting.Remove(item); visited.Add(item);
            }
            foreach (var recipe in recipes) Visit(recipe.Output);
            var refining = c.Buildings.Refinery;
            // The oil and fuel of one refining batch must each fit their own refinery buffer.
            Require(refining.OilCapacity >= c.RecipeSettings.Refining.Oil
                && refining.FuelCapacity >= c.RecipeSettings.Refining.Fuel,
                "recipes", "refining", "batch fits separate refinery buffers", "batch exceeds capacity");
            // Starting inventory items must be distinct, and their counts may total at most 10000.
            Unique(c.FactoryStart.Inventory.Select(i => i.Item), "factory-start", "inventory");
            Require(c.FactoryStart.Inventory.Sum(i => i.Count) <= 10000,
                "factory-start", "inventory", "at most 10000 starting items", "oversized inventory");
            var deposits = c.Deposits;
            Require(deposits.OilWell.MinimumRate <= deposits.OilWell.InitialRate, "deposits", "oilWell.minimumRate", "floor no higher than initial yield", deposits.OilWell.MinimumRate.ToString());
            Require(deposits.IronPatch.Width.Minimum <= deposits.IronPatch.Width.Maximum &&
                deposits.IronPatch.Height.Minimum <= deposits.IronPatch.Height.Maximum &&
                deposits.IronPatch.OrePerCell.Minimum <= deposits.IronPatch.OrePerCell.Maximum,
                "deposits", "$", "ordered generation minimum/maximum pairs", "reversed range");
            var cluster = deposits.OilCluster;
            // Well counts may be equal, but the near distance must be strictly below the far
            // distance.
            Require(cluster.MinimumWells <= cluster.MaximumWells && cluster.NearDistance < cluster.FarDistance,
                "deposits", "oilCluster", "ordered well counts and near/far distances", "reversed range");
            var extractorSize = c.Size(Item.Extractor, 0);
            var origins = c.FactoryStart.Oil.Origins;
            Require(origins.Count > 0 && origins.Count <= 128, "factory-start", "oil.origins", "1 to 128 complete wells", "invalid well count");
            var occupied = new HashSet<Vector2Int>();
            // Each well covers Size.x by Size.y cells from its origin. Every cell must be new to
            // occupied, so wells don't overlap, and must lie outside the iron rectangle. A 2×2
            // well at (4,4) covers (5,5), so iron starting at (5,5) fails.
            foreach (var origin in origins) for (int dx = 0; dx < extractorSize.x; dx++) for (int dy = 0; dy < extractorSize.y; dy++) {
                var cell = new Vector2Int(origin.X + dx, origin.Y + dy);
                var iron = c.FactoryStart.Iron;
                Require(occupied.Add(cell) && (cell.x < iron.Origin.X || cell.y < iron.Origin.Y
                    || cell.x >= iron.Origin.X + iron.Size.Width || cell.y >= iron.Origin.Y + iron.Size.Height),
                    "factory-start", "oil.origins", "complete wells without resource overlap", "overlapping starter resource");
            }
            var progression = c.Progression;
            Require(progression.Ship.MinimumDrillFuel <= c.Buildings.LaunchDepot.FuelCapacity,
                "expedition-progression", "ship.minimumDrillFuel", "minimum drilling fuel fits Launch depot tank", progression.Ship.MinimumDrillFuel.ToString());
            Require(progression.HaulingAssist.Cost <= progression.Ship.CargoCapacity,
                "expedition-progression", "haulingAssist.cost", "assist cost fits cargo", progression.HaulingAssist.Cost.ToString());
            // Strength with one pack must be positive. Ceiling 2, Numerator 4 and Offset 1 give 2
            // − 4/2 = 0, which fails.
            Require(progression.PackStrength.Ceiling - progression.PackStrength.Numerator / (1 + progression.PackStrength.Offset) > 0,
                "expedition-progression", "packStrength.numerator", "positive strength with one pack", "nonpositive pack strength");
            Require(c.Player.Drop.DurationSeconds > c.Player.Drop.GraceSeconds,
                "expedition-player", "drop.durationSeconds", "duration exceeds tap grace", c.Player.Drop.DurationSeconds.ToString());
            Require(c.Player.ShipInteraction.UnloadDistance > c.Player.ShipInteraction.DepositReach,
                "expedition-player", "shipInteraction.unloadDistance", "unloaded salvage outside auto-deposit radius", c.Player.ShipInteraction.UnloadDistance.ToString());
            // Every effective interval, meaning configured seconds divided by building speed, must
            // last at least one 0.05 s step. Mining 0.1 s at speed 4 gives 0.025 s and fails.
            const float step = GameSession.StepSeconds;
            var miner = c.Buildings.Miner; var inserter = c.Buildings.Inserter;
            Require(miner.Mining.Seconds / miner.Production.Speed >= step,
                "buildings", "miner.mining.seconds", "effective mining interval at least one simulation step", "sub-step work interval");
            Require(c.Logistics.Inserter.Seconds / inserter.Production.Speed >= step,
                "logistics", "inserter.seconds", "effective transfer interval at least one simulation step", "sub-step work interval");
            Require(c.Logistics.Transport.DispatchSeconds >= step,
                "logistics", "transport.dispatchSeconds", "dispatch interval at least one simulation step", "sub-step dispatch interval");
            Require(c.RecipeSettings.Refining.Seconds / refining.Production.Speed >= step,
                "recipes", "refining.seconds", "effective batch interval at least one simulation step", "sub-step work interval");
            // The same step rule applies to each recipe, using the producer chosen the same way as
            // above.
            foreach (var recipe in recipes) {
                var producer = recipe.Output == Item.Plate ? c.Buildings.Smelter : c.Buildings.Assembler;
                Require(recipe.Seconds / producer.Production.Speed >= step,
                    "recipes", "solids[" + recipes.ToList().IndexOf(recipe) + "].seconds",
                    "effective batch interval at least one simulation step", "sub-step work interval");
            }
            CheckWorld(c.World, c.Player);
        }

        private static void CheckBuildings(GameplayConfiguration c)
        {
            foreach (var item in Catalog.Buildings) {
                var setting = c.Buildings.For(item);
                var footprint = setting.Footprint;
                // Lowercasing the first letter gives the same key Name produces, for example
                // "splitter.footprint".
                string path = char.ToLowerInvariant(item.ToString()[0]) + item.ToString().Substring(1) + ".footprint";
                // The splitter alone must be 2×1. Every other building must be square, and pipes,
                // belts, inserters and both underground pieces must be exactly 1×1.
                if (item == Item.Splitter)
                    Require(footprint.Width == 2 && footprint.Height == 1, "buildings", path,
                        "2 by 1 splitter (two forward lanes)",
                        footprint.Width + " by " + footprint.Height);
                else
                    Require(footprint.Width == footprint.Height, "buildings", path,
                        "square footprint for rotatable buildings (width equals height)",
                        footprint.Width + " by " + footprint.Height);
                if (item == Item.Pipe || item == Item.Belt || item == Item.Inserter
                    || item == Item.Underground || item == Item.UndergroundPipe)
                    Require(footprint.Width == 1 && footprint.Height == 1, "buildings", path,
                        "1 by 1 single-cell transport/pipe geometry",
                        footprint.Width + " by " + footprint.Height);
            }
        }

        private static void CheckWorld(ExpeditionWorldSettings w, ExpeditionPlayerSettings player)
        {
            // Every check here reports against the expedition-world file.
            void Check(bool ok, string path, string rule, string actual) =>
                Require(ok, "expedition-world", path, rule, actual);
            // The boundary takes cells on both sides. With width 40, height 30 and boundary 14 the
            // test is 28 < 30, which passes, while boundary 15 gives 30 and fails.
            Check(w.Map.Boundary * 2 < System.Math.Min(w.Map.Width, w.Map.Height),
                "map.boundary", "nonempty mine interior", "boundary consumes interior");
            // The clearing rectangle must lie within [Boundary, size − Boundary] on both axes.
            Check(w.Spawn.Clearing.Origin.X >= w.Map.Boundary && w.Spawn.Clearing.Origin.Y >= w.Map.Boundary
                && w.Spawn.Clearing.Origin.X + w.Spawn.Clearing.Size.Width <= w.Map.Width - w.Map.Boundary
                && w.Spawn.Clearing.Origin.Y + w.Spawn.Clearing.Size.Height <= w.Map.Height - w.Map.Boundary,
                "spawn.clearing.origin", "clearing inside mineable interior", "clearing crosses boundary");
            // The ship position, widened by the body radius on each side, must lie inside the
            // clearing. The right and top edges are strict.
            Check(w.Spawn.Ship.X - player.Flight.BodyRadius >= w.Spawn.Clearing.Origin.X
                && w.Spawn.Ship.X + player.Flight.BodyRadius < w.Spawn.Clearing.Origin.X + w.Spawn.Clearing.Size.Width
                && w.Spawn.Ship.Y - player.Flight.BodyRadius >= w.Spawn.Clearing.Origin.Y
                && w.Spawn.Ship.Y + player.Flight.BodyRadius < w.Spawn.Clearing.Origin.Y + w.Spawn.Clearing.Size.Height,
                "spawn.ship", "player body inside cleared spawn", "ship outside clearing");
            // Origin.Y greater than Boundary leaves at least one row between the boundary and the
            // clearing.
            Check(Expedition.Roof(w) <= w.Map.Height - w.Map.Boundary && w.Spawn.Clearing.Origin.Y > w.Map.Boundary,
                "spawn.clearing", "roof above clearing with excavatable region below", "roof or clearing leaves no underground region");
            Check(ShipUnload.TryPosition(w, player, out _), "spawn.ship",
                "recoverable unload location in the clearing outside auto-deposit range", "no supported unload location");
            Check(w.Discoveries.Inset >= w.Map.Boundary && w.Discoveries.Inset * 2 < w.Map.Width
                && w.Discoveries.Top > w.Discoveries.Inset && w.Discoveries.Top <= w.Map.Height - w.Map.Boundary,
                "discoveries.top", "nonempty candidate rectangle inside boundary", "invalid candidate bounds");
            Check(w.Terrain.NearDistance < w.Terrain.MiddleDistance, "terrain.middleDistance", "middle distance greater than near distance", w.Terrain.MiddleDistance.ToString());
            Check(w.Salvage.Veins.Count > 0 && w.Salvage.Veins.Sum(v => v.Count) <= 128,
                "salvage.veins", "1 to 128 veins", "empty or oversized vein count");
            // reserved is the most cells the veins can claim, Count × MaximumCells summed, plus 2.
            // Veins {3×5, 1×10} give 15 + 10 + 2 = 27.
            int reserved = w.Salvage.Veins.Sum(v => v.Count * v.MaximumCells) + 2;
            // Counts cells in the discovery rectangle, with height capped at the lower of Top and
            // Roof, skipping clearing cells. A cell counts when the distance from its centre to
            // the ship lies within the range, inclusive. Each range must have more candidates than
            // reserved.
            void Range(DistanceRange range, string path)
            {
                Check(range.Minimum <= range.Maximum, path, "minimum at most maximum", "reversed distance range");
                int candidates = 0;
                for (int x = w.Discoveries.Inset; x < w.Map.Width - w.Discoveries.Inset; x++)
                    for (int y = w.Discoveries.Inset; y < System.Math.Min(w.Discoveries.Top, Expedition.Roof(w)); y++) {
                        if (x >= w.Spawn.Clearing.Origin.X && x < w.Spawn.Clearing.Origin.X + w.Spawn.Clearing.Size.Width &&
                            y >= w.Spawn.Clearing.Origin.Y && y < w.Spawn.Clearing.Origin.Y + w.Spawn.Clearing.Size.Height) continue;
                        float distance = UnityEngine.Vector2.Distance(new UnityEngine.Vector2(x + 0.5f, y + 0.5f),
                            new UnityEngine.Vector2(w.Spawn.Ship.X, w.Spawn.Ship.Y));
                        if (distance >= range.Minimum && distance <= range.Maximum) candidates += 1;
                    }
                Check(candidates > reserved, path, "enough candidate terrain beyond all reserved finds/veins",
                    candidates + " candidates, need more than " + reserved);
            }
            for (int index = 0; index < w.Salvage.Veins.Count; index++) {
                var v = w.Salvage.Veins[index];
                // A vein's maximum must fit the search square of side 2r + 1. Radius 2 allows up
                // to 25 cells.
                Check(v.MinimumCells <= v.MaximumCells && v.MaximumCells <= (2 * w.Salvage.SearchRadius + 1) * (2 * w.Salvage.SearchRadius + 1),
                    "salvage.veins[" + index + "]", "ordered cell counts fitting vein search square", "invalid cell range");
                Range(v.Distance, "salvage.veins[" + index + "].distance");
            }
            // The iron and oil discovery ranges are checked against the same reserved count as the
            // veins.
            Range(w.Discoveries.Iron, "discoveries.iron");
            Range(w.Discoveries.Oil, "discoveries.oil");
        }
    }
}
