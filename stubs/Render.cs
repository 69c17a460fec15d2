// Stand-in for VectorDraw's render export: the document's figures, lights and section clips turned into the
// render primitives (RenderFormats.PrimitiveRender3d) that vdRay writes to POV-Ray and draws with OpenGL.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.Utilities;
using RenderFormats.PrimitiveRender3d;

namespace VectorDraw.Render
{
    public class vdRender
    {
        public enum VdConstPerspectiveMod
        {
            PerspectOFF,
            PerspectON
        }
    }

    /// <summary>
    /// A material image shared by the primitives that use it.
    /// </summary>
    public class ImageBind
    {
        private static int lastId;
        private Bitmap bitmap;

        public ImageBind(Bitmap bitmap)
        {
            this.bitmap = bitmap;
            this.Id = ++lastId;
        }

        public int Id { get; private set; }

        public bool IsValid()
        {
            return this.bitmap != null;
        }

        /// <summary>
        /// A copy of the image, which the caller owns.
        /// </summary>
        public Bitmap GetBitmap()
        {
            return this.bitmap == null ? null : new Bitmap(this.bitmap);
        }
    }

    public static class PrimitivesExport
    {
        /// <summary>
        /// Turns the document's model into render primitives, reporting through Document.GlobalRenderProperties.MeterProgress.
        /// </summary>
        public static PrimitivesRender Export(vdDocument document, DrawFlags flags)
        {
            PrimitivesRender result = new PrimitivesRender();
            result.palette.Background = document.Model.Background;
            ProgressMeter meter = document.GlobalRenderProperties.MeterProgress;
            if (meter != null)
                meter.start("Exporting primitives", document.Model.Entities.Count);
            foreach (object entity in document.Model.Entities)
            {
                vdFigure figure = entity as vdFigure;
                vdLight light = entity as vdLight;
                if (figure != null)
                {
                    PenStylePrimitiveObjects item = figure.Export(flags);
                    if (item.items.Count > 0)
                        result.items.Add(item);
                }
                else if (light != null)
                    result.lights.Add(light.Export());
                if (meter != null)
                    meter.Progress();
            }
            if (result.lights.Count == 0)
                result.lights.Add(new LIGHT(true, LightType.Distant, new gPoint(), new Vector(0, 0, -1), Color.White, 255, 0, 0));
            result.sectionclips.AddRange(document.Model.SectionClips);
            List<gPoint> points = new List<gPoint>();
            foreach (PenStylePrimitiveObjects item in result.items)
                foreach (Primitive primitive in item.items)
                    points.AddRange(primitive.Points);
            result.extents = Box.FromPoints(points) ?? new Box(new gPoint(), new gPoint());
            if (meter != null)
                meter.stop();
            return result;
        }

        /// <summary>
        /// A camera over the exported primitives.
        /// </summary>
        public class RenderProperties
        {
            private double twist;

            public RenderProperties(PrimitivesRender primitives, bool isPerspective, double focalLength, double lensAngle, double viewSize, double aspect, double twist, gPoint camera, gPoint target)
            {
                this.Primitives = primitives;
                this.IsPerspective = isPerspective;
                this.FocalLength = focalLength;
                this.LensAngle = lensAngle;
                this.ViewSize = viewSize;
                this.AspectRatioX = aspect;
                this.twist = twist;
                this.CameraPosition = camera;
                this.TargetPosition = target;
            }

            public RenderProperties(RenderProperties other, gPoint camera, gPoint target)
                : this(other.Primitives, other.IsPerspective, other.FocalLength, other.LensAngle, other.ViewSize, other.AspectRatioX, other.twist, camera, target)
            {
            }

            public PrimitivesRender Primitives { get; private set; }
            public bool IsPerspective { get; private set; }
            public gPoint CameraPosition { get; private set; }
            public gPoint TargetPosition { get; private set; }
            public double ViewSize { get; private set; }
            public double AspectRatioX { get; private set; }
            public double FocalLength { get; private set; }
            public double LensAngle { get; private set; }

            /// <summary>
            /// World to view: the camera at the origin looking down -Z at the target, twisted about Z.
            /// </summary>
            public Matrix GetWorld2ViewMatrix()
            {
                Matrix world2view = new Matrix();
                world2view.TranslateMatrix(this.CameraPosition * -1.0);
                Matrix rotation = new Matrix();
                rotation.SetToViewDirection(new Vector(this.TargetPosition, this.CameraPosition), this.twist);
                world2view.Append(rotation);
                return world2view;
            }

            private Box ViewExtents()
            {
                Box box = new Box(this.Primitives.extents);
                box.TransformBy(this.GetWorld2ViewMatrix());
                return box;
            }

