/*
 * Checks how a VoxelSpace builds, fills, sizes, mirrors, copies and rotates its blocks, by
 * counting blocks and mesh vertices and by looking at grid cells. Face is the vertex count of one
 * face, so expected mesh sizes read as faces times Face. Where blocks are removed or added, the
 * tests call BuildMesh before counting, so the counts follow a rebuilt mesh.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Xunit;

namespace VoxyEngine.Tests
{
    public class ModelTests
    {
        // Six vertices a face.
        private const int Face = 6;

        [Fact]
        public void ModelMadeInCodeMeshesOnlyItsOpenFaces()
        {
            VoxelSpace space = new VoxelSpace(3, 3, 3);
            space.Fill(Color.Red);
            Assert.Equal(27, space.voxels.Count);
            // Nine faces on each of five sides (no bottom), one shadow quad for each of nine columns.
            Assert.Equal(5 * 9 * Face, space._vertices.Count);
            // 9 columns * 6 = 54 shadow vertices.
            Assert.Equal(9 * Face, space._shadowVertices.Count);

            Voxel centre = space.voxelSpace[1, 1, 1];
            space.RemoveVoxel(centre);
            space.BuildMesh();
            // Five neighbours now show a face into the hole; the one above shows no bottom face.
            Assert.Equal((5 * 9 + 5) * Face, space._vertices.Count);
            Assert.Null(space.voxelSpace[1, 1, 1]);

            space.AddVoxel(new Voxel(new Vector3(1, 1, 1), Color.Blue));
            space.BuildMesh();
            // Filling the hole again closes the five inner faces, so the count goes back to 270.
            Assert.Equal(5 * 9 * Face, space._vertices.Count);
        }

        [Fact]
        public void FillsChooseTheirCells()
        {
            VoxelSpace sphere = new VoxelSpace(8, 8, 8);
            sphere.SphereFill(Color.Red);
            Assert.NotNull(sphere.voxelSpace[4, 4, 4]);
            // (1, 4, 4) lies 3 from the centre cell, inside the sphere.
            Assert.NotNull(sphere.voxelSpace[1, 4, 4]);
            // Exactly the radius away from the centre is outside.
            Assert.Null(sphere.voxelSpace[0, 4, 4]);
            Assert.Null(sphere.voxelSpace[0, 0, 0]);

            VoxelSpace all = new VoxelSpace(4, 4, 4);
            // A threshold of -1 keeps all 64 cells; 999 keeps none.
            all.FillRandom(Color.Red, -1);
            Assert.Equal(64, all.voxels.Count);
            VoxelSpace none = new VoxelSpace(4, 4, 4);
            none.FillRandom(Color.Red, 999);
            Assert.Empty(none.voxels);
        }

        [Fact]
        public void VirtualBlocksGetAGridSizedToTheModel()
        {
            VoxelSpace space = new VoxelSpace(1, 1, 1);
            Voxel corner = new Voxel(new Vector3(0, 0, 0), Color.Red);
            Voxel far = new Voxel(new Vector3(2, 1, 3), Color.Blue);
            space.AddVoxelVirtual(corner);
            space.AddVoxelVirtual(far);
            // The order matters: CalculateSize takes the sizes from the farthest block, and
            // FillSpace then builds a grid that large and places each block in it.
            space.CalculateSize();
            space.FillSpace();
            Assert.Equal(new Vector3(2, 1, 3), space.meshSize);
            // One more than meshSize on each axis, so (2, 1, 3) fits in a (3, 2, 4) grid.
            Assert.Equal(new Vector3(3, 2, 4), space.spaceSize);
            Assert.Same(far, space.voxelSpace[2, 1, 3]);

            // X and Z are flipped within meshSize, x to 2 - x and z to 3 - z, and Y is left alone:
            // (0, 0, 0) becomes (2, 0, 3).
            space.Mirror(new Vector3(1, 0, 1));
            Assert.Equal(new Vector3(2, 0, 3), corner.position);
            Assert.Equal(new Vector3(0, 1, 0), far.position);
            Assert.Same(corner, space.voxelSpace[2, 0, 3]);
            Assert.Same(far, space.voxelSpace[0, 1, 0]);
            // The cell a block left is cleared.
            Assert.Null(space.voxelSpace[2, 1, 3]);
        }

        [Fact]
        public void CopiesKeepTheirOwnBlocks()
        {
            VoxelSpace source = new VoxelSpace(2, 2, 2);
            source.Fill(Color.Red);
            VoxelSpace copy = new VoxelSpace(source);
            Assert.Equal(8, copy.voxels.Count);
            Assert.Equal(source._vertices.Count, copy._vertices.Count);
            // The copy has its own blocks, so moving one of them leaves the source as it was.
            copy.voxels[0].position.X += 5;
            Assert.Equal(0, source.voxels[0].position.X);

            VoxelSpace joined = new VoxelSpace(2, 2, 2);
            joined.AddVoxelSpace(source);
            Assert.Equal(source.voxels[7].position, joined.voxels[7].position);
            // AddVoxelSpace adds new blocks at the same positions and does not share the source's
            // blocks.
            Assert.NotSame(source.voxels[7], joined.voxels[7]);
        }

        [Fact]
        public void RealRotateTurnsTheBlocksThemselves()
        {
            VoxelSpace bar = new VoxelSpace(3, 1, 1);
            bar.Fill(Color.Red);
            // A quarter turn stands the 3-long bar along Z: meshSize becomes (0, 0, 2), the grid
            // is one cell wide in X, and its three cells run along Z.
            bar.RealRotate(MathHelper.PiOver2, 0, 0);
            Assert.Equal(new Vector3(0, 0, 2), bar.meshSize);
            Assert.Equal(1, bar.voxelSpace.GetLength(0));
            for (int z = 0; z < 3; z++)
                Assert.NotNull(bar.voxelSpace[0, 0, z]);
            // The rebuilt vertices follow the turn and reach Z 2.5.
            Assert.Equal(2.5f, bar._vertices.ConvertAll(v => v.Position.Z).Max());
        }
    }
}
