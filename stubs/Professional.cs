// Stand-in for the VectorDraw Professional host: a document whose model holds a view, figures, lights and
// section clips, the progress meter, and the dialog helpers, as vdRay and its example call them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using VectorDraw.Geometry;
using VectorDraw.Render;
using VectorDraw.Professional.Utilities;
using VectorDraw.Professional.vdFigures;
using RenderFormats.PrimitiveRender3d;

namespace VectorDraw.Professional.vdObjects
{
    public class vdDocument
    {
        public delegate void GenericErrorEventHandler(object sender, string Membername, string errormessage);
        public delegate void AfterNewDocument(object sender);
        public delegate void AfterOpenDocument(object sender);
        public delegate void AfterModifyObjectEventHandler(object sender, string propertyname);
        public delegate void AfterAddItemEventHandler(object obj);

        public event AfterNewDocument OnAfterNewDocument;
        public event AfterOpenDocument OnAfterOpenDocument;
        public event AfterModifyObjectEventHandler OnAfterModifyObject;
        public event AfterAddItemEventHandler OnAfterAddItem;

        public vdDocument()
        {
            this.Model = new vdModel();
            this.GlobalRenderProperties = new vdRenderGlobalProperties();
            this.FileName = "";
        }

        public vdModel Model { get; private set; }

        public string FileName { get; set; }

        public vdRenderGlobalProperties GlobalRenderProperties { get; private set; }

        /// <summary>
        /// Empties the model and raises OnAfterNewDocument.
        /// </summary>
        public void New()
        {
            this.Model = new vdModel();
            this.FileName = "";
            if (this.OnAfterNewDocument != null)
                this.OnAfterNewDocument(this);
        }

        /// <summary>
        /// Adds a figure or a light to the model and raises OnAfterAddItem.
        /// </summary>
        public void AddItem(object item)
        {
            this.Model.Entities.Add(item);
            if (this.OnAfterAddItem != null)
                this.OnAfterAddItem(item);
        }
    }

    /// <summary>
    /// The document's model: its view, figures and lights (Entities) and section clips.
    /// </summary>
    public class vdModel
    {
        public vdModel()
        {
            this.ViewCenter = new gPoint();
            this.ViewDirection = new Vector(0, 0, 1);
            this.ViewSize = 10.0;
            this.FocalLength = 20.0;
            this.LensAngle = 60.0;
            this.PerspectiveMod = vdRender.VdConstPerspectiveMod.PerspectOFF;
            this.Background = Color.White;
            this.Entities = new List<object>();
            this.SectionClips = new List<SECTION>();
        }

        public gPoint ViewCenter { get; set; }

        /// <summary>
        /// The direction from the view center towards the eye; (0,0,1) looks down on the XY plane.
        /// </summary>
        public Vector ViewDirection { get; set; }

        /// <summary>
        /// The height of the model that the view shows.
        /// </summary>
        public double ViewSize { get; set; }

        /// <summary>
        /// In perspective, the distance from the eye to the view center.
        /// </summary>
        public double FocalLength { get; set; }

        public double LensAngle { get; set; }

        public vdRender.VdConstPerspectiveMod PerspectiveMod { get; set; }

        public Color Background { get; set; }

        public List<object> Entities { get; private set; }

        public List<SECTION> SectionClips { get; private set; }
    }

    public class vdRenderGlobalProperties
    {
        public vdRenderGlobalProperties()
        {
            this.MeterProgress = new ProgressMeter();
        }

        public ProgressMeter MeterProgress { get; set; }
    }

    /// <summary>
    /// A view of a model.
    /// </summary>
    public class vdView
    {
        private vdModel model;

        public vdView(vdModel model, string name)
        {
            this.model = model;
        }

        /// <summary>
        /// The rotation that turns the model's view direction into +Z.
        /// </summary>
        public Matrix ViewWorldToViewMatrix
        {
            get
            {
                Matrix matrix = new Matrix();
                matrix.SetToViewDirection(this.model.ViewDirection, 0.0);
                return matrix;
            }
        }

