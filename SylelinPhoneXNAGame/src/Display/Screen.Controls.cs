/*
 * Holds a screen's controls and drives them each frame: scrolling, a fade-in or fade-out carousel,
 * storyboard playback, hit testing, drag and drop, and key-based control edits. Draw is the
 * per-frame entry point: it applies scroll inertia and clamps ShiftVector, steps the carousel
 * alpha, starts or advances at most one storyboard, then draws every control in list order. Taps
 * and drags go through ControlTapTest, which returns nothing until the carousel is Done.
 * DraggedControl is the state shared by DragControl, UpdateDrag and EndDrag. Most helpers match a
 * control's Key exactly; the Wildcard ones match any key that contains the given text.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sylelin.Phone.XNA.Game.RPG;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sylelin.Phone.XNA.Game.Display
{
    public partial class Screen
    {
        /// <summary>
        /// List order matters: ControlTapTest returns the first hit in this order, Draw draws in
        /// this order, and SortDepth replaces the list with a reordered copy.
        /// </summary>
        public List<Control> Controls = new List<Control>();

        /// <summary>
        /// Raised with the finished storyboard's Key as the sender and null event args, both from
        /// Draw and from FinishStoryboard.
        /// </summary>
        public event EventHandler StoryboardCompleted;
        /// <summary>
        /// Raised by EndDrag with the dragged control and the chosen drop target, before the drag
        /// is stopped.
        /// </summary>
        public event DropFinishedEventHandler DragDropFinished;
        public event EventHandler StoryboardProgressChanged;

        /// <summary>
        /// Set by DragControl and cleared by EndDrag; while it is null, UpdateDrag and EndDrag do
        /// nothing.
        /// </summary>
        public Control DraggedControl;
        /// <summary>
        /// CarouselData.Alpha is the fade level used for controls until Carousel reaches Done.
        /// </summary>
        public CarouselInfo CarouselData = new CarouselInfo();
        /// <summary>
        /// Taps are ignored while this is NotDone or Doing, so a screen must reach Done before
        /// ControlTapTest returns anything.
        /// </summary>
        public CarouselStatus Carousel = CarouselStatus.NotDone;
        /// <summary>
        /// FadeIn raises the carousel alpha toward 1 and FadeOut lowers it toward 0.
        /// </summary>
        public CarouselMode CarouselType = CarouselMode.FadeIn;
        /// <summary>
        /// Scroll ignores input when this is None, moves one axis for Horizontal or Vertical, and
        /// moves both for Free.
        /// </summary>
        public ScrollMode Scrolling;
        /// <summary>
        /// TopBound and BottomBound are the per-axis minimum and maximum of ShiftVector; both start
        /// at zero, so nothing scrolls until they are set.
        /// </summary>
        public Vector2 TopBound = new Vector2(0.0f, 0.0f);
        public Vector2 BottomBound = new Vector2(0.0f, 0.0f);
        public float YShift;
        public float XShift;
        /// <summary>
        /// Added to non-fixed controls when they are drawn, and subtracted from tap positions
        /// before hit testing.
        /// </summary>
        public Vector2 ShiftVector = new Vector2(0.0f, 0.0f);
        /// <summary>
        /// The last scroll delta on each axis, reapplied every Draw and decayed by AdjustInertia.
        /// </summary>
        float XSpeed = 0.0f;
        float YSpeed = 0.0f;
        /// <summary>
        /// Passed to every control's Draw.
        /// </summary>
        public bool AutoVerticalFade = false;

        public string ParentScreenKey { get; set; }
        private List<Storyboard> _Storyboards = new List<Storyboard>();

        public List<Storyboard> Storyboards
        {
            get { return _Storyboards; }
            set
            {
                _Storyboards = value;

                // Each storyboard in the assigned list gets this screen as its Owner.
                foreach (Storyboard story in _Storyboards)
                    story.Owner = this;
            }
        }

        private Color _Background = new Color(0, 0, 0);
        public Color Background
        {
            get
            {
                return _Background;
            }
            set
            {
                _Background = value;

                // Setting the background also sets this screen as the Owner of every current
                // storyboard.
                foreach (Storyboard story in _Storyboards)
                    story.Owner = this;
            }
        }
        /// <summary>
        /// Index into Storyboards of the one being played; -1 means none, and Draw then looks for
        /// the next AutoPlay one.
        /// </summary>
        int CurrentStoryBoard = -1;

        /// <summary>
        /// Draws only while the carousel fade is still running; once Carousel is Done, this draws
        /// nothing.
        /// </summary>
        public void DrawIfCarousel(SpriteBatch batch, IAssetsManager manager)
        {
            //Se for menu inicial, espere acabar carrosel para atualizar os eventos de coordenada, como joystick, botoes, etc...
            //Optimization
            if (Carousel == CarouselStatus.Done)
                return;

            Draw(batch, manager);

        }

        public void Draw(SpriteBatch batch, IAssetsManager manager)
        {
            // Inertia runs first, so this frame's drawing already uses the moved and clamped
            // ShiftVector.
            AdjustInertia();

            if (Carousel != CarouselStatus.Done)
            {
                switch (CarouselType)
                {
                    case CarouselMode.FadeIn:
                        // With AlphaSpeed 0.3, the alpha goes 0.3, 0.6, 0.9 and then 1.2, which is
                        // clamped to 1 and ends the carousel on the fourth frame.
                        this.CarouselData.Alpha += this.CarouselData.AlphaSpeed;
                        if (this.CarouselData.Alpha > 1.0f)
                        {
                            this.CarouselData.Alpha = 1.0f;
                            // Copying the final level into the screen's Alpha lets the Done branch
                            // below keep drawing at the same opacity.
                            this.Alpha = 1.0f;
                            Carousel = CarouselStatus.Done;
                        }
                        break;
                    case CarouselMode.FadeOut:
                        this.CarouselData.Alpha -= this.CarouselData.AlphaSpeed;
                        if (this.CarouselData.Alpha < 0.0f)
                        {
                            this.CarouselData.Alpha = 0;
                            this.Alpha = 0.0f;
                            Carousel = CarouselStatus.Done;
                        }
                        break;
                }
            }



            // When nothing is playing, this picks the first AutoPlay storyboard that has not Ended
            // and rewinds its StoryIndex. It is only selected here; its first Play call happens on
            // the next Draw.
            if (CurrentStoryBoard == -1)
            {
                for (int cc = 0; cc < Storyboards.Count; cc++)
                {
                    if (Storyboards[cc].AutoPlay && Storyboards[cc].Status != StoryboardStatus.Ended)
                    {
                        Storyboards[cc].Owner = this;
                        Storyboards[cc].StoryIndex = -1;
                        CurrentStoryBoard = cc;

                        break;
                    }
                }
            }
            else
            {
                // Play returning false means the storyboard has finished. The event fires and the
                // index is cleared, so the next frame searches again, skipping storyboards whose
                // Status is Ended.
                if (Storyboards[CurrentStoryBoard].Play() == false)
                {
                    if (this.StoryboardCompleted != null)
                        this.StoryboardCompleted(Storyboards[CurrentStoryBoard].Key, null);
                    CurrentStoryBoard = -1;
                }
            }



            // While the carousel runs, every control takes the carousel alpha; afterwards it takes
            // the screen's Alpha.
            foreach (Control control in Controls)
            {
                switch (Carousel)
                {
                    //Background alreade drawn, this is for the controls.
                    case CarouselStatus.Done:
                        control.Draw(batch, manager, this.Alpha, ShiftVector, AutoVerticalFade, this);
                        break;

                    default:
                        control.Draw(batch, manager, this.CarouselData.Alpha, ShiftVector, AutoVerticalFade, this);
                        break;
                }
            }
        }

        #region Scrolling

        /// <summary>
        /// The delta moves the content at once and is also stored as speed, so AdjustInertia keeps
        /// it gliding. A zero component leaves that axis's speed unchanged.
        /// </summary>
        public void Scroll(Vector2 direction)
        {
            switch (Scrolling)
            {
                case ScrollMode.None:
                    return;
            }

            if (direction.X != 0)
                if (Scrolling == ScrollMode.Horizontal || Scrolling == ScrollMode.Free)
                {
                    ShiftVector.X += direction.X;
                    XSpeed = direction.X;
                }

            if (direction.Y != 0)
                if (Scrolling == ScrollMode.Vertical || Scrolling == ScrollMode.Free)
                {
                    ShiftVector.Y += direction.Y;
                    YSpeed = direction.Y;
                }
        }

        /// <summary>
        /// Adds the current speed to the shift, decays the speed toward zero by 0.3, and then
        /// clamps the shift to the bounds. A speed of 1.0 adds 1.0, 0.7, 0.4 and 0.1 over four
        /// frames and then stops. Speed is not cleared when the shift hits a bound.
        /// </summary>
        private void AdjustInertia()
        {
            ShiftVector.X += XSpeed;

            // A negative speed is raised by 0.3, and one above -0.3 snaps to zero, so −0.5
            // becomes −0.2 and then 0.
            if (XSpeed < 0)
            {
                if (XSpeed > -0.3f)
                    XSpeed = 0;
                else
                    XSpeed += 0.3f;
            }
            else
                if (XSpeed > 0)
                {
                    if (XSpeed < 0.3f && XSpeed > 0)
                        XSpeed = 0;
                    else
                        XSpeed -= 0.3f;
                }

            #region Track Y

            // The Y axis moves and decays exactly like X.
            ShiftVector.Y += YSpeed;

            if (YSpeed < 0)
            {
                if (YSpeed > -0.3f)
                    YSpeed = 0;
                else
                    YSpeed += 0.3f;
            }
            else
                if (YSpeed > 0)
                {
                    if (YSpeed < 0.3f && YSpeed > 0)
                        YSpeed = 0;
                    else
                        YSpeed -= 0.3f;
                }

            #endregion

            //Bounds
            if (ShiftVector.X < TopBound.X)
                ShiftVector.X = TopBound.X;

            // Maximum bounds are applied after minimum ones, so if TopBound exceeds BottomBound on
            // an axis, the BottomBound value wins.
            if (ShiftVector.X > BottomBound.X)
                ShiftVector.X = BottomBound.X;

            if (ShiftVector.Y < TopBound.Y)
                ShiftVector.Y = TopBound.Y;

            if (ShiftVector.Y > BottomBound.Y)
                ShiftVector.Y = BottomBound.Y;
        }

        /// <summary>
        /// The speeds are cleared too; otherwise, leftover inertia would move the content again on
        /// the next Draw.
        /// </summary>
        public void ResetPosition()
        {
            ShiftVector = new Vector2(0, 0);
            YSpeed = 0;
            XSpeed = 0;
        }

        #endregion

        #region Controls


        /// <summary>
        /// Hit test with zero tolerance.
        /// </summary>
        public Control ControlTapTest(Vector2 position, IAssetsManager manager)
        {
            return ControlTapTest(position, 0.0f, manager);
        }

        public Control ControlTapTest(Vector2 position, float tolerance, IAssetsManager manager)
        {
            #region Optimization

            if (Carousel == CarouselStatus.NotDone || Carousel == CarouselStatus.Doing)
                return null;

            #endregion

            foreach (Control c in Controls)
            {
                // Fixed controls are tested in screen coordinates and others in scrolled content
                // coordinates. A tap at (100,300) with ShiftVector (0,-200) tests (100,500).
                if (c.Fixed)
                {
                    if (c.TapTest(position, tolerance, manager))
                    {
                        return c;
                    }
                }
                else
                {
                    if (c.TapTest(position - ShiftVector, tolerance, manager))
                    {
                        return c;
                    }
                }
            }


            return null;
        }

        /// <summary>
        /// Returns the key of the first hit control, or string.Empty when nothing is hit or the
        /// carousel is not yet Done.
        /// </summary>
        public string TapTest(Vector2 position, IAssetsManager manager)
        {
            Control control = ControlTapTest(position, manager);

            if (control != null)
                return control.Key;

            return string.Empty;
        }

        #region Management

        /// <summary>
        /// Keys must be unique and non-null, because Dictionary.Add throws on a duplicate or null
        /// key.
        /// </summary>
        public Dictionary<string, Control> GetAllControls()
        {
            Dictionary<string, Control> controls = new Dictionary<string, Control>();

            foreach (Control control in Controls)
            {
                controls.Add(control.Key, control);
            }
            return controls;
        }

        /// <summary>
        /// Every control with this key is changed, not just the first, and shadowed slots cannot be
        /// dragged.
        /// </summary>
        public void SetShadowInventorySlot(string key, string itemicon)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    c.SetShadowSlot(itemicon);
                    c.AllowDrag = false;
                }
            }
        }


        /// <summary>
        /// An empty slot has nothing to drag, so dragging is turned off.
        /// </summary>
        public void SetEmptyInventorySlot(string key)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    c.SetEmptySlot();
                    c.AllowDrag = false;
                }
            }
        }

        /// <summary>
        /// Only a filled slot is made draggable.
        /// </summary>
        public void SetInventorySlotState(string key, string itemicon, int count, Slot[] slots)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    c.SetSlot(itemicon, count, slots);
                    c.AllowDrag = true;
                }
            }
        }

        /// <summary>
        /// Matches any key containing the text. Stepping cc back after RemoveAt re-examines the
        /// element that shifted into the removed position.
        /// </summary>
        public void RemoveWildcardControl(string key)
        {
            for (int cc = 0; cc < this.Controls.Count; cc++)
            {
                if (this.Controls[cc].Key.IndexOf(key) != -1)
                {
                    this.Controls.RemoveAt(cc);
                    cc--;
                }
            }
        }

        /// <summary>
        /// Only the first matching control is changed; its first frame is overwritten in place and
        /// the rest of Frames is kept.
        /// </summary>
        public void SetControlChecked(string key, bool ischecked, string checked_frame, string unchecked_frame)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    if (ischecked)
                    {
                        c.Frames[0] = checked_frame;
                        break;
                    }
                    else
                    {
                        c.Frames[0] = unchecked_frame;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The result holds the values returned by control.Clone(), not the screen's own instances.
        /// </summary>
        public Dictionary<string, Control> GetWildcardControls(string key)
        {
            Dictionary<string, Control> controls = new Dictionary<string, Control>();

            foreach (Control control in this.Controls)
            {
                if (control.Key.IndexOf(key) != -1)
                {
                    controls.Add(control.Key, control.Clone());
                }
            }

            return controls;
        }

        /// <summary>
        /// Reports only the first control with the key, and gives false when no control has it.
        /// </summary>
        public bool IsWhiteTint(string key)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    return (c.Tint == Color.White);
                }
            }

            return false;
        }

        public void SetControlTint(string key, Color tint)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    c.Tint = tint;
                    break;
                }
            }
        }

        /// <summary>
        /// Offsets only the first control with the key.
        /// </summary>
        public void MoveControl(string key, int xadd, int yadd)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    c.Position = new Vector2(c.Position.X + xadd, c.Position.Y + yadd);
                    break;
                }
            }
        }

        public void SetControlPosition(string key, Vector2 Position)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    c.Position = Position;
                    break;
                }
            }
        }

        /// <summary>
        /// Copies the position of the first control keyed destinationkey onto the control found by
        /// GetControlByKey(tobemoved); nothing happens if no control has destinationkey.
        /// </summary>
        public void CopyControlPosition(string tobemoved, string destinationkey)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == destinationkey)
                {
                    this.GetControlByKey(tobemoved).Position = c.Position;
                    break;
                }
            }
        }


        /// <summary>
        /// On a miss, returns string.Empty; the other getters below also return a default on a
        /// miss: 0, false or null.
        /// </summary>
        public string GetControlText(string key)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    return c.Text;
                }
            }

            return string.Empty;
        }


        public void SetControlText(string key, string text)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    c.Text = text;
                }
            }
        }


        public float GetProgressValue(string key)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    return c.Value;
                }
            }

            return 0;
        }

        /// <summary>
        /// Only a control whose Value is above 0 qualifies, so a match at 0 is skipped and the
        /// search goes on; Value drops by exactly 1.
        /// </summary>
        public void DecreaseProgressBar(string key)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key && c.Value > 0)
                {
                    c.Value -= 1;
                    break;
                }
            }
        }

        #region ProgressBars

        /// <summary>
        /// Every control with the key gets the new maximum and value; the value is not clamped to
        /// the maximum here.
        /// </summary>
        public void SetProgressBarValues(string key, float value, float max)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    c.MaxValue = max;
                    c.Value = value;
                }
            }
        }

        /// <summary>
        /// Replaces Frames with a one-element array and sets the overlay on every control with the
        /// key.
        /// </summary>
        public void SetFullControlFrame(string key, string frame, string overlay)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    c.Frames = new string[] { frame };
                    c.OverlayTexture = overlay;
                }
            }
        }

        #endregion


        /// <summary>
        /// Unlike SetControlChecked, this replaces the whole Frames array and drops any extra
        /// frames.
        /// </summary>
        public void SetControlFrame(string key, string frame)
        {
            foreach (Control c in this.Controls)
            {
                if (c.Key == key)
                {
                    c.Frames = new string[] { frame };
                    break;
                }
            }
        }


        public void SetControlVisibility(string key, bool visible)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    c.Visible = visible;
                }
            }
        }

        public bool GetControlVisible(string key)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    return c.Visible;
                }
            }

            return false;
        }

        public bool GetControlEnabled(string key)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    return c.Enabled;
                }
            }

            return false;
        }

        public float GetControlAlpha(string key)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    return c.Alpha;
                }
            }

            return 0;
        }

        public Control GetControl(string key)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    return c;
                }
            }

            return null;
        }

        /// <summary>
        /// Substring match, so "slot" also affects keys such as "slot1" and "bagslot".
        /// </summary>
        public void SetWildcardControlVisibility(string key, bool visible)
        {
            foreach (Control c in Controls)
            {
                if (c.Key.IndexOf(key) != -1)
                {
                    c.Visible = visible;
                }
            }
        }

        public void SetWildcardControlAlpha(string key, float alpha)
        {
            foreach (Control c in Controls)
            {
                if (c.Key.IndexOf(key) != -1)
                {
                    c.Alpha = alpha;
                }
            }
        }



        /// <summary>
        /// Lowers alpha and floors it at 0; with alpha 0.1 and fade 0.25, the result is 0 rather
        /// than -0.15.
        /// </summary>
        public void SetControlAlphaFade(string key, float fade)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    c.Alpha -= fade;
                    if (c.Alpha < 0.0f)
                        c.Alpha = 0.0f;
                    break;
                }
            }
        }

        /// <summary>
        /// Raises alpha and caps it at 1, changing only the first control with the key.
        /// </summary>
        public void SetControlAlphaFadeIn(string key, float fade)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    c.Alpha += fade;
                    if (c.Alpha > 1.0f)
                        c.Alpha = 1.0f;

                    break;
                }
            }
        }


        /// <summary>
        /// Same floor at 0 as SetControlAlphaFade, but applied to every control whose key contains
        /// the text.
        /// </summary>
        public void SetWildcardControlAlphaFade(string key, float fade)
        {
            foreach (Control c in Controls)
            {
                if (c.Key.IndexOf(key) != -1)
                {
                    c.Alpha -= fade;
                    if (c.Alpha < 0.0f)
                        c.Alpha = 0.0f;
                }
            }
        }



        /// <summary>
        /// Toggles every control with the key; two matches that start in different states stay
        /// opposite.
        /// </summary>
        public void ReverseControlVisibility(string key)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    c.Visible = !c.Visible;
                }
            }
        }

        public void SetControlEnabled(string key, bool enabled)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    c.Enabled = enabled;
                }
            }
        }

        public void SetControlAlpha(string key, float alpha)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    c.Alpha = alpha;
                }
            }
        }

        /// <summary>
        /// Returns the first frame of the first match, or null when no control has the key.
        /// </summary>
        public string GetControlFirstFrame(string key)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    return c.Frames[0];
                }
            }

            return null;
        }


        /// <summary>
        /// Right-aligns the text so it ends at backwidth, measuring it with the font keyed by the
        /// control's first frame. With backwidth 480 and a measured width of 120, X becomes 360 and
        /// Y is kept.
        /// </summary>
        public void SetControlLeft(string key, float backwidth, IAssetsManager assetmanager)
        {
            foreach (Control c in Controls)
            {
                if (c.Key == key)
                {
                    c.Position = new Vector2(backwidth - assetmanager.Fonts[c.Frames[0]].MeasureString(c.Text).X, c.Position.Y);
                }
            }
        }


        /// <summary>
        /// Removes every control whose key is null or empty; cc is stepped back so the element
        /// shifted into the removed index is checked too.
        /// </summary>
        public void ClearNoKeyControls()
        {
            for (int cc = 0; cc < this.Controls.Count; cc++)
            {
                if (string.IsNullOrEmpty(this.Controls[cc].Key))
                {
                    this.Controls.RemoveAt(cc);
                    cc--;
                }
            }
        }

        /// <summary>
        /// Puts higher Depth first, so those controls are drawn first and hit-tested first. Ties
        /// keep their previous order, and the list object is replaced.
        /// </summary>
        public void SortDepth()
        {
            this.Controls = this.Controls.OrderByDescending(ctl => ctl.Depth).ToList();
        }


        #endregion


        #endregion

        #region Behavior


        #region Storyboards

        public void ResetStoryboards()
        {
            foreach (Storyboard story in Storyboards)
                story.Reset();
        }


        /// <summary>
        /// Marks the current storyboard Ended and raises the event, but leaves CurrentStoryBoard
        /// pointing at it.
        /// </summary>
        public void FinishStoryboard()
        {
            if (CurrentStoryBoard == -1)
                return;

            Storyboards[CurrentStoryBoard].Status = StoryboardStatus.Ended;
            if (StoryboardCompleted != null)
                StoryboardCompleted(Storyboards[CurrentStoryBoard].Key, null);
        }

        /// <summary>
        /// Selects the first storyboard with the key, rewinds it and calls Play at once, so its
        /// first step runs now rather than on the next Draw. An unknown key leaves playback
        /// unchanged.
        /// </summary>
        public void PlayStoryboard(string key)
        {
            for (int cc = 0; cc < Storyboards.Count; cc++)
            {
                Storyboard story = Storyboards[cc];
                if (story.Key == key)
                {
                    CurrentStoryBoard = cc;
                    story.Owner = this;
                    story.Status = StoryboardStatus.None;
                    story.StoryIndex = -1;
                    story.Play();
                    return;
                }
            }
        }

        #endregion


        #region DragAndDrop

        /// <summary>
        /// Starts a drag only on a hit control that allows dragging, so this also fails until the
        /// carousel is Done.
        /// </summary>
        public bool DragControl(Vector2 dragstart, IAssetsManager manager)
        {
            Control ctl = this.ControlTapTest(dragstart, manager);


            if (ctl == null)
                return false;


            if (!ctl.AllowDrag)
                return false;


            DraggedControl = ctl;

            ctl.StartDrag();


            return true;
        }

        public void EndDrag(Vector2 endposition, IAssetsManager manager)
        {
            this.EndDrag(endposition, string.Empty, manager);

        }

        /// <summary>
        /// A target must have a key different from the dragged control's, be a Texture or
        /// InventorySlot, be visible with nonzero Alpha, allow drops, contain targetfilter in its
        /// key (an empty filter accepts all) and overlap the dragged rectangle. The overlapping
        /// target whose center is nearest wins. A source at (0,0,40,40) with center (20,20) prefers
        /// a target centered at (30,20), distance 10, over one at (50,20), distance 30.
        /// </summary>
        public void EndDrag(Vector2 endposition, string targetfilter, IAssetsManager manager)
        {
            if (DraggedControl == null)
                return;


            Rectangle sourcerect = DraggedControl.GetControlRect(manager);
            Control destinationfound = null;
            float lastdistance = float.MaxValue;

            foreach (Control targetcontrol in this.Controls)
            {
                if (targetcontrol.Key != DraggedControl.Key)
                {
                    if (targetcontrol.ControlType == ControlDrawType.Texture || targetcontrol.ControlType == ControlDrawType.InventorySlot)
                    {
                        if (targetcontrol.Alpha != 0 && targetcontrol.Visible)
                        {
                            if (targetcontrol.AllowDrop)
                            {
                                if (targetfilter.Length == 0 || targetcontrol.Key.IndexOf(targetfilter) != -1)
                                {
                                    Rectangle target = targetcontrol.GetControlRect(manager);

                                    if (sourcerect.Intersects(target))
                                    {



                                        //Compute where are closer: Source or Target ? Closer
                                        //No return, because could be 2 items overplayed... So get the closer!
                                        float dist = (new Vector2(sourcerect.X + (sourcerect.Width / 2), sourcerect.Y + (sourcerect.Height / 2)) - new Vector2(target.X + (target.Width / 2), target.Y + (target.Height / 2))).Length();

                                        //may came up with negative numbers
                                        if (dist < 0)
                                            dist = dist * -1;

                                        // Strictly less than, so on equal distances the earlier
                                        // control in the list is kept.
                                        if (dist < lastdistance)
                                        {
                                            lastdistance = dist;
                                            destinationfound = targetcontrol;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }


            //Drop with value
            if (destinationfound != null)
            {
                // The handler sees both controls before StopDrag runs. StopDrag is called whether
                // or not a target was found, and DraggedControl is then cleared.
                if (DragDropFinished != null)
                    DragDropFinished(DraggedControl, destinationfound);

                DraggedControl.StopDrag(endposition);
                DraggedControl = null;
                return;
            }


            //Drop back to "from" spot
            DraggedControl.StopDrag(endposition);
            DraggedControl = null;

        }


        /// <summary>
        /// Forwards the pointer position to the dragged control, and does nothing when no drag is
        /// active.
        /// </summary>
        public void UpdateDrag(Vector2 position, IAssetsManager manager)
        {
            if (DraggedControl == null)
                return;

            DraggedControl.UpdateDrag(position, manager);

        }

        #endregion


        #region Tags

        /// <summary>
        /// Caller-defined data, stored and returned unchanged by GetTag and SetTag.
        /// </summary>
        object _Tag = null;

        public object GetTag()
        {
            return _Tag;
        }

        public void SetTag(object tag)
        {
            _Tag = tag;
        }

        #endregion

        #endregion


    }
}
