using System;

namespace Sylelin.Phone.XNA.Game.NPC
{
    /// <summary>
    /// One answer the player can pick in a conversation. Condition with StringValue (a quest key)
    /// or IntValue (a level), and the HideOn lists of quest keys, decide whether it is offered;
    /// picking it moves on to ChildInteraction, or leaves the conversation when that is null.
    /// </summary>
    public class PlayerQuestion
    {
        public string Text = String.Empty;
        public Interaction ChildInteraction;
        public ConditionType Condition;
        public string StringValue = String.Empty;
        public int IntValue;
        public string HideOnUndoneQuest = String.Empty;
        public string HideOnRunningQuest = String.Empty;
        public string HideOnCompletedQuest = String.Empty;
    }
}
