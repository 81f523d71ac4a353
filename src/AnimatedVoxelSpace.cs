/*
 * Plays a voxel model as a flip-book. Each frame is a separate VoxelSpace whose mesh is built when
 * it is added. Update advances the current frame index from elapsed time and wraps it back to
 * zero. Draw moves only the current frame to the stored position and draws it.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace VoxyEngine
{
    public class AnimatedVoxelSpace
    {
        private float time;
        private Vector3 position;

        public int currentFrame;

        private List<VoxelSpace> frames = new List<VoxelSpace>();

        private float frameTime = 1.0f;
        public AnimatedVoxelSpace()
        {            
            currentFrame = 0;
            // Each frame is shown for 0.15 seconds.
            frameTime = 0.15f;
            position = Vector3.Zero;
        }

        public void AddFrame(VoxelSpace frame)
        {
            frame.BuildMesh();
            frames.Add(frame);            
        }

        public void SetPosition(Vector3 position)
        {
            this.position = position;
            frames[currentFrame].SetPosition(position);
        }

        public void Update(GameTime gameTime)
        {
            if (frameTime > 0f)
            {
                time += (float)gameTime.ElapsedGameTime.TotalSeconds;

                // A long tick can advance several frames at once. For example, 0.4 s elapsed from
                // zero steps two frames and carries 0.1 s into the next call.
                while (time > frameTime)
                {
                    time -= frameTime;
                    currentFrame++;

                    if (currentFrame > frames.Count - 1)
                    {
                        currentFrame = 0;
                    }
                }
            }
        }

        public void Draw(VoxelRender voxelRender)
        {
            // The frame showing now may not have been the one moved by SetPosition.
            frames[currentFrame].SetPosition(position);
            frames[currentFrame].Draw(voxelRender);
        }
    }

}
