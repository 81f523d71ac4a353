/*
 * Defines a vertex carrying position, normal and colour. The static constructor builds one shared
 * VertexDeclaration, which the graphics device reads through IVertexType, so buffers of this
 * struct map each field to a shader input.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace VoxyEngine
{
    public struct VertexPositionNormalColor : IVertexType
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Color Color;
        public static readonly VertexDeclaration VertexDeclaration;

        public VertexPositionNormalColor(Vector3 p, Vector3 n, Color c)
        {
            Position = p;
            Normal = n;
            Color = c;
        }

        VertexDeclaration IVertexType.VertexDeclaration
        {
            get { return VertexDeclaration; }
        }

        static VertexPositionNormalColor()
        {
            // Byte offsets follow field order: the normal starts after three floats at 12, and the
            // colour starts after six floats at 24.
            VertexElement[] elements =
            {
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                new VertexElement(sizeof(float)*3, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
                new VertexElement(sizeof(float)*3 * 2, VertexElementFormat.Color, VertexElementUsage.Color, 0),

            };
            VertexDeclaration = new VertexDeclaration(elements);
        }
    }
}