            /// <summary>
            /// The largest view-space z of the primitives' extents.
            /// </summary>
            public double GetEyeNearest()
            {
                return this.ViewExtents().Max.z;
            }

            /// <summary>
            /// The smallest view-space z of the primitives' extents.
            /// </summary>
            public double GetEyeFarthest()
            {
                return this.ViewExtents().Min.z;
            }

            public Vector GetCameraUpDirection()
            {
                Matrix world2view = this.GetWorld2ViewMatrix();
                return new Vector(world2view[1, 0], world2view[1, 1], world2view[1, 2]);
            }

            public int NumPrimitives()
            {
                int count = 0;
                foreach (PenStylePrimitiveObjects item in this.Primitives.items)
                    count += item.items.Count;
                return count;
            }
        }
    }
}

namespace RenderFormats.PrimitiveRender3d
{
    [Flags]
    public enum DrawFlags
    {
        None = 0,
        DrawStrings = 1,
        DrawLines = 2
    }

    public class pt2d
    {
        public double x;
        public double y;

        public pt2d(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public abstract class Primitive
    {
        internal abstract IEnumerable<gPoint> Points { get; }
    }

    public class TRIANGLE : Primitive
    {
        public gPoint p1, p2, p3;
        public Vector n1, n2, n3;
        public pt2d tp1, tp2, tp3;
        public Vector normal;

        internal TRIANGLE(gPoint p1, gPoint p2, gPoint p3)
        {
            this.p1 = p1;
            this.p2 = p2;
            this.p3 = p3;
            this.normal = new Vector(p1, p2).Cross(new Vector(p1, p3));
            this.normal.Normalize();
        }

        internal override IEnumerable<gPoint> Points
        {
            get { return new gPoint[] { this.p1, this.p2, this.p3 }; }
        }
    }

    /// <summary>
    /// An indexed triangle mesh with one smooth normal (and uv, when textured) a vertex.
    /// </summary>
    public class MESH : Primitive
    {
        public delegate void VertexMethod(gPoint p);
        public delegate void Normal_VectorMethod(Vector v);
        public delegate void UV_VectorMethod(pt2d uv);
        public delegate void Triangle_indicesMethod(int i0, int i1, int i2);
        public delegate void TriangleMethod(TRIANGLE triangle);

        private gPoints vertexes;
        private int[] indices;
        private List<pt2d> uvs;

        internal MESH(gPoints vertexes, int[] indices, List<pt2d> uvs)
        {
            this.vertexes = vertexes;
            this.indices = indices;
            this.uvs = uvs;
            this.SmoothNormals = new List<Vector>();
            foreach (gPoint p in vertexes)
                this.SmoothNormals.Add(new Vector());
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                Vector faceNormal = new TRIANGLE(vertexes[indices[i]], vertexes[indices[i + 1]], vertexes[indices[i + 2]]).normal;
                for (int corner = 0; corner < 3; corner++)
                {
                    Vector n = this.SmoothNormals[indices[i + corner]];
                    n.x += faceNormal.x;
                    n.y += faceNormal.y;
                    n.z += faceNormal.z;
                }
            }
            foreach (Vector n in this.SmoothNormals)
                n.Normalize();
        }

        public List<Vector> SmoothNormals { get; private set; }

        internal override IEnumerable<gPoint> Points
        {
            get { return this.vertexes; }
        }

        public int getNumTriangles()
        {
            return this.indices.Length / 3;
        }

        public int getNumVertexes()
        {
            return this.vertexes.Count;
        }

        public void EnumVertexes(VertexMethod method)
        {
            foreach (gPoint p in this.vertexes)
                method(p);
        }

        public void EnumNormals(Normal_VectorMethod method)
        {
            foreach (Vector n in this.SmoothNormals)
                method(n);
        }

        public void EnumUV_Vectors(UV_VectorMethod method)
        {
            for (int i = 0; i < this.vertexes.Count; i++)
                method(this.uvs != null && i < this.uvs.Count ? this.uvs[i] : new pt2d(0, 0));
        }

        public void EnumTriangle_indices(Triangle_indicesMethod method)
        {
            for (int i = 0; i + 2 < this.indices.Length; i += 3)
                method(this.indices[i], this.indices[i + 1], this.indices[i + 2]);
        }

        /// <summary>
        /// The normals are the vertexes' own, so their indices are the triangles'.
        /// </summary>
        public void EnumNormal_indices(Triangle_indicesMethod method)
        {
            this.EnumTriangle_indices(method);
        }

        public void EnumTriangles(TriangleMethod method)
        {
            this.EnumTriangle_indices(delegate(int i0, int i1, int i2)
            {
                TRIANGLE triangle = new TRIANGLE(this.vertexes[i0], this.vertexes[i1], this.vertexes[i2]);
                triangle.n1 = this.SmoothNormals[i0];
                triangle.n2 = this.SmoothNormals[i1];
                triangle.n3 = this.SmoothNormals[i2];
                if (this.uvs != null)
                {
                    triangle.tp1 = this.uvs[i0];
                    triangle.tp2 = this.uvs[i1];
                    triangle.tp3 = this.uvs[i2];
                }
                method(triangle);
            });
        }
    }

