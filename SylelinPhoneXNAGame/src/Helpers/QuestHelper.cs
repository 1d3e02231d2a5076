/*
 * Finds the first quest whose Key equals questkey by a linear scan, returning null when none
 * matches.
 */
using System.Collections.Generic;
using Sylelin.Phone.XNA.Game.NPC;

namespace Sylelin.Phone.XNA.Game.Helpers
{
    public class QuestHelper
    {
        public static Quest GetQuest(List<Quest> quests, string questkey)
        {
            foreach (Quest q in quests)
            {
                if (q.Key == questkey) return q;
            }
            return null;
        }
    }
}
