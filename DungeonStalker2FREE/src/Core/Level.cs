namespace DungeonStalker2FREE.Core
{
    /// <summary>
    /// One map of the game, read from Content\levels.xml; the hero's MapIndex indexes that list.
    /// MapName is the map file under Content/Levels (with ".dat"), FullMapName the name of its
    /// saved copy in the slot folder.
    /// </summary>
    public class Level
    {
        public string Key = string.Empty;
        public string Name = string.Empty;
        public string Description = string.Empty;
        public string MapName = string.Empty;
        public string FullMapName = string.Empty;
        public bool Combat;
        public int BaseLevel;
        public bool FreeMove;
        public float MaxViewDistance;
        public string MoveSoundkey = string.Empty;
        public string AmbientSoundKeyA = string.Empty;
        public string AmbientSoundKeyB = string.Empty;
        public string Background = string.Empty;
        public string NearTexture = string.Empty;
        public string MidTexture = string.Empty;
        public string FarTexture = string.Empty;
    }
}
