/*
 * Builds the scene, the configured control and the tolerant pixel checks that the tests share.
 * RedBox assembles a document from Box, a floor face and a point light. Control wraps that
 * document with a fixed render size and no antialiasing. IsRed, IsNear, IsEvaluationText,
 * CountPixels and SamePicture judge renders by colour ranges rather than exact values.
 * AnswerSaveDialog answers a save dialog from a timer, and the assembly attribute turns off
 * parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Render;
using vdRay;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace vdRay.Tests
{
    /// <summary>
    /// Documents, controls and checks shared by the tests.
    /// </summary>
    internal static class TestScene
    {
        /// <summary>
        /// RedBox uses this as the document background, and the tests compare corner pixels against
        /// it with IsNear.
        /// </summary>
        internal static readonly Color Background = Color.FromArgb(220, 220, 250);

        /// <summary>
        /// A box of twelve triangles.
        /// </summary>
        internal static vdPolyface Box(gPoint min, gPoint max, Color color)
        {
            gPoints corners = new gPoints();
            // Bits 0, 1 and 2 of the corner number pick max over min for x, y and z; for example,
            // corner 5 (binary 101) is (max.x, min.y, max.z).
            for (int corner = 0; corner < 8; corner++)
                corners.Add(new gPoint((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y, (corner & 4) == 0 ? min.z : max.z));
            // Each three indices form one triangle, two per side; for example, 0,2,1 and 1,2,3
            // join corners 0 to 3, which all have bit 2 clear and so cover the z = min side.
            int[] indices = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            return new vdPolyface(corners, indices) { Color = color };
        }

        /// <summary>
        /// A red box at the view center on a green floor, seen from above and aside, with a light.
        /// </summary>
        internal static vdDocument RedBox(bool perspective)
        {
            vdDocument document = new vdDocument();
            document.Model.ViewCenter = new gPoint(0, 0, 0);
            document.Model.ViewDirection = new Vector(1, -1, 1);
            document.Model.ViewSize = 6;
            document.Model.FocalLength = 15;
            document.Model.PerspectiveMod = perspective ? vdRender.VdConstPerspectiveMod.PerspectON : vdRender.VdConstPerspectiveMod.PerspectOFF;
            document.Model.Background = Background;
            // The box spans -0.7 to 0.7 on each axis, and the lime floor triangle lies in the
            // plane z = -0.7 under it.
            document.AddItem(Box(new gPoint(-0.7, -0.7, -0.7), new gPoint(0.7, 0.7, 0.7), Color.Red));
            document.AddItem(new vdFace(new gPoint(-3, -3, -0.7), new gPoint(3, -3, -0.7), new gPoint(0, 3, -0.7)) { Color = Color.Lime });
            // The light's direction (-3, 4, -6) is exactly the vector from its position (3, -4, 6)
            // to the origin.
            document.AddItem(new vdLight(LightType.Point, new gPoint(3, -4, 6), new Vector(-3, 4, -6)));
            return document;
        }

        internal static vdRayComponent Control(vdDocument document, int width, int height)
        {
            vdRayComponent control = new vdRayComponent();
            // With AutoFitBitmap off, the image size comes from RenderWidth and RenderHeight
            // rather than the control's Size.
            control.AutoFitBitmap = false;
            control.RenderWidth = width;
            control.RenderHeight = height;
            control.Antialiasing = false;
            control.Document = document;
            return control;
        }

        /// <summary>
        /// The messages of the control's OnError events from now on.
        /// </summary>
        internal static List<string> Errors(vdRayComponent control)
        {
            List<string> errors = new List<string>();
            // Only the message is kept and the member argument is dropped; the list fills as
            // events arrive, so callers read it after the render.
            control.OnError += delegate(object sender, string member, string message) { errors.Add(message); };
            return errors;
        }

        internal static string NewFolder()
        {
            // A GUID-named subfolder under the temp path gives each call a new empty folder.
            string folder = Path.Combine(Path.GetTempPath(), "vdRayTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static bool IsRed(Color c)
        {
            // Red must exceed 80 and be more than twice both green and blue; for example, (200,
            // 90, 90) passes, while (200, 110, 50) fails on green.
            return c.R > 80 && c.R > 2 * c.G && c.R > 2 * c.B;
        }

        internal static bool IsNear(Color c, Color expected)
        {
            // Each channel may differ by at most 11.
            return Math.Abs(c.R - expected.R) < 12 && Math.Abs(c.G - expected.G) < 12 && Math.Abs(c.B - expected.B) < 12;
        }

        /// <summary>
        /// The evaluation text, drawn in a light red across the middle of the picture.
        /// </summary>
        internal static bool IsEvaluationText(Color c)
        {
            // For example, (255, 180, 180) matches, pure red (255, 0, 0) fails on green, and the
            // background (220, 220, 250) fails because red is below blue.
            return c.R > c.B + 10 && c.G > 100;
        }

        internal static int CountPixels(Bitmap bitmap, Func<Color, bool> test)
        {
            int count = 0;
            for (int y = 0; y < bitmap.Height; y++)
                for (int x = 0; x < bitmap.Width; x++)
                    if (test(bitmap.GetPixel(x, y)))
                        count++;
            return count;
        }

        internal static bool SamePicture(Bitmap a, Bitmap b)
        {
            // Different sizes count as different pictures.
            if (a.Size != b.Size)
                return false;
            // Only every second row and column is sampled, about a quarter of the pixels, each
            // compared with the IsNear tolerance.
            for (int y = 0; y < a.Height; y += 2)
                for (int x = 0; x < a.Width; x += 2)
                    if (!IsNear(a.GetPixel(x, y), b.GetPixel(x, y)))
                        return false;
            return true;
        }

        /// <summary>
        /// Three cameras around the origin, each looking at it.
        /// </summary>
        internal static vdPointViews CameraPath()
        {
            return new vdPointViews(new vdPointView[] { new vdPointView(new gPoint(10, -10, 8), new gPoint()), new vdPointView(new gPoint(0, -14, 8), new gPoint()), new vdPointView(new gPoint(-10, -10, 8), new gPoint()) });
        }

        /// <summary>
        /// Answers the next save dialog from a timer: reports what it shows (filter, file name, folder) and saves under
        /// fileName, or cancels when fileName is null.
        /// </summary>
        internal static void AnswerSaveDialog(string fileName, Action<string, string, string> shown)
        {
            // A Windows Forms timer ticks through the message loop, so it can fire while a modal
            // dialog opened after this call is running.
            Timer timer = new Timer();
            timer.Interval = 200;
            timer.Tick += delegate
            {
                // Polls every 200 ms, leaving the timer running until a form titled "Save As"
                // appears.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Save As");
                if (dialog == null)
                    return;
                // Stopping and disposing at once makes the dialog be answered only once.
                timer.Stop();
                timer.Dispose();
                Control[] controls = dialog.Controls.Cast<Control>().ToArray();
                // The first three combo boxes, in collection order, are read as filter, file name
                // and folder, and the second is overwritten with fileName.
                ComboBox[] combos = controls.OfType<ComboBox>().ToArray();
                if (shown != null)
                    shown(combos[0].Text, combos[1].Text, combos[2].Text);
                if (fileName != null)
                    combos[1].Text = fileName;
                // Chooses the button by its text: Cancel when fileName is null, otherwise Save.
                controls.OfType<Button>().First(b => b.Text == (fileName == null ? "Cancel" : "Save")).PerformClick();
            };
            timer.Start();
        }
    }
}
