/*
 * Tests how hits and SimpleBum turn a model's blocks into loose pieces that move, fall and age.
 * Block builds a filled 5-cube at a known place, and Emitter builds the free space that takes in
 * what a hit removes. Each Update is given one fixed tick, so motion and lifeTime are counted in
 * calls and not in seconds.
 */
using System;
using Microsoft.Xna.Framework;
using Xunit;

namespace VoxyEngine.Tests
{
    public class DebrisTests
    {
        /// <summary>
        /// One sixtieth of a second; the tests expect one Update to move each piece once and lower
        /// its lifeTime by one.
        /// </summary>
        private static readonly GameTime Tick = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));

        /// <summary>A 5x5x5 block whose centre cell (2, 2, 2) stands at world (10, 2, 10).</summary>
        private static VoxelSpace Block()
        {
            VoxelSpace block = new VoxelSpace(5, 5, 5);
            block.Fill(Color.Red);
            block.SetPosition(new Vector3(10, 2, 10));
            return block;
        }

        private static VoxelSpace Emitter()
        {
            VoxelSpace emitter = new VoxelSpace(1, 1, 1);
            emitter.isFree = true;
            return emitter;
        }

        [Fact]
        public void EachSphereHitTakesOnlyTheBlocksWithinItsRadius()
        {
            // The three hit methods get the same centre and radius, and each one runs on a fresh
            // block and emitter.
            Action<VoxelSpace, VoxelSpace>[] hits =
            {
                (block, emitter) => block.SphereHit(new Vector3(10, 2, 10), 1, emitter, Vector3.Zero),
                (block, emitter) => block.SphereHit2(new Vector3(10, 2, 10), 1, emitter, Vector3.Zero),
                (block, emitter) => block.SphereHit3(new Vector3(10, 2, 10), 1, emitter, Vector3.Zero, 0.01f),
            };
            foreach (Action<VoxelSpace, VoxelSpace> hit in hits)
            {
                VoxelSpace block = Block();
                VoxelSpace emitter = Emitter();
                hit(block, emitter);
                // The centre cell and its six neighbours; the cells a diagonal away stay.
                Assert.Equal(125 - 7, block.voxels.Count);
                Assert.Equal(7, emitter.voxels.Count);
                Assert.Null(block.voxelSpace[2, 2, 2]);
                Assert.Null(block.voxelSpace[1, 2, 2]);
                Assert.Null(block.voxelSpace[2, 3, 2]);
                // Cell (1, 1, 2) is √2 ≈ 1.41 from the centre, which is beyond radius 1.
                Assert.NotNull(block.voxelSpace[1, 1, 2]);
                Assert.Contains(emitter.voxels, v => v.position == new Vector3(2, 4, 2));
                // Every piece a hit removes starts with a lifeTime of 1000.
                Assert.All(emitter.voxels, v => Assert.Equal(1000, v.lifeTime));
            }
        }

        [Fact]
        public void LooseBlocksMoveFallAndStopAtHeightOne()
        {
            VoxelSpace emitter = Emitter();
            Block().SphereHit(new Vector3(10, 2, 10), 1, emitter, new Vector3(0.5f, 0, 0));
            // Read before the tick, so the check can show that one Update adds speed to position
            // exactly once.
            Vector3 start = emitter.voxels[0].position;
            Vector3 speed = emitter.voxels[0].speed;
            emitter.Update(Tick);
            Assert.Equal(start + speed, emitter.voxels[0].position);
            Assert.Equal(999, emitter.voxels[0].lifeTime);
            // Loose blocks show all faces but the bottom.
            Assert.Equal(7 * 5 * 6, emitter._vertices.Count);

            // Together with the one before, this makes 200 ticks: lifeTime goes from 1000 down to
            // 800, and every piece has come to rest at Y 1.
            for (int i = 0; i < 199; i++)
                emitter.Update(Tick);
            Assert.All(emitter.voxels, v => Assert.Equal(1, v.position.Y));
            Assert.All(emitter.voxels, v => Assert.Equal(800, v.lifeTime));
        }

        [Fact]
        public void SimpleBumBreaksTheWholeModelUpWhereItStands()
        {
            VoxelSpace block = Block();
            // Taken before SimpleBum, so the test can show that breaking the model up does not
            // move where its blocks are drawn.
            float drawnBottom = block.position.Y - block.meshSize.Y * 0.5f;
            block.SimpleBum();
            Assert.True(block.isFree);
            // Without a push, pieces get no X speed and none of them moves downward.
            Assert.All(block.voxels, v => Assert.True(v.speed.X == 0 && v.speed.Y >= 0));
            // Draw places a block at position - meshSize / 2 + its own position.
            Assert.Equal(drawnBottom, block.position.Y - block.meshSize.Y * 0.5f + block.voxelSpace[0, 0, 0].position.Y);
            for (int i = 0; i < 200; i++)
                block.Update(Tick);
            Assert.All(block.voxels, v => Assert.Equal(1, block.position.Y - block.meshSize.Y * 0.5f + v.position.Y));

            VoxelSpace pushed = Block();
            pushed.SimpleBum(new Vector3(1, 0, 0));
            // A push of (1, 0, 0) gives each piece an X speed between 0.75 and 1.25.
            Assert.All(pushed.voxels, v => Assert.InRange(v.speed.X, 0.75f, 1.25f));
        }
    }
}
