/*
 * Runs one play session. Each frame's time is clamped and fed into an accumulator that ticks the
 * factory and the hand-crafting queue in fixed 0.05 s steps, while exploration retreat and the
 * active expedition use the clamped frame time directly. Launch moves a depot's packs and fuel
 * into a new Expedition and sets Travel to Pressed; the caller then steps it through Takeoff,
 * Landing and arrival with BeginTakeoff, BeginLanding and FinishArrival. A return reuses those
 * phases with Returning set, and its arrival hands salvage and discoveries back to the factory.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace FactoryPrototype {
public sealed class GameSession {
 public const float StepSeconds=0.05f;
 public readonly GameplayConfiguration Config;public readonly Factory Factory;public readonly ItemCursor Cursor;public readonly Handcrafting Crafting;
 public readonly List<RevealResult> Reveals=new List<RevealResult>();public readonly List<bool> PendingDiscoveries=new List<bool>();
 public Expedition Expedition;public Machine Departure{get;private set;}public TravelPhase Travel{get;private set;}public bool Travelling=>Travel==TravelPhase.Pressed||Travel==TravelPhase.Takeoff||Travel==TravelPhase.Landing;public bool Returning{get;private set;}public bool Paused;public int Trip;
 readonly int seed;float accumulator;
 public string Message="Bootstrap: oil → pipe → generator, then mine → smelt → assemble.";
 public GameSession(GameplayConfiguration configuration,int? seed=null){Config=configuration;this.seed=seed??Config.FactoryStart.Seed;Factory=new Factory(Config,this.seed);Cursor=new ItemCursor(Factory);Crafting=new Handcrafting(Config,Factory.Global);}
  /// <summary>
  /// On the way out, the expedition is hidden during Pressed and Takeoff and shown from Landing
  /// onward. On the way back, it is shown only during Takeoff, so it vanishes once the return
  /// starts landing.
  /// </summary>
  public Expedition VisibleExpedition=>Returning?(Travel==TravelPhase.Takeoff?Expedition:null):(Travel==TravelPhase.Pressed||Travel==TravelPhase.Takeoff?null:Expedition);
  public FluidSection DiscardSection(Machine pipe)=>Factory.Fluids.DiscardSection(pipe);
 public string DiscoveryRecoveryError{get;private set;}
 public void Tick(float dt,Vector2 flight){if(Paused){Cursor.Return();return;}
  // Clamping to 0.25 s means a long stall runs at most five fixed steps, and any remainder below
  // 0.05 s waits in the accumulator for the next frame. The expedition ticks once per frame,
  // capped at one step, and never during a travel phase.
  Factory.Exploration.Advance(Mathf.Min(dt,.25f),Config.FactoryStart.Exploration.RetreatSecondsPerTile);accumulator+=Mathf.Min(dt,.25f);while(accumulator>=StepSeconds){Factory.Tick(StepSeconds);Crafting.Tick(StepSeconds);accumulator-=StepSeconds;}if(!Travelling)Expedition?.Tick(Mathf.Min(dt,StepSeconds),flight);}
 /// <summary>
 /// Returns null when launch is allowed, otherwise the text of the first failing check, which
 /// Launch shows as the message.
 /// </summary>
 public string LaunchReason(Machine depot){if(Paused)return"Resume before launching.";if(Expedition!=null||Travelling)return"An expedition is already underway.";if(depot?.Kind!=Item.LaunchDepot||!Factory.Machines.Contains(depot))return"Select a Launch depot.";if(depot.SelectedPacks<1)return"Add at least one Equipment pack.";if(depot.Fluid.Amount<Config.Progression.Ship.MinimumDrillFuel)return$"Supply at least {Config.Progression.Ship.MinimumDrillFuel:0.###} drilling fuel.";return null;}
 public bool Launch(Machine depot){var reason=LaunchReason(depot);if(reason!=null){Message=reason;return false;}Expedition expedition;int packCount=depot.SelectedPacks;
  // The expedition is built before the depot is touched, so if construction throws, the packs and
  // fuel stay in place. Fuel is copied into a new buffer of equal capacity before the depot tank
  // is emptied. Each trip's seed is derived from the session seed and the next trip number. The
  // drill upgrade is only checked here, not taken.
  try{var tank=new FluidBuffer(depot.Fluid.Capacity);tank.Add(depot.Fluid.Kind,depot.Fluid.Amount);expedition=new Expedition(Config,seed+(Trip+1)*7919,packCount,tank,0,depot.Input[Item.DrillUpgrade]>0);}catch(Exception exception){Message="Unable to prepare expedition: "+exception.Message;return false;}Cursor.Return();depot.Input.Take(Item.Pack,packCount);depot.Fluid.Empty();depot.TripInUse=true;Departure=depot;Expedition=expedition;Trip++;Travel=TravelPhase.Pressed;Message="Launching expedition "+Trip+"…";return true;}
 public void BeginTakeoff(){if(Travel==TravelPhase.Pressed)Travel=TravelPhase.Takeoff;}public void BeginLanding(){if(Travel==TravelPhase.Takeoff)Travel=TravelPhase.Landing;}
 /// <summary>
 /// Called when a travel animation ends. It completes a return, or enters Exploring after a launch.
 /// </summary>
 public void FinishArrival(){if(Returning){ CompleteReturn();return;}if(Expedition!=null){Travel=TravelPhase.Exploring;Message="Expedition "+Trip+" ready.";}else Travel=TravelPhase.Home;}
 /// <summary>
 /// The return leg skips Pressed and starts directly at Takeoff.
 /// </summary>
 public bool Return(){if(Paused||Travelling||Expedition==null||!Expedition.AtShip){Message="Reach the lander before returning.";return false;}Returning=true;Travel=TravelPhase.Takeoff;Message="Returning home…";return true;}
 /// <summary>
 /// Discoveries move to the pending list before recovery, so any that cannot be revealed yet remain
 /// for a later RecoverDiscoveries call. When the departure depot was removed during the trip,
 /// salvage and the depot's remaining input go to global storage instead.
 /// </summary>
 void CompleteReturn(){var expedition=Expedition;var depot=Departure;PendingDiscoveries.AddRange(expedition.Discoveries);expedition.Discoveries.Clear();RecoverDiscoveries(new System.Random(expedition.Seed^0x5317));bool salvageStored=depot==null||!Factory.Machines.Contains(depot);(salvageStored?Factory.Global:depot.Output).Add(Item.Salvage,expedition.Cargo);expedition.Cargo=0;
  if(depot!=null){depot.TripInUse=false;if(salvageStored)depot.Input.MoveAllTo(Factory.Global);}
  expedition.Tank.Empty();Expedition=null;Departure=null;Returning=false;Travel=TravelPhase.Home;Message=PendingDiscoveries.Count>0?DiscoveryRecoveryError:(salvageStored?"Departure depot missing. Cargo and equipment recovered to inventory.":"Home. Salvage is in the Launch depot output.");}
 public void RecoverDiscoveries(System.Random rng=null){
  DiscoveryRecoveryError=null;
  // Without a caller RNG, the seed comes from the session seed and the trip count, so repeated
  // calls during the same trip draw the same sequence.
  rng??=new System.Random(seed+Trip*7919^0x5317);
  // The index advances only on failure, because RemoveAt shifts the next entry into the current
  // slot. Only the first failure's error is kept.
  for(int i=0;i<PendingDiscoveries.Count;){var result=Factory.Reveal(PendingDiscoveries[i],rng);if(result==null){DiscoveryRecoveryError??=Factory.RevealError;i++;}else{Reveals.Add(result);PendingDiscoveries.RemoveAt(i);}}
}
}
}
