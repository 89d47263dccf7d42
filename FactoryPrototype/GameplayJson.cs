/*
 * Enforces strict JSON on raw text, token by token, and declares the settings shapes Json.NET
 * fills. After the base reader parses a token, the reader rejects non-double-quoted strings,
 * JavaScript extensions, badly spelled numbers and trailing commas, each time throwing
 * ConfigurationException with the file and JSON path. Settings classes expose only private setters
 * marked JsonProperty, so their values come from deserialization.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace FactoryPrototype {
  internal sealed partial class GameplayJsonReader : JsonTextReader {
    readonly string json;
    readonly string file;
    /// <summary>
    /// Read adds LinePosition to the entry for the current line to get an offset into json, so each
    /// entry must be where that line starts.
    /// </summary>
    readonly List<int> lines;

    public GameplayJsonReader(string json, string file) : base(new System.IO.StringReader(json)) {
      this.json = json;
      this.file = file;
      lines = new List<int> { 0 };
      for (int i = 0; i < json.Length; i++)
        if (json[i] == '\n' || (json[i] == '\r' && (i + 1 == json.Length || json[i + 1] != '\n'))) lines.Add(i + 1);
    }

    public override bool Read() {
      if (!base.Read()) return false;
      if ((TokenType == JsonToken.PropertyName || TokenType == JsonToken.String) && QuoteChar != '"')
        throw new ConfigurationException(file, Path, "double-quoted JSON name/string", "unquoted or single-quoted token");
      // The base reader accepts comments, undefined and constructor calls such as new Date(), and
      // none of these is allowed here.
      if (TokenType == JsonToken.Comment || TokenType == JsonToken.Undefined || TokenType == JsonToken.StartConstructor || TokenType == JsonToken.EndConstructor)
        throw new ConfigurationException(file, Path, "JSON token", "JavaScript extension " + TokenType);
      // This is the offset just past the current token: a line starting at 20 with LinePosition 7
      // gives 27.
      var end = Math.Min(json.Length, lines[Math.Max(0, LineNumber - 1)] + LinePosition);
      if (TokenType == JsonToken.Integer || TokenType == JsonToken.Float) {
        var start = end;
        while (start > 0 && !char.IsWhiteSpace(json[start - 1]) && "{}[],:".IndexOf(json[start - 1]) < 0) start--;
        var text = json.Substring(start, end - start);
        if (!Number.IsMatch(text))
          throw new ConfigurationException(file, Path, "finite JSON number without leading zeros", "invalid numeric token " + text);
      }
      if (TokenType == JsonToken.EndObject || TokenType == JsonToken.EndArray) {
        // end - 1 is the closing bracket itself, so the scan starts before it. In [1,2,] the
        // bracket is at 5, end is 6, and the character at 4 is a comma.
        var previous = end - 2;
        while (previous >= 0 && char.IsWhiteSpace(json[previous])) previous--;
        if (previous >= 0 && json[previous] == ',')
          throw new ConfigurationException(file, Path, "JSON without trailing commas", "trailing comma");
      }
      return true;
    }

    /// <summary>
    /// The pattern matches a whole token: an optional minus, then 0 or digits not starting with
    /// zero, an optional fraction and an optional exponent. So +1, 01, 1. and .5 all fail.
    /// </summary>
    static readonly Regex Number = new Regex(@"\A-?(?:0|[1-9][0-9]*)(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?\z", RegexOptions.CultureInvariant);
  }

  public sealed class RecipeDefinition {
    [JsonProperty, Setting("Existing solid recipe output.", "", 0, 100000, Ids = "recipes")] public Item Output { get; private set; }
    [JsonProperty, Setting("Output units per completed batch.", "items", 1, 10000)] public int Count { get; private set; }
    [JsonProperty, Setting("Batch time at production speed one and full power.", "seconds", .01, 10000)] public float Seconds { get; private set; }
    [JsonProperty, Setting("Solid units committed at batch start.", "", 0, 100000)] public IReadOnlyList<ItemAmount> Ingredients { get; private set; }
  }

  public sealed class RefiningDefinition {
    [JsonProperty, Setting("Raw oil consumed at batch start.", "fluid units", .01, 100000)] public float Oil { get; private set; }
    [JsonProperty, Setting("Processed fuel produced at batch end.", "fluid units", .01, 100000)] public float Fuel { get; private set; }
    [JsonProperty, Setting("Full-speed refining batch duration.", "seconds", .01, 10000)] public float Seconds { get; private set; }
  }

  public sealed class RecipesSettings : ConfigurationSection {
    [JsonProperty, Setting("Exactly the existing solid recipe outputs.", "", 0, 100000)] public IReadOnlyList<RecipeDefinition> Solids { get; private set; }
    [JsonProperty, Setting("Existing raw-oil to processed-fuel recipe.", "", 0, 100000)] public RefiningDefinition Refining { get; private set; }
  }

  public abstract class ConfigurationSection {
    [JsonProperty("$schema"), Setting("Relative local schema association.", "", 0, 100000)] public string Schema { get; private set; }
    /// <summary>
    /// Every section file carries $schema and Version, and both of Version's bounds are 6.
    /// </summary>
    [JsonProperty, Setting("Complete-set format version.", "version", GameplayConfiguration.ExpectedVersion, GameplayConfiguration.ExpectedVersion)] public int Version { get; private set; }
  }

  public sealed class Cell { [JsonProperty, Setting("Horizontal grid coordinate.", "tiles", -10000, 10000)] public int X { get; private set; } [JsonProperty, Setting("Vertical grid coordinate.", "tiles", -10000, 10000)] public int Y { get; private set; } }
  public sealed class Point { [JsonProperty, Setting("Horizontal world coordinate.", "tiles", 0, 256)] public float X { get; private set; } [JsonProperty, Setting("Vertical world coordinate.", "tiles", 0, 256)] public float Y { get; private set; } }
  public sealed class ItemAmount { [JsonProperty, Setting("Existing solid identity.", "", 0, 100000)] public Item Item { get; private set; } [JsonProperty, Setting("Number of solid units.", "items", 1, 10000)] public int Count { get; private set; } }
  public sealed class DistanceRange { [JsonProperty, Setting("Minimum distance from ship.", "tiles", 0, 400)] public float Minimum { get; private set; } [JsonProperty, Setting("Maximum distance from ship.", "tiles", 0, 400)] public float Maximum { get; private set; } }
  public sealed class VeinGroup { [JsonProperty, Setting("Number of salvage veins in this group.", "veins", 1, 32)] public int Count { get; private set; } [JsonProperty, Setting("Vein center distance from ship.", "", 0, 100000)] public DistanceRange Distance { get; private set; } [JsonProperty, Setting("Minimum salvage cells in a vein.", "tiles", 1, 100)] public int MinimumCells { get; private set; } [JsonProperty, Setting("Maximum salvage cells in a vein, inclusive.", "tiles", 1, 100)] public int MaximumCells { get; private set; } }
}
