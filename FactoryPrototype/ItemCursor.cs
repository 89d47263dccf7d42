/*
 * Handles clicks that move items between a held stack, global storage and a building's input and
 * output buffers. The held stack is its own Inventory, and Return empties it into global storage.
 * The right flag means one item when depositing and half a stack when picking up. Fast transfers
 * go directly between global storage and the building without the cursor. Every action sets
 * Message to the result or to the reason it was blocked.
 */
using UnityEngine;
namespace FactoryPrototype {
 public sealed class ItemCursor {
 readonly Factory factory;readonly Inventory held=new Inventory();public Item Type=>held.First;public int Count=>held.Total;public string Message{get;private set;}
 public ItemCursor(Factory factory){this.factory=factory;}
 /// <summary>
 /// Half rounds up: 7 gives 4, 1 gives 1, 0 gives 0.
 /// </summary>
 static int Amount(int count,bool half)=>half?count/2+count%2:count;
 /// <summary>
 /// A machine reference can outlive its removal, so each action checks that the factory still holds
 /// it.
 /// </summary>
 bool Live(Machine machine)=>machine!=null&&factory.Machines.Contains(machine);
 void Report(int moved,string blocked)=>Message=moved>0?$"Transferred {moved} items.":blocked;
 public void Return()=>held.MoveAllTo(factory.Global);
 /// <summary>
 /// Only the amount the source actually gave up is added to the held stack.
 /// </summary>
 int Pickup(Inventory source,Item item,bool half){int moved=source.Take(item,Amount(source[item],half));held.Add(item,moved);return moved;}
 public void Global(Item item,Machine selected,bool right,bool fast){int moved=0;string blocked="Global slot is empty.";
  if(fast){
   if(!Live(selected)){Message="Select a building before transferring items.";return;}
   // With no slot chosen, a fast click empties every item type from the output, and from inputs
   // the building allows withdrawing, halving each amount when right is set.
   if(item==Item.None){blocked="Selected building has no available input or output items.";foreach(Item resource in System.Enum.GetValues(typeof(Item))){Inventory[] sources={selected.Input,selected.Output};foreach(var source in sources)if(source!=selected.Input||selected.CanWithdraw(resource)){int taken=source.Take(resource,Amount(source[resource],right));factory.Global.Add(resource,taken);moved+=taken;}}}
   else{blocked=factory.Global[item]==0?"Global slot is empty.":selected.InputBlockReason(item);moved=factory.Feed(selected,item,Amount(factory.Global[item],right));}
  }
  else if(Count>0){if(item!=Item.None&&item!=Type){Message="Choose the held item's slot or empty storage space.";return;}Item source=Type;moved=held.Take(source,right?1:Count);factory.Global.Add(source,moved);}
  else moved=Pickup(factory.Global,item,right);
  // After a partial fast feed, the building's block reason is appended to explain why stock stayed
  // in storage.
  Report(moved,blocked??"No available items to transfer.");if(fast&&item!=Item.None&&moved>0&&factory.Global[item]>0&&selected.InputBlockReason(item)!=null)Message+=" "+selected.InputBlockReason(item);}
  /// <summary>
  /// An input slot can refuse to release an item the building is still using.
  /// </summary>
  public void Machine(Machine machine,bool output,Item item,bool right,bool fast){if(!Live(machine)){Return();Message="Building is no longer available; held items returned to global storage.";return;}if(!output&&item!=Item.None&&(fast||Count==0)&&!machine.CanWithdraw(item)){Message="Drill upgrade is in use by the expedition.";return;}int moved=0;
   // A fast click on the empty slot feeds every item type from global storage into the building.
   // On a specific slot it moves that buffer's stock into storage instead.
   if(fast){if(item==Item.None)foreach(Item resource in System.Enum.GetValues(typeof(Item)))moved+=factory.Feed(machine,resource,Amount(factory.Global[resource],right));else{Inventory source=output?machine.Output:machine.Input;moved=source.Take(item,Amount(source[item],right));factory.Global.Add(item,moved);}}
   else{if(Count>0){if(item!=Item.None&&item!=Type){Message="This slot is for "+Catalog.Name(item)+".";return;}if(output&&machine.Kind!=Item.Chest&&!Catalog.IsBelt(machine.Kind)){Message="Production output is take-only. Use an accepted input slot.";return;}Item source=Type;moved=machine.Accept(source,right?1:Count,factory.Global);held.Take(source,moved);ReportDeposit(machine,source,moved);return;}moved=Pickup(output?machine.Output:machine.Input,item,right);}
   Report(moved,item==Item.None?"No compatible global stock, or accepted buffers are full.":"Slot is empty; committed ingredients cannot be withdrawn.");}
/// <summary>
/// Deposits onto the building as a whole. Accept decides which buffer receives the items, and only
/// the accepted amount leaves the cursor.
/// </summary>
public void Deposit(Machine machine,bool right,bool half=false){if(!Live(machine)){Message="Click a compatible building or inventory slot.";return;}Item item=Type;int moved=machine.Accept(item,right?1:Amount(Count,half),factory.Global);held.Take(item,moved);ReportDeposit(machine,item,moved);}
  void ReportDeposit(Machine machine,Item item,int moved){string blocked=machine.InputBlockReason(item);Report(moved,blocked??"No held items to transfer.");if(moved>0&&Count>0&&blocked!=null)Message+=" "+blocked+" Remaining items stay on the cursor.";}
 /// <summary>
 /// Placement uses the held item's type and also passes the held stack itself.
 /// </summary>
 public string PlacementError(Vector2Int position,int rotation,bool? undergroundExit=null)=>factory.PlacementError(Type,position,rotation,held,undergroundExit);
 public Machine Place(Vector2Int position,int rotation,out string error,bool? undergroundExit=null)=>factory.Place(Type,position,rotation,out error,held,undergroundExit);
}
}
