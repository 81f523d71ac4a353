/*
 * Writes a 2x3x2 model with one hidden block into a Content folder under the test output and reads
 * it back twice: by bare name through the constructor, and by full path through LoadInEditor. Both
 * copies must match each block's position, colour and visibility and hold each block in its own
 * grid cell. The second test swaps the console writer to capture output and checks that each
 * loader prints "File Not Found" once for a missing file.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Xunit;

namespace VoxyEngine.Tests
{
    public class FileTests
    {
        [Fact]
        public void SavedModelReadsBackFromContentAndFromItsPath()
        {
            VoxelSpace model = new VoxelSpace(2, 3, 2);
            model.Fill(new Color(10, 20, 30, 40));
            // One block is hidden so that visibility has to survive the round trip.
            model.voxels[5].visible = false;
            string content = Path.Combine(AppContext.BaseDirectory, "Content");
            Directory.CreateDirectory(content);
            model.Save(Path.Combine(content, "saved.vox"));

            // Only a name is given; the file is found under the Content folder created above.
            VoxelSpace loaded = new VoxelSpace("saved.vox");
            // meshSize is one less than spaceSize on each axis: (2, 3, 2) gives (1, 2, 1).
            Assert.Equal(new Vector3(1, 2, 1), loaded.meshSize);
            Assert.Equal(new Vector3(2, 3, 2), loaded.spaceSize);
            Assert.Equal(model._vertices.Count, loaded._vertices.Count);
            VoxelSpace edited = new VoxelSpace(2, 3, 2);
            edited.LoadInEditor(Path.Combine(content, "saved.vox"));
            Assert.Equal(new Vector3(1, 2, 1), edited.meshSize);
            foreach (VoxelSpace read in new[] { loaded, edited })
            {
                Assert.Equal(12, read.voxels.Count);
                for (int i = 0; i < 12; i++)
                {
                    Assert.Equal(model.voxels[i].position, read.voxels[i].position);
                    Assert.Equal(model.voxels[i].color, read.voxels[i].color);
                    Assert.Equal(i != 5, read.voxels[i].visible);
                    // A read block must be the very object stored in the grid cell at its
                    // position.
                    Assert.Same(read.voxels[i], read.voxelSpace[(int)model.voxels[i].position.X, (int)model.voxels[i].position.Y, (int)model.voxels[i].position.Z]);
                }
            }
        }

        [Fact]
        public void MissingModelPrintsFileNotFound()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                new VoxelSpace("not-there.vox");
                new VoxelSpace(1, 1, 1).LoadInEditor(Path.Combine(AppContext.BaseDirectory, "not-there.vox"));
            }
            finally
            {
                // In finally, so the real console comes back even if a constructor throws.
                Console.SetOut(console);
            }
            Assert.Equal("File Not Found" + Environment.NewLine + "File Not Found" + Environment.NewLine, output.ToString());
        }
    }
}
