using System;
using System.Collections.Generic;

namespace Sylelin.Phone.XNA.Game.RPG
{
    /// <summary>
    /// Combat rules. An attack rolls the blow and returns a Damage; the defender's Defend call
    /// turns it into what lands. Every percent chance is rolled as NextDouble() * 100 &lt; chance.
    /// - Physical attack: a weapon rolls MinDamage to MaxDamage; PDamage is added and Strength
    ///   adds 1% a point. Nothing to strike with (no weapon, no damage) is Unarmed; otherwise 5%
    ///   of blows Miss. Critical chance is CriticalStrike plus the items' CriticalStrike; a
    ///   critical doubles the damage.
    /// - Physical defence: Dodge, then Parry (Block when holding a shield); what lands is cut by
    ///   Armor (× 100 / (100 + Armor)) and by the items' DamageAbsorb percent.
    /// - Magical attack: the spell rolls MinDamage to MaxDamage, grown by LevelProjection for each
    ///   level above 1; MDamage is added and Intelligence adds 1% a point; same critical rule.
    ///   Spells never miss.
    /// - Magical defence: Spirit / 2 percent to Resist; what lands is cut by Wisdom
    ///   (× 100 / (100 + Wisdom)).
    /// A dodged, parried, blocked or resisted blow keeps its rolled amount but is no longer
    /// critical; only its Result says that it did not land. A blow that had not landed on the
    /// way in (Miss, Unarmed) is passed on unchanged.
    /// </summary>
    public class Combat
    {
        private const float MissChance = 5f;

        public static Damage PhysicalAttack(InventoryItem mainweapon, InventoryItem offweapon, CombatStats stats, List<PlayerSkill> skills, Random random)
        {
            Damage damage = new Damage();
            float amount = 0;
            float critical = 0;

            if (mainweapon != null)
            {
                amount = random.Next(mainweapon.MinDamage, mainweapon.MaxDamage + 1);
                critical += mainweapon.CriticalStrike;
            }
            if (offweapon != null)
                critical += offweapon.CriticalStrike;
            if (stats != null)
            {
                amount = (amount + stats.PDamage) * (1 + (stats.Strength / 100f));
                critical += stats.CriticalStrike;
            }

            if (amount <= 0)
            {
                damage.Result = CombatResultType.Unarmed;
                return damage;
            }
            if (random.NextDouble() * 100 < MissChance)
            {
                damage.Result = CombatResultType.Miss;
                return damage;
            }

            return Strike(damage, amount, critical, random);
        }

        public static Damage PhysicalDefend(Damage damage, InventoryItem mainweapon, InventoryItem offweapon, CombatStats stats, List<PlayerSkill> skills, List<SkillEffect> effects, Random random)
        {
            if (damage.Result != CombatResultType.Hit)
                return damage;

            Damage result = new Damage() { Amount = damage.Amount, Result = CombatResultType.Hit };

            if (random.NextDouble() * 100 < stats.Dodge)
            {
                result.Result = CombatResultType.Dodge;
                return result;
            }
            if (random.NextDouble() * 100 < stats.Parry)
            {
                result.Result = (IsShield(mainweapon) || IsShield(offweapon)) ? CombatResultType.Block : CombatResultType.Parry;
                return result;
            }

            result.Critical = damage.Critical;
            float absorb = 0;
            if (mainweapon != null)
                absorb += mainweapon.DamageAbsorb;
            if (offweapon != null)
                absorb += offweapon.DamageAbsorb;

            float amount = result.Amount * (100f / (100f + stats.Armor));
            amount -= amount * (absorb / 100f);
            result.Amount = (float)Math.Round(amount, 0);

            return result;
        }

        public static Damage MagicalAttack(Spell spell, CombatStats stats, List<PlayerSkill> skills, Random random, int level)
        {
            Damage damage = new Damage();
            float amount = random.Next(spell.MinDamage, spell.MaxDamage + 1);
            float critical = 0;

            amount += amount * (spell.LevelProjection * (level - 1));
            if (stats != null)
            {
                amount = (amount + stats.MDamage) * (1 + (stats.Intelligence / 100f));
                critical = stats.CriticalStrike;
            }

            return Strike(damage, amount, critical, random);
        }

        public static Damage MagicalDefend(Damage damage, Spell spell, CombatStats stats, List<PlayerSkill> skills, List<SkillEffect> effects, Random random)
        {
            if (damage.Result != CombatResultType.Hit)
                return damage;

            Damage result = new Damage() { Amount = damage.Amount, Result = CombatResultType.Hit };

            if (random.NextDouble() * 100 < stats.Spirit / 2f)
            {
                result.Result = CombatResultType.Resist;
                return result;
            }

            result.Critical = damage.Critical;
            result.Amount = (float)Math.Round(result.Amount * (100f / (100f + stats.Wisdom)), 0);

            return result;
        }

        /// <summary>
        /// Rolls the critical and fills in a blow that lands.
        /// </summary>
        private static Damage Strike(Damage damage, float amount, float critical, Random random)
        {
            if (random.NextDouble() * 100 < critical)
            {
                damage.Critical = true;
                amount *= 2;
            }

            damage.Amount = (float)Math.Round(amount, 0);
            damage.Result = CombatResultType.Hit;

            return damage;
        }

        private static bool IsShield(InventoryItem item)
        {
            return item != null && item.ItemType == "shield";
        }
    }
}
