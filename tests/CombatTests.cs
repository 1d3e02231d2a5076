/*
 * Checks the combat rules with fixed dice. A Random subclass hands out queued rolls, so every call
 * to Combat, SkillEffect, Regen or SkillDefinition gets known numbers, and each expected damage,
 * result or value can be traced by hand. Each test builds its own objects, so the tests share no
 * state.
 */
using System;
using System.Collections.Generic;
using Sylelin.Phone.XNA.Game.RPG;
using Xunit;

namespace Tests
{
    public class CombatTests
    {
        /// <summary>
        /// Hands out the given rolls: NextDouble values as they are, Next(min, max) as whole
        /// numbers.
        /// </summary>
        private class Rolls : Random
        {
            /// <summary>
            /// Rolls come out in the order given. Once the queue is empty any further roll throws,
            /// so a test that passes new Rolls() also proves that the call rolled nothing.
            /// </summary>
            private readonly Queue<double> _rolls;

            public Rolls(params double[] rolls)
            {
                _rolls = new Queue<double>(rolls);
            }

            public override double NextDouble()
            {
                return _rolls.Dequeue();
            }

            public override int Next(int minValue, int maxValue)
            {
                // The bounds are ignored: the queued value is truncated, so 6 yields 6 whatever
                // range is asked for.
                return (int)_rolls.Dequeue();
            }
        }

        [Fact]
        public void PhysicalAttackRollsWeaponDamageMissAndCritical()
        {
            var sword = new InventoryItem { MinDamage = 4, MaxDamage = 8 };
            var stats = new CombatStats { CriticalStrike = 10 };
            var strong = new CombatStats { Strength = 50 };

            // Each call gets its own rolls, with 6 as the damage inside 4 to 8. A lone 0.04 makes
            // the attack a miss, and a third roll of 0.09 instead of 0.5 makes the blow critical,
            // doubling 6 to 12.
            Damage hit = Combat.PhysicalAttack(sword, null, stats, null, new Rolls(6, 0.5, 0.5));
            Damage miss = Combat.PhysicalAttack(sword, null, stats, null, new Rolls(6, 0.04));
            Damage critical = Combat.PhysicalAttack(sword, null, stats, null, new Rolls(6, 0.5, 0.09));

            Assert.Equal(CombatResultType.Hit, hit.Result);
            Assert.Equal(6, hit.Amount);
            Assert.False(hit.Critical);
            Assert.Equal(CombatResultType.Miss, miss.Result);
            Assert.True(critical.Critical);
            Assert.Equal(12, critical.Amount);
            // Strength 50 lifts the same roll of 6 to 9. With no weapon the result is Unarmed, and
            // no roll is taken.
            Assert.Equal(9, Combat.PhysicalAttack(sword, null, strong, null, new Rolls(6, 0.5, 0.5)).Amount);
            Assert.Equal(CombatResultType.Unarmed, Combat.PhysicalAttack(null, null, null, null, new Rolls()).Result);
        }

        [Fact]
        public void PhysicalDefendDodgesParriesBlocksOrTakesArmoredDamage()
        {
            var stats = new CombatStats { Dodge = 10, Parry = 20, Armor = 100 };
            var shield = new InventoryItem { ItemType = "shield" };
            Func<Damage> blow = () => new Damage { Amount = 40, Result = CombatResultType.Hit };

            // Dodge is checked before parry. A first roll of 0.09 dodges with Dodge 10. After a
            // failed dodge, 0.19 parries with Parry 20, and the same rolls become a Block when a
            // shield is held.
            Assert.Equal(CombatResultType.Dodge, Combat.PhysicalDefend(blow(), null, null, stats, null, null, new Rolls(0.09)).Result);
            Assert.Equal(CombatResultType.Parry, Combat.PhysicalDefend(blow(), null, null, stats, null, null, new Rolls(0.5, 0.19)).Result);
            Assert.Equal(CombatResultType.Block, Combat.PhysicalDefend(blow(), null, shield, stats, null, null, new Rolls(0.5, 0.19)).Result);

            // With both checks failed, Armor 100 halves the 40-point blow to 20.
            Damage landed = Combat.PhysicalDefend(blow(), null, null, stats, null, null, new Rolls(0.5, 0.5));
            Assert.Equal(CombatResultType.Hit, landed.Result);
            Assert.Equal(20, landed.Amount);

            var missed = new Damage { Result = CombatResultType.Miss };
            // A miss comes back as the same object, and no roll is drawn.
            Assert.Same(missed, Combat.PhysicalDefend(missed, null, null, stats, null, null, new Rolls()));
        }

        [Fact]
        public void DamageOverTimeTicksEveryIntervalUntilItsTicksRunOut()
        {
            var health = new Regen { Value = 20, MaxValue = 20 };
            var effect = new SkillEffect { Amount = 5, Interval = 2, Effect = EffectType.DOT, TickCount = 3 };

            var ticks = new List<bool>();
            // Interval 2 makes every second call a tick. Three ticks of 5 take 20 down to 5, then
            // TickCount is 0 and later calls return false.
            for (int i = 0; i < 8; i++)
                ticks.Add(effect.ApplyEffect(health, null));

            Assert.Equal(new[] { false, true, false, true, false, true, false, false }, ticks);
            Assert.Equal(5, health.Value);
            Assert.Equal(0, effect.TickCount);
        }

        [Fact]
        public void RegenerationStopsAtTheMaximum()
        {
            var low = new Regen { Value = 50, MaxValue = 100 };
            var nearlyFull = new Regen { Value = 99.99f, MaxValue = 100 };

            // One call takes 50 to 50.05, while 99.99 stops at MaxValue 100 instead of passing it.
            low.Regenerate();
            nearlyFull.Regenerate();

            Assert.Equal(50.05f, low.Value, 3);
            Assert.Equal(100, nearlyFull.Value);
        }

        [Fact]
        public void SkillDefinitionGivesTheValuesOfALevel()
        {
            var skill = new SkillDefinition
            {
                Description = "Parry +{0}%",
                NextLevelDescription = "{0}%",
                MaxLevel = 3,
                FirstValues = new float[] { 2, 4, 6 },
            };

            // Levels count from 1, so level 2 reads the second first value, 4. With no second
            // values set, 0 comes back.
            Assert.Equal(4, skill.GetFirstValue(2));
            Assert.Equal(0, skill.GetSecondValue(2));
            // With no player skill the description shows the first level's 2. The next-level text
            // for level 2 shows level 3's 6, and at MaxLevel it is empty.
            Assert.Equal("Parry +2%", skill.GetDescriptionString(null));
            Assert.Equal("6%", skill.GetNextLevelString(new PlayerSkill { Level = 2 }));
            Assert.Equal(string.Empty, skill.GetNextLevelString(new PlayerSkill { Level = 3 }));
        }
    }
}
