/*
 * Models a player character and a rune-based spell input buffer. Magic collects runes one at a
 * time and checks the collected string against a spell list, either as an exact match or as the
 * start of some spell's sequence. Hero builds fixed equipment and inventory slots in Initialize,
 * which must run before the other members because they index Equipment and use Health and Mana.
 * UpdateStatsEffects recomputes FullStats from the base stats, the equipped items and the skills,
 * then derives the health and mana maxima from them. LevelUp, RecoverHealth, SufferDamage and the
 * quest queries work on this shared state.
 */
using System;
using System.Collections.Generic;
using Sylelin.Phone.XNA.Game;
using Sylelin.Phone.XNA.Game.RPG;
using Sylelin.Phone.XNA.Game.NPC;
using Sylelin.Phone.XNA.Game.Helpers;
using Microsoft.Xna.Framework;

namespace DungeonStalker2FREE.Core
{
    /// <summary>
    /// Holds the runes entered so far for one casting attempt, plus flags set when they form a
    /// known spell.
    /// </summary>
    public class Magic
    {
        public string RuneString = string.Empty;
        public bool IsASpell;
        public bool Done;
        public void Reset()
        {
            RuneString = string.Empty;
            IsASpell = false;
            Done = false;
        }
        /// <summary>
        /// Rejects a rune already present, so each rune appears at most once in RuneString; the
        /// caller learns of a rejection from the false result.
        /// </summary>
        internal bool AddRune(string rune)
        {
            if (RuneString.IndexOf(rune) != -1)
                return false;
            RuneString += rune;
            return true;
        }
        /// <summary>
        /// Needs at least one rune in RuneString, otherwise Substring gets a negative start.
        /// </summary>
        public string LastRune
        {
            get
            {
                return RuneString.Substring(RuneString.Length - 1);
            }
        }
        /// <summary>
        /// Needs at least two runes; for "ABC" this returns "B".
        /// </summary>
        public string PreviousLastRune
        {
            get
            {
                return RuneString.Substring(RuneString.Length - 2, 1);
            }
        }
        /// <summary>
        /// Only an exact match counts, and it sets both IsASpell and Done; a failed check leaves
        /// both flags as they were.
        /// </summary>
        public bool CheckIfIsASpell(List<Spell> spells)
        {
            foreach (Spell sp in spells)
            {
                if (sp.Sequence == RuneString)
                {
                    IsASpell = true;
                    Done = true;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Reports true when no spell's Sequence begins with the current runes. With spells "AB"
        /// and "ACD", the string "AC" is still possible but "BA" is not. Zero or one rune never
        /// counts as impossible.
        /// </summary>
        internal bool CheckIfItsImpossible(List<Spell> spells)
        {
            if (RuneString.Length <= 1) return false;
            foreach (Spell sp in spells)
            {
                if (sp.Sequence.IndexOf(RuneString) == 0)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Returns the first spell whose Sequence equals RuneString exactly, or null.
        /// </summary>
        internal Spell GetSpell(List<Spell> spells)
        {
            foreach (Spell sp in spells)
                if (sp.Sequence == RuneString)
                    return sp;
            return null;
        }
    }

    public class Hero : Player
    {
        public Vector3 GamePosition = Vector3.Zero;
        public int SlotID = -1;

        public Regen Health;
        public Regen Mana;

        public float GameDirection;

        public float Gold;
        public float Experience;
        public float ExpToNextLevel;

        public bool KnownsMagic;

        /// <summary>
        /// Stats holds the base values that levelling and point spending change; FullStats is
        /// rebuilt from Stats, equipment and skills by RefreshEquipmentAndSkillsStats.
        /// </summary>
        public CombatResists Resists = new CombatResists();
        public CombatStats Stats = new CombatStats();
        public CombatStats FullStats = new CombatStats();

        public int SkillPoints;
        public int StatsPoints;

        public List<InventorySlot> Inventory = new List<InventorySlot>();
        public List<InventorySlot> Equipment = new List<InventorySlot>();
        public List<PlayerSkill> Skills = new List<PlayerSkill>();
        public List<RunningQuest> Quests = new List<RunningQuest>();
        public List<string> CompletedQuests = new List<string>();
        public List<string> NPCMet = new List<string>();
        public List<string> MonstersKilled = new List<string>();
        public List<string> ReadMessages = new List<string>();
        public List<string> CastedSpells = new List<string>();
        public List<string> VisitedMaps = new List<string>();
        public int MapIndex = -1;
        public string KnownRunes = string.Empty;

        public int TutorialStep;
        public int DeathCount;

        /// <summary>
        /// Replaces Equipment with 14 slots in a fixed order. Other methods reach slots by
        /// position: 5 is LEFTHAND and 10 to 13 are the BUFF slots. Reordering these lines changes
        /// which items those indices read.
        /// </summary>
        public void Initialize()
        {
            Health = new Regen();
            Mana = new Regen();
            Level = 1;

            Equipment = new List<InventorySlot>();
            Equipment.Add(new InventorySlot { Key = "HEAD" });
            Equipment.Add(new InventorySlot { Key = "BODY" });
            Equipment.Add(new InventorySlot { Key = "LEGS" });
            Equipment.Add(new InventorySlot { Key = "FEET" });
            Equipment.Add(new InventorySlot { Key = "NECK" });

            Equipment.Add(new InventorySlot { Key = "LEFTHAND" });
            Equipment.Add(new InventorySlot { Key = "RIGHTHAND" });
            Equipment.Add(new InventorySlot { Key = "RANGED" });

            Equipment.Add(new InventorySlot { Key = "LEFTRING" });
            Equipment.Add(new InventorySlot { Key = "RIGHTRING" });

            Equipment.Add(new InventorySlot { Key = "BUFF0" });
            Equipment.Add(new InventorySlot { Key = "BUFF1" });
            Equipment.Add(new InventorySlot { Key = "BUFF2" });
            Equipment.Add(new InventorySlot { Key = "BUFF3" });

            // Appends INV0 to INV27 to the existing Inventory list.
            for (int a = 0; a < 28; a++)
                Inventory.Add(new InventorySlot { Key = "INV" + a.ToString() });

            Stats.Strength = 5;
            Stats.Stamina = 5;
            Stats.Intelligence = 5;
            Stats.Dexterity = 5;
            Stats.Wisdom = 5;
            Stats.Spirit = 5;
            Stats.CriticalStrike = 1;
            Stats.Dodge = 1;
            Stats.Parry = 1;
            UpdateExpToNextLevel();
        }
        int _buffCounter = 0;
        /// <summary>
        /// Buff items wear down on every 31st call, because the counter must exceed 30 before it
        /// resets.
        /// </summary>
        internal void Regenerate()
        {
            Health.Regenerate();
            Mana.Regenerate();

            _buffCounter++;
            if (_buffCounter > 30)
            {
                BuffOut(10);
                BuffOut(11);
                BuffOut(12);
                BuffOut(13);
                _buffCounter = 0;
            }
        }
        /// <summary>
        /// A buff item's Count serves as its remaining duration; it is removed from the slot when
        /// the count reaches zero.
        /// </summary>
        private void BuffOut(int index)
        {
            if (Equipment[index].Item != null)
            {
                Equipment[index].Item.Count--;
                if (Equipment[index].Item.Count <= 0)
                    Equipment[index].Item = null;
            }
        }
        /// <summary>
        /// Base stat plus matching equipment plus skill bonuses, then derived bonuses. The derived
        /// bonuses must come last because they read the finished FullStats. The local armor is
        /// reused as a scratch value for them.
        /// </summary>
        private void RefreshEquipmentAndSkillsStats()
        {
            float armor = Stats.Armor + GetItemValue("shield,body,boots,head,legs,pendant,ring,DEF");
            FullStats.Armor = SkillsHelper.ApplySkillPercent("ARMOR", armor, Skills);

            FullStats.CriticalStrike = Stats.CriticalStrike + GetItemValue("CRI");
            FullStats.Dodge = Stats.Dodge + GetItemValue("DOD");
            FullStats.Parry = Stats.Parry + GetItemValue("PAR");

            // A two-handed item in the LEFTHAND slot adds the IMPE skill value to Parry.
            if (Equipment[5].Item != null && Equipment[5].Item.Hands == 2)
                FullStats.Parry += SkillsHelper.GetSkillValue("IMPE", Skills);

            FullStats.Stamina = Stats.Stamina + GetItemValue("STA");
            FullStats.Strength = Stats.Strength + GetItemValue("STR") + SkillsHelper.GetSkillValue("ROUGH", Skills);
            FullStats.Dexterity = Stats.Dexterity + GetItemValue("DEX") + SkillsHelper.GetSkillValue("DEXT", Skills);
            FullStats.Intelligence = Stats.Intelligence + GetItemValue("INT") + SkillsHelper.GetSkillValue("EYED", Skills);
            FullStats.Wisdom = Stats.Wisdom + GetItemValue("WIS");
            FullStats.Spirit = Stats.Spirit + GetItemValue("SPI");

            FullStats.MDamage = Stats.MDamage + GetItemValue("MAG");
            FullStats.PDamage = Stats.PDamage + GetItemValue("POW");


            //Bonus
            armor = (float)Math.Round(((FullStats.Dexterity + FullStats.Intelligence) / 12.0f), 0);
            // Math.Round uses banker's rounding here. Dexterity 10 plus Intelligence 8 gives 18 /
            // 12 = 1.5, which rounds to 2, and 2.5 would also round to 2.
            FullStats.CriticalStrike += armor;
            FullStats.CriticalStrike += SkillsHelper.GetSkillValue("QUICK", Skills);

            armor = (float)Math.Round((FullStats.Stamina / 6.0f), 0);
            FullStats.Dodge += armor;

            // Strength 15 gives 15 / 6 = 2.5, which rounds to even, so 2 is added to Parry.
            armor = (float)Math.Round((FullStats.Strength / 6.0f), 0);
            FullStats.Parry += armor;
        }
        /// <summary>
        /// Matching is a substring search in the filter text, so a filter may list several type
        /// names separated by commas. A matching item adds its MaxDamage. Each socket in Slots
        /// whose Key appears in the filter adds its Value, whether or not the item type matched.
        /// </summary>
        private float GetItemValue(string typefilter)
        {
            float sum = 0;
            for (int index = 0; index < Equipment.Count; index++)
            {
                if (Equipment[index].Item != null)
                {
                    if (typefilter.IndexOf(Equipment[index].Item.ItemType) != -1)
                        sum += Equipment[index].Item.MaxDamage;

                    if (Equipment[index].Item.Slots != null && Equipment[index].Item.Slots.Length > 0)
                    {
                        for (int s = 0; s < Equipment[index].Item.Slots.Length; s++)
                        {
                            if (Equipment[index].Item.Slots[s] != null && typefilter.IndexOf(Equipment[index].Item.Slots[s].Key) != -1)
                                sum += Equipment[index].Item.Slots[s].Value;
                        }
                    }
                }
            }
            return sum;
        }
        /// <summary>
        /// The MEDIC skill scales the amount before it is added. The cast to int drops any
        /// fraction, and the result is capped at MaxValue.
        /// </summary>
        public void RecoverHealth(int amount)
        {
            amount = (int)SkillsHelper.ApplySkillPercent("MEDIC", amount, Skills);
            Health.Value += amount;
            if (Health.Value > Health.MaxValue)
                Health.Value = Health.MaxValue;
        }
        /// <summary>
        /// Uses the same MEDIC scaling as RecoverHealth.
        /// </summary>
        public void RecoverMana(int amount)
        {
            amount = (int)SkillsHelper.ApplySkillPercent("MEDIC", amount, Skills);
            Mana.Value += amount;
            if (Mana.Value > Mana.MaxValue)
                Mana.Value = Mana.MaxValue;
        }

        /// <summary>
        /// Quadratic curve: level 1 needs 20, level 2 needs 80, level 3 needs 180.
        /// </summary>
        private void UpdateExpToNextLevel()
        {
            ExpToNextLevel = (20 * Level) * Level;
        }
        /// <summary>
        /// Raises at most one level per call, and surplus experience carries over. At level 1, 25
        /// experience leaves 5 at level 2, with 80 needed next. Callers must loop to apply several
        /// levels.
        /// </summary>
        public bool LevelUp()
        {
            if (Experience >= ExpToNextLevel)
            {
                float diff = Experience - ExpToNextLevel;
                if (diff > 0)
                    Experience = diff;
                else
                    Experience = 0;

                Level++;
                SkillPoints++;

                UpdateExpToNextLevel();
                // The maxima are recomputed before the pools are refilled so the refill uses the
                // new level's values.
                UpdateStatsEffects();
                Health.Value = Health.MaxValue;
                Mana.Value = Mana.MaxValue;
                return true;
            }
            return false;
        }
        /// <summary>
        /// With level 1 and Stamina 5, maximum health is 35 + 4 + 25 = 64 before the SURV skill
        /// scales it.
        /// </summary>
        public void UpdateStatsEffects()
        {
            RefreshEquipmentAndSkillsStats();

            float maxhealth = 35 + (Level * 4) + (FullStats.Stamina * 5);
            float maxmana = 35 + (Level * 4) + (FullStats.Intelligence * 5);
            maxhealth = SkillsHelper.ApplySkillPercent("SURV", maxhealth, Skills);
            maxmana = SkillsHelper.ApplySkillPercent("SMART", maxmana, Skills);

            // The WALL bonus applies only when the LEFTHAND item's Description is exactly
            // "Shield".
            if (Equipment[5].Item != null && Equipment[5].Item.Description == "Shield")
                maxhealth = SkillsHelper.ApplySkillPercent("WALL", maxhealth, Skills);

            // A new hero has no maxima yet: the first call fills both pools.
            if (Health.MaxValue == 0)
            {
                Health.Value = maxhealth;
                Mana.Value = maxmana;
            }
            Health.MaxValue = maxhealth;
            Mana.MaxValue = maxmana;

            // Clamping keeps current values within a maximum lowered by removed gear or skills.
            if (Health.Value > Health.MaxValue)
                Health.Value = Health.MaxValue;
            if (Mana.Value > Mana.MaxValue)
                Mana.Value = Mana.MaxValue;

        }

        internal void SufferDamage(Damage attack)
        {
            // Only an attack whose Result is Hit deals damage. Any other result leaves health
            // unchanged.
            if (attack.Result == CombatResultType.Hit)
            {
                Health.Value -= attack.Amount;
                // Health never goes below zero.
                if (Health.Value < 0)
                    Health.Value = 0;
            }
        }

        /// <summary>
        /// Adds a new entry without checking for an existing one with the same key.
        /// </summary>
        internal void AcceptQuest(string questkey)
        {
            RunningQuest rq = new RunningQuest();
            rq.Key = questkey;
            Quests.Add(rq);
        }
        public bool QuestIsRunning(string questkey)
        {
            foreach (RunningQuest q in Quests)
                if (q.Key == questkey)
                    return true;
            return false;
        }
        public bool QuestIsCompleted(string questkey)
        {
            return CompletedQuests.Contains(questkey);
        }
        public bool QuestRunningOrCompleted(string questkey)
        {
            if (CompletedQuests.Contains(questkey))
                return true;
            foreach (RunningQuest q in Quests)
                if (q.Key == questkey)
                    return true;
            return false;
        }
        /// <summary>
        /// An empty CashInActor lets any actor accept the quest. The required item is looked up by
        /// name from StringValue. An IntValue of -1 means owning the item is enough; otherwise its
        /// Count must reach IntValue.
        /// </summary>
        public bool QuestCanBeCashedIn(Quest quest, string actorname)
        {
            foreach (RunningQuest q in Quests)
            {
                if (q.Key == quest.Key)
                {
                    if (quest.CashInActor.Length > 0 && quest.CashInActor != actorname)
                        return false;
                    InventoryItem reqitem = InventoryHelper.GetInventoryItemByName(quest.StringValue, this.Inventory);
                    if (reqitem == null) return false;
                    if (quest.IntValue == -1) return true;
                    return reqitem.Count >= quest.IntValue;
                }
            }
            return false;
        }
    }
}
