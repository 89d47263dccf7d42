/*
 * A salvage or discovery item lying loose, with a position and a carried flag. Its weight is read
 * from the hauling settings each time it is asked for.
 */
using UnityEngine;

namespace FactoryPrototype {
  public sealed class LooseItem {
    public Terrain Kind;
    public Vector2 Position;
    public bool Carried;
    readonly ExpeditionPlayerSettings settings;
    public float Weight => Kind == Terrain.Salvage ? settings.Hauling.SalvageWeight : settings.Hauling.DiscoveryWeight;
    public LooseItem(ExpeditionPlayerSettings settings, Terrain kind, Vector2 position) { this.settings = settings; Kind = kind; Position = position; }
  }
}
