/*
 * Runs the control end to end. Each test builds a control over the shared red-box document and
 * renders through one entry point: the document view, an exported scene file, a camera, a video,
 * or the example executable. It then checks sampled pixels, error messages or progress events.
 * RenderDocumentModel is chosen by its argument: null renders the document's view, an array
 * starting with "export" writes a scene file and returns the written paths, and a path string
 * renders that file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VectorDraw.Geometry;
using Xunit;

namespace vdRay.Tests
{
    public class RenderTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheDocumentsViewRendersWithItsFiguresInTheirColours(bool perspective)
        {
            vdRayComponent control = TestScene.Control(TestScene.RedBox(perspective), 90, 60);
            // Hosting the control in a shown form lets DrawToBitmap below capture what the control
            // paints after the render.
            Form form = new Form();
            form.Controls.Add(control);
            form.Show();
            // A set, so repeated progress events collapse to one entry and only which kinds fired
            // is checked.
            HashSet<string> events = new HashSet<string>();
            control.OnProgressStart += delegate(object sender, string job, int limit) { events.Add("start " + job); };
            control.OnProgress += delegate(object sender, int percent, string job) { events.Add("progress " + job); };
            control.OnProgressStop += delegate(object sender, string job) { events.Add("stop " + job); };
            control.OnRefresh += delegate(object sender, vdRayComponent.RefreshFrameParams parameters) { events.Add("refresh"); };

            Bitmap image = (Bitmap)control.RenderDocumentModel(null);

            Assert.Equal(new Size(90, 60), image.Size);
            // (45, 30) is the centre of the 90 by 60 image, where the box sits at the view centre;
            // (3, 3) is a corner expected to show only the background.
            Assert.True(TestScene.IsRed(image.GetPixel(45, 30)));
            Assert.True(TestScene.IsNear(image.GetPixel(3, 3), TestScene.Background));
            // Row 2 must hold no evaluation-text pixels, while row 30 must hold some.
            Assert.Equal(0, Enumerable.Range(0, 90).Count(x => TestScene.IsEvaluationText(image.GetPixel(x, 2))));
            Assert.NotEqual(0, Enumerable.Range(0, 90).Count(x => TestScene.IsEvaluationText(image.GetPixel(x, 30))));
            // Subset takes the superset first, so every listed event must have fired, and other
            // events may also appear.
            Assert.Subset(events, new HashSet<string> { "start Rendering View", "progress Rendering View", "stop Rendering View", "progress Exporting primitives", "refresh" });
            // The returned bitmap must match CurrentImage on every second pixel in each direction.
            Assert.True(TestScene.SamePicture(image, (Bitmap)control.CurrentImage));
            Bitmap painted = new Bitmap(control.Width, control.Height);
            control.DrawToBitmap(painted, new Rectangle(0, 0, control.Width, control.Height));
            form.Dispose();
            Assert.True(TestScene.IsRed(painted.GetPixel(control.Width / 2, control.Height / 2)));
        }

        [Fact]
        public void AnExportedSceneFileRenders()
        {
            vdRayComponent control = TestScene.Control(TestScene.RedBox(true), 60, 40);
            // The first returned path is the scene file, and a blue background declaration is
            // appended to its exported content.
            string[] files = (string[])control.RenderDocumentModel(new object[] { "export", Path.Combine(TestScene.NewFolder(), "box.pov") });
            File.AppendAllText(files[0], "#declare user_color = rgb <0, 0, 1> ;\nbackground { color user_color }\n");

            // Rendering the edited file must show the appended blue in the corner instead of the
            // document's background, and the file must still hold that text afterwards.
            Bitmap image = (Bitmap)control.RenderDocumentModel(files[0]);

            Assert.Equal(new Size(60, 40), image.Size);
            Assert.True(TestScene.IsRed(image.GetPixel(30, 20)));
            Assert.True(TestScene.IsNear(image.GetPixel(3, 3), Color.Blue));
            Assert.Contains("#declare user_color = rgb <0, 0, 1> ;\n", File.ReadAllText(files[0]));
        }

        [Fact]
        public void ASceneFileThatIsNotPovOrIsMissingFails()
        {
            vdRayComponent control = TestScene.Control(TestScene.RedBox(true), 60, 40);
            List<string> errors = TestScene.Errors(control);
            string folder = TestScene.NewFolder();
            string text = Path.Combine(folder, "scene.txt");
            string missing = Path.Combine(folder, "missing.pov");
            File.WriteAllText(text, "#declare a = 1 ;\n");

            // Both bad paths return null, and each raises one OnError message in order: the .txt
            // file is reported as an error and the absent .pov file as missing.
            Assert.Null(control.RenderDocumentModel(text));
            Assert.Null(control.RenderDocumentModel(missing));
            Assert.Equal(new string[] { "Temp file (" + text + ") error.", "Temp file (" + missing + ") missing." }, errors);
        }

        [Fact]
        public void RenderAndRenderOrthographicShowTheSceneFromACamera()
        {
            vdRayComponent control = TestScene.Control(TestScene.RedBox(true), 60, 40);
            control.FocalLength = 2;
            // Both renders use this camera at (6, -6, 5) aimed at the origin.
            vdPointView camera = new vdPointView(new gPoint(6, -6, 5), new gPoint(0, 0, 0));

            Bitmap perspective = (Bitmap)control.Render(camera);
            Bitmap orthographic = (Bitmap)control.RenderOrthographic(camera, 8);

            Assert.True(TestScene.IsRed(perspective.GetPixel(30, 20)));
            Assert.True(TestScene.IsRed(orthographic.GetPixel(30, 20)));
            // The box must cover more than twice as many red pixels in the perspective image, with
            // focal length 2, as in the orthographic one.
            Assert.True(TestScene.CountPixels(perspective, TestScene.IsRed) > 2 * TestScene.CountPixels(orthographic, TestScene.IsRed));
        }

        [Fact]
        public void StopFromAProgressHandlerEndsTheRender()
        {
            vdRayComponent control = TestScene.Control(TestScene.RedBox(true), 60, 40);
            List<string> errors = TestScene.Errors(control);
            // Stop is called from inside the progress callback once rendering reaches 50 percent,
            // and the render must then return null with "Stopped by user." as the first error.
            control.OnProgress += delegate(object sender, int percent, string job)
            {
                if (job == "Rendering View" && percent >= 50)
                    control.Stop();
            };

            Assert.Null(control.RenderDocumentModel(null));
            Assert.Equal("Stopped by user.", errors[0]);
        }

        [Fact]
        public void PauseHoldsTheRenderUntilPlay()
        {
            vdRayComponent control = TestScene.Control(TestScene.RedBox(true), 60, 40);
            bool played = false;
            // Pauses only at exactly 50 percent of "Rendering View", so a later progress event
            // cannot pause again.
            control.OnProgress += delegate(object sender, int percent, string job)
            {
                if (job != "Rendering View" || percent != 50)
                    return;
                control.Pause();
                // A Windows Forms timer ticks only through this thread's message loop, so for
                // played to be true the render must process messages while paused and resume on
                // Play.
                Timer timer = new Timer();
                timer.Interval = 500;
                timer.Tick += delegate
                {
                    // Stopping first makes the tick run once, so Play is called a single time.
                    timer.Stop();
                    played = true;
                    control.Play();
                };
                timer.Start();
            };

            Bitmap image = (Bitmap)control.RenderDocumentModel(null);

            Assert.True(played);
            Assert.True(TestScene.IsRed(image.GetPixel(30, 20)));
        }

        [Fact]
        public void TheImageHasTheRenderSizeOrTheControlsSize()
        {
            vdRayComponent control = TestScene.Control(TestScene.RedBox(true), 70, 30);
            // With AutoFitBitmap off, the image takes RenderWidth and RenderHeight (70 by 30);
            // once it is on, the image follows the control's Size (64 by 48).
            Assert.Equal(new Size(70, 30), ((Bitmap)control.RenderDocumentModel(null)).Size);

            control.Size = new Size(64, 48);
            control.AutoFitBitmap = true;
            Assert.Equal(new Size(64, 48), ((Bitmap)control.RenderDocumentModel(null)).Size);
        }

        [Fact]
        public void ARayTracedVideoHasAFrameForEachView()
        {
            vdRayComponent control = TestScene.Control(TestScene.RedBox(true), 60, 40);
            control.FocalLength = 3;
            int nextFrames = 0;
            control.OnNextFrame += delegate(object sender, vdRayComponent.RefreshFrameParams frame) { nextFrames++; };
            string file = Path.Combine(TestScene.NewFolder(), "path.vrv");

            // Three cameras yield a true result, and an empty view list yields false; after that
            // failed call the file must still open with three frames.
            Assert.True(control.createVideo(file, TestScene.CameraPath(), false));
            Assert.False(control.createVideo(file, new vdPointViews(), false));

            VdVideo video = control.OpenVideo(file);
            // Expects 3 frames at rate 25 in the 60 by 40 render size, and OnNextFrame raised once
            // per frame.
            Assert.Equal(new int[] { 3, 25, 60, 40 }, new int[] { video.FrameNum, video.FrameRate, video.Width, video.Height });
            Assert.Equal(3, nextFrames);
            // Frames are read before Dispose releases the video.
            Bitmap[] frames = Enumerable.Range(0, 3).Select(i => (Bitmap)video.getFrame(i)).ToArray();
            video.Dispose();
            Assert.All(frames, frame => Assert.True(TestScene.CountPixels(frame, TestScene.IsRed) > 20));
            // Neighbouring frames must differ, since each camera stands at a different point.
            Assert.False(TestScene.SamePicture(frames[0], frames[1]));
            Assert.False(TestScene.SamePicture(frames[1], frames[2]));
        }

        [Fact]
        public void TheExampleRendersItsDocumentAndSavesThePicture()
        {
            string picture = Path.Combine(TestScene.NewFolder(), "example.png");
            string example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vdRayExample.exe");
            // The example runs under mono with the output picture path as its only argument.
            Process process = Process.Start(new ProcessStartInfo("mono", "\"" + example + "\" \"" + picture + "\"") { UseShellExecute = false });

            // Waits up to 120000 ms and requires a zero exit code before reading the 480 by 360
            // picture it saved, which must be red at (240, 160).
            Assert.True(process.WaitForExit(120000));
            Assert.Equal(0, process.ExitCode);
            using (Bitmap image = new Bitmap(picture))
            {
                Assert.Equal(new Size(480, 360), image.Size);
                Assert.True(TestScene.IsRed(image.GetPixel(240, 160)));
            }
        }
    }
}
