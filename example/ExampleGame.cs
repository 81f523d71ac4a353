/*
 * Builds a small voxel scene once in LoadContent, steps it every tick in Update and renders it in
 * Draw. LoadContent makes the renderer and its floor, a model read by name, a 10-cube filled in
 * code, a 1x1x1 free space that collects broken-off blocks, and a four-frame animation of spheres.
 * Update pans the camera with the arrow keys and fires Space and B once per press by comparing
 * with the previous tick's keyboard. Draw runs the shadow pass between BeginShadows and EndShadows
 * before the visible pass, and the shadow map goes on last.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace VoxyEngine.Example
{
    /// <summary>
    /// Shows how a game joins the engine: a floor, a model read from Content, a model made in
    /// code, an animation and loose debris, drawn with drop shadows.
    /// </summary>
    public class ExampleGame : Game
    {
        private GraphicsDeviceManager graphics;
        private SpriteBatch spriteBatch;
        private VoxelRender voxelRender;
        private VoxelSpace house;
        private VoxelSpace block;
        private VoxelSpace debris;
        private AnimatedVoxelSpace animation;
        private KeyboardState previousKeys;
        private Random rnd = new Random();

        public ExampleGame()
        {
            // VoxelRender stretches its shadow map over 800 by 480.
            graphics = new GraphicsDeviceManager(this);
            // The shadow map is stretched over this size, so the back buffer has to be set to 800
            // by 480 here.
            graphics.PreferredBackBufferWidth = 800;
            graphics.PreferredBackBufferHeight = 480;
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            voxelRender = new VoxelRender(GraphicsDevice);
            voxelRender.CreateFloor(Color.DarkOliveGreen);

            house = new VoxelSpace("house.vox");
            // Draw places blocks from position minus half meshSize, so a Y of half the mesh height
            // plus 0.5 puts the lowest blocks at 0.5 over the floor.
            house.SetPosition(new Vector3(44, house.meshSize.Y * 0.5f + 0.5f, 76));

            block = new VoxelSpace(10, 10, 10);
            block.Fill(Color.SandyBrown);
            block.SetPosition(new Vector3(80, block.meshSize.Y * 0.5f + 0.5f, 76));

            // Debris keeps the hit model's own block positions, so it stands at that model's corner.
            debris = new VoxelSpace(1, 1, 1);
            debris.isFree = true;
            debris.SetPosition(new Vector3(block.position.X - block.meshSize.X * 0.5f, 0, block.position.Z - block.meshSize.Z * 0.5f));

            animation = new AnimatedVoxelSpace();
            Color[] colors = { Color.Gold, Color.Orange, Color.OrangeRed, Color.Orange };
            for (int i = 0; i < colors.Length; i++)
            {
                // Sizes run 4, 6, 8, 6 for i = 0..3 (for i = 2, Math.Min(2, 2) = 2 and 4 + 4 = 8),
                // so the sphere grows and shrinks again before the loop wraps to 4.
                int size = 4 + 2 * Math.Min(i, colors.Length - i);
                VoxelSpace frame = new VoxelSpace(size, size, size);
                frame.SphereFill(colors[i]);
                animation.AddFrame(frame);
            }
            animation.SetPosition(new Vector3(62, 14, 64));
        }

        protected override void Update(GameTime gameTime)
        {
            FPSCounter.Update(gameTime);
            KeyboardState keys = Keyboard.GetState();
            if (keys.IsKeyDown(Keys.Escape))
                Exit();

            Vector3 pan = Vector3.Zero;
            if (keys.IsKeyDown(Keys.Left)) pan.X -= 1;
            if (keys.IsKeyDown(Keys.Right)) pan.X += 1;
            if (keys.IsKeyDown(Keys.Up)) pan.Z -= 1;
            if (keys.IsKeyDown(Keys.Down)) pan.Z += 1;
            if (pan != Vector3.Zero)
                voxelRender.CameraTranslate(pan);

            // Comparing with last tick's state fires once per press, so holding Space does not hit
            // every frame.
            if (keys.IsKeyDown(Keys.Space) && previousKeys.IsKeyUp(Keys.Space))
            {
                // A random point on the model's top, in world space; the debris flies off towards +X.
                Vector3 hit = block.position + new Vector3((rnd.NextSingle() - 0.5f) * block.meshSize.X, block.meshSize.Y * 0.5f, (rnd.NextSingle() - 0.5f) * block.meshSize.Z);
                // The removed cells go into debris with the given speed, so debris is the only
                // space that shows them.
                block.SphereHit(hit, 3, debris, new Vector3(0.3f, 0, 0.1f));
                // The block's mesh is rebuilt after the hit so that its drawn faces match the
                // cells that remain.
                block.BuildMesh();
            }
            if (keys.IsKeyDown(Keys.B) && previousKeys.IsKeyUp(Keys.B))
                house.SimpleBum();
            // Saved only after both key checks, so Space and B each compare against the same
            // earlier tick.
            previousKeys = keys;

            house.Update(gameTime);
            block.Update(gameTime);
            debris.Update(gameTime);
            animation.Update(gameTime);
            Window.Title = "VoxyEngine example - " + FPSCounter.frameRate + " fps";
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            // Only house and block cast shadows; debris and the animation are drawn without one.
            voxelRender.BeginShadows();
            house.DrawShadow(voxelRender);
            block.DrawShadow(voxelRender);
            voxelRender.EndShadows();

            // The visible pass starts after EndShadows; the shadow map is drawn last so it lies
            // over the floor and models.
            GraphicsDevice.Clear(Color.CornflowerBlue);
            voxelRender.DrawFloor();
            house.Draw(voxelRender);
            block.Draw(voxelRender);
            debris.Draw(voxelRender);
            animation.Draw(voxelRender);
            voxelRender.DrawShadowMap(spriteBatch);

            // Frame counts each drawn frame, and FPSCounter.Update turns them into the frameRate
            // shown in the title.
            FPSCounter.Frame();
            base.Draw(gameTime);
        }
    }
}
