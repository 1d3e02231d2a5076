using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Reflection;
using DungeonStalker2FREE;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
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

        public GameFixture()
        {
            // Each test run starts as a fresh install: no stored options, characters or maps.
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                foreach (string file in new string[] { "options.xml", "slots.xml" })
                    if (store.FileExists(file))
                        store.DeleteFile(file);
                foreach (string folder in store.GetDirectoryNames("*"))
                {
                    int id;
                    if (!int.TryParse(folder, out id))
                        continue;
                    foreach (string file in store.GetFileNames(folder + "/*"))
                        store.DeleteFile(folder + "/" + file);
                    store.DeleteDirectory(folder);
                }
            }
        }

        // The touch entry the phone input stand-in feeds, and the key list SDL's key events fill.
        private static readonly MethodInfo AddTouchEvent = typeof(TouchPanel).GetMethod("AddEvent",
            BindingFlags.Static | BindingFlags.NonPublic, null,
            new Type[] { typeof(int), typeof(TouchLocationState), typeof(Vector2) }, null);
        private static readonly FieldInfo KeysDown = typeof(Keyboard).GetField("_keys", BindingFlags.Static | BindingFlags.NonPublic);
        private int _touchId = 1000;

        // The platform's own event loop, which Game.Run calls before each frame and RunOneFrame
        // does not: without it the game pad (the Back key stand-in) is never seen.
        private static readonly MethodInfo SdlRunLoop = typeof(Game).Assembly
            .GetType("Microsoft.Xna.Framework.SdlGamePlatform").GetMethod("SdlRunLoop", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo Platform = typeof(Game).GetField("Platform", BindingFlags.Instance | BindingFlags.NonPublic);

        private void Step()
        {
            SdlRunLoop.Invoke(Platform.GetValue(Game), null);
            Game.RunOneFrame();
        }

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
                Step();
            }
            Assert.True(condition(), "condition not reached in " + frames + " frames");
        }

        /// <summary>
        /// Runs the start until the title screen shows, or goes back to it through the game's
        /// own GoHome (what the pause menu's main button does), so a test can begin there.
        /// </summary>
        public void ToTitle()
        {
            RunUntil(() => Field<object>("_gameState").ToString() != "Splash");
            FieldInfo state = typeof(DungeonStalker2).GetField("_gameState", BindingFlags.Instance | BindingFlags.NonPublic);
            if (state.GetValue(Game).ToString() != "Titles" || Field<Sylelin.Phone.XNA.Game.Display.ViewportManager>("_viewPortManager").ActiveScreenKey != "home")
            {
                typeof(DungeonStalker2).GetMethod("GoHome", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Game, null);
                state.SetValue(Game, Enum.Parse(state.FieldType, "Titles"));
            }
            Frames(2);
        }

        /// <summary>
        /// From the title screen: Play, the new-game row, the name typed, a portrait, Start; runs
        /// until the first story message or play.
        /// </summary>
        public void NewCharacter(string name)
        {
            ToTitle();
            var screens = Field<Sylelin.Phone.XNA.Game.Display.ViewportManager>("_viewPortManager");
            for (int i = 0; i < 20 && screens.ActiveScreenKey != "select_slot"; i++)
                Tap(105, 204);
            Tap(200, 100);
            RunUntil(() => screens.ActiveScreenKey == "new_character");
            Console.SetIn(new System.IO.StringReader(name + "\n"));
            Tap(300, 85);
            RunUntil(() => screens.ActiveScreen.GetControlText("NICKNAME") == name);
            Tap(100, 130);
            Tap(548, 413);
            RunUntil(() => Field<object>("_gameState").ToString() is "Playing" or "InteractingMessage", 3000);
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                Step();
        }

        /// <summary>
        /// A finger pressed at one point, moved through the others and lifted at the last.
        /// </summary>
        public void Touch(params Vector2[] points)
        {
            // Like a player, wait until the screen has faded in: taps are ignored until then.
            Sylelin.Phone.XNA.Game.Display.ViewportManager screens = Field<Sylelin.Phone.XNA.Game.Display.ViewportManager>("_viewPortManager");
            for (int i = 0; i < 60 && screens.ActiveScreen != null && screens.ActiveScreen.Carousel != Sylelin.Phone.XNA.Game.Display.CarouselStatus.Done; i++)
                Step();
            _touchId++;
            AddTouchEvent.Invoke(null, new object[] { _touchId, TouchLocationState.Pressed, points[0] });
            Frames(2);
            for (int i = 1; i < points.Length; i++)
            {
                AddTouchEvent.Invoke(null, new object[] { _touchId, TouchLocationState.Moved, points[i] });
                Frames(2);
            }
            AddTouchEvent.Invoke(null, new object[] { _touchId, TouchLocationState.Released, points[points.Length - 1] });
            Frames(2);
        }

        public void Tap(float x, float y)
        {
            Touch(new Vector2(x, y));
        }

        /// <summary>
        /// A key held for the given frames; Escape is the phone's Back key through the stand-in.
        /// </summary>
        public void Key(Keys key, int frames = 2)
        {
            List<Keys> keys = (List<Keys>)KeysDown.GetValue(null);
            keys.Add(key);
            Frames(frames);
            keys.Remove(key);
            Frames(2);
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
