/*
 * Checks the pause menu, the guide overlay and the camera controls through a UnityPlayer. The
 * first test saves PlayerPrefs.json next to the test binaries and restores or deletes it in
 * finally, so the UI scale it changes does not carry over to later runs. Engine.Reset and a
 * relaunched player show that the scale persisted. Later steps check that Restart replaces the
 * session and that Exit stops the game and requests quit.
 */
using System.IO;
using System.Text.RegularExpressions;
using FactoryPrototype.Player;
using UnityEngine;
using Xunit;

namespace FactoryPrototype.Tests
{
    public sealed class MenuTests : Play
    {
        [Fact]
        public void ThePauseMenuResumesKeepsTheScaleRestartsAndExits()
        {
            var prefs = Path.Combine(System.AppContext.BaseDirectory, "PlayerPrefs.json");
            // null means no prefs file existed, so finally deletes the one this test writes.
            string saved = File.Exists(prefs) ? File.ReadAllText(prefs) : null;
            try
            {
                Run("key escape");
                Assert.True(Session.Paused);
                Assert.Contains("Overlay/Dialog/Label: PAUSE", Screen);
                Run("ui Resume");
                Assert.False(Session.Paused);
                Assert.DoesNotContain("Overlay", Screen);

                // The pause key also opens the menu. One press on UI scale raises the scale into
                // the range 101–125%.
                Run("key pause", "ui Options", "ui UI scale");
                int percent = int.Parse(Regex.Match(Screen, @"Label: UI scale  (\d+)%").Groups[1].Value);
                Assert.InRange(percent, 101, 125);
                Run("ui Back");
                Assert.Contains("Overlay/Dialog/Label: PAUSE", Screen);
                // A reset engine and a fresh player can only show this percentage if it was read
                // back from the saved prefs.
                Engine.Reset();
                var relaunched = new UnityPlayer();
                relaunched.Frames(5);
                relaunched.Run("key escape");
                relaunched.Run("ui Options");
                Assert.Contains($"Label: UI scale  {percent}%", relaunched.ReadScreen());
            }
            finally
            {
                if (saved == null) File.Delete(prefs);
                else File.WriteAllText(prefs, saved);
                // Resets again so the player built below starts from a clean engine.
                Engine.Reset();
            }

            var player = new UnityPlayer();
            player.Frames(5);
            var first = player.Game.Session;
            player.Run("hold d");
            player.Run("wait 0.5");
            player.Run("release d");
            // Panning with D moves the camera away from the starting view.
            Assert.DoesNotContain("camera -1 2 zoom 12", player.ReadScreen());
            foreach (var command in new[] { "key escape", "ui Restart", "ui Restart session — discard progress" }) player.Run(command);
            Assert.NotSame(first, player.Game.Session);
            Assert.False(player.Game.Session.Paused);
            // Restart gives a new, unpaused Session and puts the camera back at (-1, 2), zoom 12.
            Assert.StartsWith("camera -1 2 zoom 12", player.ReadScreen());

            foreach (var command in new[] { "key escape", "ui Exit", "ui Exit and discard session" }) player.Run(command);
            var ended = player.ReadScreen();
            Assert.Contains("Overlay/Dialog/Choices/Label: Game stopped.", ended);
            // Once exited, the overlay offers no buttons.
            Assert.DoesNotContain("[button", ended.Substring(ended.IndexOf("Overlay")));
            Assert.True(Engine.QuitRequested);
        }

        [Fact]
        public void TheGuideAndTheCameraControlsWork()
        {
            // H opens the guide, and each topic shows its page title.
            Run("key h");
            Assert.Contains("Overlay/Dialog/Label: GUIDE", Screen);
            foreach (var (topic, page) in new[] { ("Factory controls", "FACTORY CONTROLS"), ("Inventory / crafting", "INVENTORY AND CRAFTING"),
                ("Choices/Expedition", "EXPEDITION"), ("Ship actions", "SHIP ACTIONS"), ("Session", "SESSION"),
                ("Transport / fluids", "TRANSPORT AND FLUIDS"), ("Next trip", "BUILD THE NEXT TRIP") })
                Assert.Contains("Choices/Label: " + page + " | ", Run("ui " + topic, "screen"));
            // A location entry moves the camera to the starter oil at (-9, 5) and closes the
            // overlay.
            Assert.StartsWith("camera -9 5 zoom 12", Run("ui Factory locations", "ui Starter oil", "screen"));
            Assert.DoesNotContain("Overlay", Screen);

            // Home centres the camera on the hub. The hub starts at (0, 0), and after it is placed
            // at (1, 1), Home goes there.
            Assert.StartsWith("camera 0 0 zoom 12", Run("key home", "screen"));
            Run("key e", "ui Global slot: Hub", "world 2 2", "click left", "key escape", "hold w", "wait 0.5", "release w");
            Assert.StartsWith("camera 0 6.2 zoom 12", Screen);
            Run("key home");
            Assert.Equal(new Vector2(1, 1), (Vector2)Game.ViewCamera.transform.position);
            Assert.Equal(new Vector2Int(1, 1), Session.Factory.HubPosition);
            // One scroll notch at the screen centre zooms from 12 to 10.2 (×0.85). A middle drag
            // of (200, 50) pixels pans the camera to (-3.53, -0.13).
            Assert.StartsWith("camera 1 1 zoom 10.2", Run("mouse 800 450", "scroll 1", "screen"));
            Assert.StartsWith("camera -3.53 -0.13 zoom 10.2", Run("down middle", "mouse 900 450", "mouse 1000 500", "up middle", "screen"));

            // Left Alt toggles the output display, and a second press turns it back on.
            Run("key leftAlt");
            Assert.False(Game.ShowOutputs);
            Run("key leftAlt");
            Assert.True(Game.ShowOutputs);

            // Places a belt and drops a plate onto it, so hovering the belt lists its contents.
            Run("key e", "ui Global slot: Belt", "world 0.5 4.5", "click left", "key q", "ui Global slot: Plate", "world 0.5 4.5", "click left", "key escape");
            var hover = Run("world 0.5 4.5", "frames 2", "screen");
            Assert.Contains("Belt hover/Label: Belt", hover);
            Assert.Matches(@"Belt hover/Belt contents/Label: Iron plate\n.*Belt hover/Belt contents/Label: \d+\n", hover);
        }
    }
}