    public class POLYLINE : Primitive
    {
        public gPoints pts;
        public double radius;

        internal POLYLINE(gPoints pts, double radius)
        {
            this.pts = pts;
            this.radius = radius;
        }

        internal override IEnumerable<gPoint> Points
        {
            get { return this.pts; }
        }
    }

    public class LIGHT
    {
        public bool global;
        public VectorDraw.Professional.vdFigures.LightType type;
        public gPoint position;
        public Vector direction;
        public Color color;
        public byte IntensityValue;
        public double SpotAngle;
        public double SpotFallOff;

        internal LIGHT(bool global, VectorDraw.Professional.vdFigures.LightType type, gPoint position, Vector direction, Color color, byte intensity, double spotAngle, double spotFallOff)
        {
            this.global = global;
            this.type = type;
            this.position = position;
            this.direction = direction;
            this.color = color;
            this.IntensityValue = intensity;
            this.SpotAngle = spotAngle;
            this.SpotFallOff = spotFallOff;
        }

        /// <summary>
        /// The light's world position; a global light is fixed to the view, behind the nearest primitive by the scene's depth.
        /// </summary>
        public gPoint getPosition(Matrix world2view, double eyeNearest, double eyeFarthest)
        {
            if (!this.global)
                return new gPoint(this.position);
            return world2view.GetInvertion().Transform(new gPoint(0, 0, eyeNearest + (eyeNearest - eyeFarthest)));
        }

        /// <summary>
        /// The light's world direction; a global light looks along the view.
        /// </summary>
        public Vector getDirection(Matrix world2view)
        {
            if (!this.global)
                return new Vector(this.direction);
            Vector direction = new Vector(0, 0, -1);
            world2view.GetInvertion().TransformVector(direction);
            return direction;
        }
    }

    public class SECTION
    {
        public gPoint origin;
        public Vector direction;

        /// <summary>
        /// A clipping plane through origin that keeps the side its direction points to.
        /// </summary>
        public SECTION(gPoint origin, Vector direction)
        {
            this.origin = origin;
            this.direction = direction;
        }
    }

    public class PENSTYLE
    {
        public Color color;
        public double Transparency = 1.0;
        public double Transmit;
        public double Ambient;
        public double Diffuse;
        public double Specular;
        public double Roughness;
        public double Metallic;
        public double Reflection;
        public double Refraction;
        public VectorDraw.Render.ImageBind MaterialImage;
        public bool IsImageRepeated;

        public byte red { get { return this.color.R; } }
        public byte green { get { return this.color.G; } }
        public byte blue { get { return this.color.B; } }
        public byte alpha { get { return (byte)Math.Round(255.0 * Math.Max(0.0, Math.Min(1.0, this.Transparency))); } }
    }

    public class PenStylePrimitiveObjects
    {
        public PENSTYLE penstyle;
        public List<Primitive> items = new List<Primitive>();

        internal PenStylePrimitiveObjects(PENSTYLE penstyle)
        {
            this.penstyle = penstyle;
        }
    }

    public class Palette
    {
        public Color Background = Color.White;
    }

    public class PrimitivesRender
    {
        public List<PenStylePrimitiveObjects> items = new List<PenStylePrimitiveObjects>();
        public List<LIGHT> lights = new List<LIGHT>();
        public List<SECTION> sectionclips = new List<SECTION>();
        public Box extents;
        public Palette palette = new Palette();

        /// <summary>
        /// The primitives as bytes: a colour (when withColors) and the point coordinates of each group, each coordinate in bytesPerNumber (4 or 8) bytes.
        /// </summary>
        public byte[] ToByteArray(bool withColors, int bytesPerNumber)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(this.items.Count);
            foreach (PenStylePrimitiveObjects item in this.items)
            {
                if (withColors)
                    writer.Write(item.penstyle.color.ToArgb());
                List<gPoint> points = new List<gPoint>();
                foreach (Primitive primitive in item.items)
                    points.AddRange(primitive.Points);
                writer.Write(points.Count);
                foreach (gPoint p in points)
                    foreach (double value in new double[] { p.x, p.y, p.z })
                    {
                        if (bytesPerNumber == 4)
                            writer.Write((float)value);
                        else
                            writer.Write(value);
                    }
            }
            writer.Flush();
            return stream.ToArray();
        }
    }
}
