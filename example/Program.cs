// The vdRay example: a form holding vdRayComponent and a document it fills, rendered on start.
// Given a file name on the command line, it saves the image there (PNG) and exits.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Render;
using vdRay;

namespace vdRayExample
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs the single-threaded apartment on the thread that runs
        /// Application.Run.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            vdDocument document = new vdDocument();
            document.Model.ViewCenter = new gPoint(0, 0, 0.5);
            document.Model.ViewDirection = new Vector(1.0, -1.5, 1.0);
            document.Model.ViewSize = 5.0;
            document.Model.FocalLength = 10.0;
            document.Model.PerspectiveMod = vdRender.VdConstPerspectiveMod.PerspectON;
            document.Model.Background = Color.LightSteelBlue;
            // The two triangles share the diagonal from (3, -3) to (-3, 3), so together they cover
            // the square from -3 to 3 in x and y at z = 0.
            document.AddItem(new vdFace(new gPoint(-3, -3, 0), new gPoint(3, -3, 0), new gPoint(-3, 3, 0)) { Color = Color.ForestGreen });
            document.AddItem(new vdFace(new gPoint(3, -3, 0), new gPoint(3, 3, 0), new gPoint(-3, 3, 0)) { Color = Color.ForestGreen });
            // Three base points lie at z = 0 and the fourth sits at (0, 0, 1.5), above the centre
            // of the green square.
            document.AddItem(new vdPolyface(
                new gPoints(new gPoint[] { new gPoint(-0.5, -0.5, 0), new gPoint(0.5, -0.5, 0), new gPoint(0, 0.5, 0), new gPoint(0, 0, 1.5) }),
                new int[] { 0, 2, 1, 0, 1, 3, 1, 2, 3, 2, 0, 3 }) { Color = Color.Red, Specular = 0.6 });
            // The direction (-4, 6, -8) is the position negated, so the light points from (4, -6,
            // 8) toward the origin.
            document.AddItem(new vdLight(LightType.Point, new gPoint(4, -6, 8), new Vector(-4, 6, -8)));

            Form form = new Form();
            form.Text = "vdRay example";
            form.ClientSize = new Size(480, 360);
            vdRayComponent ray = new vdRayComponent();
            ray.Dock = DockStyle.Fill;
            form.Controls.Add(ray);
            ray.Document = document;
            ray.OnError += delegate(object sender, string member, string message) { Console.Error.WriteLine(member + ": " + message); };
            // The Shown handler captures this value, and Main returns it once Application.Run
            // ends; it stays 0 unless a save was asked for and no image came back.
            int exitCode = 0;
            form.Shown += delegate
            {
                // The render runs from Shown, after the form and its docked control are first
                // displayed.
                Bitmap image = ray.RenderDocumentModel(null) as Bitmap;
                // Without a file name the form stays open until the user closes it, and the exit
                // code stays 0.
                if (args.Length == 0)
                    return;
                // A null result (the render gave no Bitmap) saves nothing and sets exit code 1.
                if (image != null)
                    image.Save(args[0], ImageFormat.Png);
                else
                    exitCode = 1;
                // Closing the form ends Application.Run, so Main returns exitCode right after the
                // render and any save.
                form.Close();
            };
            Application.Run(form);
            return exitCode;
        }
    }
}
