/*
 * Wraps one BasicEffect with vertex colours and no lighting, together with a camera and a floor
 * mesh. Every draw sets the effect's World matrix, applies pass 0 and sends a triangle list of
 * count/3 triangles. Shadows are drawn in order: BeginShadows switches to a 400x240 target,
 * DrawShadowVoxelSpace draws each model flattened and faded, EndShadows restores a target, and
 * DrawShadowMap stretches the result over 800x480 at 30% strength.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace VoxyEngine
{
    public class VoxelRender
    {
        public BasicEffect basicEffect;

        private GraphicsDevice device;

        private RenderTarget2D shadowMap;

        /// <summary>
        /// The angle is in degrees and is applied about Y and then X.
        /// </summary>
        public float rotation = 0f;

        public Vector3 cameraPosition = new Vector3(64, 140, 120);
        public Vector3 lookAt = new Vector3(64, 48, 88);

        private float aspectRatio;

        private Rectangle drawRectangle;

        //Floor
        private List<VertexPositionColor> _vertices = new List<VertexPositionColor>();

        public VoxelRender(GraphicsDevice graphicsDevice)
        {
            device = graphicsDevice;
            aspectRatio = device.Viewport.AspectRatio;

            basicEffect = new BasicEffect(graphicsDevice);
            basicEffect.VertexColorEnabled = true;
            basicEffect.TextureEnabled = false;
            basicEffect.LightingEnabled = false;
            // With rotation at 0 this matrix is the identity.
            basicEffect.World = Matrix.CreateRotationY(MathHelper.ToRadians(rotation)) * Matrix.CreateRotationX(MathHelper.ToRadians(rotation)) * Matrix.CreateTranslation(Vector3.Zero);
            basicEffect.View = Matrix.CreateLookAt(cameraPosition, lookAt, Vector3.Up);
            // Geometry closer than 1 unit or farther than 300 units from the eye is clipped.
            basicEffect.Projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45.0f), aspectRatio, 1.0f, 300.0f);

            //GRAPHICS
            shadowMap = new RenderTarget2D(graphicsDevice, 400, 240, false, SurfaceFormat.Color, DepthFormat.Depth16);

            drawRectangle = new Rectangle(0, 0, 800, 480);
        }

        /// <summary>
        /// This uses the aspect ratio taken from the viewport at construction, so later viewport
        /// changes are not reflected.
        /// </summary>
        public Matrix GetProjectionMatrix()
        {
            return Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45.0f), aspectRatio, 1.0f, 300.0f);
        }

        public Matrix GetViewMatrix()
        {
            return Matrix.CreateLookAt(cameraPosition, lookAt, Vector3.Up);
        }

        public Matrix GetWorldMatrix()
        {
            return Matrix.CreateRotationY(MathHelper.ToRadians(rotation)) * Matrix.CreateRotationX(MathHelper.ToRadians(rotation)) * Matrix.CreateTranslation(Vector3.Zero);
        }

        public void SetCameraPosition(Vector3 newCameraPosition, Vector3 newLookAt)
        {
            lookAt = newLookAt;
            basicEffect.View = Matrix.CreateLookAt(newCameraPosition, lookAt, Vector3.Up);
            cameraPosition = newCameraPosition;
        }

        /// <summary>
        /// Eye and target move together, so the view direction stays the same. From the defaults,
        /// (10,0,0) gives an eye at (74,140,120) looking at (74,48,88).
        /// </summary>
        public void CameraTranslate(Vector3 translate)
        {            
            lookAt += translate;
            // The field has not been updated yet, so the sum is the new eye position.
            basicEffect.View = Matrix.CreateLookAt(cameraPosition + translate, lookAt, Vector3.Up);
            cameraPosition += translate;

        }
        
        /// <summary>
        /// Builds a fixed 128x128 square at height 0 from two triangles. Calls append, so calling
        /// again adds another quad.
        /// </summary>
        public void CreateFloor(Color floorColor)
        {
            Vector3 topLeftFront = new Vector3(0, 0, 128);
            Vector3 topLeftBack = new Vector3(0, 0, 0);
            Vector3 topRightFront = new Vector3(128, 0, 128);
            Vector3 topRightBack = new Vector3(128, 0, 0);

            _vertices.Add(new VertexPositionColor(topRightBack, floorColor));
            _vertices.Add(new VertexPositionColor(topRightFront, floorColor));
            _vertices.Add(new VertexPositionColor(topLeftFront, floorColor));

            _vertices.Add(new VertexPositionColor(topLeftBack, floorColor));
            _vertices.Add(new VertexPositionColor(topRightBack, floorColor));
            _vertices.Add(new VertexPositionColor(topLeftFront, floorColor));
        }

        /// <summary>
        /// The rectangle's X maps to world x and its Y maps to world z. For example, (0,0,64,32)
        /// spans x 0–64 and z 0–32.
        /// </summary>
        public void CreateFloor(Color floorColor, Rectangle rect)
        {
            Vector3 topLeftFront = new Vector3(rect.X, 0, rect.Y + rect.Height);
            Vector3 topLeftBack = new Vector3(rect.X, 0, rect.Y);
            Vector3 topRightFront = new Vector3(rect.X + rect.Width, 0, rect.Y + rect.Height);
            Vector3 topRightBack = new Vector3(rect.X + rect.Width, 0, rect.Y);

            _vertices.Add(new VertexPositionColor(topRightBack, floorColor));
            _vertices.Add(new VertexPositionColor(topRightFront, floorColor));
            _vertices.Add(new VertexPositionColor(topLeftFront, floorColor));

            _vertices.Add(new VertexPositionColor(topLeftFront, floorColor));
            _vertices.Add(new VertexPositionColor(topLeftBack, floorColor));
            _vertices.Add(new VertexPositionColor(topRightBack, floorColor));
        }

        public void DrawFloor()
        {
            // If no floor has been created, nothing is drawn.
            if (_vertices.Count > 0)
            {
                this.basicEffect.World = Matrix.CreateRotationY(MathHelper.ToRadians(rotation)) * Matrix.CreateRotationX(MathHelper.ToRadians(rotation)) * Matrix.CreateTranslation(Vector3.Zero);
                basicEffect.CurrentTechnique.Passes[0].Apply();
                device.DrawUserPrimitives(PrimitiveType.TriangleList, _vertices.ToArray(), 0, _vertices.Count / 3);
            }
        }

        /// <summary>
        /// Reads the space's vertex list directly and copies it to an array on every call.
        /// </summary>
        public void DrawVoxelSpace(VoxelSpace vs, Matrix transform)
        {
            if (vs._vertices.Count > 0)
            {
                // The model is placed first, so the scene's rotation turns it with the floor.
                this.basicEffect.World = transform * GetWorldMatrix();
                basicEffect.CurrentTechnique.Passes[0].Apply();
                device.DrawUserPrimitives(PrimitiveType.TriangleList, vs._vertices.ToArray(), 0, vs._vertices.Count/3);
            }

        }

        public void BeginShadows()
        {
            device.SetRenderTarget(shadowMap);
            // Clearing to Transparent leaves pixels with no shadow see-through when the map is
            // blended.
            device.Clear(Color.Transparent);
        }

        public void EndShadows(RenderTarget2D preRenderTarget)
        {
            device.SetRenderTarget(preRenderTarget);
        }

        public void EndShadows()
        {
            device.SetRenderTarget(null);            
        }

        public void DrawShadowMap(SpriteBatch spriteBatch)
        {
            spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend, null, DepthStencilState.DepthRead, RasterizerState.CullCounterClockwise);
            
            // Multiplying white by 0.3 scales alpha as well, so the map is laid over the scene at
            // 30% strength.
            spriteBatch.Draw(shadowMap, drawRectangle, Color.White * 0.3f);
            spriteBatch.End();

            // SpriteBatch changes device state, so 3D drawing needs default depth and opaque
            // blending restored.
            device.DepthStencilState = DepthStencilState.Default;
            device.BlendState = BlendState.Opaque;
        }

        public void DrawShadowVoxelSpace(VoxelSpace vs, Matrix transform, float alpha)
        {
            if (vs._shadowVertices.Count > 0)
            {
                // The model is squashed on Y before it is placed, so a voxel 20 units high ends up
                // at 0.2.
                this.basicEffect.World = Matrix.CreateScale(1.0f, 0.01f, 1.0f) * transform * GetWorldMatrix();
                basicEffect.Alpha = alpha;
                basicEffect.CurrentTechnique.Passes[0].Apply();
                device.DrawUserPrimitives(PrimitiveType.TriangleList, vs._shadowVertices.ToArray(), 0, vs._shadowVertices.Count / 3);
                // Alpha is reset so later draws through the shared effect are opaque.
                basicEffect.Alpha = 1.0f;
            }

        }
    }
}
