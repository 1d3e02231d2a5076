using Sylelin.Phone.XNA.Game;

namespace DungeonStalker2FREE.Core
{
    /// <summary>
    /// Player settings, shipped as Content\options.xml and saved to storage as options.xml.
    /// </summary>
    public class Options
    {
        public bool PlayMusic;
        public bool PlaySoundFX;
        public bool AutoHealingPot;
        public bool AutoManaPotion;
        public bool AutosaveOnSuspend;
        public bool InvertView;
        public bool FourWayConstraint;
        public bool AutocenterView;
        public ControlsDisplayPosition ControlsPosition;
    }
}
