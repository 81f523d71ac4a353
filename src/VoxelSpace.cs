/*
 * Holds a voxel model twice over: the voxels list owns every Voxel, and voxelSpace is a grid
 * indexed by integer position that BuildMesh consults to drop faces hidden by a neighbour. Fill
 * methods, Load and the copy constructor add voxels. CalculateSize sets meshSize to the largest
 * coordinate, FillSpace then sizes and refills the grid from it, and BuildMesh turns the list into
 * triangle lists for VoxelRender, so after voxels move these three run in that order. Draw and
 * DrawShadow place the mesh with a world matrix centred on half of meshSize. The SphereHit methods
 * hand voxels inside a sphere to another VoxelSpace as moving debris, and SimpleBum marks the
 * whole model free so that Update moves every voxel and rebuilds the mesh on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace VoxyEngine
{
    public class VoxelSpace
    {

        /// <summary>
        /// Indexed [x, y, z] by truncated voxel position, with null for an empty cell; every index
        /// written or read must lie inside its bounds or the array access throws.
        /// </summary>
        public Voxel[,,] voxelSpace;
        /// <summary>
        /// Per-pass column marks [x, z]: BuildMesh clears it, then records the first voxel it meets
        /// in each column so that column gets at most one dropped shadow quad.
        /// </summary>
        Voxel[,] shadowSpace;
        public Vector3 position;
        /// <summary>
        /// Grid dimensions as floats; BuildMesh compares against them to decide when a face lies on
        /// the grid edge and must be drawn without a neighbour lookup.
        /// </summary>
        public Vector3 spaceSize;
        /// <summary>
        /// Largest X, Y and Z among the voxels, not a count: cells 0 to 4 give 4. Draw, DrawShadow
        /// and the SphereHit methods shift by half of it, and FillSpace sizes the grid as meshSize
        /// + 1.
        /// </summary>
        public Vector3 meshSize;

        /// <summary>
        /// BuildMesh walks this list in order, so in each column the earliest listed voxel supplies
        /// the shadow.
        /// </summary>
        public List<Voxel> voxels = new List<Voxel>();
        /// <summary>
        /// Used only when drawing; voxel positions and the SphereHit distance tests ignore it.
        /// </summary>
        private Vector3 rotation = Vector3.Zero;

        /// <summary>
        /// Set by SimpleBum. While true, AddVoxel skips the grid, BuildMesh draws every voxel
        /// without neighbour culling, and Update moves the voxels.
        /// </summary>
        public bool isFree;
                    
        /// <summary>
        /// Triangle list: each emitted face adds six vertices, two triangles sharing a diagonal.
        /// </summary>
        public List<VertexPositionColor> _vertices = new List<VertexPositionColor>();
        /// <summary>
        /// Black shadow quads, also six vertices each, filled by BuildMesh.
        /// </summary>
        public List<VertexPositionColor> _shadowVertices = new List<VertexPositionColor>();

        public Random rnd = new Random();

        /// <summary>
        /// Starts from the 1x1x1 grid that FillSpace makes for no blocks, which stays when the
        /// file is missing.
        /// </summary>
        public VoxelSpace(string filePath) : this(1, 1, 1) {
            Load(filePath);
        }

        /// <summary>
        /// Grid sizes come straight from the arguments; meshSize stays zero until a fill method or
        /// CalculateSize runs, so until then Draw applies no centring shift.
        /// </summary>
        public VoxelSpace(int sizeX, int sizeY, int sizeZ)
        {
            // shadowSpace spans X and Z only, one cell per vertical column.
            shadowSpace = new Voxel[sizeX, sizeZ];
            voxelSpace = new Voxel[sizeX, sizeY, sizeZ];
            spaceSize = new Vector3(sizeX, sizeY, sizeZ);
            position = Vector3.Zero;
        }

        /// <summary>
        /// Each source voxel is recreated from its position and colour only, and the new grid is
        /// sized from source.spaceSize, so every source voxel must fit it. position is left at zero
        /// and isFree at false.
        /// </summary>
        public VoxelSpace(VoxelSpace source)
        {
            shadowSpace = new Voxel[(int)source.spaceSize.X, (int)source.spaceSize.Z];
            voxelSpace = new Voxel[(int)source.spaceSize.X, (int)source.spaceSize.Y, (int)source.spaceSize.Z];
            spaceSize = source.spaceSize;
            meshSize = source.meshSize;

            AddVoxelSpace(source);
            // Built here because AddVoxelSpace builds no mesh.
            BuildMesh();
        }

        /// <summary>
        /// Appends new Voxel objects carrying the source's positions and colours, so the two models
        /// share no Voxel. meshSize and the mesh are left for the caller to update. A cell that is
        /// already taken is overwritten in the grid, while both voxels stay in the list.
        /// </summary>
        public void AddVoxelSpace(VoxelSpace source) {
            foreach (Voxel voxel in source.voxels) {
                AddVoxel(new Voxel(voxel.position, voxel.color));
            }            
        }

        public void SphereFill(Color color) {
            for (int xx = 0; xx < spaceSize.X; xx++)
            {
                for (int yy = 0; yy < spaceSize.Y; yy++)
                {
                    for (int zz = 0; zz < spaceSize.Z; zz++)
                    {
                        // A cell is kept when its integer corner lies strictly closer than
                        // spaceSize.X / 2 to spaceSize * 0.5, so only the X size sets the radius.
                        // With size 4 the centre is (2, 2, 2) and the radius 2: (1, 2, 2) at
                        // distance 1 is kept, and (0, 2, 2) at exactly 2 is not.
                        if (Vector3.Distance(spaceSize * 0.5f, new Vector3(xx, yy, zz)) < spaceSize.X / 2)
                        {
                            AddVoxel(new Voxel(new Vector3(xx, yy, zz), color));
                        }
                    }
                }
            }
            // BuildMesh needs only spaceSize and the grid, so it may run before CalculateSize
            // here; meshSize matters only for later drawing and hits.
            BuildMesh();
            CalculateSize();
        }

        public void Fill(Color color) {
            for (int xx = 0; xx < spaceSize.X; xx++)
            {
                for (int yy = 0; yy < spaceSize.Y; yy++)
                {
                    for (int zz = 0; zz < spaceSize.Z; zz++)
                    {
                        AddVoxel(new Voxel(new Vector3(xx, yy, zz), color));
                    }
                }
            }
            // Every cell is filled, so meshSize ends as spaceSize minus one on each axis.
            BuildMesh();
            CalculateSize();
        }

        public void FillRandom(Color color, int rate)
        {
            for (int xx = 0; xx < spaceSize.X; xx++)
            {
                for (int yy = 0; yy < spaceSize.Y; yy++)
                {
                    for (int zz = 0; zz < spaceSize.Z; zz++)
                    {
                        // rnd.Next(0, 1000) yields 0 to 999, and a cell is filled when the draw
                        // exceeds rate. Rate 900 keeps 99 of every 1000 values, a negative rate
                        // fills every cell, and 999 or more fills none.
                        if(rnd.Next(0, 1000) > rate)
                            AddVoxel(new Voxel(new Vector3(xx, yy, zz), color));
                            
                    }
                }
            }
            BuildMesh();
            CalculateSize();
        }

        /// <summary>
        /// position is where the model's centre lands, since Draw shifts by half of meshSize before
        /// translating here.
        /// </summary>
        public void SetPosition(Vector3 newPosition)
        {
            position = newPosition;
        }

        /// <summary>
        /// Stores angles only; they reach the screen through Draw and DrawShadow.
        /// </summary>
        public void VirtualRotate(float yaw, float pitch, float roll) {
            rotation = new Vector3(yaw, pitch, roll);
        }

        /// <summary>
        /// Turns the voxels themselves about the model's centre, snaps them to the nearest cell
        /// (halves upwards) and moves the model so its smallest position on each axis is 0.
        /// </summary>
        public void RealRotate(float yaw, float pitch, float roll) {
            Matrix turn = Matrix.CreateFromYawPitchRoll(yaw, pitch, roll);
            Vector3 min = new Vector3(float.MaxValue);
            foreach (Voxel voxel in voxels) {
                // Each voxel is turned relative to the model centre, then Floor(v + 0.5) rounds it
                // to a cell: 1.5 becomes 2, -0.5 becomes 0, and 2.49 becomes 2. Two voxels can
                // round onto the same cell; both stay in the list, and FillSpace leaves the later
                // one in the grid.
                voxel.position = Vector3.Floor(Vector3.Transform(voxel.position - meshSize * 0.5f, turn) + new Vector3(0.5f));
                min = Vector3.Min(min, voxel.position);
            }
            // Shifting by the minimum makes every coordinate non-negative, which FillSpace needs
            // in order to index the grid. An empty list skips both loops and ends with a 1x1x1
            // grid.
            foreach (Voxel voxel in voxels) {
                voxel.position -= min;
            }
            // CalculateSize must come first, since FillSpace sizes the new grid from meshSize.
            CalculateSize();
            FillSpace();
            BuildMesh();
        }

        /// <summary>
        /// Clears the grid cell at the voxel's position, whichever voxel occupies it, and removes
        /// the first equal entry from the list; the mesh is not rebuilt.
        /// </summary>
        public void RemoveVoxel(Voxel voxel)
        {
            voxelSpace[(int)voxel.position.X, (int)voxel.position.Y, (int)voxel.position.Z] = null;
            voxels.Remove(voxel);
        }

        /// <summary>
        /// Unless the model is free, writes the grid cell and replaces any voxel already there, so
        /// the position must lie inside voxelSpace. The mesh is not rebuilt.
        /// </summary>
        public void AddVoxel(Voxel voxel)
        {
            if (!isFree)
            {
                voxelSpace[(int)voxel.position.X, (int)voxel.position.Y, (int)voxel.position.Z] = voxel;
            }
            voxels.Add(voxel);
        }

        /// <summary>
        /// List only: the grid is left untouched, so FillSpace has to run before BuildMesh can see
        /// the voxel, as Load does.
        /// </summary>
        public void AddVoxelVirtual(Voxel voxel)
        {
            voxels.Add(voxel);
        }

        /// <summary>
        /// Replaces both grids with arrays one larger than meshSize on each axis, since meshSize is
        /// the highest index: a largest X of 4 gives 5 columns, 0 to 4. meshSize must be current
        /// and every position non-negative. Cells of the old grid are dropped, and the list is
        /// written back in order, so a later voxel wins a shared cell.
        /// </summary>
        public void FillSpace() {
            shadowSpace = new Voxel[(int)meshSize.X + 1, (int)meshSize.Z + 1];
            voxelSpace = new Voxel[(int)meshSize.X + 1, (int)meshSize.Y + 1, (int)meshSize.Z + 1];
            spaceSize = new Vector3((int)meshSize.X + 1, (int)meshSize.Y + 1, (int)meshSize.Z + 1);
            foreach (Voxel voxel in voxels) {
                voxelSpace[(int)voxel.position.X, (int)voxel.position.Y, (int)voxel.position.Z] = voxel;
            }
        }

        /// <summary>
        /// Takes the largest coordinate on each axis, starting from zero, so the result is never
        /// negative and an empty list gives zero.
        /// </summary>
        public void CalculateSize()
        {
            meshSize = Vector3.Zero;
            foreach (Voxel voxel in voxels) {
                Vector3 pos = voxel.position;
                if (meshSize.X < pos.X)
                {
                    meshSize.X = pos.X;
                }
                if (meshSize.Y < pos.Y)
                {
                    meshSize.Y = pos.Y;
                }
                if (meshSize.Z < pos.Z)
                {
                    meshSize.Z = pos.Z;
                }
            }
        }

        /// <summary>
        /// Reflects each voxel within 0 to meshSize on every axis whose component of mirror is
        /// non-zero: with meshSize.X 4, X 1 becomes 3. The grid keeps its size and is cleared, then
        /// refilled from the new positions; the mesh is not rebuilt.
        /// </summary>
        public void Mirror(Vector3 mirror) {            
            Array.Clear(voxelSpace, 0, voxelSpace.Length);
            foreach (Voxel voxel in voxels)
            {
                if (mirror.Z != 0)
                {
                    voxel.position.Z = meshSize.Z - voxel.position.Z;
                }

                if (mirror.Y != 0)
                {
                    voxel.position.Y = meshSize.Y - voxel.position.Y;
                }

                if (mirror.X != 0)
                {
                    voxel.position.X = meshSize.X - voxel.position.X;
                }
                voxelSpace[(int)voxel.position.X, (int)voxel.position.Y, (int)voxel.position.Z] = voxel;
            }
        }

        /// <summary>
        /// Rebuilds both vertex lists from scratch. Each face is two triangles. Faces facing up get
        /// the full colour, those facing along Z get 80% and those along X get 60%. At most five
        /// faces per voxel are emitted, because the face facing down is never built.
        /// </summary>
        public void BuildMesh()
        {
            _vertices.Clear();
            _shadowVertices.Clear();    
            // Column marks belong to a single pass, so they are cleared before the loop.
            Array.Clear(shadowSpace, 0, shadowSpace.Length);
            // An empty model leaves both lists empty.
            if (voxels.Count == 0)
                return;
            foreach (Voxel voxel in voxels)
            {
                // Corners lie 0.5 either side of the position, so each voxel is the unit cube
                // centred on its cell. In these names Forward is -X, Back +X, Left +Z, Right -Z,
                // Up +Y and Down -Y.
                float d = 0.5f;
                Vector3 Forward_Left_Up = voxel.position + new Vector3(-1, 1, 1) * d;
                Vector3 Forward_Right_Up = voxel.position + new Vector3(-1, 1, -1) * d;
                Vector3 Back_Left_Up = voxel.position + new Vector3(1, 1, 1) * d;
                Vector3 Back_Right_Up = voxel.position + new Vector3(1, 1, -1) * d;

                Vector3 Forward_Left_Down = voxel.position + new Vector3(-1, -1, 1) * d;
                Vector3 Forward_Right_Down = voxel.position + new Vector3(-1, -1, -1) * d;
                Vector3 Back_Left_Down = voxel.position + new Vector3(1, -1, 1) * d;
                Vector3 Back_Right_Down = voxel.position + new Vector3(1, -1, -1) * d;
                
                Color color = voxel.color;
                Color color2 = color * 0.8f;
                Color color3 = color * 0.6f;
                // Multiplying a Color by a float scales all four channels, alpha included, so
                // alpha is set back to opaque.
                color2.A = 255;
                
                color3.A = 255;
                
                Color black = Color.Black;
                bool notVisible = false;
                // Free voxels and those with lifeTime above zero skip the grid entirely: the else
                // branch draws all five faces without neighbour checks.
                if (isFree || (voxel.lifeTime > 0))
                    notVisible = true;
                if (!notVisible)
                {
                    // Only the first voxel met in each (x, z) column casts a shadow in this pass.
                    if (shadowSpace[(int)voxel.position.X, (int)voxel.position.Z] == null)
                    {
                        shadowSpace[(int)voxel.position.X, (int)voxel.position.Z] = voxel;
                        // Subtracting position.Y drops the voxel's top face to model height 0.5,
                        // whatever the voxel's height.
                        _shadowVertices.Add(new VertexPositionColor(Back_Right_Up - new Vector3(0, voxel.position.Y, 0), black));
                        _shadowVertices.Add(new VertexPositionColor(Back_Left_Up - new Vector3(0, voxel.position.Y, 0), black));
                        _shadowVertices.Add(new VertexPositionColor(Forward_Left_Up - new Vector3(0, voxel.position.Y, 0), black));
                        _shadowVertices.Add(new VertexPositionColor(Forward_Right_Up - new Vector3(0, voxel.position.Y, 0), black));
                        _shadowVertices.Add(new VertexPositionColor(Back_Right_Up - new Vector3(0, voxel.position.Y, 0), black));
                        _shadowVertices.Add(new VertexPositionColor(Forward_Left_Up - new Vector3(0, voxel.position.Y, 0), black));
                    }
                    // At x = 0 there is no neighbour to test, so the -X face is always drawn;
                    // inside the grid it is drawn only when the cell at x - 1 is empty.
                    if ((int)voxel.position.X > 0)
                    {
                        if (voxelSpace[(int)voxel.position.X - 1, (int)voxel.position.Y, (int)voxel.position.Z] == null)
                        {
                            _vertices.Add(new VertexPositionColor(Forward_Left_Up, color3));
                            _vertices.Add(new VertexPositionColor(Forward_Right_Down, color3));
                            _vertices.Add(new VertexPositionColor(Forward_Right_Up, color3));
                            _vertices.Add(new VertexPositionColor(Forward_Left_Down, color3));
                            _vertices.Add(new VertexPositionColor(Forward_Right_Down, color3));
                            _vertices.Add(new VertexPositionColor(Forward_Left_Up, color3));

                        }
                    }
                    else
                    {
                        _vertices.Add(new VertexPositionColor(Forward_Left_Up, color3));
                        _vertices.Add(new VertexPositionColor(Forward_Right_Down, color3));
                        _vertices.Add(new VertexPositionColor(Forward_Right_Up, color3));
                        _vertices.Add(new VertexPositionColor(Forward_Left_Down, color3));
                        _vertices.Add(new VertexPositionColor(Forward_Right_Down, color3));
                        _vertices.Add(new VertexPositionColor(Forward_Left_Up, color3));

                    }
                    // Same rule against the far edge: at the last column the +X face is always
                    // drawn.
                    if ((int)voxel.position.X < spaceSize.X - 1)
                    {
                        if (voxelSpace[(int)voxel.position.X + 1, (int)voxel.position.Y, (int)voxel.position.Z] == null)
                        {

                            _vertices.Add(new VertexPositionColor(Back_Right_Down, color3));
                            _vertices.Add(new VertexPositionColor(Back_Left_Up, color3));
                            _vertices.Add(new VertexPositionColor(Back_Right_Up, color3));
                            _vertices.Add(new VertexPositionColor(Back_Right_Down, color3));
                            _vertices.Add(new VertexPositionColor(Back_Left_Down, color3));
                            _vertices.Add(new VertexPositionColor(Back_Left_Up, color3));
                        }
                    }
                    else
                    {
                        _vertices.Add(new VertexPositionColor(Back_Right_Down, color3));
                        _vertices.Add(new VertexPositionColor(Back_Left_Up, color3));
                        _vertices.Add(new VertexPositionColor(Back_Right_Up, color3));
                        _vertices.Add(new VertexPositionColor(Back_Right_Down, color3));
                        _vertices.Add(new VertexPositionColor(Back_Left_Down, color3));
                        _vertices.Add(new VertexPositionColor(Back_Left_Up, color3));
                    }
                    // The top face is culled only by the cell above; at the top layer of the grid
                    // it is always drawn.
                    if ((int)voxel.position.Y < spaceSize.Y - 1)
                    {
                        if (voxelSpace[(int)voxel.position.X, (int)voxel.position.Y + 1, (int)voxel.position.Z] == null)
                        {
                            _vertices.Add(new VertexPositionColor(Back_Right_Up, color));
                            _vertices.Add(new VertexPositionColor(Back_Left_Up, color));
                            _vertices.Add(new VertexPositionColor(Forward_Left_Up, color));
                            _vertices.Add(new VertexPositionColor(Forward_Right_Up, color));
                            _vertices.Add(new VertexPositionColor(Back_Right_Up, color));
                            _vertices.Add(new VertexPositionColor(Forward_Left_Up, color));
                        }
                    }
                    else
                    {
                        _vertices.Add(new VertexPositionColor(Back_Right_Up, color));
                        _vertices.Add(new VertexPositionColor(Back_Left_Up, color));
                        _vertices.Add(new VertexPositionColor(Forward_Left_Up, color));
                        _vertices.Add(new VertexPositionColor(Forward_Right_Up, color));
                        _vertices.Add(new VertexPositionColor(Back_Right_Up, color));
                        _vertices.Add(new VertexPositionColor(Forward_Left_Up, color));
                    }
                    // The +Z and -Z faces follow the same edge and neighbour rule, shaded at 80%.
                    if ((int)voxel.position.Z < spaceSize.Z - 1)
                    {
                        if (voxelSpace[(int)voxel.position.X, (int)voxel.position.Y, (int)voxel.position.Z + 1] == null)
                        {
                            _vertices.Add(new VertexPositionColor(Back_Left_Up, color2));
                            _vertices.Add(new VertexPositionColor(Back_Left_Down, color2));
                            _vertices.Add(new VertexPositionColor(Forward_Left_Up, color2));
                            _vertices.Add(new VertexPositionColor(Back_Left_Down, color2));
                            _vertices.Add(new VertexPositionColor(Forward_Left_Down, color2));
                            _vertices.Add(new VertexPositionColor(Forward_Left_Up, color2));

                        }
                    }
                    else
                    {
                        _vertices.Add(new VertexPositionColor(Back_Left_Up, color2));
                        _vertices.Add(new VertexPositionColor(Back_Left_Down, color2));
                        _vertices.Add(new VertexPositionColor(Forward_Left_Up, color2));
                        _vertices.Add(new VertexPositionColor(Back_Left_Down, color2));
                        _vertices.Add(new VertexPositionColor(Forward_Left_Down, color2));
                        _vertices.Add(new VertexPositionColor(Forward_Left_Up, color2));

                    }
                    if ((int)voxel.position.Z > 0)
                    {
                        if (voxelSpace[(int)voxel.position.X, (int)voxel.position.Y, (int)voxel.position.Z - 1] == null)
                        {
                            _vertices.Add(new VertexPositionColor(Forward_Right_Up, color2));
                            _vertices.Add(new VertexPositionColor(Forward_Right_Down, color2));
                            _vertices.Add(new VertexPositionColor(Back_Right_Down, color2));
                            _vertices.Add(new VertexPositionColor(Forward_Right_Up, color2));
                            _vertices.Add(new VertexPositionColor(Back_Right_Down, color2));
                            _vertices.Add(new VertexPositionColor(Back_Right_Up, color2));
                        }
                    }
                    else
                    {
                        _vertices.Add(new VertexPositionColor(Forward_Right_Up, color2));
                        _vertices.Add(new VertexPositionColor(Forward_Right_Down, color2));
                        _vertices.Add(new VertexPositionColor(Back_Right_Down, color2));
                        _vertices.Add(new VertexPositionColor(Forward_Right_Up, color2));
                        _vertices.Add(new VertexPositionColor(Back_Right_Down, color2));
                        _vertices.Add(new VertexPositionColor(Back_Right_Up, color2));
                    }

                }
                    else{
                        //верхняя грань
                        _shadowVertices.Add(new VertexPositionColor(Back_Right_Up, black));
                        // For free voxels there is no column check, and the shadow quad keeps the
                        // voxel's own height instead of being dropped.
                        _shadowVertices.Add(new VertexPositionColor(Back_Left_Up, black));
                        _shadowVertices.Add(new VertexPositionColor(Forward_Left_Up, black));
                        _shadowVertices.Add(new VertexPositionColor(Forward_Right_Up, black));
                        _shadowVertices.Add(new VertexPositionColor(Back_Right_Up, black));
                        _shadowVertices.Add(new VertexPositionColor(Forward_Left_Up, black));

                        //свободные
                        _vertices.Add(new VertexPositionColor(Forward_Left_Up, color3));
                        // Same five faces as the culled path, emitted unconditionally.
                        _vertices.Add(new VertexPositionColor(Forward_Right_Down, color3));
                        _vertices.Add(new VertexPositionColor(Forward_Right_Up, color3));
                        _vertices.Add(new VertexPositionColor(Forward_Left_Down, color3));
                        _vertices.Add(new VertexPositionColor(Forward_Right_Down, color3));
                        _vertices.Add(new VertexPositionColor(Forward_Left_Up, color3));

                        _vertices.Add(new VertexPositionColor(Back_Right_Down, color3));
                        _vertices.Add(new VertexPositionColor(Back_Left_Up, color3));
                        _vertices.Add(new VertexPositionColor(Back_Right_Up, color3));
                        _vertices.Add(new VertexPositionColor(Back_Right_Down, color3));
                        _vertices.Add(new VertexPositionColor(Back_Left_Down, color3));
                        _vertices.Add(new VertexPositionColor(Back_Left_Up, color3));

                        _vertices.Add(new VertexPositionColor(Back_Right_Up, color));
                        _vertices.Add(new VertexPositionColor(Back_Left_Up, color));
                        _vertices.Add(new VertexPositionColor(Forward_Left_Up, color));
                        _vertices.Add(new VertexPositionColor(Forward_Right_Up, color));
                        _vertices.Add(new VertexPositionColor(Back_Right_Up, color));
                        _vertices.Add(new VertexPositionColor(Forward_Left_Up, color));

                        _vertices.Add(new VertexPositionColor(Back_Left_Up, color2));
                        _vertices.Add(new VertexPositionColor(Back_Left_Down, color2));
                        _vertices.Add(new VertexPositionColor(Forward_Left_Up, color2));
                        _vertices.Add(new VertexPositionColor(Back_Left_Down, color2));
                        _vertices.Add(new VertexPositionColor(Forward_Left_Down, color2));
                        _vertices.Add(new VertexPositionColor(Forward_Left_Up, color2));

                        _vertices.Add(new VertexPositionColor(Forward_Right_Up, color2));
                        _vertices.Add(new VertexPositionColor(Forward_Right_Down, color2));
                        _vertices.Add(new VertexPositionColor(Back_Right_Down, color2));
                        _vertices.Add(new VertexPositionColor(Forward_Right_Up, color2));
                        _vertices.Add(new VertexPositionColor(Back_Right_Down, color2));
                        _vertices.Add(new VertexPositionColor(Back_Right_Up, color2));
                    }
            }
        }

        /// <summary>
        /// XNA matrices multiply row vectors, so the steps apply left to right: centre the bounding
        /// box on the origin by subtracting half of meshSize, rotate by the stored angles, then
        /// move to position.
        /// </summary>
        public void Draw(VoxelRender voxelRender) {
            voxelRender.DrawVoxelSpace(this, Matrix.CreateTranslation(-meshSize * 0.5f) * Matrix.CreateFromYawPitchRoll(rotation.X, rotation.Y, rotation.Z) * Matrix.CreateTranslation(position));                          
        }

        public void SphereHit(Vector3 center, float radius, VoxelSpace emmiter, Vector3 deltaSpeed) {            
            for (int i = 0; i < voxels.Count; i++) {
                // The voxel's world position is taken as position - meshSize / 2 + its cell,
                // ignoring rotation, and compared with center against an inclusive radius.
                if (Vector3.Distance(position - this.meshSize * 0.5f + voxels[i].position, center) <= radius) {
                    // The debris keeps the voxel's local X and Z and gains only the model's
                    // height. Its vertical speed is deltaSpeed.Y plus 0.0 to 0.9 in steps of 0.1.
                    // Unless the emitter is free, its grid must hold that cell.
                    emmiter.AddVoxel(new Voxel(voxels[i].position + new Vector3(0, position.Y, 0), voxels[i].color, 
                        new Vector3(deltaSpeed.X, 0.1f * rnd.Next(0,10) + deltaSpeed.Y, deltaSpeed.Z), 1000));
                    // The grid cell is cleared before removal. The mesh is not rebuilt here, so
                    // the caller must run BuildMesh.
                    voxelSpace[(int)voxels[i].position.X, (int)voxels[i].position.Y, (int)voxels[i].position.Z] = null;
                    // i-- keeps the loop on the element that slid into the freed index.
                    voxels.RemoveAt(i--);
                }
            }
        }

        public void SphereHit2(Vector3 center, float radius, VoxelSpace emmiter, Vector3 deltaSpeed)
        {
            for (int i = 0; i < voxels.Count; i++)
            {
                if (Vector3.Distance(position - this.meshSize * 0.5f + voxels[i].position, center) <= radius)
                {
                    // Adds a horizontal spread of rnd.Next(-25, 25) * 0.01, from -0.25 to 0.24 on
                    // X and on Z.
                    emmiter.AddVoxel(new Voxel(voxels[i].position + new Vector3(0, position.Y, 0), voxels[i].color,
                        new Vector3(deltaSpeed.X + rnd.Next(-25,25) * 0.01f, 0.1f * rnd.Next(0, 10) + deltaSpeed.Y, deltaSpeed.Z + rnd.Next(-25, 25) * 0.01f), 1000));
                    voxelSpace[(int)voxels[i].position.X, (int)voxels[i].position.Y, (int)voxels[i].position.Z] = null;
                    voxels.RemoveAt(i--);
                }
            }
        }

        public void SphereHit3(Vector3 center, float radius, VoxelSpace emmiter, Vector3 deltaSpeed, float speed)
        {
            for (int i = 0; i < voxels.Count; i++)
            {
                if (Vector3.Distance(position - this.meshSize * 0.5f + voxels[i].position, center) <= radius)
                {
                    // The spread is scaled by speed: with speed 0.02, X and Z each gain -0.5 to
                    // 0.48.
                    emmiter.AddVoxel(new Voxel(voxels[i].position + new Vector3(0, position.Y, 0), voxels[i].color,
                        new Vector3(deltaSpeed.X + rnd.Next(-25, 25) * speed, 0.1f * rnd.Next(0, 10) + deltaSpeed.Y, deltaSpeed.Z + rnd.Next(-25, 25) * speed), 1000));
                    voxelSpace[(int)voxels[i].position.X, (int)voxels[i].position.Y, (int)voxels[i].position.Z] = null;
                    voxels.RemoveAt(i--);
                }
            }
        }

        /// <summary>
        /// Turns the whole model into debris. World height moves into each voxel and position.Y is
        /// set to the half height that Draw takes off, so the height is not counted twice when
        /// drawn and blocks stop at world height 1.
        /// </summary>
        public void SimpleBum()
        {
            isFree = true;
            foreach (Voxel voxel in voxels) {
                // Example, ignoring rotation: position.Y 10 and meshSize.Y 4 add 8 to each voxel,
                // then position.Y becomes 2, and Draw's Y translation of -2 + 2 leaves each voxel
                // at its stored height.
                voxel.position.Y += position.Y - meshSize.Y * 0.5f;
                // Only vertical speed is set: 0.0 to 0.9 in steps of 0.1.
                voxel.speed = new Vector3(0, 0.1f * rnd.Next(0, 10), 0);
            } 
            position.Y = meshSize.Y * 0.5f;
        }

        public void SimpleBum(Vector3 deltaSpeed)
        {
            isFree = true;
            foreach (Voxel voxel in voxels)
            {
                voxel.position.Y += position.Y - meshSize.Y * 0.5f;
                // Adds deltaSpeed and a horizontal spread of -0.25 to 0.24 on X and Z.
                voxel.speed = new Vector3(deltaSpeed.X + rnd.Next(-25, 25) * 0.01f, 0.1f * rnd.Next(0, 10) + deltaSpeed.Y, deltaSpeed.Z + rnd.Next(-25, 25) * 0.01f);
            }
            position.Y = meshSize.Y * 0.5f;
        }

        /// <summary>
        /// Each call is one fixed step whose size does not depend on elapsed time; a model that is
        /// not free is left alone.
        /// </summary>
        public void Update(GameTime gameTime) {
            if (isFree) {
                for (int i = 0; i < voxels.Count; i++)
                {
                    Voxel voxel = voxels[i];
                    voxel.position += voxel.speed;
                    // Y 1 acts as the floor: a voxel that goes below it is set back to 1, loses
                    // its vertical speed and keeps 80% of the rest.
                    if (voxel.position.Y < 1)
                    {
                        voxel.position.Y = 1;
                        voxel.speed.Y *= 0;
                        voxel.speed *= 0.8f;
                    }
                    // gravity grows 2% per step and adds 0.005 of its value to the vertical speed,
                    // then all speed is damped by 1%.
                    voxel.gravity *= 1.02f;
                    voxel.speed.Y += voxel.gravity * 0.005f;
                    voxel.speed *= 0.99f;
                    voxel.lifeTime--;
                }
                // The mesh is rebuilt every step, so each call costs time in proportion to the
                // voxel count.
                BuildMesh();
            }
        }

        public void DrawShadow(VoxelRender voxelRender)
        {
            // Uses the same centring and rotation as Draw, but the Y translation is meshSize.Y /
            // 2, which cancels the centring. Shadow quads therefore keep their model-space height
            // whatever position.Y is, while X and Z are offset by 0.4 and 0.5.
            voxelRender.DrawShadowVoxelSpace(this, Matrix.CreateTranslation(-meshSize * 0.5f) * Matrix.CreateFromYawPitchRoll(rotation.X, rotation.Y, rotation.Z) * Matrix.CreateTranslation(new Vector3(position.X + 0.4f, meshSize.Y * 0.5f, position.Z + 0.5f)), 0.4f);
        }

        /// <summary>
        /// Reads the layout Save writes: an int32 count, then for each voxel int32 X, Y and Z,
        /// bytes R, G, B and A, and a bool. The path is taken under Content and opened through
        /// TitleContainer. Voxels are appended to the list, meshSize is taken over the voxels read
        /// by this call, and the grid and mesh are rebuilt. Only a missing file is caught; other
        /// read errors propagate.
        /// </summary>
        public void Load(string filePath) {
            try
            {
                using BinaryReader reader = new BinaryReader(TitleContainer.OpenStream("Content/" + filePath));
                meshSize = Vector3.Zero;
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++) {
                    AddVoxelVirtual(new Voxel(new Vector3(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()), new Color(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte())));
                    voxels[voxels.Count - 1].visible = reader.ReadBoolean();

                    // Same maximum tracking as CalculateSize, done while reading.
                    Vector3 pos = voxels[voxels.Count - 1].position;
                    if (meshSize.X < pos.X)
                    {
                        meshSize.X = pos.X;
                    }
                    if (meshSize.Y < pos.Y)
                    {
                        meshSize.Y = pos.Y;
                    }
                    if (meshSize.Z < pos.Z)
                    {
                        meshSize.Z = pos.Z;
                    }
                    
                }
    
                // FillSpace must follow the size scan, and BuildMesh needs the filled grid.
                FillSpace();
                BuildMesh();
            }
            catch (FileNotFoundException) {
                Console.WriteLine("File Not Found");
            }

            GC.Collect();  
        }

        /// <summary>
        /// Writes the layout Load reads; positions are truncated to int, and an existing file is
        /// replaced.
        /// </summary>
        public void Save(string filePath) {

            BinaryWriter sw = new BinaryWriter(File.Open(filePath, FileMode.Create));
            sw.Write(voxels.Count);

            foreach (Voxel voxel in voxels) {
                sw.Write((int)voxel.position.X);
                sw.Write((int)voxel.position.Y);
                sw.Write((int)voxel.position.Z);
                sw.Write(voxel.color.R);
                sw.Write(voxel.color.G);
                sw.Write(voxel.color.B);
                sw.Write(voxel.color.A);
                sw.Write(voxel.visible);
            }
            sw.Close();
        }

        /// <summary>
        /// Reads the same layout from a plain file path rather than from Content. It uses AddVoxel,
        /// so unless the model is free each position must already fit the current grid. Only
        /// meshSize is updated and no mesh is built here.
        /// </summary>
        public void LoadInEditor(string filePath)
        {
            try
            {
                using BinaryReader reader = new BinaryReader(File.OpenRead(filePath));
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    AddVoxel(new Voxel(new Vector3(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()), new Color(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte())));
                    voxels[voxels.Count - 1].visible = reader.ReadBoolean();
                }
                CalculateSize();
            }
            catch (FileNotFoundException)
            {
                Console.WriteLine("File Not Found");
            }

            GC.Collect();
        }
    }
}
