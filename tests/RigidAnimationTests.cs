using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Sylelin.Phone.XNA.Game.Modelling;
using Xunit;

namespace Tests
{
    public class RigidAnimationTests
    {
        [Fact]
        public void ClipRunsToItsEndEachWayAndThenCompletes()
        {
            var open = Matrix.CreateTranslation(0, 40, 0);
            var clip = new ModelAnimationClip(TimeSpan.FromSeconds(1), new List<ModelKeyframe>
            {
                new ModelKeyframe(0, TimeSpan.Zero, Matrix.Identity),
                new ModelKeyframe(0, TimeSpan.FromSeconds(1), open)
            });
            var player = new RigidAnimationPlayer(1);
            int completed = 0;
            player.Completed += (sender, e) => completed++;
            var halfSecond = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.5));

            // Forward, as a tile starts: the end pose shows for one update before Completed.
            player.ParseClip(clip, 1f, TimeSpan.Zero, new[] { Matrix.Identity }, 1);
            player.Update(halfSecond);
            Assert.Equal(Matrix.Identity, player.GetBoneTransforms()[0]);
            player.Update(halfSecond);
            Assert.Equal(open, player.GetBoneTransforms()[0]);
            Assert.Equal(0, completed);
            player.Update(halfSecond);
            Assert.Equal(1, completed);
            player.Update(halfSecond);
            Assert.Equal(1, completed);

            // Backward from the open pose; one huge step (as ReverseOperateTile gives) stops on
            // the start pose without completing in the same call.
            player.ResetClip(-1);
            Assert.Equal(open, player.GetBoneTransforms()[0]);
            player.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromHours(1)));
            Assert.Equal(Matrix.Identity, player.GetBoneTransforms()[0]);
            Assert.Equal(1, completed);
            player.Update(halfSecond);
            Assert.Equal(2, completed);
        }
    }
}
