/*
 * Draws one screen element and tracks its input and inventory-slot state. An element can be a
 * texture, a line or box of text, a progress bar, an inventory slot, or a virtual element that
 * never renders. Draw runs every frame and changes the control's own state as it goes: it can
 * reset Alpha, fade Tint back toward white, advance Angle and animation frames, and write back a
 * centered Position once. TapTest and the drag methods handle input. The drag methods rely on a
 * saved position and depth, so StartDrag must come before UpdateDrag, WasMoved and StopDrag. The
 * slot methods swap an item icon into Frames[0] and keep the slot's own frame so it can be
 * restored.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using Sylelin.Phone.XNA.Game.RPG;

namespace Sylelin.Phone.XNA.Game.Display
{
    public partial class Control
    {
        public const float SHADOW_ALPHA = 0.7f;
        private float _maxValue;
        private float _Value;
        /// <summary>
        /// Index into Frames of the frame being shown. DrawTexture advances and wraps it, and the
        /// progress bar, slot and drag code read it.
        /// </summary>
        private int FrameIndex;
        // delay counter to compare againt the animation delay
        private int LocalDelay;
        /// <summary>
        /// Set between StartDrag and StopDrag. While it is set, TapTest reports no hit, so a
        /// dragged control cannot be tapped.
        /// </summary>
        private bool _imDragged;
        private Color _Tint = Color.White;
        private string _Text = string.Empty;
        /// <summary>
        /// Item count, slot totals and _previousFrame are filled by SetSlot or SetShadowSlot and
        /// cleared by SetEmptySlot. Only the InventorySlot branch of Draw reads the counts.
        /// </summary>
        private int _itemsCount;
        private int _totalSlots;
        private int _usedSlots;
        /// <summary>
        /// Position and Depth saved by StartDrag. StopDrag restores them and WasMoved compares
        /// against them. Before the first StartDrag they hold zero and 1.
        /// </summary>
        private Vector2 _dragOriginalPosition = Vector2.Zero;
        private float _dragOriginalDepth = 1f;
        /// <summary>
        /// The slot's own frame while an item icon sits in Frames[0]. Empty means no icon is shown.
        /// </summary>
        private string _previousFrame = string.Empty;

        /// <summary>
        /// DO NOT REMOVE. This empty constructor is needed to serialize the class.
        /// </summary>
        public Control()
        {
            Tint = Color.White;
            Alpha = 1.0f;
            Scale = 1;
            Center = new Vector2(0, 0);
            Angle = 0;
            Key = string.Empty;
            Frames = new string[1];
            Text = string.Empty;
            Visible = true;
            Enabled = true;
        }

        public bool DropShadow { get; set; }
        public bool AutoFadeToStandardTint { get; set; }
        public bool AutoFixPosition { get; set; }
        public bool Fixed { get; set; }
        public string OverlayTexture { get; set; }
        public bool AllowDrag { get; set; }
        public bool AllowDrop { get; set; }
        public string TargetScreenOnClick { get; set; }
        public float Depth { get; set; }
        public string AssetFolder { get; set; }
        public bool DelayLoad { get; set; }
        public bool HorizontalAutocenter { get; set; }
        public bool Visible { get; set; }
        public bool Enabled { get; set; }
        public ControlDrawType ControlType { get; set; }
        public string Key { get; set; }
        public float Angle { get; set; }
        public float AngleSpeed { get; set; }
        public Vector2 Center { get; set; }
        public float Scale { get; set; }
        public float Alpha { get; set; }

        public Color Tint
        {
            get { return _Tint; }
            set { _Tint = value; }
        }

        public Vector2 Position { get; set; }

        public string[] Frames { get; set; }
        public int FramesDelay { get; set; }
        public bool ToRectangle { get; set; }
        public Rectangle TargetRectangle { get; set; }
        public Rectangle TapActiveRectangle { get; set; }
        public Rectangle? SourceRectangle { get; set; }
        public bool Rotated { get; set; }
        public Screen Owner { get; set; }

        public string Text
        {
            get { return _Text; }
            // With HorizontalAutocenter set, new text sets Position.X to -1. That value marks the
            // control for recentering, so the next Draw measures the new text and centers it.
            set
            {
                _Text = value;
                if (HorizontalAutocenter)
                {
                    Position = new Vector2(-1, Position.Y);
                }
            }
        }

        public Rectangle ActiveRect { get; set; }
        public bool DisableTapTest { get; set; }


        public bool IsCheckBox
        {
            // Tells check boxes apart by the name of their first frame: any name containing
            // "check_box" counts, and only the exact name "checked_check_box" counts as checked.
            get { return (Frames[0].IndexOf("check_box") != -1); }
        }

        public bool IsChecked
        {
            get { return Frames[0] == "checked_check_box"; }
        }

        public float Value
        {
            get { return _Value; }
            // Setting Value above the maximum raises the maximum, and setting MaxValue below Value
            // lowers Value. Together they keep Value no greater than MaxValue, so the progress bar
            // ratio never goes above 1.
            set
            {
                if (value > _maxValue)
                {
                    _maxValue = value;
                }
                _Value = value;
            }
        }

        public float MaxValue
        {
            get { return _maxValue; }
            set
            {
                if (value < _Value)
                {
                    _Value = value;
                }
                _maxValue = value;
            }
        }

        /// <summary>
        /// Renders the control for one frame. The colour is Tint multiplied by Alpha, the caller's
        /// globalalpha and a local factor that is 0.3 when the control is disabled. Unless the
        /// control is Fixed, shiftvector moves where it is drawn, but Position itself does not
        /// change.
        /// </summary>
        public void Draw(SpriteBatch batch, IAssetsManager manager, float globalalpha, Vector2 shiftvector, bool autoverticalfade, Screen parent)
        {
            if (!Visible || ControlType == ControlDrawType.Virtual)
            {
                return;
            }
            float localalpha = 1f;
            if (!Enabled)
            {
                localalpha = 0.3f;
            }

            // Auto fade ties Alpha to the shifted vertical position: (Y - 130 + shift.Y) / 100,
            // clamped to 0..1. For example, Y=200 with shift.Y=-20 gives 50/100, so Alpha is 0.5.
            // When no fade applies and the parent screen is scrolling, Alpha is reset to 1. The
            // parent is only read in that else branch.
            if (autoverticalfade && shiftvector.Y != 0 && !Fixed)
            {
                float tmp = (Position.Y - 130 + shiftvector.Y) / 100;
                if (tmp < 0)
                {
                    tmp = 0f;
                }
                else if (tmp > 1)
                {
                    tmp = 1f;
                }
                Alpha = tmp;
            }
            else if (parent.Scrolling != ScrollMode.None)
            {
                Alpha = 1;
            }

            // Each Draw moves every channel 4 closer to 255 and snaps it to 255 once it reaches
            // 250. A red value of 100 reaches 252 after 38 draws and becomes 255 on the 39th.
            if (AutoFadeToStandardTint)
            {
                if (_Tint.R < 250)
                {
                    _Tint.R += 4;
                }
                else
                {
                    _Tint.R = 255;
                }
                if (_Tint.G < 250)
                {
                    _Tint.G += 4;
                }
                else
                {
                    _Tint.G = 255;
                }
                if (_Tint.B < 250)
                {
                    _Tint.B += 4;
                }
                else
                {
                    _Tint.B = 255;
                }
            }

            // Spins the control by AngleSpeed radians each frame and wraps Angle back into about
            // 0..2π, with 6.28 used as the full turn.
            if (AngleSpeed != 0)
            {
                Angle += AngleSpeed;
                if (Angle > 6.28)
                {
                    Angle -= 6.28f;
                }
                else if (Angle < 0)
                {
                    Angle = 6.28f + Angle;
                }
            }

            // draw on resolution and with offset
            Vector2 pos = Position;
            // X = -1 marks a text control for centering in an 800-pixel width using its scaled
            // text width. The result is stored in Position, so later frames skip the measurement.
            // For example, text 200 wide at Scale 1 lands at X=300.
            if (Position.X == -1 && HorizontalAutocenter && ControlType == ControlDrawType.Text)
            {
                Vector2 tmpsize = manager.Fonts[Frames[0]].MeasureString(Text);
                pos = new Vector2((800 - tmpsize.X * Scale) / 2, Position.Y);
                // we autocenter just once
                Position = pos;
            }
            else if (AutoFixPosition)
            {
                Vector2 tmpsize = manager.Fonts[Frames[0]].MeasureString(Text);
                pos = new Vector2(Position.X - tmpsize.X * Scale / 2, Position.Y);
            }

            if (!Fixed)
            {
                pos += shiftvector;
            }

            switch (ControlType)
            {
                case ControlDrawType.ProgressBar:

                    // draws a progress bar rectangle with percentage given by the
                    // value property with respect to the maxvalue property
                    // only supports one texture per bar
                    if (_maxValue != 0 && _Value != 0)
                    {
                        if (!manager.Textures.ContainsKey(Frames[FrameIndex]))
                        {
                            manager.LoadNow(AssetFolder, Frames[FrameIndex]);
                        }

                        float proport = _Value / _maxValue;
                        proport = manager.Textures[Frames[0]].Width * proport;

                        Rectangle tmprect = new Rectangle((int)Position.X, (int)Position.Y, (int)proport, manager.Textures[Frames[0]].Height);
                        batch.Draw(manager.Textures[Frames[FrameIndex]], tmprect, null, Tint * Alpha * globalalpha * localalpha, Angle, Center, SpriteEffects.None, Depth);

                        if (DropShadow)
                        {
                            Rectangle tmpshadow = new Rectangle(tmprect.X + 3, tmprect.Y + 3, tmprect.Width, tmprect.Height);
                            // The shadow is offset 3 pixels and uses a layer depth just under the
                            // bar's own Depth, so the two layers keep a fixed sort order.
                            batch.Draw(manager.Textures[Frames[FrameIndex]], tmpshadow, null, Color.Black * 0.5f * globalalpha * localalpha, Angle, Center, SpriteEffects.None, Depth - 0.001f);
                        }
                    }
                    break;

                case ControlDrawType.Text:
                    // Word wraps Text into TargetRectangle.Width. Only the rectangle's width is
                    // used; lines start at pos and move down by the measured line height.
                    if (ToRectangle)
                    {
                        float width = TargetRectangle.Width;
                        string tmptext = Text;
                        int lastindex = 0;
                        int lastvalidspace = 0;

                        while (tmptext.Length > 0)
                        {
                            // Grows the line one character at a time until its scaled width passes
                            // the target width, noting where the last space was. If the whole
                            // remaining text fits, lastindex stops on its last character and the
                            // loop ends after drawing it.
                            string picked = tmptext.Substring(lastindex, 1);
                            Vector2 pickedsize = manager.Fonts[Frames[0]].MeasureString(picked);

                            while (pickedsize.X * Scale <= width)
                            {
                                lastindex += 1;
                                if (lastindex == tmptext.Length)
                                {
                                    lastindex -= 1;
                                    break;
                                }

                                picked += tmptext.Substring(lastindex, 1);
                                if (tmptext[lastindex] == ' ')
                                {
                                    lastvalidspace = lastindex;
                                }
                                pickedsize = manager.Fonts[Frames[0]].MeasureString(picked);
                            }

                            // On overflow, the line is cut back to the last space seen. For
                            // example, "hello world" where "hello wo" is too wide draws "hello",
                            // and the rest continues from "world". When the line has no space, it
                            // keeps the character that overflowed.
                            if (lastvalidspace != 0 && pickedsize.X * Scale > width)
                            {
                                lastindex = lastvalidspace;
                                picked = tmptext.Substring(0, lastindex);
                            }

                            batch.DrawString(manager.Fonts[Frames[0]], picked, pos, Tint * Alpha * globalalpha * localalpha, Angle, Center, Scale, SpriteEffects.None, Depth);
                            if (DropShadow && Alpha != 0)
                            {
                                Vector2 shadowpos = new Vector2(pos.X + (2 * Scale), pos.Y + (2 * Scale));
                                batch.DrawString(manager.Fonts[Frames[0]], picked, shadowpos, Color.Black * SHADOW_ALPHA * Alpha * globalalpha * localalpha, Angle, Center, Scale, SpriteEffects.None, Depth - 0.001f);
                            }
                            pos = new Vector2(pos.X, pos.Y + (pickedsize.Y * Scale));
                            // The next line starts after lastindex, with leading and trailing
                            // spaces trimmed. The outer loop ends once nothing is left.
                            tmptext = tmptext.Substring(lastindex + 1).Trim();
                            lastindex = 0;
                            lastvalidspace = 0;
                        }
                    }
                    else
                    {
                        batch.DrawString(manager.Fonts[Frames[0]], Text, pos, Tint * Alpha * globalalpha * localalpha, Angle, Center, Scale, SpriteEffects.None, Depth);
                        if (DropShadow && Alpha != 0)
                        {
                            Vector2 shadowpos = new Vector2(pos.X + (2 * Scale), pos.Y + (2 * Scale));
                            batch.DrawString(manager.Fonts[Frames[0]], Text, shadowpos, Color.Black * SHADOW_ALPHA * Alpha * globalalpha * localalpha, Angle, Center, Scale, SpriteEffects.None, Depth - 0.001f);
                        }
                    }
                    break;

                case ControlDrawType.InventorySlot:
                    DrawTexture(manager, batch, pos, localalpha, globalalpha, Angle);
                    // draw the remaininig size
                    if (_totalSlots != 0)
                    {
                        // Slot markers start 12 pixels inside the bottom-right corner of the
                        // current frame and step 10 pixels left each. The first _usedSlots
                        // markers, which are the rightmost, are drawn as used. For example, 3
                        // slots with 1 used give a used marker at the corner and two unused
                        // markers to its left.
                        float totalsizex = pos.X + manager.Textures[Frames[FrameIndex]].Width - 12;
                        float totalsizey = pos.Y + manager.Textures[Frames[FrameIndex]].Height - 12;
                        for (int i = 0; i < _totalSlots; i++)
                        {
                            if (i < _usedSlots)
                            {
                                batch.Draw(manager.Textures["used_slot"], new Vector2(totalsizex, totalsizey), null, Tint * Alpha * globalalpha * localalpha, 0, Center, Scale, SpriteEffects.None, Depth + 0.01f);
                            }
                            else
                            {
                                batch.Draw(manager.Textures["unused_slot"], new Vector2(totalsizex, totalsizey), null, Tint * Alpha * globalalpha * localalpha, 0, Center, Scale, SpriteEffects.None, Depth + 0.01f);
                            }
                            totalsizex -= 10;
                        }
                    }

                    // draw the remaining number of items
                    if (_itemsCount > 1)
                    {
                        // draw a background first
                        float startx = pos.X + manager.Textures[Frames[FrameIndex]].Width - (12 * _itemsCount.ToString().Length);
                        float starty = pos.Y + 3;
                        batch.DrawString(manager.Fonts["gamefonts"], _itemsCount.ToString(), new Vector2(startx + 2, starty + 2), Color.Black * Alpha * globalalpha * localalpha, Angle, Center, 0.5f, SpriteEffects.None, Depth + 0.01f);
                        batch.DrawString(manager.Fonts["gamefonts"], _itemsCount.ToString(), new Vector2(startx, starty), Color.White * Alpha * globalalpha * localalpha, Angle, Center, 0.5f, SpriteEffects.None, Depth + 0.02f);
                    }

                    break;

                case ControlDrawType.Texture:
                    DrawTexture(manager, batch, pos, localalpha, globalalpha, Angle);
                    break;

                case ControlDrawType.Virtual:
                    // do nothing
                    break;

            }
        }

        /// <summary>
        /// Advances the frame animation, loads the current frame if the asset manager has not
        /// cached it, and draws it. LocalDelay counts calls, and the frame changes once it goes
        /// past FramesDelay. A FramesDelay of 0 changes frames every call, and 2 changes them every
        /// third call.
        /// </summary>
        private void DrawTexture(IAssetsManager manager, SpriteBatch batch, Vector2 position, float localalpha, float globalalpha, float angle)
        {
            if (Frames.Length != 0)
            {
                LocalDelay += 1;
                if (LocalDelay > FramesDelay)
                {
                    LocalDelay = 0;
                    FrameIndex += 1;
                    if (FrameIndex >= Frames.Length)
                    {
                        FrameIndex = 0;
                    }
                }

                if (!manager.Textures.ContainsKey(Frames[FrameIndex]))
                {
                    manager.LoadNow(AssetFolder, Frames[FrameIndex]);
                }
            }

            // Texture centering uses the unscaled width of the first frame and writes the result
            // to Position. The draw in progress still uses the position it was given, so the
            // centered X takes effect from the next Draw.
            if (Position.X == -1 && HorizontalAutocenter)
            {
                Position = new Vector2((800 - manager.Textures[Frames[0]].Width) / 2, Position.Y);
            }

            // ToRectangle stretches the frame into TargetRectangle and ignores both the position
            // and Scale. The shadow and overlay below still use the point position.
            if (ToRectangle)
            {
                batch.Draw(manager.Textures[Frames[FrameIndex]], TargetRectangle, null, Tint * Alpha * globalalpha * localalpha, angle, Center, SpriteEffects.None, Depth);
            }
            else
            {
                batch.Draw(manager.Textures[Frames[FrameIndex]], position, null, Tint * Alpha * globalalpha * localalpha, angle, Center, Scale, SpriteEffects.None, Depth);
            }

            if (DropShadow)
            {
                Vector2 shadowpos = new Vector2(position.X + 3, position.Y + 3);
                batch.Draw(manager.Textures[Frames[FrameIndex]], shadowpos, null, Color.Black * SHADOW_ALPHA * Alpha * globalalpha * localalpha, angle, Center, Scale, SpriteEffects.None, Depth - 0.001f);
            }

            // The overlay is loaded on demand from the same AssetFolder and drawn over the frame
            // at the same origin, with a layer depth just above the control's.
            if (!string.IsNullOrEmpty(OverlayTexture))
            {
                if (!manager.Textures.ContainsKey(OverlayTexture))
                {
                    manager.LoadNow(AssetFolder, OverlayTexture);
                }
                // always draw overlay texture at the corner
                batch.Draw(manager.Textures[OverlayTexture], position, null, Tint * Alpha * globalalpha * localalpha, angle, Center, Scale, SpriteEffects.None, Depth + 0.001f);
            }
        }

        public bool TapTest(Vector2 position, IAssetsManager manager)
        {
            return TapTest(position, 0f, manager);
        }

        /// <summary>
        /// Hidden, disabled, tap-disabled and dragged controls never report a hit. Without a
        /// TapActiveRectangle, the hit box starts at Position and has the scaled size of the
        /// measured text or of the first frame's texture, widened on every side by tolerance.
        /// Position is used without any screen shift.
        /// </summary>
        public bool TapTest(Vector2 position, float tolerance, IAssetsManager manager)
        {
            if (!Visible || !Enabled || DisableTapTest || _imDragged)
            {
                return false;
            }

            Vector2 squaresize = new Vector2();
            float width;
            float height;
            var tapzone = TapActiveRectangle;
            if (tapzone.IsEmpty)
            {
                if (ControlType == ControlDrawType.Text)
                {
                    // we are free to use the font cache here
                    if (!manager.Fonts.ContainsKey(Frames[0]))
                    {
                        // Returns no hit instead of loading the font or texture, so a control
                        // whose asset is not cached yet cannot be tapped.
                        return false;
                    }
                    squaresize = manager.Fonts[Frames[0]].MeasureString(Text);
                }
                else if (ControlType == ControlDrawType.Texture || ControlType == ControlDrawType.InventorySlot)
                {
                    if (!manager.Textures.ContainsKey(Frames[0]))
                    {
                        return false;
                    }
                    squaresize = new Vector2(manager.Textures[Frames[0]].Width, manager.Textures[Frames[0]].Height);
                }
                // For other control types the size stays zero, so only a point within tolerance of
                // Position counts as a hit.
                width = squaresize.X * Scale;
                height = squaresize.Y * Scale;

                return Position.X - tolerance <= position.X &&
                       Position.Y - tolerance <= position.Y &&
                       (Position.X + width + tolerance) >= position.X &&
                       (Position.Y + height + tolerance) >= position.Y;
            }

            // An explicit tap rectangle is tested as it stands, edges included, with no tolerance
            // and no Scale.
            return TapActiveRectangle.X <= position.X &&
                       TapActiveRectangle.Y <= position.Y &&
                       TapActiveRectangle.Right >= position.X &&
                       TapActiveRectangle.Bottom >= position.Y;
        }


        /// <summary>
        /// Marks the control for centering. Draw replaces the -1 with a centered X on its next
        /// call.
        /// </summary>
        public void ReCenter()
        {
            Position = new Vector2(-1, Position.Y);
            HorizontalAutocenter = true;
        }

        public bool WasMoved()
        {
            // Compares against the position saved by StartDrag. StopDrag restores that position,
            // so this must be asked before StopDrag to learn whether the control moved.
            return _dragOriginalPosition != Position;
        }

        public void StartDrag()
        {
            _dragOriginalPosition = Position;
            _dragOriginalDepth = Depth;
            _imDragged = true;
        }

        /// <summary>
        /// Puts the control back where the drag started and restores its depth, whatever point is
        /// passed. Any move therefore has to be acted on by the caller before this call.
        /// </summary>
        public void StopDrag(Vector2 point)
        {
            Position = _dragOriginalPosition;
            Depth = _dragOriginalDepth;
            _imDragged = false;
        }

        public void UpdateDrag(Vector2 point, IAssetsManager manager)
        {
            float shiftx = 0f;
            float shifty = 0f;

            // Texture and slot controls are placed up and to the left of the touch point by the
            // current frame's size, so the point is at their bottom-right corner. Text controls
            // are placed with their top-left corner at the point.
            if (ControlType == ControlDrawType.Texture || ControlType == ControlDrawType.InventorySlot)
            {
                shiftx -= manager.Textures[Frames[FrameIndex]].Width;
                shifty -= manager.Textures[Frames[FrameIndex]].Height;
            }

            Position = new Vector2(point.X + shiftx, point.Y + shifty);
            // Sets a fixed depth for the control while it is being dragged. StopDrag restores the
            // depth saved by StartDrag.
            Depth = 0.95f;
        }

        internal Rectangle GetControlRect(IAssetsManager manager)
        {
            // Returns the unscaled size of the current frame at Position. Returns Rectangle.Empty
            // when that texture is not cached.
            if (manager.Textures.ContainsKey(Frames[FrameIndex]))
            {
                return new Rectangle((int) Position.X, (int) Position.Y, manager.Textures[Frames[FrameIndex]].Width, manager.Textures[Frames[FrameIndex]].Height);
            }

            return Rectangle.Empty;
        }

        public Control Clone()
        {
            return Clone(true);
        }

        public Control Clone(bool rename)
        {
            // Value is copied before MaxValue because the Value setter can only raise the clone's
            // maximum. Properties not assigned here, such as Fixed, ToRectangle or OverlayTexture,
            // keep the constructor's defaults.
            var clone = new Control();
            clone.Alpha = Alpha;
            clone.Angle = Angle;
            clone.AssetFolder = AssetFolder;
            clone.Center = Center;
            clone.ControlType = ControlType;
            clone.Depth = Depth;
            clone.Enabled = Enabled;
            clone.DropShadow = DropShadow;
            clone.AutoFixPosition = AutoFixPosition;
            clone.Value = Value;
            clone.MaxValue = MaxValue;
            clone.AngleSpeed = AngleSpeed;
            clone.DisableTapTest = DisableTapTest;

            // copy array
            var tmpframes = new List<string>();
            // The clone gets its own Frames array, so slot methods that rewrite Frames[0] on one
            // control leave the other unchanged.
            foreach (var frame in Frames)
            {
                tmpframes.Add(frame);
            }
            clone.Frames = tmpframes.ToArray();

            clone.FramesDelay = FramesDelay;
            clone.HorizontalAutocenter = HorizontalAutocenter;
            clone.TargetScreenOnClick = TargetScreenOnClick;
            if (rename)
            {
                clone.Key = Key + "_clone";
            }
            else
            {
                clone.Key = Key;
            }
            clone.Position = Position;
            clone.Scale = Scale;
            // Text is set after Position, so when HorizontalAutocenter is on, the Text setter puts
            // X back to -1 and the clone recenters on its first Draw.
            clone.Text = Text;
            clone.Tint = Tint;
            clone.Visible = Visible;
            return clone;
        }

        internal void SetEmptySlot()
        {
            // Does nothing unless an icon was placed. Otherwise it restores the slot's own frame,
            // clears the counts and sets Alpha back to 1.
            if (string.IsNullOrEmpty(_previousFrame))
            {
                return;
            }

            Frames[0] = _previousFrame;
            _itemsCount = 0;
            _totalSlots = 0;
            _usedSlots = 0;
            _previousFrame = string.Empty;
            Alpha = 1;
        }

        /// <summary>
        /// Shows an item icon at reduced Alpha, which Draw multiplies into the colour, as a faded
        /// preview of the slot. Any icon already placed is cleared first, so _previousFrame always
        /// holds the slot's own frame and never an earlier icon.
        /// </summary>
        internal void SetShadowSlot(string itemicon)
        {
            if (!string.IsNullOrEmpty(_previousFrame))
            {
                SetEmptySlot();
            }

            _previousFrame = Frames[0];
            Frames[0] = itemicon;
            Alpha = 0.6f;
        }

        /// <summary>
        /// Places an item icon with its count and works out the slot markers: the total is the
        /// array length and used is the number of non-null entries. For example, [a, null, b] gives
        /// 3 total and 2 used. A null array shows no markers.
        /// </summary>
        internal void SetSlot(string itemicon, int count, Slot[] slots)
        {
            if (!string.IsNullOrEmpty(_previousFrame))
            {
                SetEmptySlot();
            }

            _previousFrame = Frames[0];
            Frames[0] = itemicon;
            _itemsCount = count;

            if (slots == null)
            {
                _totalSlots = 0;
                _usedSlots = 0;
            }
            else
            {
                _totalSlots = _usedSlots = slots.Length;
                for (int i = 0; i < slots.Length; i++)
                {
                    if (slots[i] == null)
                    {
                        _usedSlots -= 1;
                    }
                }
            }

            Alpha = 1;
        }
    }
}
