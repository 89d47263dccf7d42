/*
 * Holds the item data and containers the game logic works on: recipes, display names and help
 * text, rotation directions, building checks, solid-item inventories and single-liquid fluid
 * buffers. Inventory keeps two views of the same contents, a per-item count table and a list of
 * single units in arrival order with their ages, and every Add and Take updates both. Some help
 * text reads live values from GameplayConfiguration, so that configuration must be loaded before
 * it is shown. FluidBuffer refuses a second liquid until its amount drains to nearly zero.
 */
namespace FactoryPrototype {
using System;
using System.Collections.Generic;
public sealed class Recipe {
 public readonly Item Output; public readonly int Count; public readonly float Seconds;
 public readonly IReadOnlyDictionary<Item,int> Ingredients;
 /// <summary>
 /// Costs are read as pairs of an item id and an amount, so costs 3,2,5,1 mean two of item 3 and
 /// one of item 5. A repeated item keeps its last amount. An odd-length array throws
 /// IndexOutOfRangeException on the last id. The dictionary is wrapped read-only, so Ingredients
 /// cannot be changed through it.
 /// </summary>
 public Recipe(Item output,int count,float seconds,params int[] costs){Output=output;Count=count;Seconds=seconds;var d=new Dictionary<Item,int>();for(int i=0;i<costs.Length;i+=2)d[(Item)costs[i]]=costs[i+1];Ingredients=new System.Collections.ObjectModel.ReadOnlyDictionary<Item,int>(d);}
 /// <summary>
 /// Gives a label such as "2 Iron plate  /  1.5s". Output and Count are left out.
 /// </summary>
 public override string ToString(){var p=new List<string>();foreach(var k in Ingredients)p.Add(k.Value+" "+Catalog.Name(k.Key));return string.Join(" + ",p)+"  /  "+Seconds+"s";}
}
public static class Catalog {
 public static readonly Item[] Buildings={Item.Miner,Item.Smelter,Item.Assembler,Item.Extractor,Item.Generator,Item.Pipe,Item.Belt,
  Item.Inserter,Item.Chest,Item.Tank,Item.Hub,Item.Splitter,Item.Underground,Item.Refinery,Item.LaunchDepot,Item.UndergroundPipe};
 /// <summary>
 /// Any item not listed falls back to its enum identifier.
 /// </summary>
 public static string Name(Item item) {switch(item){case Item.Ore:return "Iron ore";case Item.Plate:return "Iron plate";case Item.Extractor:return "Oil extractor";case Item.Tank:return "Storage tank";case Item.Hub:return "Depot";case Item.LaunchDepot:return "Launch depot";case Item.Pack:return "Equipment pack";case Item.DrillUpgrade:return "Drill upgrade";case Item.Underground:return "Underground belt";case Item.UndergroundPipe:return "Underground pipe";default:return item.ToString();}}
 /// <summary>
 /// Only Miner, Chest, Tank, Underground and UndergroundPipe read config, so config.Buildings and
 /// config.Logistics must be filled in for those items. Items without a case get an empty string.
 /// </summary>
 public static string Description(Item item,GameplayConfiguration config) {switch(item){
  case Item.Pack:return "Consumed each expedition. Improves drill power and movement speed.";
  case Item.DrillUpgrade:return "Equip in a Launch depot to improve drill power. Reusable.";
  case Item.Miner:return "Uses electricity to mine nearby iron and eject ore ahead. Reaches its footprint and "+config.Buildings.Miner.Mining.Reach+" tile(s) beyond; a single ore tile anywhere in reach works.";
  case Item.Smelter:return "Turns iron ore into plates using electricity. Accepts ore from miners, inserters or manual transfers; plates remain buffered.";
  case Item.Assembler:return "Uses electricity to turn recipe ingredients into gears, buildings and expedition supplies. Choose a recipe; outputs stay buffered.";
  case Item.Extractor:return "Extracts oil without electricity. Snaps to the nearest unclaimed well within reach; one extractor per complete well. Yield declines but never runs out.";
  case Item.Generator:return "Burns oil or processed fuel to power the whole factory. Connect its fluid input. Burns fuel only when power is needed.";
  case Item.Belt:return "Carries a shared stream of solid items forward. Connect belts directly; machines need inserters, except miner ejection.";
  case Item.Inserter:return "Uses electricity to move one solid item from behind to ahead. Takes buffered output and inserts only accepted items; waits when blocked.";
  case Item.Pipe:return "Connects fluid ports and shares fluid with adjacent pipes and tanks. A network holds oil or processed fuel, never both.";
  case Item.Chest:return "Stores up to "+config.Buildings.Chest.StorageCapacity+" solid items. Load or retrieve them manually or use inserters to connect production and belts.";
  // The "#,0.###" format shows 12500.5 as "12,500.5", with separators set by the current culture.
  case Item.Tank:return "Stores "+config.Buildings.Tank.FluidCapacity.ToString("#,0.###")+" fluid in its connected pipe network. Holds one liquid at a time; empty the network before switching fluids.";
  case Item.Hub:return "Accepts all solid items into global storage.";
  case Item.Splitter:return "Splits a solid belt stream between two forward outputs. Alternates available outputs and uses the free side when one is blocked.";
  case Item.Underground:return "Carries solids under obstacles. Place an entrance; an aligned second endpoint becomes its exit automatically, with at most "+config.Logistics.Underground.MaxGap+" cells between them.";
  case Item.UndergroundPipe:return "Joins bidirectional fluid sections under obstacles, across up to "+config.Logistics.Underground.MaxGap+" intervening tiles. Each end connects only on its exposed surface side. Discard network clears this section and attached machine buffers.";
  case Item.Refinery:return "Uses electricity to turn oil into processed fuel. Accepts only oil at its input; connect the separate fuel output to consumers or pipes.";
  case Item.LaunchDepot:return "Prepares expeditions with Equipment packs, an equipped Drill upgrade and one connected fuel tank. Receives all returned Salvage.";
  default:return "";}}
 /// <summary>
 /// Brings any rotation into 0–3 so that negative values work. For example, -1 gives ((-1 % 4) + 4)
 /// % 4 = 3, which is left, and 5 gives 1, which is right. The order runs clockwise: up, right,
 /// down, left.
 /// </summary>
 public static UnityEngine.Vector2Int Direction(int rotation) {switch(((rotation%4)+4)%4){case 0:return UnityEngine.Vector2Int.up;case 1:return UnityEngine.Vector2Int.right;case 2:return UnityEngine.Vector2Int.down;default:return UnityEngine.Vector2Int.left;}}
 /// <summary>
 /// Runs a linear search of Buildings, so Ore, Plate, Pack and other items not in that array return
 /// false.
 /// </summary>
 public static bool IsBuilding(Item i) {return Array.IndexOf(Buildings,i)>=0;}
 public static bool IsConduit(Item i) {return i==Item.Pipe||i==Item.Tank||i==Item.UndergroundPipe;}
 public static bool IsBelt(Item i) {return i==Item.Belt||i==Item.Splitter||i==Item.Underground;}
}
public sealed class Inventory {
 /// <summary>
 /// Total held for each item. An entry can stay at zero after Take.
 /// </summary>
 readonly Dictionary<Item,int> counts=new Dictionary<Item,int>();
 /// <summary>
 /// One entry for each unit held, oldest first, with the seconds since it was added. Its length
 /// always equals Total.
 /// </summary>
 readonly List<(Item Item,float Age)> order=new List<(Item,float)>();
 public int this[Item item]=>counts.TryGetValue(item,out var c)?c:0;
 public int Total { get { int n=0; foreach(var c in counts.Values) n+=c; return n; } }
 /// <summary>
 /// Amounts of zero or less and Item.None are ignored. Each new unit goes to the end with age 0.
 /// </summary>
 public void Add(Item item,int amount) {if(amount<=0||item==Item.None)return;counts[item]=this[item]+amount;for(int i=0;i<amount;i++)order.Add((item,0));}
 /// <summary>
 /// The amount is clamped to 0 up to the amount held, so with 3 held, Take(item, 5) removes 3 and
 /// returns 3. Units are removed oldest first. The index moves on only when nothing is removed,
 /// because RemoveAt shifts the later entries down.
 /// </summary>
 public int Take(Item item,int amount) {int n=Math.Min(this[item],Math.Max(0,amount));counts[item]=this[item]-n;int remaining=n;for(int i=0;i<order.Count&&remaining>0;){if(order[i].Item==item){order.RemoveAt(i);remaining--;}else i++;}return n;}
 public IEnumerable<(Item Item,float Age)> OrderedItems => order;
 /// <summary>
 /// Age of the oldest unit of any item, or 0 when empty.
 /// </summary>
 public float FirstAge => order.Count==0 ? 0 : order[0].Age;
 /// <summary>
 /// The entries are value tuples, so each one is written back with its new age rather than changed
 /// in place.
 /// </summary>
 public void Age(float dt) {for(int i=0;i<order.Count;i++)order[i]=(order[i].Item,order[i].Age+dt);}
 /// <summary>
 /// Each listed cost must be covered. An empty cost table returns true.
 /// </summary>
 public bool Has(IReadOnlyDictionary<Item,int> costs) {foreach(var c in costs)if(this[c.Key]<c.Value)return false;return true;}
 /// <summary>
 /// Empties this inventory item by item in enum order. The target receives the units grouped by
 /// item with their ages reset to 0, so arrival order and ages are lost.
 /// </summary>
 public void MoveAllTo(Inventory target) {foreach(Item item in Enum.GetValues(typeof(Item)))target.Add(item,Take(item,this[item]));}
 public Item First => order.Count>0 ? order[0].Item : Item.None;
 /// <summary>
 /// Gives one line per item held, in enum order, such as "Iron ore ×3", or "Empty" when nothing is
 /// held.
 /// </summary>
 public override string ToString() {var p=new List<string>();foreach(Item item in Enum.GetValues(typeof(Item)))if(this[item]>0)p.Add(Catalog.Name(item)+" ×"+this[item]);return p.Count==0?"Empty":string.Join("\n",p);}
}
 public sealed class FluidBuffer { public readonly float Capacity; public Liquid Kind; public float Amount;
  public FluidBuffer(float capacity){Capacity=capacity;}
  /// <summary>
  /// Returns 0 for Liquid.None, or for a different liquid while more than 0.0001 remains. Otherwise
  /// the amount is clamped to the free space: with capacity 100 and 90 oil held, Add(oil, 25)
  /// accepts 10. Kind is set only when something is accepted.
  /// </summary>
  public float Add(Liquid kind,float amount){if(kind==Liquid.None||(Amount>0.0001f&&Kind!=kind))return 0;float accepted=UnityEngine.Mathf.Clamp(amount,0,Capacity-Amount);if(accepted>0){Kind=kind;Amount+=accepted;}return accepted;}
  /// <summary>
  /// Returns the amount removed, clamped to what is held. A remainder under 0.00001 is set to zero
  /// and Kind is cleared, so a different liquid can then be added.
  /// </summary>
  public float Take(float amount){float used=UnityEngine.Mathf.Clamp(amount,0,Amount);Amount-=used;if(Amount<0.00001f){Amount=0;Kind=Liquid.None;}return used;}
  public void Empty(){Amount=0;Kind=Liquid.None;}
  public override string ToString(){return Kind+": "+Amount.ToString("0.0##")+" / "+Capacity.ToString("0.###");}
 }
}
