/*
 * Holds a single cube cell: a whole-unit position, a current colour beside the colour it was built
 * with, a visibility flag, and motion fields (speed, lifetime, gravity) for voxels that move.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace VoxyEngine
{
    public class Voxel
    {
        public Vector3 position;
        public Color color;
        /// <summary>
        /// Keeps the constructor's colour even if the public color field is later changed.
        /// </summary>
        public Color originalColor;
        public bool visible;
        public int lifeTime;
        public Vector3 speed;
        public float gravity = -9.8f;
        public Voxel(Vector3 position, Color color)
        {
            this.position = position;
            // The int cast truncates toward zero, so 3.7 becomes 3 and -1.5 becomes -1.
            this.position.X = (int)position.X;
            this.position.Y = (int)position.Y;
            this.position.Z = (int)position.Z;
            visible = true;
            this.color = color;
            this.originalColor = color;
        }
        
        /// <summary>
        /// The first constructor leaves speed at zero and lifeTime at 0. This one sets both.
        /// </summary>
        public Voxel(Vector3 position, Color color, Vector3 speed, int lifeTime)
        {
            this.position = position;
            this.position.X = (int)position.X;
            this.position.Y = (int)position.Y;
            this.position.Z = (int)position.Z;
            visible = true;
            this.color = color;
            this.originalColor = color;
            this.speed = speed;
            this.lifeTime = lifeTime;
        }     
    }
}