        /// <summary>
        /// The model's view center, rotated into the view.
        /// </summary>
        public gPoint ViewCenter
        {
            get { return this.ViewWorldToViewMatrix.Transform(this.model.ViewCenter); }
        }
    }

    /// <summary>
    /// A colour object of the host; vdRay only tests for the type.
    /// </summary>
    public class vdColor
    {
    }

    public static class vdGlobals
    {
        public static string GetFileNameWithoutExtension(string fileName)
        {
            return Path.GetFileNameWithoutExtension(fileName);
        }

        public static string GetDirectoryName(string fileName)
        {
            return Path.GetDirectoryName(fileName);
        }
    }
}

namespace VectorDraw.Professional.vdPrimaries
{
    /// <summary>
    /// A drawable figure with its colour and material values.
    /// </summary>
    public abstract class vdFigure
    {
        protected vdFigure()
        {
            this.Color = Color.White;
            this.Transparency = 1.0;
            this.Ambient = 0.2;
            this.Diffuse = 0.7;
            this.Specular = 0.2;
            this.Roughness = 0.05;
            this.Refraction = 1.0;
        }

        public Color Color { get; set; }

        /// <summary>
        /// 1 is opaque, 0 fully transparent.
        /// </summary>
        public double Transparency { get; set; }
        public double Transmit { get; set; }
        public double Ambient { get; set; }
        public double Diffuse { get; set; }
        public double Specular { get; set; }
        public double Roughness { get; set; }
        public double Metallic { get; set; }
        public double Reflection { get; set; }
        public double Refraction { get; set; }

        internal PenStylePrimitiveObjects Export(DrawFlags flags)
        {
            PENSTYLE penstyle = new PENSTYLE();
            penstyle.color = this.Color;
            penstyle.Transparency = this.Transparency;
            penstyle.Transmit = this.Transmit;
            penstyle.Ambient = this.Ambient;
            penstyle.Diffuse = this.Diffuse;
            penstyle.Specular = this.Specular;
            penstyle.Roughness = this.Roughness;
            penstyle.Metallic = this.Metallic;
            penstyle.Reflection = this.Reflection;
            penstyle.Refraction = this.Refraction;
            PenStylePrimitiveObjects result = new PenStylePrimitiveObjects(penstyle);
            this.AddPrimitives(result, flags);
            return result;
        }

        internal abstract void AddPrimitives(PenStylePrimitiveObjects result, DrawFlags flags);
    }

    /// <summary>
    /// A layer of the host; vdRay only tests for the type.
    /// </summary>
    public class vdLayer
    {
    }
}

namespace VectorDraw.Professional.vdFigures
{
    public enum LightType
    {
        Distant,
        Point,
        Spot
    }

    /// <summary>
    /// A flat triangle.
    /// </summary>
    public class vdFace : VectorDraw.Professional.vdPrimaries.vdFigure
    {
        public vdFace(gPoint p1, gPoint p2, gPoint p3)
        {
            this.Vertexes = new gPoints(new gPoint[] { p1, p2, p3 });
        }

        public gPoints Vertexes { get; private set; }

        internal override void AddPrimitives(PenStylePrimitiveObjects result, DrawFlags flags)
        {
            result.items.Add(new TRIANGLE(this.Vertexes[0], this.Vertexes[1], this.Vertexes[2]));
        }
    }

    /// <summary>
    /// A smooth triangle mesh: vertexes, three vertex indices a triangle, and an optional texture with one uv (as x, y) a vertex.
    /// </summary>
    public class vdPolyface : VectorDraw.Professional.vdPrimaries.vdFigure
    {
        public vdPolyface(gPoints vertexes, int[] triangleIndices)
        {
            this.Vertexes = vertexes;
            this.TriangleIndices = triangleIndices;
        }

        public gPoints Vertexes { get; private set; }

        public int[] TriangleIndices { get; private set; }

        public ImageBind MaterialImage { get; set; }

        public bool IsImageRepeated { get; set; }

        public gPoints UVs { get; set; }

