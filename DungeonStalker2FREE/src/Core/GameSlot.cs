using System;

namespace DungeonStalker2FREE.Core
{
    /// <summary>
    /// One saved character as listed on the slot screen; kept in storage as slots.xml. ID is also
    /// the name of the storage folder that holds the character's files.
    /// </summary>
    public class GameSlot
    {
        public int ID;
        public string Name = string.Empty;
        public string Icon = string.Empty;
        public string Location = string.Empty;
        public DateTime LastAccess;
    }
}
