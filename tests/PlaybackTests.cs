/*
 * Checks that vdRayComponent plays, stops and opens the preview videos it writes with createVideo,
 * and that its save dialogs offer the expected filter, file name and folder. PlayVideo raises
 * OnNextFrame once per frame, and handlers on that event count, inspect or stop the play, while
 * TestScene.Errors gathers the messages the control reports. TestScene.AnswerSaveDialog answers
 * the next save dialog and records what it showed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using vdRay.Dialogs;
using Xunit;

namespace vdRay.Tests
{
    public class PlaybackTests
    {
        /// <summary>
        /// A three frame preview video of the red box, at 10 frames a second.
        /// </summary>
        private static string MakeVideo(vdRayComponent control)
        {
            control.FocalLength = 3;
            string file = Path.Combine(TestScene.NewFolder(), "path.vrv");
            Assert.True(control.createVideo(file, TestScene.CameraPath(), true));
            return file;
        }

        [Fact]
        public void PlayVideoShowsEveryFrameAtTheFrameRate()
        {
            vdRayComponent control = TestScene.Control(TestScene.RedBox(true), 60, 40);
            VdVideo video = control.OpenVideo(MakeVideo(control));
            List<int> frames = new List<int>();
            control.OnNextFrame += delegate(object sender, vdRayComponent.RefreshFrameParams frame)
            {
                frames.Add(frame.CurrentFrameIndex);
                Assert.True(TestScene.IsRed(((Bitmap)frame.CurrentFrame).GetPixel(30, 20)));
            };

            Stopwatch watch = Stopwatch.StartNew();
            // A rate of -1 plays at the video's own 10 frames a second, so three frames take about
            // 300 ms. Rates 4 and 1 stretch this to about 750 ms and 3 s, which the InRange bounds
            // below check.
            control.PlayVideo(video, -1);
            long ownRate = watch.ElapsedMilliseconds;
            watch.Restart();
            control.PlayVideo(video, 4);
            long slowRate = watch.ElapsedMilliseconds;
            // If the guard ticks before the one-frame-a-second play returns, it throws a
            // TimeoutException. It is disposed once the play ends.
            Timer guard = new Timer();
            guard.Interval = 8000;
            guard.Tick += delegate
            {
                guard.Stop();
                throw new TimeoutException("PlayVideo at one frame a second did not end.");
            };
            guard.Start();
            watch.Restart();
            control.PlayVideo(video, 1);
            long oneASecond = watch.ElapsedMilliseconds;
            guard.Dispose();

            // Each of the three calls plays the three frames once and in order, with no looping.
            Assert.Equal(new int[] { 0, 1, 2, 0, 1, 2, 0, 1, 2 }, frames);
            Assert.InRange(ownRate, 280, 1000);
            Assert.InRange(slowRate, 720, 2000);
            Assert.InRange(oneASecond, 2900, 5000);
        }

        [Fact]
        public void StopDuringPlayEndsIt()
        {
            vdRayComponent control = TestScene.Control(TestScene.RedBox(true), 60, 40);
            VdVideo video = control.OpenVideo(MakeVideo(control));
            List<string> errors = TestScene.Errors(control);
            int frames = 0;
            control.OnNextFrame += delegate(object sender, vdRayComponent.RefreshFrameParams frame)
            {
                frames++;
                // Calling Stop inside the frame handler ends the play after this first frame, with
                // "Stopped by user." as the only error.
                control.Stop();
            };

            control.PlayVideo(video, 50);

            Assert.Equal(1, frames);
            Assert.Equal(new string[] { "Stopped by user." }, errors);
        }

        [Fact]
        public void ABadFrameEndsThePlay()
        {
            vdRayComponent control = TestScene.Control(TestScene.RedBox(true), 60, 40);
            string file = MakeVideo(control);
            byte[] bytes = File.ReadAllBytes(file);
            // The int read near the end of the file plus 16 is taken as the second frame's offset.
            // Zeroing 64 bytes there spoils that frame and leaves the first readable.
            int secondFrame = 16 + BitConverter.ToInt32(bytes, bytes.Length - 3 * 4);
            Array.Clear(bytes, secondFrame, 64);
            File.WriteAllBytes(file, bytes);
            List<string> errors = TestScene.Errors(control);
            int frames = 0;
            control.OnNextFrame += delegate { frames++; };

            control.PlayVideo(control.OpenVideo(file), 50);

            // Play shows the first frame, then stops at the spoiled one with the single error "Bad
            // frame in video."
            Assert.Equal(1, frames);
            Assert.Equal(new string[] { "Bad frame in video." }, errors);
        }

        [Fact]
        public void AVideoOpensFromAFileOrAStream()
        {
            vdRayComponent control = TestScene.Control(TestScene.RedBox(true), 60, 40);
            string file = MakeVideo(control);

            // A missing file gives null rather than an exception.
            Assert.Null(control.OpenVideo(file + ".missing"));
            VdVideo fromFile = control.OpenVideo(file);
            // The same bytes read from a stream must match the file's header values and every
            // frame, pixel for pixel.
            VdVideo fromStream = control.OpenVideo(new MemoryStream(File.ReadAllBytes(file)));
            Assert.Equal(new int[] { fromFile.FrameNum, fromFile.FrameRate, fromFile.Width, fromFile.Height }, new int[] { fromStream.FrameNum, fromStream.FrameRate, fromStream.Width, fromStream.Height });
            for (int i = 0; i < fromFile.FrameNum; i++)
                Assert.True(TestScene.SamePicture((Bitmap)fromFile.getFrame(i), (Bitmap)fromStream.getFrame(i)));
            fromFile.Dispose();
        }

        [Fact]
        public void TheSaveVideoDialogAsksForAVrvFile()
        {
            vdRayComponent control = new vdRayComponent();
            string folder = TestScene.NewFolder();
            string chosen = Path.Combine(folder, "chosen.vrv");
            string[] shown = null;
            TestScene.AnswerSaveDialog(chosen, delegate(string filter, string name, string place) { shown = new string[] { filter, name, place }; });
            // The dialog offers .vrv files, proposes the document's base name "movie", and opens
            // in the document's folder; the folder is compared by name only.
            Assert.Equal(chosen, control.getSaveVideoFileDialog(Path.Combine(folder, "movie.dwg")));
            Assert.Equal(new string[] { "VdRayVideo files(*.vrv)", "movie", Path.GetFileName(folder) }, shown);

            TestScene.AnswerSaveDialog(null, delegate(string filter, string name, string place) { shown = new string[] { filter, name, place }; });
            // With no document path the proposed name is "VectorDraw", and a null answer comes
            // back as null.
            Assert.Null(control.getSaveVideoFileDialog(""));
            Assert.Equal("VectorDraw", shown[1]);
        }

        [Fact]
        public void TheSaveImageDialogAsksForARasterImage()
        {
            vdRayComponent control = new vdRayComponent();
            string folder = TestScene.NewFolder();
            string chosen = Path.Combine(folder, "chosen.png");
            string version;
            string[] shown = null;
            TestScene.AnswerSaveDialog(chosen, delegate(string filter, string name, string place) { shown = new string[] { filter, name, place }; });
            // The image dialog lists every raster format in one filter and proposes the base name
            // in the file's folder; the version output is not checked.
            Assert.Equal(chosen, SaveImageDialog.GetSaveImageDialog(control, null, Path.Combine(folder, "picture.png"), out version));
            Assert.Equal(new string[] { "All Images(*.bmp;*.gif;*.jpg;*.tif;*.ico;*.png)", "picture", Path.GetFileName(folder) }, shown);

            TestScene.AnswerSaveDialog(null, null);
            Assert.Null(SaveImageDialog.GetSaveImageDialog(control, null, Path.Combine(folder, "picture.tif"), out version));
        }

        [Fact]
        public void AnExportWithoutAFolderAsksForTheSceneFile()
        {
            vdRayComponent control = TestScene.Control(TestScene.RedBox(true), 60, 40);
            string chosen = Path.Combine(TestScene.NewFolder(), "asked.pov");
            string[] shown = null;
            TestScene.AnswerSaveDialog(chosen, delegate(string filter, string name, string place) { shown = new string[] { filter, name }; });

            // "scene" has no folder, so the export asks for the file with a POV filter and the
            // name "Scene", then writes the chosen path and returns it.
            string[] files = (string[])control.RenderDocumentModel(new object[] { "export", "scene" });

            Assert.Equal(new string[] { "POV Files(*.pov)", "Scene" }, shown);
            Assert.Equal(new string[] { chosen }, files);
            Assert.Contains("camera", File.ReadAllText(chosen));
        }
    }
}
