/*
 * Moves items for miners, belts, underground links, splitters and inserters. Each tick, miners
 * push output into the tile at their port and belt buffers age. At each dispatch interval, belts
 * repeatedly hand one item forward until no transfer is possible. Each belt sends and receives at
 * most one item per dispatch. When several belts feed one target, a round-robin by Id picks the
 * sender. Inserters advance through their own method, carrying one item per cycle from the tile
 * behind to the tile ahead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace FactoryPrototype {
public sealed class Logistics {
 readonly Factory factory;LogisticsSettings Settings=>factory.Config.Logistics;float beltClock;
 public Logistics(Factory factory)=>this.factory=factory;
 /// <summary>
 /// The pickup is the tile behind the inserter and the target is the tile ahead. State records the
 /// reason for idling.
 /// </summary>
 public bool InserterReady(Machine m){Machine pickup=factory.At(m.Position-m.Facing),target=factory.At(m.Position+m.Facing);bool ready=pickup!=null&&target!=null&&pickup.Output.First!=Item.None&&target.Accepts(pickup.Output.First);m.State=ready?"Working":pickup==null||pickup.Output.Total==0?"Waiting for output":"Destination blocked";return ready;}
  /// <summary>
  /// A large dt can move several items in one call. Leftover progress carries over only while the
  /// inserter stays ready; otherwise it resets to zero.
  /// </summary>
  public void AdvanceInserter(Machine m,float dt){m.Progress+=dt;while(m.Progress+1e-5f>=Settings.Inserter.Seconds){Machine pickup=factory.At(m.Position-m.Facing),target=factory.At(m.Position+m.Facing);if(pickup==null||target==null){m.Progress=0;return;}Item item=pickup.Output.First;if(target.Accept(item,1,factory.Global)!=1){m.Progress=0;return;}pickup.Output.Take(item,1);m.Progress=Mathf.Max(0,m.Progress-Settings.Inserter.Seconds);if(m.Progress<1e-5f||!InserterReady(m)){m.Progress=0;return;}}}
 public Machine Pair(Machine entrance)=>entrance.Kind==Item.Underground&&!entrance.UndergroundExit?factory.Underground.Partner(entrance,null):null;
 /// <summary>
 /// An underground entrance sends only to its paired exit. Other belts send to belt-type machines
 /// in front of their cells, but never into an exit from the side. An odd SplitTurn reverses a
 /// splitter's cell order, alternating which output is tried first.
 /// </summary>
 IEnumerable<Machine> Destinations(Machine source){if(source.Kind==Item.Underground&&!source.UndergroundExit){Machine exit=Pair(source);if(exit!=null)yield return exit;yield break;}var seen=new HashSet<Machine>();var cells=new List<Vector2Int>(source.Cells);if(source.Kind==Item.Splitter&&source.SplitTurn%2==1)cells.Reverse();foreach(var cell in cells){var machine=factory.At(cell+source.Facing);if(machine!=null&&machine!=source&&Catalog.IsBelt(machine.Kind)&&seen.Add(machine)&&!(machine.Kind==Item.Underground&&machine.UndergroundExit))yield return machine;}}
  /// <summary>
  /// Tunnel capacity scales with its length: with ItemsPerTile 4, an entrance 3 tiles from its exit
  /// holds 12.
  /// </summary>
  public void Rebuild(){foreach(var belt in factory.Machines.Where(m=>Catalog.IsBelt(m.Kind))){Machine partner=Pair(belt);belt.TransportCapacity=Settings.Transport.ItemsPerTile*(partner==null?1:Mathf.RoundToInt(Vector2Int.Distance(belt.Position,partner.Position)));}}
  public void Tick(float dt){
   // Miners never push into an underground exit. They push as much of their first item as the port
   // accepts.
   foreach(var miner in factory.Machines.Where(m=>m.Kind==Item.Miner)){Machine port=factory.At(miner.Port(true));if(port!=null&&(port.Kind!=Item.Underground||!port.UndergroundExit)){var item=miner.Output.First;int accepted=port.Accept(item,miner.Output[item],factory.Global);miner.Output.Take(item,accepted);}}
   List<Machine> belts=factory.Machines.Where(m=>Catalog.IsBelt(m.Kind)).ToList();Rebuild();foreach(var belt in belts)belt.Output.Age(dt);
   // At most one dispatch happens per Tick; the remainder carries over to the next.
   beltClock+=dt;if(beltClock+1e-5f<Settings.Transport.DispatchSeconds)return;beltClock-=Settings.Transport.DispatchSeconds;
   var moved=new HashSet<Machine>();var received=new HashSet<Machine>();
   while(true){var batches=new Dictionary<Machine,List<Machine>>();
    // An item must wait one tile's travel time before leaving, or, through a tunnel, the gap
    // distance divided by speed.
    foreach(var source in belts){if(moved.Contains(source))continue;float delay=1f/Settings.Transport.TilesPerSecond;if(source.Kind==Item.Underground&&!source.UndergroundExit){Machine partner=Pair(source);if(partner==null){source.State=$"Needs aligned exit (max gap {Settings.Underground.MaxGap})";continue;}delay=Vector2Int.Distance(source.Position,partner.Position)/Settings.Transport.TilesPerSecond;}
      if(source.Output.Total==0||source.Output.FirstAge+1e-5f<delay)continue;var target=Destinations(source).FirstOrDefault(m=>!received.Contains(m)&&m.Accepts(source.Output.First));
      source.State=target==null?"Blocked":"Transporting";if(target!=null){if(!batches.TryGetValue(target,out var list))batches[target]=list=new List<Machine>();list.Add(source);}}
  // The sender with the smallest Id above the target's MergeTurn wins, wrapping around to the
  // lowest Id.
  var transfers=new List<(Machine source,Machine target,Item item)>();foreach(var pair in batches){var target=pair.Key;var candidates=pair.Value.OrderBy(m=>m.Id).ToList();var source=candidates.FirstOrDefault(m=>m.Id>target.MergeTurn)??candidates[0];target.MergeTurn=source.Id;transfers.Add((source,target,source.Output.First));}
   if(transfers.Count==0)break;
   // A successful move advances the sender's SplitTurn and marks both ends, so neither acts again
   // during this dispatch.
   foreach(var transfer in transfers)if(transfer.target.Accept(transfer.item,1,factory.Global)!=0){transfer.source.Output.Take(transfer.item,1);transfer.source.SplitTurn++;moved.Add(transfer.source);received.Add(transfer.target);}}
  }
}
}
