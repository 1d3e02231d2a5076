// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices.Guide (the phone's on-screen keyboard
// and the marketplace): the keyboard reads one line from standard input on a background thread;
// the marketplace prints what it would open.
using System;
using System.Threading;

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        private static KeyboardInputResult _pending;

        /// <summary>
        /// Like the phone's keyboard, only one request can be open at a time; a second one throws
        /// InvalidOperationException until the first is answered.
        /// </summary>
        public static IAsyncResult BeginShowKeyboardInput(PlayerIndex player, string title, string description, string defaultText, AsyncCallback callback, object state)
        {
            KeyboardInputResult result = new KeyboardInputResult(state);
            if (Interlocked.CompareExchange(ref _pending, result, null) != null)
                throw new InvalidOperationException("The keyboard is already showing.");

            Console.WriteLine(title + ": " + description);
            Thread reader = new Thread(() =>
            {
                result.Text = Console.ReadLine();
                _pending = null;
                result.Complete();
                if (callback != null)
                    callback(result);
            });
            reader.IsBackground = true;
            reader.Start();
            return result;
        }

        /// <summary>
        /// Returns the line typed, or null when standard input is closed (the phone's Cancel).
        /// </summary>
        public static string EndShowKeyboardInput(IAsyncResult result)
        {
            KeyboardInputResult keyboard = (KeyboardInputResult)result;
            keyboard.AsyncWaitHandle.WaitOne();
            return keyboard.Text;
        }

        public static void ShowMarketplace(PlayerIndex player)
        {
            Console.WriteLine("Guide: would open the marketplace page of this game");
        }

        private class KeyboardInputResult : IAsyncResult
        {
            private readonly ManualResetEvent _done = new ManualResetEvent(false);

            public KeyboardInputResult(object state)
            {
                AsyncState = state;
            }

            public string Text;

            public object AsyncState { get; private set; }

            public WaitHandle AsyncWaitHandle
            {
                get { return _done; }
            }

            public bool CompletedSynchronously
            {
                get { return false; }
            }

            public bool IsCompleted { get; private set; }

            public void Complete()
            {
                IsCompleted = true;
                _done.Set();
            }
        }
    }
}
