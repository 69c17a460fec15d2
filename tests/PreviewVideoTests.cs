/*
 * Renders preview videos with createVideo, reads every frame back, and checks pixels for color,
 * lighting, texture, clipping and cancelled frames. Preview checks that the video runs at 10
 * frames a second at the control's render size before it returns the frames. TopView looks down on
 * the origin from 10 units above it.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Render;
using RenderFormats.PrimitiveRender3d;
using Xunit;

namespace vdRay.Tests
{
    public class PreviewVideoTests
    {
        private static Bitmap[] Preview(vdRayComponent control, vdPointViews views)
        {
            string file = Path.Combine(TestScene.NewFolder(), "preview.vrv");
            Assert.True(control.createVideo(file, views, true));
            VdVideo video = control.OpenVideo(file);
            // A frame left out by cancellation reads back as null, so the array can end in nulls.
            Bitmap[] frames = Enumerable.Range(0, video.FrameNum).Select(i => (Bitmap)video.getFrame(i)).ToArray();
            Assert.Equal(new int[] { 10, control.RenderWidth, control.RenderHeight }, new int[] { video.FrameRate, video.Width, video.Height });
            video.Dispose();
            return frames;
        }

        private static vdPointViews TopView()
        {
            return new vdPointViews(new vdPointView[] { new vdPointView(new gPoint(0, 0, 10), new gPoint()) });
        }

        [Fact]
        public void APreviewVideoDrawsTheLitFiguresFromEachCamera()
        {
            vdRayComponent control = TestScene.Control(TestScene.RedBox(true), 60, 40);
            control.FocalLength = 3;
            int nextFrames = 0;
            control.OnNextFrame += delegate(object sender, vdRayComponent.RefreshFrameParams frame) { nextFrames++; };

            Bitmap[] frames = Preview(control, TestScene.CameraPath());

            Assert.Equal(3, frames.Length);
            Assert.Equal(3, nextFrames);
            foreach (Bitmap frame in frames)
            {
                // Every frame must show the box red in the middle, background at the top edge,
                // more than 20 clearly green pixels and some evaluation text on row 20. The
                // cameras differ, so neighboring frames must differ too.
                Assert.True(TestScene.IsRed(frame.GetPixel(30, 20)));
                Assert.True(TestScene.IsNear(frame.GetPixel(30, 1), TestScene.Background));
                Assert.True(TestScene.CountPixels(frame, c => c.G > 2 * c.R && c.G > 2 * c.B) > 20);
                Assert.NotEqual(0, Enumerable.Range(0, 60).Count(x => TestScene.IsEvaluationText(frame.GetPixel(x, 20))));
            }
            Assert.False(TestScene.SamePicture(frames[0], frames[1]));
            Assert.False(TestScene.SamePicture(frames[1], frames[2]));
        }

        [Fact]
        public void TheLightsShadeTheFaces()
        {
            vdDocument document = new vdDocument();
            // Two faces in the plane y = -1 form a front wall, and two in x = -1 form a left wall.
            document.AddItem(new vdFace(new gPoint(-1, -1, -1), new gPoint(1, -1, -1), new gPoint(1, -1, 1)));
            document.AddItem(new vdFace(new gPoint(-1, -1, -1), new gPoint(1, -1, 1), new gPoint(-1, -1, 1)));
            document.AddItem(new vdFace(new gPoint(-1, -1, -1), new gPoint(-1, 1, -1), new gPoint(-1, 1, 1)));
            document.AddItem(new vdFace(new gPoint(-1, -1, -1), new gPoint(-1, 1, 1), new gPoint(-1, -1, 1)));
            // The red distant light shines along +y onto the front wall. The lime point light at x
            // = -20 reaches the left wall at intensity 128, which the asserts expect as green
            // between 140 and 190.
            document.AddItem(new vdLight(LightType.Distant, new gPoint(), new Vector(0, 1, 0)) { Color = Color.Red });
            document.AddItem(new vdLight(LightType.Point, new gPoint(-20, 0, 0), new Vector(1, 0, 0)) { Color = Color.Lime, Intensity = 128 });
            vdRayComponent control = TestScene.Control(document, 60, 60);
            control.FocalLength = 3;

            // From (-6, -6, 0.5) toward the origin both walls show, with the front wall at x 40
            // and the left wall at x 20 of the frame.
            Bitmap frame = Preview(control, new vdPointViews(new vdPointView[] { new vdPointView(new gPoint(-6, -6, 0.5), new gPoint()) }))[0];

            Color front = frame.GetPixel(40, 30), left = frame.GetPixel(20, 30);
            Assert.True(front.R > 230 && front.G < 60, front.ToString());
            Assert.True(left.G > 140 && left.G < 190 && left.R < 60, left.ToString());
        }

        [Fact]
        public void ACancelledFrameIsLeftOut()
        {
            vdRayComponent control = TestScene.Control(TestScene.RedBox(true), 60, 40);
            control.FocalLength = 3;
            Bitmap[] all = Preview(control, TestScene.CameraPath());
            // Cancelling frame 1 drops it, so the third camera's frame moves to index 1 and the
            // last slot comes back null.
            control.OnNextFrame += delegate(object sender, vdRayComponent.RefreshFrameParams frame) { frame.Cancel = frame.CurrentFrameIndex == 1; };

            Bitmap[] kept = Preview(control, TestScene.CameraPath());

            Assert.True(TestScene.SamePicture(all[2], kept[1]));
            Assert.Null(kept[2]);
        }

        [Fact]
        public void ATexturedPolyfaceShowsItsImage()
        {
            // A 2×2 magenta and yellow checker is spread by UVs 0 to 1 over a 6×6 square; seen
            // from above, more than 100 pixels of each color must show.
            Bitmap texture = new Bitmap(2, 2);
            texture.SetPixel(0, 0, Color.Magenta);
            texture.SetPixel(1, 0, Color.Yellow);
            texture.SetPixel(0, 1, Color.Yellow);
            texture.SetPixel(1, 1, Color.Magenta);
            vdPolyface square = new vdPolyface(new gPoints(new gPoint[] { new gPoint(-3, -3, 0), new gPoint(3, -3, 0), new gPoint(3, 3, 0), new gPoint(-3, 3, 0) }), new int[] { 0, 1, 2, 0, 2, 3 });
            square.MaterialImage = new ImageBind(texture);
            square.IsImageRepeated = true;
            square.UVs = new gPoints(new gPoint[] { new gPoint(0, 0), new gPoint(1, 0), new gPoint(1, 1), new gPoint(0, 1) });
            vdDocument document = new vdDocument();
            document.AddItem(square);
            vdRayComponent control = TestScene.Control(document, 60, 40);
            control.FocalLength = 3;

            Bitmap frame = Preview(control, TopView())[0];

            Assert.True(TestScene.CountPixels(frame, c => c.R > 150 && c.G < 90 && c.B > 150) > 100);
            Assert.True(TestScene.CountPixels(frame, c => c.R > 150 && c.G > 150 && c.B < 90) > 100);
        }

        [Fact]
        public void ASectionClipCutsTheFigures()
        {
            vdDocument document = new vdDocument();
            document.AddItem(new vdFace(new gPoint(-3, -3, 0), new gPoint(3, -3, 0), new gPoint(3, 3, 0)) { Color = Color.Red });
            document.AddItem(new vdFace(new gPoint(-3, -3, 0), new gPoint(3, 3, 0), new gPoint(-3, 3, 0)) { Color = Color.Red });
            // The section through the origin with vector (1, 0, 0) cuts the square at x = 0. From
            // above, the right of the frame stays red and the left is removed.
            document.Model.SectionClips.Add(new SECTION(new gPoint(0, 0, 0), new Vector(1, 0, 0)));
            vdRayComponent control = TestScene.Control(document, 60, 40);
            control.FocalLength = 3;

            Bitmap frame = Preview(control, TopView())[0];

            Assert.True(TestScene.IsRed(frame.GetPixel(45, 10)));
            Assert.False(TestScene.IsRed(frame.GetPixel(15, 10)));
        }
    }
}
