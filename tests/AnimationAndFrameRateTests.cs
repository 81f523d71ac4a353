using System;
using Microsoft.Xna.Framework;
using Xunit;

namespace VoxyEngine.Tests
{
    // FPSCounter is static and the example game of the drawing tests counts its frame too.
    [Collection("Graphics")]
    public class AnimationAndFrameRateTests
    {
        private static GameTime Elapsed(double seconds)
        {
            return new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(seconds));
        }

        [Fact]
        public void AnimationSkipsFramesAfterALongTickAndWraps()
        {
            AnimatedVoxelSpace animation = new AnimatedVoxelSpace();
            for (int i = 0; i < 3; i++)
            {
                VoxelSpace frame = new VoxelSpace(1, 1, 1);
                frame.Fill(Color.Red);
                animation.AddFrame(frame);
            }
            animation.Update(Elapsed(0.1));
            Assert.Equal(0, animation.currentFrame);
            animation.Update(Elapsed(0.3));
            Assert.Equal(2, animation.currentFrame);
            // 0.1 s was left over: 0.35 s moves two frames on, past the last to the first and one more.
            animation.Update(Elapsed(0.25));
            Assert.Equal(1, animation.currentFrame);
        }

        [Fact]
        public void FrameRateCountsTheFramesOfEachSecond()
        {
            // Closes whatever second was open before.
            FPSCounter.Update(Elapsed(1.2));
            for (int i = 0; i < 3; i++)
                FPSCounter.Frame();
            FPSCounter.Update(Elapsed(0.5));
            FPSCounter.Update(Elapsed(0.35));
            // The 0.2 s left over from the first second closes this one early.
            Assert.Equal(3, FPSCounter.frameRate);
        }
    }
}
