using System;
using System.Collections.Generic;
using Sylelin.Phone.XNA.Game;


namespace Sylelin.Phone.XNA.Game.Display
{
    public partial class Screen
    {
        /// <summary>
        /// Creates an empty screen.
        /// </summary>
        public Screen()
        {
            
        }

        public void AddControl(Control control)
        {
            Controls.Add(control);
            control.Owner = this;
        }

        public Storyboard Storyboard;

        /// <summary>
        /// Adds a new attached storyboard
        /// </summary>
        /// <param name="storyboard"></param>
        public void Play(Storyboard storyboard)
        {
            // The screen holds one storyboard at a time, and a new one replaces the current one.
            // Storyboard.Play returns false until its Owner is set, which only the engine overload
            // below does.
            Storyboard = storyboard;
            Storyboard.Status = StoryboardStatus.Playing;
        }

        /// <summary>
        /// Should only be used as internal engine method
        /// </summary>
        /// <param name="storyboard"></param>
        /// <param name="EngineState"></param>
        public void Play(Storyboard storyboard, int EngineState)
        {
            Storyboard = storyboard;
            Storyboard.Status = StoryboardStatus.Playing;
            Storyboard.Owner = this;
            
            //addition for controls
            this.EngineState = EngineState;
            // With AutoPlay, the first step runs here, immediately.
            if (Storyboard.AutoPlay) Storyboard.Play();
        }


        /// <summary>
        /// Creation of action on existing stacked storyboard
        /// </summary>
        /// <param name="animationname"></param>
        /// <param name="actions"></param>
        public void Play(string animationname, List<Action> actions)
        {
            // Wraps the actions in a single-story storyboard keyed by animationname, so
            // RemoveStoryboard can drop it by that name.
            Storyboard storyboard = new Storyboard();
            Story story = new Story();
            storyboard.Key = animationname;
            story.Actions = actions;
            
            storyboard.Stories.Add(story);
            Play(storyboard);
        }

        public void RemoveStoryboard(string key)
        {
            if (Storyboard != null && Storyboard.Key == key)
                Storyboard = null;
        }

        public int EngineState { get; set; }

        #region color
        private float _alpha = 1f;
        public float Alpha
        {
            get
            {
                return _alpha;
            }
             set
            {
                // Out-of-range values are ignored, not clamped: setting 1.2 keeps the old alpha.
                if (value >= 0 && value <= 1) _alpha = value;
            }
        }
        #endregion


        /// <summary>
        /// Returns the first control with a matching key, or null.
        /// </summary>
        public Control GetControlByKey(string key)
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


        public void ReplaceStage(string controlkey)
        {
            Control LoopScreen = GetControlByKey(controlkey);
            // An unknown key does nothing.
            if (LoopScreen == null) return;
            ReplaceStage(LoopScreen);
        }


        /// <summary>
        /// Overlaps screen onto LoopScreenTexture
        /// *might be deprecated soon*
        /// </summary>
        /// <param name="LoopScreen"></param>
        public void ReplaceStage(Control LoopScreen)
        {
        }
    }
}
