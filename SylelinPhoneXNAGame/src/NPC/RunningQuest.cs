using System;

namespace Sylelin.Phone.XNA.Game.NPC
{
    /// <summary>
    /// A quest the hero has accepted; Key names its Quest.
    /// </summary>
    public class RunningQuest
    {
        public string Key = String.Empty;
    }
}
