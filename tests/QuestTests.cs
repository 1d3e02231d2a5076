/*
 * Checks the text the game builds for quests, rewards and elapsed time, plus one sound manager
 * rule, using plain objects and no running game. Quest strings are built against the actor and
 * item lists passed in, so display names and reward items come from those lists and not from the
 * quest alone.
 */
using System;
using System.Collections.Generic;
using Sylelin.Phone.XNA.Game.Audio;
using Sylelin.Phone.XNA.Game.Helpers;
using Sylelin.Phone.XNA.Game.NPC;
using Sylelin.Phone.XNA.Game.RPG;
using Xunit;

namespace Tests
{
    public class QuestTests
    {
        [Fact]
        public void ActorDisplayNameSpacesAndCapitalisesWords()
        {
            Assert.Equal("Old Guard", new Actor { Name = "old_guard" }.GetFixedName());
        }

        [Fact]
        public void ObjectiveNamesTheTaskAndKnownActors()
        {
            var actors = new List<Actor> { new Actor { Name = "old_guard" } };
            var items = new List<InventoryItem>();

            var kill = new Quest { WinCondition = ConditionType.EntityKilled, StringValue = "Rat" };
            // The key is in capitals while the actor's Name is lower case, yet the expected text
            // uses the actor's display name.
            var meet = new Quest { WinCondition = ConditionType.NPCMet, StringValue = "OLD_GUARD" };
            var bring = new Quest { WinCondition = ConditionType.EntityGained, StringValue = "Bone", IntValue = 3, CashInActor = "old_guard" };
            // An IntValue of -1 gives the find wording, with no count and no actor, while a
            // positive count with a CashInActor gives the bring wording.
            var find = new Quest { WinCondition = ConditionType.EntityGained, StringValue = "Key", IntValue = -1 };

            Assert.Equal("Kill Rat.", kill.GetObjectiveString(actors, items));
            Assert.Equal("Talk to Old Guard.", meet.GetObjectiveString(actors, items));
            Assert.Equal("Bring 3 Bone to Old Guard.", bring.GetObjectiveString(actors, items));
            Assert.Equal("Find Key.", find.GetObjectiveString(actors, items));
        }

        [Fact]
        public void RewardListsGoldExperienceAndItemOrNone()
        {
            var items = new List<InventoryItem> { new InventoryItem { Name = "Dagger" }, new InventoryItem { Name = "Short Sword" } };

            // RewardItem is an index into the items list, so 1 picks Short Sword, not Dagger; the
            // parts are joined with ", " in gold, experience, item order.
            Assert.Equal("100 gold, 50 experience, Short Sword", new Quest { RewardGold = 100, RewardExp = 50, RewardItem = 1 }.GetRewardString(items));
            // With every reward left at its default, the whole string is None.
            Assert.Equal("None", new Quest().GetRewardString(items));
        }

        [Fact]
        public void FriendlyElapsedUsesTheLargestWholeUnit()
        {
            // Each offset lies well inside its band: 20 s is under a minute, 90 s rounds down to 1
            // minute, 310 minutes to 5 hours, 30 hours gives yesterday, 3.5 days rounds down to 3,
            // 70 days gives 2 months and 400 days 1 year.
            Assert.Equal("just now", FriendlyDates.FriendlyElapsed(DateTime.Now.AddSeconds(-20)));
            Assert.Equal("1 minute ago", FriendlyDates.FriendlyElapsed(DateTime.Now.AddSeconds(-90)));
            Assert.Equal("5 hours ago", FriendlyDates.FriendlyElapsed(DateTime.Now.AddMinutes(-310)));
            Assert.Equal("yesterday", FriendlyDates.FriendlyElapsed(DateTime.Now.AddHours(-30)));
            Assert.Equal("3 days ago", FriendlyDates.FriendlyElapsed(DateTime.Now.AddDays(-3.5)));
            Assert.Equal("2 months ago", FriendlyDates.FriendlyElapsed(DateTime.Now.AddDays(-70)));
            Assert.Equal("1 year ago", FriendlyDates.FriendlyElapsed(DateTime.Now.AddDays(-400)));
        }

        [Fact]
        public void SongAskedForWithMusicOffBecomesCurrent()
        {
            var sounds = new SoundManager("test") { MusicIsEnabled = false };

            // Play records the requested key even with music disabled.
            sounds.Play("town", false);

            Assert.Equal("town", sounds.CurrentSongKey);
        }
    }
}
