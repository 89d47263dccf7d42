/*
 * Runs a whole expedition: loading a Launch depot, following the launch through its travel phases,
 * steering the ship with held WASD keys through the mine, hauling salvage to the lander, and
 * returning home with that salvage and an ore discovery. The held set records which keys the test
 * has pressed, so Hold sends a press or release only when the state changes. Steer must let go of
 * every key before it returns. Travel polls single frames until the session stops travelling and
 * records each phase change once.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace FactoryPrototype.Tests
{
    public sealed class ExpeditionTests : Play
    {
        /// <summary>
        /// Keys currently down from Hold. Every press and release goes through Hold so that this
        /// set stays in step with the game's input.
        /// </summary>
        readonly HashSet<string> held = new();

        /// <summary>Places an extractor on the oil well and a Launch depot on its output, selects the
        /// depot and loads the seeded packs and drill upgrade into it from the inventory.</summary>
        void LoadDepot()
        {
            // Seeds the depot, packs and upgrade directly into global storage instead of crafting
            // them.
            Session.Factory.Global.Add(Item.LaunchDepot, 1);
            Session.Factory.Global.Add(Item.Pack, 3);
            Session.Factory.Global.Add(Item.DrillUpgrade, 1);
            // Digit 4 places the extractor on the well, and shortcut 15 places the depot on its
            // output. Q clears the cursor so the next click selects the depot. Each global slot
            // click picks up a stack, and the input slot click drops that stack into the depot.
            Run("key digit4", "world -9 5", "click left", "ui Activate shortcut 15", "world -9.5 7.5", "click left", "key q", "click left",
                "ui Global slot: Pack", "ui Input slot: Pack", "ui Global slot: DrillUpgrade", "ui Input slot: DrillUpgrade");
        }

        /// <summary>Runs frames until the ship has travelled, returning the phases it went through.</summary>
        List<TravelPhase> Travel()
        {
            // The list starts with the current phase, so the result also shows the phase that
            // travel began in.
            var phases = new List<TravelPhase> { Session.Travel };
            // The loop is capped at 900 frames, so travel that never ends fails the caller's
            // assert instead of hanging.
            for (int i = 0; i < 900 && Session.Travelling; i++)
            {
                Run("frames 1");
                // A phase is added only when it changes, so each phase appears once for each run
                // of frames it lasts.
                if (phases[^1] != Session.Travel) phases.Add(Session.Travel);
            }
            Run("frames 2");
            return phases;
        }

        /// <summary>Presses or releases a key if it is not so yet, which runs a frame.</summary>
        bool Hold(string key, bool down)
        {
            // Returns false when no change is needed, which lets Steer tell whether any frame ran.
            if (down == held.Contains(key)) return false;
            if (down) held.Add(key); else held.Remove(key);
            Run((down ? "hold " : "release ") + key);
            return true;
        }

        /// <summary>Flies to a point with held WASD keys, letting go early enough to stop there;
        /// rock in the way is drilled by flying into it.</summary>
        void Steer(float x, float y)
        {
            for (int i = 0; i < 900; i++)
            {
                var e = Session.Expedition;
                // Aims short of the target by a stopping allowance of v·|v|/30, which grows with
                // the square of the speed. For example, moving at (3, 0), the aim falls 0.3 short
                // on x, so D is let go 0.3 earlier.
                var d = new Vector2(x, y) - e.Position - e.Velocity * e.Velocity.magnitude / 30f;
                // The ship has arrived once it is within 0.15 of the target and slower than 0.3.
                if ((new Vector2(x, y) - e.Position).magnitude < .15f && e.Velocity.magnitude < .3f) break;
                // A band of ±0.08 around zero leaves both keys of that axis up. The
                // non-short-circuit | makes all four Hold calls run on every pass. If none of them
                // changed a key, one frame is run so the ship still moves.
                if (!(Hold("d", d.x > .08f) | Hold("a", d.x < -.08f) | Hold("w", d.y > .08f) | Hold("s", d.y < -.08f))) Run("frames 1");
            }
            // Iterates over a copy because Hold removes keys from the set inside the loop.
            foreach (var key in held.ToArray()) Hold(key, false);
        }

        [Fact]
        public void ALoadedDepotLaunchesAndTheShipLandsAtTheMine()
        {
            LoadDepot();
            // Typing 2 into Pack limit caps the launch at 2 of the 3 loaded packs, and No limit
            // restores all 3.
            Run("select Pack limit", "type 2", "key enter");
            Assert.Contains("Launch loadout/Pack limit/Label: 2", Screen);
            Assert.Contains("Launch loadout/Label: Using 2", Screen);
            Run("ui No limit");
            Assert.Contains("Launch loadout/Pack limit/Label: No limit", Screen);
            Assert.Contains("Launch loadout/Label: Using 3", Screen);
            Assert.Contains("Launch loadout/Label: Drill upgrade · equipped", Screen);
            // Launch stays disabled until the extractor has supplied 30 drilling fuel, and 10 s of
            // waiting provides it.
            Assert.Contains("Inspector content/Label: Supply at least 30 drilling fuel.", Screen);
            Assert.Contains("Launch expedition [button, disabled]", Screen);
            Run("wait 10");
            Assert.Contains("Inspector content/Label: Ready to launch", Screen);
            Run("ui Launch expedition");
            Assert.Contains("Launch expedition/Label: Launching…", Screen);
            // A launch goes through exactly these four phases, in this order.
            Assert.Equal(new[] { TravelPhase.Pressed, TravelPhase.Takeoff, TravelPhase.Landing, TravelPhase.Exploring }, Travel());
            var screen = Screen;
            Assert.StartsWith("camera 24.5 29.5 zoom 9", screen);
            Assert.Contains("Expedition HUD/Label: 3.5", screen); // upgraded drill × strength of 3 packs
            Assert.Contains("Lander/Label: 0/20", screen);
            Assert.Equal(3, Session.Expedition.Packs);
            // The tank carries at least the 30 fuel that launching required.
            Assert.True(Session.Expedition.Tank.Amount >= 30);
        }

        [Fact]
        public void AnExpeditionDrillsHaulsAndReturnsSalvageAndADiscovery()
        {
            LoadDepot();
            Run("wait 10", "ui Launch expedition");
            Travel();
            var expedition = Session.Expedition;
            // Salvage lies under the lander in this seed's mine: drill four pieces loose.
            Steer(24.5f, 25.5f); Steer(24.5f, 26.5f); Steer(23.5f, 26.5f);
            // Each Steer leg runs along one axis, so the ship drills straight through the rock and
            // frees the salvage pieces.
            Assert.Equal(4, expedition.Items.Count(i => i.Kind == Terrain.Salvage));
            // Space picks up all four pieces. Q drops one, and holding Q for 100 frames drops the
            // rest.
            Run("key space");
            Assert.Equal(4, expedition.Items.Count(i => i.Carried));
            Run("key q");
            Assert.Equal(3, expedition.Items.Count(i => i.Carried));
            Run("hold q", "frames 100", "release q");
            Assert.Equal(0, expedition.Items.Count(i => i.Carried));
            Run("key space");
            Steer(24.5f, 26.5f); Steer(24.5f, 23.5f); Steer(27.5f, 23.5f);
            Run("key space");
            // Ending at the lander at (24.5, 29.5) and waiting 60 frames loads the carried salvage
            // into it.
            Steer(24.5f, 23.5f); Steer(24.5f, 29.5f); Run("frames 60");
            Assert.Contains("Lander/Label: 6/20", Screen);
            Run("key b");
            // B switches the hauling assist on.
            Assert.Contains("Hauling assist/Label: Active", Screen);
            // Unloading empties the lander and leaves a piece on the ground at (27.5, 29.5).
            Run("ui Unload salvage");
            Assert.Contains("Lander/Label: 0/20", Screen);
            Assert.Contains(expedition.Items, i => i.Position == new Vector2(27.5f, 29.5f));
            // Take the unloaded piece along to the iron find east of the lander.
            Steer(24.5f, 28.5f); Steer(27.5f, 28.5f); Run("key space");
            Steer(33.5f, 28.5f); Steer(33.5f, 27.5f);
            // Records the hit count, then holds D until one more hit lands on the rock east of the
            // ship.
            var hits = expedition.Hits;
            Run("hold d");
            while (expedition.Hits == hits) Run("frames 1");
            Run("release d", "world 34.5 27.5", "click left");
            // Clicking the rock opens its inspection, which shows an iron discovery at integrity
            // 2.5 of 6.
            Assert.Contains("Rock inspection/Label: Iron discovery", Screen);
            Assert.Contains("Rock inspection/Label: Integrity: 2.5/6", Screen);
            // The piece picked up here is carried back to the lander, where it shows as 1/20
            // beside the found discovery.
            Steer(34.5f, 27.5f); Run("key space");
            Steer(33.5f, 27.5f); Steer(33.5f, 28.5f); Steer(24.5f, 28.5f); Steer(24.5f, 29.5f); Run("frames 60");
            Assert.Contains("Lander/Label: 1/20", Screen);
            Assert.Contains("Iron discovery row/Label: 1× Iron discovery found", Screen);
            // Confirming the return starts the trip home, and Travel runs it to the end, after
            // which Expedition is null.
            Run("key e", "ui Confirm return home");
            Travel();
            Assert.Null(Session.Expedition);
            Assert.Contains("Message/Label: Home. Salvage is in the Launch depot output.", Screen);
            // The one piece left in the lander ends up in the depot's output.
            Assert.Equal(1, Session.Factory.Machines.Single(m => m.Kind == Item.LaunchDepot).Output[Item.Salvage]);
            var reveal = Assert.Single(Session.Reveals);
            Assert.False(reveal.Oil);
            // The discovery reveals ore cells at home that are iron rather than oil, and each of
            // them holds iron.
            Assert.All(reveal.OreCells, cell => Assert.True(Session.Factory.Iron[cell] > 0));
            Assert.Contains("Prototype HUD/Iron discovery/Label: Iron discovery", Screen);
        }
    }
}
