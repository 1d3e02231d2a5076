using System;
using System.Reflection;
using DungeonStalker2FREE;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One game per test process, made by the program's own start (MonoGame's audio cannot start
    /// again in a process once a game is disposed). Tests that share it run one after another.
    /// </summary>
    public class GameFixture : IDisposable
    {
        public readonly DungeonStalker2 Game = Program.Start();

        public T Field<T>(string name)
        {
            return (T)typeof(DungeonStalker2).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Game);
        }

        /// <summary>
        /// Runs frames until the condition holds; fails after the given number of frames.
        /// </summary>
        public void RunUntil(Func<bool> condition, int frames = 600)
        {
            for (int i = 0; i < frames; i++)
            {
                if (condition())
                    return;
                Game.RunOneFrame();
            }
            Assert.True(condition(), "condition not reached in " + frames + " frames");
        }

        public void Dispose()
        {
            Game.Dispose();
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
