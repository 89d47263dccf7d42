/*
 * Simulates one excursion on a seeded tile grid. The constructor sizes the arrays, places the
 * ship, generates terrain and then reveals the area around the craft. Each Tick eases velocity
 * toward the input, moves the craft in small collision-checked substeps and drills the first tile
 * it bumps into. It also trails carried items behind the craft, deposits items near the ship and
 * reveals more of the map. Drilling burns tank fuel and turns broken finds into LooseItems, and
 * Pickup, Drop, Unload and BuyTemporary change Items, Cargo and Message between ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FactoryPrototype {
public sealed class Expedition {
 public readonly GameplayConfiguration Config; public readonly int Seed; public readonly int Packs;
 ExpeditionWorldSettings World=>Config.World; ExpeditionPlayerSettings Player=>Config.Player; ExpeditionProgressionSettings Progression=>Config.Progression;
 public readonly Terrain[,] Tiles; public readonly float[,] Durability; public readonly bool[,] Seen; public readonly List<LooseItem> Items=new(); public readonly List<bool> Discoveries=new();
 public int Width=>World.Map.Width; public int Height=>World.Map.Height;
 public readonly Vector2 Ship; public Vector2 Position, Velocity; public readonly FluidBuffer Tank;
 public float PackStrength => Config.PackStrength(Packs);
 /// <summary>
 /// The base or upgraded damage is scaled by pack strength, and by the processed multiplier only
 /// while the tank holds Fuel.
 /// </summary>
 public float Damage => (EquippedUpgrade ? Progression.DrillUpgrade.UpgradedDamage : Progression.DrillUpgrade.BaseDamage)*PackStrength*(Tank.Kind==Liquid.Fuel ? Progression.DrillUpgrade.ProcessedDamageMultiplier : 1f);
 public bool TemporaryUpgrade,EquippedUpgrade; public int Cargo; public float HitCooldown; public Vector2Int LastHit; public int Hits; public float HitFlash; public string Message="Fly into rock to drill. Space picks up nearby finds; tap Q to drop one, hold to release the load.";
 public float Load=>Items.Where(i=>i.Carried).Sum(i=>i.Weight);
 /// <summary>
 /// The slowdown term grows with Load*(Load+1)/2. With a load of 2 and a coefficient of 0.1, the
 /// factor is 1-0.1*3=0.7, and it never falls below MinimumSpeedFraction. The hauling assist scales
 /// the coefficient.
 /// </summary>
 public float Speed=>Player.Flight.Speed*(1f+Player.Flight.PackSpeedCoefficient*PackStrength)*Mathf.Max(Player.Hauling.MinimumSpeedFraction,1f-Player.Hauling.SlowdownCoefficient*(TemporaryUpgrade?Progression.HaulingAssist.SlowdownMultiplier:1f)*Load*(Load+1f)/2f);
 public bool AtShip=>Vector2.Distance(Position,Ship)<Player.ShipInteraction.Reach;
 /// <summary>
 /// Ship and Position must be set before Generate and Reveal, because durability bands and Choose
 /// measure from Ship and Reveal centres on Position.
 /// </summary>
 public Expedition(GameplayConfiguration configuration,int seed,int packs,FluidBuffer tank,int cargo,bool upgraded){ Config=configuration; Tiles=new Terrain[Width,Height]; Durability=new float[Width,Height]; Seen=new bool[Width,Height]; Ship=new Vector2(World.Spawn.Ship.X,World.Spawn.Ship.Y); Seed=seed;Packs=packs;Tank=tank;Cargo=cargo;EquippedUpgrade=upgraded;Position=Ship;Generate();Reveal();}
 public int RoofRow=>Roof(World);
 /// <summary>
 /// This is the first row above the spawn clearing, and Generate makes this row and every row above
 /// it Boundary.
 /// </summary>
 public static int Roof(ExpeditionWorldSettings world)=>world.Spawn.Clearing.Origin.Y+world.Spawn.Clearing.Size.Height;
 public bool Selectable(Vector2Int p)=>p.x>=0&&p.y>=0&&p.x<Width&&p.y<Height&&Seen[p.x,p.y]&&Tiles[p.x,p.y]!=Terrain.Empty;
 public static string TerrainName(Terrain terrain)=>terrain==Terrain.Boundary?"Bedrock":terrain==Terrain.OilFind?"Oil discovery":terrain==Terrain.IronFind?"Iron discovery":terrain==Terrain.Salvage?"Salvage":"Rock";
 /// <summary>
 /// Below NearDistance gives the near value, NearDistance up to and including MiddleDistance gives
 /// the middle value, and anything farther gives the far value.
 /// </summary>
 public float InitialDurability(Vector2 position) {
  float dist = Vector2.Distance(position, Ship);
  if (dist < World.Terrain.NearDistance) return World.Terrain.NearDurability;
  if (dist <= World.Terrain.MiddleDistance) return World.Terrain.MiddleDurability;
  return World.Terrain.FarDurability;
 }
 /// <summary>
 /// Cells in the edge band or at or above RoofRow become Boundary without a random draw, and the
 /// rest draw once for cavity or Rock. Clearing cells still consume their draw before being
 /// emptied, so later tiles see the same sequence. Every cell gets a durability, whatever its kind.
 /// </summary>
 void Generate(){var rng=new System.Random(Seed); for(int x=0;x<Width;x++)for(int y=0;y<Height;y++){Tiles[x,y]=x<World.Map.Boundary||y<World.Map.Boundary||x>=Width-World.Map.Boundary||y>=RoofRow?Terrain.Boundary:rng.NextDouble()<World.Terrain.CavityChance?Terrain.Empty:Terrain.Rock;Durability[x,y]=InitialDurability(new Vector2(x+.5f,y+.5f));if(x>=World.Spawn.Clearing.Origin.X&&x<World.Spawn.Clearing.Origin.X+World.Spawn.Clearing.Size.Width&&y>=World.Spawn.Clearing.Origin.Y&&y<World.Spawn.Clearing.Origin.Y+World.Spawn.Clearing.Size.Height)Tiles[x,y]=Terrain.Empty;}
 // Each vein makes Count clusters, turning the nearest Rock cells around a chosen centre into
 // Salvage, and a cluster is smaller if fewer Rock cells are in range. One iron find is always
 // placed, and oil is placed with probability OilChance. The draws happen in a fixed order, so the
 // same seed rebuilds the same map.
 foreach(var vein in World.Salvage.Veins) for(int made=0;made<vein.Count;made++){var c=Choose(rng,vein.Distance.Minimum,vein.Distance.Maximum); int count=rng.Next(vein.MinimumCells,vein.MaximumCells+1); var candidates=new List<Vector2Int>(); for(int dx=-World.Salvage.SearchRadius;dx<=World.Salvage.SearchRadius;dx++)for(int dy=-World.Salvage.SearchRadius;dy<=World.Salvage.SearchRadius;dy++){var p=c+new Vector2Int(dx,dy);if(Inside(p)&&p.y<RoofRow&&Tiles[p.x,p.y]==Terrain.Rock)candidates.Add(p);} foreach(var p in candidates.OrderBy(p=>(p-c).sqrMagnitude).Take(count))Tiles[p.x,p.y]=Terrain.Salvage;} var iron=Choose(rng,World.Discoveries.Iron.Minimum,World.Discoveries.Iron.Maximum);Tiles[iron.x,iron.y]=Terrain.IronFind; if(rng.NextDouble()<World.Discoveries.OilChance){var oil=Choose(rng,World.Discoveries.Oil.Minimum,World.Discoveries.Oil.Maximum);Tiles[oil.x,oil.y]=Terrain.OilFind;}}
 Vector2Int Choose(System.Random rng,float min,float max){
  // Rejection sampling stays inside the Inset margin and below both Top and RoofRow, measures from
  // the cell centre and accepts only Rock within [min,max].
  for(int tries=0;tries<10000;tries++){var p=new Vector2Int(rng.Next(World.Discoveries.Inset,Width-World.Discoveries.Inset),rng.Next(World.Discoveries.Inset,Mathf.Min(World.Discoveries.Top,RoofRow)));float d=Vector2.Distance(p+Vector2.one*.5f,Ship);if(d<min||d>max||Tiles[p.x,p.y]!=Terrain.Rock)continue;return p;}
  // The fallback scan checks Rock cells first and then Empty cells outside the clearing,
  // re-solidifying the Empty cell it picks so the caller can overwrite it. Cells are visited
  // column by column.
  for(int relaxRock=0;relaxRock<2;relaxRock++)for(int x=World.Discoveries.Inset;x<Width-World.Discoveries.Inset;x++)for(int y=World.Discoveries.Inset;y<Mathf.Min(World.Discoveries.Top,RoofRow);y++){if(x>=World.Spawn.Clearing.Origin.X&&x<World.Spawn.Clearing.Origin.X+World.Spawn.Clearing.Size.Width&&y>=World.Spawn.Clearing.Origin.Y&&y<World.Spawn.Clearing.Origin.Y+World.Spawn.Clearing.Size.Height)continue;float d=Vector2.Distance(new Vector2(x+.5f,y+.5f),Ship);if(d<min||d>max||Tiles[x,y]!=(relaxRock==0?Terrain.Rock:Terrain.Empty))continue;Tiles[x,y]=Terrain.Rock;return new Vector2Int(x,y);}
  throw new InvalidOperationException("No discovery/vein candidate remains for seed "+Seed);
 }
 /// <summary>
 /// This excludes the boundary band on every side, measured from Height rather than from RoofRow.
 /// </summary>
 public bool Inside(Vector2Int p)=>p.x>=World.Map.Boundary&&p.y>=World.Map.Boundary&&p.x<Width-World.Map.Boundary&&p.y<Height-World.Map.Boundary;
 /// <summary>
 /// Anything off the grid counts as solid, which keeps the craft on the map.
 /// </summary>
 public bool Solid(Vector2Int p)=>p.x<0||p.y<0||p.x>=Width||p.y>=Height||Tiles[p.x,p.y]!=Terrain.Empty;
 /// <summary>
 /// Marks a disc of the given radius around the cell the craft occupies.
 /// </summary>
 void Reveal(){var c=Vector2Int.FloorToInt(Position);for(int dx=-World.Visibility.Radius;dx<=World.Visibility.Radius;dx++)for(int dy=-World.Visibility.Radius;dy<=World.Visibility.Radius;dy++){var p=c+new Vector2Int(dx,dy);if(p.x>=0&&p.y>=0&&p.x<Width&&p.y<Height&&dx*dx+dy*dy<=World.Visibility.Radius*World.Visibility.Radius)Seen[p.x,p.y]=true;}}
 public void Tick(float dt,Vector2 input){
  input=Vector2.ClampMagnitude(input,1);HitCooldown=Mathf.Max(0,HitCooldown-dt);HitFlash=Mathf.Max(0,HitFlash-dt);
  // Acceleration uses the unloaded top speed divided by ResponseSeconds, so a change of that size
  // takes about ResponseSeconds whatever the load.
  Velocity=Vector2.MoveTowards(Velocity,input*Speed,Player.Flight.Speed*(1f+Player.Flight.PackSpeedCoefficient*PackStrength)/Player.Flight.ResponseSeconds*dt);Vector2Int? blocked=null;
  // Each substep moves at most 0.1 units, so a fast frame cannot skip a tile. For example, a
  // motion of 0.25 becomes 3 steps of about 0.083.
  var motion=Velocity*dt;int substeps=Mathf.Max(1,Mathf.CeilToInt(motion.magnitude/.1f));
  // The x and y axes move separately, so a wall on one axis still lets the craft slide along the
  // other. Only the first blocking tile is kept for drilling.
  for(int step=0;step<substeps;step++){var part=motion/substeps;if(!TryMove(new Vector2(part.x,0),out var bx))blocked??=bx;if(!TryMove(new Vector2(0,part.y),out var by))blocked??=by;}
  // Drilling needs steering input, a contact this tick and an expired cooldown.
  if(input.sqrMagnitude>.01f&&blocked is Vector2Int p&&HitCooldown==0)Drill(p);
  // Carried items chase points spaced behind the craft, opposite the input. The exponential factor
  // makes the easing independent of frame rate, and with no input every target sits on the craft.
  int trailIndex=0; foreach(var item in Items.Where(i=>i.Carried)) item.Position=Vector2.Lerp(item.Position,Position-input*(Player.Hauling.TrailDistance+(trailIndex++)*Player.Hauling.TrailSpacing),1-Mathf.Exp(-dt*Player.Hauling.TrailResponse));
  // Iterates a copy because deposited items are removed. Salvage goes into Cargo until capacity
  // and otherwise stays loose, with a warning only if it is carried. Discoveries are always taken
  // and recorded as true for oil.
  if(AtShip) foreach(var item in Items.ToArray()) if(Vector2.Distance(item.Position,Ship)<=Player.ShipInteraction.DepositReach){if(item.Kind==Terrain.Salvage){if(Cargo>=Progression.Ship.CargoCapacity){if(item.Carried)Message="Cargo full. Drop excess, spend salvage, or unload at the ship.";}else {Cargo++;Items.Remove(item);}}else{Discoveries.Add(item.Kind==Terrain.OilFind);Items.Remove(item);Message="Discovery aboard! Return home to reveal its deposit.";}}
  Reveal();
 }
 /// <summary>
 /// Probes the four corners of a square body and reports the first solid tile found.
 /// </summary>
 bool TryMove(Vector2 delta,out Vector2Int blocked){blocked=default;if(delta==Vector2.zero)return true;var next=Position+delta;float radius=Player.Flight.BodyRadius;foreach(var o in new[]{new Vector2(-radius,-radius),new Vector2(radius,-radius),new Vector2(-radius,radius),new Vector2(radius,radius)}) {var probe=Vector2Int.FloorToInt(next+o);if(Solid(probe)){blocked=probe;return false;}}Position=next;return true;}
 /// <summary>
 /// The boundary check comes before the fuel check, and fuel is spent on every hit even when the
 /// tile survives.
 /// </summary>
 void Drill(Vector2Int p){if(!Inside(p)||Tiles[p.x,p.y]==Terrain.Boundary){Message="Unmineable boundary";return;}if(Tank.Amount<Player.Drill.Fuel){Message="Drill fuel exhausted. You can still fly, haul, and return for free.";return;}float damage=Damage; Tank.Take(Player.Drill.Fuel);
  Hits++;HitCooldown=Player.Drill.Seconds;LastHit=p;HitFlash=.15f;Durability[p.x,p.y]-=damage;
  // The small threshold absorbs float residue after repeated subtraction.
  if(Durability[p.x,p.y]>.0001f)return;Terrain kind=Tiles[p.x,p.y];Tiles[p.x,p.y]=Terrain.Empty;
  // Plain rock leaves nothing, while finds become loose items at the tile centre.
  if(kind==Terrain.Salvage||kind==Terrain.IronFind||kind==Terrain.OilFind)Items.Add(new LooseItem(Player,kind,p+Vector2.one*.5f));
 }
 public int Pickup(bool feedbackWhenEmpty=true){int n=0;foreach(var o in Items)if(!o.Carried&&Vector2.Distance(o.Position,Position)<Player.Pickup.Reach){o.Carried=true;n++;}if(n>0)Message="Picked up "+n+". Haul to ship; tap Q drops one, hold releases the load.";else if(feedbackWhenEmpty)Message="No loose items nearby. Drill marked rock to release finds.";return n;}
 /// <summary>
 /// Salvage comes first, so a single Drop releases salvage before any discovery.
 /// </summary>
 public LooseItem[] CaptureDropLoad()=>Items.Where(i=>i.Carried).OrderBy(i=>i.Kind==Terrain.Salvage?0:1).ToArray();
 public void Drop(){Drop(CaptureDropLoad().FirstOrDefault());}
 public bool Drop(LooseItem item){if(item==null||!item.Carried||!Items.Contains(item))return false;item.Carried=false;item.Position=Position;Message="One item released.";return true;}
 /// <summary>
 /// All failures, whether away from the ship, already active or short of cargo, share one message,
 /// and the cost comes out of deposited Cargo.
 /// </summary>
 public bool BuyTemporary(){if(!AtShip||TemporaryUpgrade||Cargo<Progression.HaulingAssist.Cost){Message=$"At the ship: costs {Progression.HaulingAssist.Cost} deposited salvage, once per trip.";return false;}Cargo-=Progression.HaulingAssist.Cost;TemporaryUpgrade=true;Message=$"Hauling assist active until return. Slowdown coefficient multiplied by {Progression.HaulingAssist.SlowdownMultiplier:0.###}.";return true;}
 /// <summary>
 /// A negative count becomes 0, and every unloaded item is placed at the one position ShipUnload
 /// returns.
 /// </summary>
 public void Unload(int count){if(!AtShip)return;if(!ShipUnload.TryPosition(World,Player,out var position)){Message="No recoverable unload location beside ship.";return;}count=Mathf.Clamp(count,0,Cargo);Cargo-=count;for(int i=0;i<count;i++)Items.Add(new LooseItem(Player,Terrain.Salvage,position));Message="Cargo placed beside ship. Pick it up to redeposit.";}
}}
