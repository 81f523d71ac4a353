/*
 * Measures frames per second: Frame is called once per drawn frame, and Update publishes that
 * count to frameRate whenever accumulated game time passes one second.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace VoxyEngine
{
    public static class FPSCounter
    {
        public static int frameRate;
        static int frameCounter;
        static TimeSpan elapsedTime;


        public static void Update(GameTime gameTime)
        {
            elapsedTime += gameTime.ElapsedGameTime;

            if (elapsedTime > TimeSpan.FromSeconds(1))
            {
                // Subtracting rather than zeroing keeps the overshoot.
                elapsedTime -= TimeSpan.FromSeconds(1);
                frameRate = frameCounter;
                frameCounter = 0;
            }
        }

        public static void Frame()
        {
            frameCounter += 1;
        }
    }
}
