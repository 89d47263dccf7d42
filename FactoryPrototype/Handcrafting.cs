/*
 * Queues hand-crafted items. It plans the whole recipe tree against global storage, moves the
 * planned ingredients into the job's own Reserved inventory, then runs recipe steps one at a time,
 * oldest job first. Intermediates from earlier steps stay in Reserved until later steps consume
 * them. Whatever remains when a job finishes or is cancelled goes back to global storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace FactoryPrototype {
 /// <summary>
 /// Steps lists recipes in run order, dependencies before their consumers. Progress counts seconds
 /// into the front step.
 /// </summary>
 public sealed class CraftJob{public readonly Item Output;internal readonly Queue<Recipe> Steps;internal readonly Inventory Reserved=new Inventory();public Recipe Current=>Steps.Peek();public float Progress{get;internal set;}internal CraftJob(Item output,IEnumerable<Recipe> steps){Output=output;Steps=new Queue<Recipe>(steps);}}
 public sealed class Handcrafting {
 readonly List<CraftJob> jobs=new List<CraftJob>();readonly Inventory global;readonly GameplayConfiguration config;
 public IReadOnlyList<CraftJob> Jobs=>jobs;public string Message{get;private set;}="Left: one · Right: five · Shift+left: maximum. Queue clicks cancel the same quantities.";
  public Handcrafting(GameplayConfiguration configuration,Inventory global){config=configuration;this.global=global;}
  public static bool Allowed(Item item)=>Catalog.IsBuilding(item)||item==Item.Gear||item==Item.Pack||item==Item.DrillUpgrade;
  /// <summary>
  /// Planning works on copies of the global counts, so a failed plan changes nothing. surplus holds
  /// extra output from crafts already planned and is drawn on before storage.
  /// </summary>
  bool Plan(Item output,out CraftJob job,out string reason){job=null;reason=null;if(!Allowed(output)){reason="This recipe requires a machine.";return false;}var remaining=new Dictionary<Item,int>();var surplus=new Dictionary<Item,int>();var reserve=new Dictionary<Item,int>();foreach(Item item in Enum.GetValues(typeof(Item))){remaining[item]=global[item];surplus[item]=0;reserve[item]=0;}
   var steps=new List<Recipe>();var visiting=new HashSet<Item>();string missing=null;
   // Need takes from surplus first, then from storage (recording the reservation), and plans
   // crafts for the rest. Example: needing 3 of an item whose recipe yields 2, with none stored,
   // plans the recipe twice; count ends at -1, so 1 goes to surplus.
   bool Need(Item item,int count){int used=Math.Min(count,surplus[item]);surplus[item]-=used;count-=used;used=Math.Min(count,remaining[item]);remaining[item]-=used;reserve[item]+=used;count-=used;if(count==0)return true;
    // An item stays in visiting while its ingredients are planned, so a recipe that reaches itself
    // again is reported as a cycle instead of recursing forever.
    if(!Allowed(item)){missing=$"Need {count} {Catalog.Name(item)} in global storage.";return false;}if(!visiting.Add(item)){missing="Recipe dependency cycle.";return false;}var recipe=config.Recipes[item];while(count>0){foreach(var ingredient in recipe.Ingredients)if(!Need(ingredient.Key,ingredient.Value))return false;steps.Add(recipe);count-=recipe.Count;}surplus[item]-=count;visiting.Remove(item);return true;}
   // The root recipe is planned once per call, whatever its Count. The output is marked as
   // visiting so that an ingredient needing it counts as a cycle.
   var root=config.Recipes[output];visiting.Add(output);foreach(var ingredient in root.Ingredients)if(!Need(ingredient.Key,ingredient.Value)){reason=missing;return false;}steps.Add(root);
   job=new CraftJob(output,steps);foreach(var item in reserve)job.Reserved.Add(item.Key,item.Value);return true;}
  public bool CanQueue(Item item,out string reason)=>Plan(item,out _,out reason);
  /// <summary>
  /// Each execution is planned against what earlier reservations left, so the loop stops at the
  /// first one storage cannot cover and reports that reason.
  /// </summary>
  public int Queue(Item item,int executions){int added=0;string reason=null;while(added<executions&&Plan(item,out var job,out reason)){foreach(Item resource in Enum.GetValues(typeof(Item)))global.Take(resource,job.Reserved[resource]);jobs.Add(job);added++;}Message=added>0?$"Queued {added} {Catalog.Name(item)} execution(s); ingredients reserved.":reason??"Choose a positive quantity.";return added;}
 /// <summary>
 /// Matching jobs are cancelled oldest first, including the one in progress, whose partial progress
 /// is dropped.
 /// </summary>
 public int Cancel(Item item,int executions){int cancelled=0;for(int i=0;i<jobs.Count&&cancelled<executions;)if(jobs[i].Output!=item)i++;else {jobs[i].Reserved.MoveAllTo(global);jobs.RemoveAt(i);cancelled++;}Message=$"Cancelled {cancelled} execution(s). Unused ingredients and finished intermediates returned.";return cancelled;}
  /// <summary>
  /// Time left over after a step finishes carries into the next step or job. A step completes
  /// within 1e-6 s of its duration. Its ingredients must already be in Reserved, either reserved by
  /// Plan or produced by an earlier step.
  /// </summary>
  public void Tick(float dt){if(dt<=0)return;while(jobs.Count>0&&dt>0){var job=jobs[0];var recipe=job.Current;float applied=Math.Min(dt,Math.Max(0,recipe.Seconds-job.Progress));job.Progress+=applied;dt-=applied;if(job.Progress+1e-6f<recipe.Seconds)break;foreach(var ingredient in recipe.Ingredients)if(job.Reserved.Take(ingredient.Key,ingredient.Value)!=ingredient.Value)throw new InvalidOperationException("Missing reserved crafting ingredient.");job.Reserved.Add(recipe.Output,recipe.Count);job.Steps.Dequeue();job.Progress=0;if(job.Steps.Count==0){job.Reserved.MoveAllTo(global);jobs.RemoveAt(0);}}}
}
}
