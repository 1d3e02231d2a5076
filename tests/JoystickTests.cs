/*
 * Checks the readings Joystick gives for fixed taps: distance and angle from the resting centre,
 * and pinning to the rim. It also covers refusal when disabled or not over-extending, the
 * tolerance of the checked drag, the four-way constraint, move pings and scaling by distance. Each
 * test builds a new Joystick, so no drag state carries from one test to the next.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Sylelin.Phone.XNA.Game.VRControl;
using Xunit;

namespace Tests
{
    // The joystick rests with its button centre at (703, 383) and an extent of 83.
    public class JoystickTests
    {
        [Fact]
        public void DragWithinTheExtentGivesDistanceAndAngleAndMovesTheButton()
        {
            var joystick = new Joystick();

            // The tap is 30 pixels below the centre, and screen y grows downward, so the angle is
            // π/2, or 90 degrees.
            var reading = joystick.TapAndDrag(703, 413);

            Assert.False(reading.IsOutside);
            Assert.Equal(30f, reading.Distance);
            Assert.Equal(MathHelper.PiOver2, reading.Angle, 5);
            Assert.Equal(90f, reading.DegreesAngle, 3);
            Assert.Equal(new Vector2(703, 413), joystick.CurrentButtonPosition);
        }

        [Fact]
        public void DragBeyondTheExtentPinsTheButtonToTheRim()
        {
            var joystick = new Joystick();

            // The tap is 200 pixels right of centre. The reading keeps the full distance, but the
            // button stops at 703 + 83 = 786.
            var reading = joystick.TapAndDrag(903, 383);

            Assert.False(reading.IsOutside);
            Assert.Equal(200f, reading.Distance);
            Assert.Equal(0f, reading.Angle);
            Assert.Equal(new Vector2(703 + 83, 383), joystick.CurrentButtonPosition);
        }

        [Fact]
        public void RejectedDragsGiveAnOutsideReadingWithTheButtonAtRest()
        {
            var strict = new Joystick { AllowOverExtend = false };
            // With AllowOverExtend off, a drag past the extent is refused and the button returns
            // to rest.
            strict.TapAndDrag(713, 383);

            Assert.True(strict.TapAndDrag(903, 383).IsOutside);
            Assert.Equal(new Vector2(703, 383), strict.CurrentButtonPosition);

            var disabled = new Joystick { Enabled = false };
            Assert.True(disabled.TapAndDrag(713, 383).IsOutside);
            Assert.Equal(new Vector2(703, 383), disabled.CurrentButtonPosition);
        }

        [Fact]
        public void CheckedDragIgnoresTapsBeyondTheAreaAndItsTolerance()
        {
            var joystick = new Joystick();
            var first = joystick.TapAndDragChecked(713, 383);

            // The rim's left edge is at 703 − 83 = 620. A tap 49 pixels further left is ignored
            // and keeps the last reading, while one 47 pixels left is accepted.
            Assert.True(joystick.TapAndDragChecked(620 - 49, 383).IsOutside);
            Assert.Equal(first.TapPoint, joystick.LastReading.TapPoint);
            Assert.Equal(new Vector2(713, 383), joystick.CurrentButtonPosition);
            Assert.False(joystick.TapAndDragChecked(620 - 47, 383).IsOutside);
        }

        [Fact]
        public void FourWayConstraintPinsTheTapToTheNearerAxis()
        {
            var joystick = new Joystick { FourWayConstraint = true };

            // The offset (10, 50) is nearer the vertical axis, so x is pinned to 703. The distance
            // still comes from the raw offset, √(10² + 50²) ≈ 51.
            var down = joystick.TapAndDrag(713, 433);
            Assert.Equal(new Vector2(703, 433), down.TapPoint);
            Assert.Equal(MathHelper.PiOver2, down.Angle, 5);
            Assert.Equal((float)Math.Sqrt(10 * 10 + 50 * 50), down.Distance, 4);

            // The offset (50, 10) is nearer the horizontal axis, so y is pinned to 383 and the
            // angle is 0.
            var right = joystick.TapAndDrag(753, 393);
            Assert.Equal(new Vector2(753, 383), right.TapPoint);
            Assert.Equal(0f, right.Angle);
        }

        [Fact]
        public void MovePingComesOnTheFirstDragAndThenEveryMovePingDrags()
        {
            var joystick = new Joystick { MovePing = 3 };

            // With MovePing 3, the pings fall on drags 0, 3 and 6.
            var pings = Enumerable.Range(0, 7).Select(i => joystick.TapAndDrag(713, 383).MovePinged).ToArray();

            Assert.Equal(new[] { true, false, false, true, false, false, true }, pings);
        }

        [Fact]
        public void ApplyPercentScalesByDistanceOverTheExtent()
        {
            var joystick = new Joystick();

            var reading = joystick.TapAndDrag(703 + 41.5f, 383);

            // 41.5 is half the extent of 83, so 10 scales to 5.
            Assert.Equal(5f, joystick.ApplyPercent(reading, 10), 4);
        }
    }
}
