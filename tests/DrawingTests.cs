/*
 * Renders scenes through the shared graphics fixture and reads the pixels back to check what the
 * camera shows. MakeRender creates a VoxelRender on the fixture's device inside Run and hands it
 * to the setup callback. Pixel projects a world point with that render's own projection, view and
 * world matrices, and At reads that point from the returned row-major 800 by 480 array. Each test
 * draws a scene, compares colours at projected points, and then changes the camera, the model or
 * the alpha and draws again.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace VoxyEngine.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so the shared device and the
    /// static frame counter are never used by two tests at once.
    /// </summary>
    [Collection("Graphics")]
    public class DrawingTests
    {
        private readonly GraphicsFixture graphics;

        public DrawingTests(GraphicsFixture graphics)
        {
            this.graphics = graphics;
        }

        private static VoxelSpace Cube(Color color, Vector3 position)
        {
            VoxelSpace cube = new VoxelSpace(4, 4, 4);
            cube.Fill(color);
            cube.SetPosition(position);
            return cube;
        }

        /// <summary>
        /// The render is created inside graphics.Run on the fixture's device, and setUp receives it
        /// there before it is returned.
        /// </summary>
        private VoxelRender MakeRender(Action<VoxelRender> setUp)
        {
            VoxelRender render = null;
            graphics.Run(device =>
            {
                render = new VoxelRender(device);
                setUp(render);
            });
            return render;
        }

        /// <summary>The pixel that shows a point of the scene, found with the camera's own matrices.</summary>
        private static Point Pixel(VoxelRender render, Vector3 point)
        {
            // The viewport matches the 800 by 480 back buffer, so projected X and Y are pixel
            // coordinates.
            Vector3 p = new Viewport(0, 0, 800, 480).Project(point, render.GetProjectionMatrix(), render.GetViewMatrix(), render.GetWorldMatrix());
            return new Point((int)p.X, (int)p.Y);
        }

        private static Color At(Color[] pixels, Point pixel)
        {
            // Row-major: pixel (3, 2) is at index 2 * 800 + 3 = 1603.
            return pixels[pixel.Y * 800 + pixel.X];
        }

        [Fact]
        public void ExampleGameStartsTheEngine()
        {
            string title = null;
            // The expected prefix is the one ExampleGame.Update writes into Window.Title.
            graphics.Run(device => title = graphics.Title);
            Assert.StartsWith("VoxyEngine example - ", title);
        }

        [Fact]
        public void SceneShowsTheModelOverTheFloorThroughTheCamera()
        {
            VoxelSpace model = Cube(Color.Red, new Vector3(64, 2, 71));
            Vector3 top = new Vector3(64, 4, 71);
            VoxelRender render = MakeRender(r =>
            {
                r.rotation = 3;
                r.CreateFloor(Color.Green);
            });
            // Eye and target are saved so the camera can be put back after the pan.
            Vector3 eye = render.cameraPosition;
            Vector3 lookAt = render.lookAt;
            // Projected before the pan, so once the camera moves this same screen pixel should
            // show floor.
            Point was = Pixel(render, top);
            Action<GraphicsDevice, RenderTarget2D> scene = (device, target) =>
            {
                render.DrawFloor();
                model.Draw(render);
            };
            Color[] pixels = graphics.Render(scene);
            Assert.Equal(Color.Red, At(pixels, was));
            Assert.Equal(Color.Green, At(pixels, Pixel(render, new Vector3(30, 0, 90))));

            // After panning 20 along X the old pixel shows floor; Pixel uses the moved matrices
            // and finds the model again.
            render.CameraTranslate(new Vector3(20, 0, 0));
            Color[] moved = graphics.Render(scene);
            Assert.Equal(Color.Green, At(moved, was));
            Assert.Equal(Color.Red, At(moved, Pixel(render, top)));

            // Restoring the saved eye and target brings the model back to its first pixel.
            render.SetCameraPosition(eye, lookAt);
            Assert.Equal(Color.Red, At(graphics.Render(scene), was));
        }

        [Fact]
        public void VirtualRotateTurnsTheModelWhenDrawn()
        {
            // A 9-long bar along X centred at X 64, so (67, 1, 71) lies on it and (64, 1, 74) lies
            // beside it.
            VoxelSpace bar = new VoxelSpace(9, 1, 1);
            bar.Fill(Color.Red);
            bar.SetPosition(new Vector3(64, 0.5f, 71));
            VoxelRender render = MakeRender(r => r.CreateFloor(Color.Green, new Rectangle(0, 0, 128, 128)));
            Action<GraphicsDevice, RenderTarget2D> scene = (device, target) =>
            {
                render.DrawFloor();
                bar.Draw(render);
            };
            Point alongX = Pixel(render, new Vector3(67, 1, 71));
            Point alongZ = Pixel(render, new Vector3(64, 1, 74));
            Color[] straight = graphics.Render(scene);
            Assert.Equal(Color.Red, At(straight, alongX));
            Assert.Equal(Color.Green, At(straight, alongZ));

            // A quarter turn in the first angle swaps the bar from the X point to the Z point when
            // it is drawn, which shows the turn around the vertical.
            bar.VirtualRotate(MathHelper.PiOver2, 0, 0);
            Color[] turned = graphics.Render(scene);
            Assert.Equal(Color.Green, At(turned, alongX));
            Assert.Equal(Color.Red, At(turned, alongZ));
        }

        [Fact]
        public void CallersOwnVerticesShowTheirColour()
        {
            VertexPositionNormalColor[] triangle =
            {
                new VertexPositionNormalColor(new Vector3(54, 1, 80), Vector3.Up, Color.Yellow),
                new VertexPositionNormalColor(new Vector3(64, 1, 60), Vector3.Up, Color.Yellow),
                new VertexPositionNormalColor(new Vector3(74, 1, 80), Vector3.Up, Color.Yellow),
            };
            VoxelRender render = MakeRender(r => { });
            Color[] pixels = graphics.Render((device, target) =>
            {
                // World is set before Apply, so the caller's triangle uses the same transform as
                // the floor and models.
                render.basicEffect.World = render.GetWorldMatrix();
                render.basicEffect.CurrentTechnique.Passes[0].Apply();
                device.DrawUserPrimitives(PrimitiveType.TriangleList, triangle, 0, 1);
            });
            // At Z 73 the triangle spans X 57.5 to 70.5 (64 ± 6.5), so (64, 1, 73) is inside it.
            Assert.Equal(Color.Yellow, At(pixels, Pixel(render, new Vector3(64, 1, 73))));
        }

        [Fact]
        public void DropShadowsDarkenTheFloorUnderTheModel()
        {
            // The model floats, so the floor under it shows its shadow.
            VoxelSpace model = Cube(Color.Red, new Vector3(64, 20, 71));
            SpriteBatch spriteBatch = null;
            VoxelRender render = MakeRender(r =>
            {
                r.rotation = 3;
                r.CreateFloor(Color.Green);
                spriteBatch = new SpriteBatch(r.basicEffect.GraphicsDevice);
            });
            Color[] pixels = graphics.Render((device, target) =>
            {
                render.BeginShadows();
                model.DrawShadow(render);
                // The target the fixture renders into is passed in here, while the example game
                // calls EndShadows without one.
                render.EndShadows(target);
                device.Clear(Color.Black);
                render.DrawFloor();
                model.Draw(render);
                render.DrawShadowMap(spriteBatch);
            });
            // (64.4, 0, 71.5) lies under the cube floating at height 20; (30, 0, 90) lies well
            // away from it.
            Color shaded = At(pixels, Pixel(render, new Vector3(64.4f, 0, 71.5f)));
            Color open = At(pixels, Pixel(render, new Vector3(30, 0, 90)));
            Assert.Equal(Color.Green, open);
            // The shadowed floor has to be more than 10 lower in green than the open floor.
            Assert.True(shaded.G < open.G - 10, "shadow " + shaded + " beside open floor " + open);
        }

        [Fact]
        public void ShadowIsDrawnWithTheAlphaGiven()
        {
            VoxelSpace model = Cube(Color.Red, Vector3.Zero);
            SpriteBatch spriteBatch = null;
            VoxelRender render = MakeRender(r =>
            {
                r.CreateFloor(Color.Green);
                spriteBatch = new SpriteBatch(r.basicEffect.GraphicsDevice);
            });
            Point shade = Pixel(render, new Vector3(64, 0, 71));
            // Draws only the floor and the shadow at the given alpha, then returns how much the
            // green at the shaded pixel drops below plain green.
            int Darkening(float alpha)
            {
                Color[] pixels = new Color[800 * 480];
                graphics.Run(device =>
                {
                    render.BeginShadows();
                    // The shadow is drawn directly with an explicit translation and alpha, without
                    // the model's own DrawShadow.
                    render.DrawShadowVoxelSpace(model, Matrix.CreateTranslation(62, 0, 69), alpha);
                    render.EndShadows();
                    device.Clear(Color.Black);
                    render.DrawFloor();
                    render.DrawShadowMap(spriteBatch);
                    // The pixels are read inside Run, straight from the back buffer.
                    device.GetBackBufferData(pixels);
                });
                return Color.Green.G - At(pixels, shade).G;
            }
            int light = Darkening(0.4f);
            int full = Darkening(1f);
            // Alpha 0.4 must darken the floor, but by less than alpha 1.
            Assert.True(light > 0 && light < full, "alpha 0.4 darkens by " + light + ", alpha 1 by " + full);
        }

        [Fact]
        public void AnimationDrawsTheFrameShowingAtItsPosition()
        {
            AnimatedVoxelSpace animation = new AnimatedVoxelSpace();
            animation.AddFrame(Cube(Color.Red, Vector3.Zero));
            animation.AddFrame(Cube(Color.Blue, Vector3.Zero));
            animation.SetPosition(new Vector3(64, 2, 71));
            // This 0.2 s tick moves the animation on to its second, blue frame, so the test can
            // show Draw uses the frame currently showing.
            animation.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.2)));
            VoxelRender render = MakeRender(r => r.CreateFloor(Color.Green));
            Color[] pixels = graphics.Render((device, target) =>
            {
                render.DrawFloor();
                animation.Draw(render);
            });
            Assert.Equal(Color.Blue, At(pixels, Pixel(render, new Vector3(64, 4, 71))));
        }
    }
}
