using System;
using System.Linq;
using FactoryPrototype.Player;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FactoryPrototype.Tests
{
    /// <summary>Starts the game as the player does and drives it with the player's commands.</summary>
    public abstract class Play : IDisposable
    {
        protected readonly UnityPlayer Player;
        protected PrototypeController Game => Player.Game;
        protected GameSession Session => Game.Session;

        protected Play()
        {
            Engine.Reset();
            Player = new UnityPlayer();
            Player.Frames(5);
        }

        /// <summary>Runs the commands in order and returns what the last one printed.</summary>
        protected string Run(params string[] commands) => commands.Select(Player.Run).ToList().LastOrDefault();

        protected string Screen => Player.ReadScreen();

        /// <summary>Runs the commands, then lets the HUD's ten-a-second text refresh catch up and reads the screen.</summary>
        protected string Look(params string[] commands)
        {
            Run(commands);
            Run("frames 6");
            return Screen;
        }

        public void Dispose() => Engine.Reset();
    }
}
