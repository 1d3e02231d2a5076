// Stand-in for the phone's touch screen and hardware Back key, which a desktop does not have:
// a game component that turns the left mouse button and the pointer into one touch point of
// TouchPanel, and the Escape key into the Back button of GamePad(PlayerIndex.One), pressed for
// one update as the phone's key is.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace Stubs.Phone
{
    public class PhoneInput : GameComponent
    {
        private const int SDL_JOYSTICK_TYPE_GAMECONTROLLER = 1;
        private const int SDL_CONTROLLER_BUTTON_BACK = 4;
        private const uint X11_BUTTON1_MASK = 1 << 8;

        // TouchPanel's own entry for platform touch events (internal in MonoGame).
        private static readonly MethodInfo AddEvent = typeof(TouchPanel).GetMethod(
            "AddEvent",
            BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
            null,
            new Type[] { typeof(int), typeof(TouchLocationState), typeof(Vector2) },
            null);

        private IntPtr _display;
        private IntPtr _rootWindow;
        private IntPtr _backJoystick;
        private int _touchId;
        private bool _touching;
        private Vector2 _lastPosition;
        private bool _escapeDown;
        private bool _backPressed;

        public PhoneInput(Game game)
            : base(game)
        {
        }

        public override void Initialize()
        {
            // SDL's pointer does not follow a held button under Xvfb, so the pointer is read
            // from X itself when there is a display.
            try
            {
                _display = XOpenDisplay(IntPtr.Zero);
                if (_display != IntPtr.Zero)
                    _rootWindow = XDefaultRootWindow(_display);
            }
            catch (DllNotFoundException)
            {
                _display = IntPtr.Zero;
            }

            // A virtual game controller whose BACK button stands for the phone's Back key.
            int index = SDL_JoystickAttachVirtual(SDL_JOYSTICK_TYPE_GAMECONTROLLER, 6, 15, 0);
            _backJoystick = SDL_JoystickOpen(index);

            base.Initialize();
        }

        public override void Update(GameTime gameTime)
        {
            UpdateBackKey();
            UpdateTouch();
            base.Update(gameTime);
        }

        private void UpdateBackKey()
        {
            if (_backPressed)
            {
                SDL_JoystickSetVirtualButton(_backJoystick, SDL_CONTROLLER_BUTTON_BACK, 0);
                SDL_JoystickUpdate();
                _backPressed = false;
            }

            bool escapeDown = Keyboard.GetState().IsKeyDown(Keys.Escape);
            if (escapeDown && !_escapeDown)
            {
                SDL_JoystickSetVirtualButton(_backJoystick, SDL_CONTROLLER_BUTTON_BACK, 1);
                // Applied at once, so the key is up again at the next update even when several
                // updates run in one frame.
                SDL_JoystickUpdate();
                _backPressed = true;
            }
            _escapeDown = escapeDown;
        }

        private void UpdateTouch()
        {
            Vector2 position;
            bool pressed;
            ReadPointer(out position, out pressed);

            if (pressed && !_touching)
            {
                _touchId++;
                AddEvent.Invoke(null, new object[] { _touchId, TouchLocationState.Pressed, position });
            }
            else if (pressed && position != _lastPosition)
            {
                AddEvent.Invoke(null, new object[] { _touchId, TouchLocationState.Moved, position });
            }
            else if (!pressed && _touching)
            {
                AddEvent.Invoke(null, new object[] { _touchId, TouchLocationState.Released, _lastPosition });
            }

            _touching = pressed;
            _lastPosition = position;
        }

        private void ReadPointer(out Vector2 position, out bool pressed)
        {
            if (_display == IntPtr.Zero)
            {
                MouseState mouse = Mouse.GetState();
                position = new Vector2(mouse.X, mouse.Y);
                pressed = mouse.LeftButton == ButtonState.Pressed;
                return;
            }

            IntPtr root, child;
            int rootX, rootY, windowX, windowY;
            uint mask;
            XQueryPointer(_display, _rootWindow, out root, out child, out rootX, out rootY, out windowX, out windowY, out mask);
            Point origin = Game.Window.ClientBounds.Location;
            position = new Vector2(rootX - origin.X, rootY - origin.Y);
            pressed = (mask & X11_BUTTON1_MASK) != 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (_display != IntPtr.Zero)
            {
                XCloseDisplay(_display);
                _display = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr displayName);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XDefaultRootWindow(IntPtr display);

        [DllImport("libX11.so.6")]
        private static extern int XQueryPointer(IntPtr display, IntPtr window, out IntPtr rootReturn, out IntPtr childReturn,
            out int rootX, out int rootY, out int windowX, out int windowY, out uint mask);

        [DllImport("libSDL2-2.0.so.0")]
        private static extern int SDL_JoystickAttachVirtual(int type, int naxes, int nbuttons, int nhats);

        [DllImport("libSDL2-2.0.so.0")]
        private static extern IntPtr SDL_JoystickOpen(int deviceIndex);

        [DllImport("libSDL2-2.0.so.0")]
        private static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);

        [DllImport("libSDL2-2.0.so.0")]
        private static extern void SDL_JoystickUpdate();
    }
}
