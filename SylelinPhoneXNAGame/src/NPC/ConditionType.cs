/*
 * Kinds of condition an NPC can check, with None as 0 and the default.
 */
namespace Sylelin.Phone.XNA.Game.NPC
{
    public enum ConditionType : int
    {
        None,
        QuestCompleted,
        QuestNotDone,
        ItemPossessed,
        LevelReached,
        MonsterKilled,
        TalkedToActor,
        LevelNotReached,
        QuestCashIn,
        QuestRunning,
        User,
        // Other names for the members above.
        CashQuest = QuestCashIn,
        /// <summary>
        /// Each alias shares its target's number, so a switch cannot list both names.
        /// </summary>
        IsLevel = LevelReached,
        NotIsLevel = LevelNotReached,
        EntityKilled = MonsterKilled,
        EntityGained = ItemPossessed,
        NPCMet = TalkedToActor
    }
}
