/*
 * Starts the game the way the player does and checks what is on screen. The first fact checks the
 * factory HUD and its shortcut buttons. The second copies the whole build output to a temporary
 * folder and changes one configuration file there. It then runs the player as a separate dotnet
 * process, sends it commands on standard input and checks that only the error canvas is shown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace FactoryPrototype.Tests
{
    public sealed class StartTests : Play
    {
        [Fact]
        public void StartingShowsTheFactoryHud()
        {
            Assert.NotNull(Session);
            Assert.Matches(@"Status bar/Label: FACTORY +/ +Power \d+/\d+ kW", Screen);
            // Exactly 16 screen lines are shortcut buttons.
            Assert.Equal(16, Screen.Split('\n').Count(l => l.EndsWith("[button]") && l.Contains("/Activate shortcut ")));
        }

        [Fact]
        public void AnInvalidConfigurationFileShowsTheErrorCanvasAndNoSession()
        {
            var copy = Path.Combine(Path.GetTempPath(), "factory-start-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(copy, Path.GetRelativePath(AppContext.BaseDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            var power = Path.Combine(copy, "StreamingAssets", "Gameplay", "power.json");
            // The version bump from 6 to 7 is the only change; if the text is not found, the copy
            // is unchanged and the error assertion fails.
            File.WriteAllText(power, File.ReadAllText(power).Replace("\"version\": 6", "\"version\": 7"));
            var start = new ProcessStartInfo("dotnet", "Player.dll") { WorkingDirectory = copy, RedirectStandardInput = true, RedirectStandardOutput = true };
            using var player = Process.Start(start);
            player.StandardInput.Write("frames 5\nscreen\nquit\n");
            // Closing input ends the command script after quit.
            player.StandardInput.Close();
            var screen = player.StandardOutput.ReadToEnd();
            player.WaitForExit();
            // The copy is deleted before the asserts, so a failed assert still leaves no folder
            // behind.
            Directory.Delete(copy, true);
            Assert.Contains("Configuration error/Error panel/Configuration diagnostic: Cannot start gameplay |  | power.json:version — expected", screen);
            Assert.DoesNotContain("Prototype HUD", screen);
            Assert.DoesNotContain("camera", screen);
        }
    }
}
