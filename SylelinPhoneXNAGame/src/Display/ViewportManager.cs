/*
 * Keeps every screen by key, with the active and background screens, the viewport size, scroll and
 * motion values, and handles taps. Screens are added directly, or as a source path that GetScreen
 * deserializes with Serialization.Load the first time it is asked for and then caches. Tap asks
 * the active screen for the control under the point. It raises ControlTap, then follows the
 * control's TargetScreenOnClick to a web page, a marketplace page or another screen. When the
 * control has no target, UnhandledControlTap is raised instead.
 */
using System;
using System.Collections.Generic;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework;
using Sylelin.Phone.XNA.Game.Helpers;

// just a decision about how the viewport can support an arbitrary size...
// In a side-scroll scenario it can have a horizontal Scroll

namespace Sylelin.Phone.XNA.Game.Display
{
    public class ViewportManager
    {
        public const int DEFAULT_SCROLL_SPEED = 5;
        // base resolution (centered on 400, 240)
        public int ViewWidth = 800;
        public int ViewHeight = 480;

        // extended resolution
        public int Width = 2400;
        public int Height = 1440;

        public string ActiveScreenKey = string.Empty;
        public Screen ActiveScreen;
        public Screen BackgroundScreen;

        public Vector2 CenterVector = default(Vector2);
        public Vector2 Position = default(Vector2);
        public Vector2 Scroll = default(Vector2);

        public Vector2 ScrollDirection = default(Vector2);

        public float Speed;
        public float Angle;
        public float DegreeAngle;

        private Dictionary<string, Screen> _Screens = new Dictionary<string, Screen>();
        private Dictionary<string, string> _LazyScreens = new Dictionary<string, string>();

        public event EventHandler ControlTap;
        public event EventHandler UnhandledControlTap;
        public event EventHandler BeforeScreenActivation;

        /// <summary>
        /// Resets the position and scroll direction, and sets Angle to one degree in radians. Speed
        /// is the default of 5 plus the player's SpeedBoost, or just 5 when no player is given.
        /// </summary>
        public void Center(Player player)
        {
            Position.X = 0;
            Position.Y = 0;
            CenterVector.X = 376;
            CenterVector.Y = 216;

            ScrollDirection.X = DEFAULT_SCROLL_SPEED;
            ScrollDirection.Y = 0;

            DegreeAngle = 0;
            Angle = ((float)Math.PI / 180);

            Speed = DEFAULT_SCROLL_SPEED;
            if (player != null)
            {
                Speed += player.SpeedBoost;
            }
        }

        public void AddLazyScreen(string source)
        {
            // The key is the file name after the last backslash with every ".xml" removed. For
            // example, "Screens\\main.xml" gives "main". A path with no backslash is used whole,
            // because LastIndexOf returns -1 and the substring then starts at 0.
            var key = source.Substring(source.LastIndexOf("\\") + 1);
            key = key.Replace(".xml", string.Empty);
            AddLazyScreen(key, source);
        }

        public void AddLazyScreen(string key, string source)
        {
            // Dictionary.Add throws when the key is already present. AddScreen, by contrast,
            // ignores a duplicate.
            _LazyScreens.Add(key, source);

        }

        public bool HasScreen(string key)
        {
            // Counts lazy screens that have not been loaded yet, without loading them.
            return (_Screens.ContainsKey(key) || _LazyScreens.ContainsKey(key));
        }

        public void AddScreen(string key, Screen screen)
        {
            if (_Screens.ContainsKey(key))
            {
                return;
            }
            _Screens.Add(key, screen);
        }

        /// <summary>
        /// Loaded screens are checked first, so a lazy source is deserialized at most once. The
        /// lazy entry stays in its dictionary after loading. Unknown keys return null.
        /// </summary>
        public Screen GetScreen(string key)
        {
            if (!_Screens.ContainsKey(key))
            {
                // see if we have a lazy screen for this
                if (_LazyScreens.ContainsKey(key))
                {
                    _Screens.Add(key, Serialization.Load<Screen>(_LazyScreens[key]));
                }
                else
                {
                    return null;
                }
            }
            return _Screens[key];
        }

        public void ActivateScreen(string screenkey)
        {
            ActivateScreen(screenkey, string.Empty);
        }

        /// <summary>
        /// An unknown key changes nothing. The key and tag are set before BeforeScreenActivation
        /// fires with the new screen as sender, and ActiveScreen still holds the previous screen
        /// while the handlers run.
        /// </summary>
        public void ActivateScreen(string screenkey, string activatorkey)
        {
            var screen = GetScreen(screenkey);
            if (screen != null)
            {
                ActiveScreenKey = screenkey;
                screen.SetTag(activatorkey);
                if (BeforeScreenActivation != null)
                {
                    BeforeScreenActivation.Invoke(screen, null);
                }
                ActiveScreen = screen;
            }
        }

        public void ActivateBackgroundScreen(string screenkey)
        {
            var screen = GetScreen(screenkey);
            if (screen != null)
            {
                BackgroundScreen = screen;
            }
        }

        public Control Tap(Vector2 position, IAssetsManager assetsmanager)
        {
            return Tap(position, assetsmanager, false);
        }

        /// <summary>
        /// suppressfurtherevents returns the hit control without raising events or navigating.
        /// ControlTap always fires before any navigation, and UnhandledControlTap fires only for
        /// controls with no target.
        /// </summary>
        public Control Tap(Vector2 position, IAssetsManager assetsmanager, bool suppressfurtherevents)
        {
            if (ActiveScreen == null)
            {
                return null;
            }

            Control found = ActiveScreen.ControlTapTest(position, assetsmanager);

            if (found == null)
            {
                return null;
            }

            if (suppressfurtherevents)
            {
                return found;
            }

            if (ControlTap != null)
            {
                ControlTap.Invoke(found, null);
            }

            if (!String.IsNullOrEmpty(found.TargetScreenOnClick))
            {
                ActivateContent(found.TargetScreenOnClick, found.Key);
            }
            else if (UnhandledControlTap != null)
            {
                UnhandledControlTap.Invoke(found, null);
            }

            return found;
        }

        private void ActivateContent(string contentsource, string activatorkey)
        {
            // The http and https checks are case-insensitive and match anywhere in the string. Any
            // other value containing a hyphen opens a marketplace page, so a screen key must
            // contain no hyphen to be activated here.
            if (contentsource.ToLower().IndexOf("http://") != -1 || contentsource.ToLower().IndexOf("https://") != -1)
            {
                // Launch the browser task:
                new WebBrowserTask{URL = contentsource}.Show();
                // load external content
                return;
            }

            if (contentsource.IndexOf("-") != -1)
            {
                // open the marketplace details page
                new MarketplaceDetailTask{ContentIdentifier = contentsource}.Show();
                return;
            }

            ActivateScreen(contentsource, activatorkey);
        }

        public bool GoBack()
        {
            // Returns true whenever a parent key is set, even when that key matches no screen and
            // ActivateScreen changes nothing.
            if (ActiveScreen == null || string.IsNullOrEmpty(ActiveScreen.ParentScreenKey))
            {
                return false;
            }
            ActivateScreen(ActiveScreen.ParentScreenKey);
            return true;
        }
    }
}
