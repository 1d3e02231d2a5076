using System.Collections.Generic;

namespace DungeonStalker2FREE.Core
{
    /// <summary>
    /// Levels loaded by number.
    /// </summary>
    public class LevelsCollection : Dictionary<int, Level>
    {
    }
}
