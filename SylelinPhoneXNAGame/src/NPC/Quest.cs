using System;
using System.Collections.Generic;
using Sylelin.Phone.XNA.Game.RPG;

namespace Sylelin.Phone.XNA.Game.NPC
{
    /// <summary>
    /// A quest as read from quests.xml. WinCondition with StringValue and IntValue says what
    /// completes it: the actor name to kill (EntityKilled), the item name and count to bring
    /// (EntityGained, -1 for any count), the actor to meet (NPCMet). CashInActor is the actor it
    /// is handed in to, empty for anyone. RewardItem is an index into the item list, -1 for none.
    /// </summary>
    public class Quest
    {
        public string Key = String.Empty;
        public string Title = String.Empty;
        public string Text = String.Empty;
        public string Abstract = String.Empty;
        public int Level;
        public bool HideObjective;
        public ConditionType WinCondition;
        public string StringValue = String.Empty;
        public int IntValue;
        public string CashInActor = String.Empty;
        public float RewardGold;
        public float RewardExp;
        public int RewardItem = -1;
        public string ImmediateItem = String.Empty;
        public string NextInChain = String.Empty;
        public bool TurnsToEnemy;

        /// <summary>
        /// What the player must do, in words, e.g. "Kill Rat King." or "Bring 3 Bone to Old Guard.".
        /// Actors are named by their display name when the list knows them.
        /// </summary>
        public string GetObjectiveString(List<Actor> actors, List<InventoryItem> items)
        {
            string target = StringValue;
            if (IntValue > 1)
                target = IntValue + " " + StringValue;

            switch (WinCondition)
            {
                case ConditionType.EntityKilled:
                    return "Kill " + GetActorName(actors, StringValue) + ".";
                case ConditionType.NPCMet:
                    return "Talk to " + GetActorName(actors, StringValue) + ".";
                case ConditionType.EntityGained:
                case ConditionType.User:
                    if (CashInActor.Length != 0)
                        return "Bring " + target + " to " + GetActorName(actors, CashInActor) + ".";
                    return "Find " + target + ".";
            }
            return String.Empty;
        }

        /// <summary>
        /// The rewards joined with commas, e.g. "100 gold, 50 experience, Short Sword", or "None".
        /// </summary>
        public string GetRewardString(List<InventoryItem> items)
        {
            List<string> rewards = new List<string>();
            if (RewardGold > 0)
                rewards.Add(RewardGold + " gold");
            if (RewardExp > 0)
                rewards.Add(RewardExp + " experience");
            if (RewardItem != -1)
                rewards.Add(items[RewardItem].Name);
            if (rewards.Count == 0)
                return "None";
            return String.Join(", ", rewards.ToArray());
        }

        private static string GetActorName(List<Actor> actors, string name)
        {
            foreach (Actor actor in actors)
            {
                if (actor.Name.ToLower() == name.ToLower())
                    return actor.GetFixedName();
            }
            return name;
        }
    }
}