        internal override void AddPrimitives(PenStylePrimitiveObjects result, DrawFlags flags)
        {
            List<pt2d> uvs = null;
            if (this.UVs != null)
            {
                uvs = new List<pt2d>();
                foreach (gPoint uv in this.UVs)
                    uvs.Add(new pt2d(uv.x, uv.y));
            }
            result.penstyle.MaterialImage = this.MaterialImage;
            result.penstyle.IsImageRepeated = this.IsImageRepeated;
            result.items.Add(new MESH(this.Vertexes, this.TriangleIndices, uvs));
        }
    }

    /// <summary>
    /// A polyline drawn as a tube of the given radius; exported only with DrawFlags.DrawLines.
    /// </summary>
    public class vdPolyline : VectorDraw.Professional.vdPrimaries.vdFigure
    {
        public vdPolyline(gPoints vertexes, double radius)
        {
            this.Vertexes = vertexes;
            this.Radius = radius;
        }

        public gPoints Vertexes { get; private set; }

        public double Radius { get; set; }

        internal override void AddPrimitives(PenStylePrimitiveObjects result, DrawFlags flags)
        {
            if ((flags & DrawFlags.DrawLines) != 0)
                result.items.Add(new POLYLINE(this.Vertexes, this.Radius));
        }
    }

    /// <summary>
    /// A light: Distant (along Direction), Point (at Position) or Spot (at Position, along Direction, within SpotAngle degrees).
    /// </summary>
    public class vdLight
    {
        public vdLight(LightType type, gPoint position, Vector direction)
        {
            this.Type = type;
            this.Position = position;
            this.Direction = direction;
            this.Color = Color.White;
            this.Intensity = 255;
            this.SpotAngle = 30.0;
            this.SpotFallOff = 5.0;
        }

        public LightType Type { get; set; }
        public gPoint Position { get; set; }
        public Vector Direction { get; set; }
        public Color Color { get; set; }
        public byte Intensity { get; set; }
        public double SpotAngle { get; set; }
        public double SpotFallOff { get; set; }

        internal LIGHT Export()
        {
            return new LIGHT(false, this.Type, this.Position, this.Direction, this.Color, this.Intensity, this.SpotAngle, this.SpotFallOff);
        }
    }
}

namespace VectorDraw.Professional.Utilities
{
    public delegate void ProgressEventHandler(object sender, long percent, string jobDescription);
    public delegate void ProgressStartEventHandler(object sender, string jobDescription, long meterLimit);
    public delegate void ProgressStopEventHandler(object sender, string jobDescription);

    /// <summary>
    /// Counts the steps of a job and raises an event at its start, at each step (with the percent done) and at its stop.
    /// </summary>
    public class ProgressMeter
    {
        private string job;
        private long limit;
        private long done;

        public event ProgressEventHandler OnProgress;
        public event ProgressStartEventHandler OnProgressStart;
        public event ProgressStopEventHandler OnProgressStop;

        public void start(string jobDescription, long meterLimit)
        {
            this.job = jobDescription;
            this.limit = meterLimit;
            this.done = 0;
            if (this.OnProgressStart != null)
                this.OnProgressStart(this, jobDescription, meterLimit);
        }

        public void Progress()
        {
            this.done++;
            long percent = this.limit > 0 ? Math.Min(100, this.done * 100 / this.limit) : 100;
            if (this.OnProgress != null)
                this.OnProgress(this, percent, this.job);
        }

        public void stop()
        {
            if (this.job == null)
                return;
            string stopped = this.job;
            this.Clear();
            if (this.OnProgressStop != null)
                this.OnProgressStop(this, stopped);
        }

        /// <summary>
        /// Forgets the running job without raising an event.
        /// </summary>
        public void Clear()
        {
            this.job = null;
            this.limit = 0;
            this.done = 0;
        }
    }
}

namespace VectorDraw.Professional.Dialogs
{
    public static class VdrawDialogs
    {
        public static FormStartPosition staticStartPosition = FormStartPosition.CenterParent;
        public static Point staticLocation = new Point(0, 0);

        public static DialogResult ShowDialog(FileDialog dialog, VectorDraw.Professional.vdObjects.vdDocument document, Control owner)
        {
            return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        }
    }
}
