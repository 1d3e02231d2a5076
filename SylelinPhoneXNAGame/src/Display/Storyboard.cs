/*
 * Plays scripted animations on a Screen's controls, one step per call. A Storyboard steps only its
 * current Story. A Story steps all of its Actions together and reports whether any of them is
 * still running. Each Action finds its target control by key on the owning screen and changes its
 * position, size, alpha, text or visibility by one increment. Storyboard.Play does nothing until
 * Owner is set, which Screen's engine Play overload does, and it returns true while there is more
 * to play.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sylelin.Phone.XNA.Game.Display;

namespace Sylelin.Phone.XNA.Game.Display
{
    public class Storyboard
    {
        public Storyboard()
        {
        }

        private string _Key = String.Empty;
        public string Key
        {
            get { return _Key; }
            set { _Key = value; }
        }

        private List<Story> _Stories = new List<Story>();
        public List<Story> Stories
        {
            get { return _Stories; }
            set { _Stories = value; }
        }

        /// <summary>
        /// -1 means no story has started. Play moves it to 0, and it reaches Stories.Count for the
        /// call in which the last story finishes.
        /// </summary>
        public int StoryIndex = -1;

        /// <summary>
        /// Raised with the boxed new StoryIndex as sender and null event args whenever Play changes
        /// the index, including the change to Stories.Count when the last story ends.
        /// </summary>
        private EventHandler _storyboardProgressChanged;

        public event EventHandler StoryboardProgressChanged
        {
            add { _storyboardProgressChanged += value; }
            remove { _storyboardProgressChanged -= value; }
        }
        
        internal Screen Owner;

        private bool _autoPlay;
        public bool AutoPlay
        {
            get { return _autoPlay; }
            set { _autoPlay = value; }
        }

        private bool _autoRewind;
        public bool AutoRewind
        {
            get { return _autoRewind; }
            set { _autoRewind = value; }
        }


        private StoryboardStatus _Status;
        public StoryboardStatus Status
        {
            get { return _Status; }
            set { _Status = value; }
        }


        /// <summary>
        /// Stories must hold at least one story, since the first call reads Stories[0]. A status of
        /// None still plays, so a storyboard that has been Reset runs again.
        /// </summary>
        public bool Play()
        {
            if (Status == StoryboardStatus.Stopped || Status == StoryboardStatus.Ended || Owner == null) return false;

            if (StoryIndex == -1)
            {
                StoryIndex = 0;
                if (_storyboardProgressChanged != null) _storyboardProgressChanged(StoryIndex, null);
            }
            // The step a story took in this call is already applied when it returns false; the
            // index then moves on, so the next call starts the following story.
            if (!Stories[StoryIndex].Play(Owner))
            {
                StoryIndex++;
                if (_storyboardProgressChanged != null) _storyboardProgressChanged(StoryIndex, null);
            }
            
            // At the end, AutoRewind resets every action and returns true, so the next call starts
            // again from story 0. Otherwise Status becomes Ended and every later call returns
            // false at once.
            if (StoryIndex == Stories.Count)
            {
                StoryIndex = -1;
                if (AutoRewind)
                {
                    Reset();
                    return true;
                }

                    Status = StoryboardStatus.Ended;
                    return false;
                

                
            }
            
            return true;
        }

        /// <summary>
        /// Clears each action's initialized flag so its next step reloads the Start values, and
        /// returns the storyboard to its not-started state. The controls themselves keep their last
        /// positions and alpha.
        /// </summary>
        public void Reset()
        {
            foreach (Story s in Stories)
            {
                foreach (Action a in s.Actions)
                {
                    a.Reset();
                }
            }

            StoryIndex = -1;
            Status = StoryboardStatus.None;
        }
    }

    public class Story 
    {
        
        public Story() 
        {
        }

        private List<Action> _Actions = new List<Action>();
        public List<Action> Actions
        {
            get { return _Actions; }
            set { _Actions = value; }
        }

        /// <summary>
        /// Steps every action once, without stopping at the first finished one, and counts those
        /// still running. It returns false when none runs or when every one that runs is JustMove.
        /// For example, with one Move and one JustMove, the story continues while Move runs and
        /// ends in the call where Move finishes.
        /// </summary>
        internal bool Play( Screen owner )
        {
           
            bool result = false;
            int justMoveActions = 0;
            int actions = 0;
           
            foreach (Action act in _Actions)
            {
                if (act.Play(owner))
                {
                    result = true;
                    actions++;
                    if (act.ActionType == ActionType.JustMove) justMoveActions++;
                    
                }
            }

            if (justMoveActions == actions) return false;
            return result;
        }
    }

    /// <summary>
    /// The Start values are copied into the Local fields on the first Play after creation or Reset.
    /// Later calls work only on those copies, so changing a Start value during a run has no effect
    /// until Reset.
    /// </summary>
    public class Action
    {
        
        public string TargetText { get; set; }
        public bool ForceVisible { get; set; }

        public float StartAlpha { get; set; }
        public float EndAlpha { get; set; }
        public float AlphaStep { get; set; }

        public string TargetKey { get; set; }
        
        public float StartX { get; set; }
        public float EndX { get; set; }
        public float StartY { get; set; }
        public float EndY { get; set; }
        public float XSpeed { get; set; }
        public float YSpeed { get; set; }
        public int PureCounter { get; set; }


        public ActionType ActionType { get; set; }

        public float StartHeight { get; set; }
        public float EndHeight { get; set; }
        public float StartWidth { get; set; }
        public float EndWidth { get; set; }

        public float WidthSpeed { get; set; }
        public float HeightSpeed { get; set; }


        private float LocalAlpha;
        private float LocalX;
        private float LocalY;
        private int LocalCounter;
        private float LocalHeight;
        private float LocalWidth;
       
        private bool initialized;


        internal bool Play(Screen owner)
        {
            Control Target = owner.GetControlByKey(TargetKey);
            // A missing target makes the action report not running for this call and leaves it
            // uninitialized, so it is retried on each later step.
            if (Target == null) return false;
            if (!initialized)
            {
                // JustMove with both StartX and StartY at zero continues from the control's
                // current Position; every other case begins at (StartX, StartY).
                if (this.ActionType == ActionType.JustMove && StartX == 0 && StartY == 0)
                {
                    LocalX = Target.Position.X;
                    LocalY = Target.Position.Y;
                }
                else
                {
                    LocalX = StartX;
                    LocalY = StartY;
                }
                LocalAlpha = StartAlpha;
                LocalCounter = PureCounter;
                LocalHeight = StartHeight;
                LocalWidth = StartWidth;
                initialized = true;
            }

            // ForceVisible is applied before every type's step, including Hide, which then hides
            // the control again in the same call.
            if (ForceVisible) Target.Visible = true;

            switch (this.ActionType)
            {
                // Screen.Alpha ignores values outside 0 to 1, so an overshooting step is replaced
                // by EndAlpha below. For example, StartAlpha 0, step 0.3 and EndAlpha 1 give 0.3,
                // 0.6, 0.9, then 1.2 is rejected, 1 is set and the action ends.
                case ActionType.FadeFullScreenIn:
                    LocalAlpha = LocalAlpha + AlphaStep;
                    owner.Alpha = LocalAlpha;
                    if (LocalAlpha >= EndAlpha)
                    {
                        owner.Alpha = EndAlpha;
                        return false;
                    }
                    break;
                case ActionType.FadeFullScreenOut:
                    LocalAlpha = LocalAlpha - AlphaStep;
                    owner.Alpha = LocalAlpha;
                    if (LocalAlpha <= EndAlpha)
                    {
                        owner.Alpha = EndAlpha;
                        return false;                        
                    }                    
                    break;
                // JustMove has no end point and always reports running, so the story decides when
                // it stops.
                case ActionType.JustMove:
                    LocalX += XSpeed;
                    LocalY += YSpeed;
                    Target.Position = new Microsoft.Xna.Framework.Vector2(LocalX, LocalY);
                    break;
                case ActionType.ChangeText:
                    Target.Text = TargetText;
                    return false;
                // Runs while either dimension is still short of its end in the direction its speed
                // points. Each call sets the rectangle at the control's position to the size held
                // before this call's step, and then takes the step.
                case ActionType.FreeResize:
                    bool changed = false;
                    if (LocalWidth < EndWidth && WidthSpeed > 0) changed = true;
                    if (LocalHeight < EndHeight && HeightSpeed > 0) changed = true;
                    if (LocalWidth > EndWidth && WidthSpeed < 0) changed = true;
                    if (LocalHeight > EndHeight && HeightSpeed < 0) changed = true;
                    if (!changed)
                    {
                        return false;
                    }
                    Target.ToRectangle = true;
                    Target.TargetRectangle = new Microsoft.Xna.Framework.Rectangle((int)Target.Position.X, (int)Target.Position.Y, (int)LocalWidth, (int)LocalHeight);
                    LocalWidth = LocalWidth + WidthSpeed;
                    LocalHeight = LocalHeight + HeightSpeed;
                    break;
                case ActionType.Hide:
                    Target.Visible = false;
                    return false;
                case ActionType.Show:
                    Target.Visible = true;
                    return false;
                // The action ends when both EndX and EndY are reached, or when an axis is not yet
                // at its end but has zero speed. Each axis is clamped to land on its end: LocalX
                // 0, EndX 10 and XSpeed 4 give 4, 8, then 12 clamped to 10, and the next call
                // ends.
                case ActionType.Move:
                    //logic goes first
                    if (LocalX == EndX && LocalY == EndY)
                    {
                        Target.Position = new Microsoft.Xna.Framework.Vector2(LocalX, LocalY);
                        return false;
                    }
                    if (LocalX != EndX)
                    {
                        if (XSpeed == 0)
                        {
                            return false;
                        }
                        LocalX += XSpeed;
                        if ((LocalX > EndX) && XSpeed > 0) LocalX = EndX;
                        if ((LocalX < EndX) && XSpeed < 0) LocalX = EndX;
                    }
                    if (LocalY != EndY)
                    {
                        if (YSpeed == 0)
                        {
                            return false;
                        }
                        LocalY += YSpeed;
                        if ((LocalY > EndY) && YSpeed > 0) LocalY = EndY;
                        if ((LocalY < EndY) && YSpeed < 0) LocalY = EndY;
                    }
                    Target.Position = new Microsoft.Xna.Framework.Vector2(LocalX, LocalY);
                    // Controls drawn into a rectangle also get the new corner with their size
                    // kept, since Draw uses TargetRectangle in that mode.
                    if (Target.ToRectangle) Target.TargetRectangle = new Microsoft.Xna.Framework.Rectangle((int)LocalX, (int)LocalY, Target.TargetRectangle.Width, Target.TargetRectangle.Height);
                    break;
                // Alpha falls by AlphaStep each call, or rises with a negative step. The action
                // ends once alpha passes below 0 or above 1; EndAlpha plays no part.
                case ActionType.Fade:
                    LocalAlpha -= AlphaStep;
                    if (LocalAlpha < 0)
                    {
                        Target.Alpha = 0.0f;
                        return false;
                    }
                    else if (LocalAlpha > 1)
                    {
                        Target.Alpha = 1;
                        return false;
                    }
                    else Target.Alpha = LocalAlpha;
                    break;
                case ActionType.Idle:
                    // The postfix decrement tests the old value, so PureCounter 2 runs three calls
                    // (2, 1, 0) and ends on the fourth, when the value tested is -1.
                    if (LocalCounter-- < 0)
                    {
                       
                        return false;
                    }
                    break; 
            }
            return true;
        }

        internal void Reset()
        {
            initialized = false;
        }
    }
}
