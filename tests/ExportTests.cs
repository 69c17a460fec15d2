/*
 * Checks the POV-Ray scene text that vdRayComponent.RenderDocumentModel writes for the "export"
 * command and a target .pov path. Each test builds a small vdDocument, wraps it in a control
 * through TestScene.Control, exports into a folder from TestScene.NewFolder, and matches exact
 * fragments or counts keywords with regular expressions. The control keeps the figures it gathered
 * between exports, so the order of AddItem, AutoRegen changes and Regen calls decides what a later
 * export holds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Render;
using RenderFormats.PrimitiveRender3d;
using Xunit;

namespace vdRay.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// One figure of each kind the exporter treats differently: a lime face, a red box
        /// polyface, a blue polyline of width 0.1, and a point and a spot light, seen in
        /// perspective at focal length 12.
        /// </summary>
        private static vdDocument FaceBoxAndLine()
        {
            vdDocument document = new vdDocument();
            document.Model.ViewCenter = new gPoint(1, 2, 0);
            document.Model.FocalLength = 12;
            document.Model.PerspectiveMod = vdRender.VdConstPerspectiveMod.PerspectON;
            document.AddItem(new vdFace(new gPoint(-3, -3, 0), new gPoint(3, -3, 0), new gPoint(0, 3, 0)) { Color = Color.Lime });
            document.AddItem(TestScene.Box(new gPoint(-1, -1, 0), new gPoint(1, 1, 1), Color.Red));
            document.AddItem(new vdPolyline(new gPoints(new gPoint[] { new gPoint(0, 0, 2), new gPoint(1, 0, 2), new gPoint(1, 1, 2) }), 0.1) { Color = Color.Blue });
            document.AddItem(new vdLight(LightType.Point, new gPoint(3, -4, 6), new Vector(-3, 4, -6)));
            document.AddItem(new vdLight(LightType.Spot, new gPoint(-3, -4, 6), new Vector(3, 4, -6)));
            return document;
        }

        /// <summary>
        /// The result is cast to an array of written file paths, and callers take index 0 as the
        /// scene file.
        /// </summary>
        private static string[] Export(vdRayComponent control, string folder)
        {
            return (string[])control.RenderDocumentModel(new object[] { "export", Path.Combine(folder, "scene.pov") });
        }

        private static string ExportScene(vdRayComponent control)
        {
            return File.ReadAllText(Export(control, TestScene.NewFolder())[0]);
        }

        [Fact]
        public void ExportWritesTheDocumentAsAPovScene()
        {
            string folder = TestScene.NewFolder();
            string[] files = Export(TestScene.Control(FaceBoxAndLine(), 80, 60), folder);

            Assert.Equal(new string[] { Path.Combine(folder, "scene.pov") }, files);
            string scene = File.ReadAllText(files[0]);
            Assert.StartsWith("#declare AspectRatioX = ", scene);
            // View center (1, 2, 0) with focal length 12 gives a camera at <1, 12, 2>, because the
            // asserted vectors put the document's z second and y third; the look-at point lies one
            // unit from the camera.
            Assert.Contains("#declare camera_location = < 1, 12, 2 > ;", scene);
            Assert.Contains("#declare camera_lookat = < 1, 11, 2 > ;", scene);
            Assert.Contains("global_settings\n{", scene);
            Assert.Contains("camera\n{", scene);
            Assert.Equal(2, Regex.Matches(scene, "light_source").Count);
            Assert.Contains("spotlight", scene);
            Assert.Contains("mesh\n{", scene);
            Assert.Contains("mesh2\n{", scene);
            Assert.Contains("pigment { color rgbft <0, 1, 0, 0> }", scene);
            Assert.Contains("pigment { color rgbft <1, 0, 0, 0> }", scene);
            // Without DrawLines, section clips, radiosity, a sky image or a texture, none of their
            // keywords may appear, so the polyline leaves no cylinder or sphere.
            foreach (string absent in new string[] { "cylinder", "sphere", "clipped_by", "radiosity", "sky_sphere", "uv_vectors" })
                Assert.DoesNotContain(absent, scene);
        }

        [Fact]
        public void ExportIntoAMissingFolderFails()
        {
            vdRayComponent control = TestScene.Control(FaceBoxAndLine(), 80, 60);
            List<string> errors = TestScene.Errors(control);
            string folder = Path.Combine(TestScene.NewFolder(), "missing");

            // A folder that does not exist is not created: the export returns null and reports one
            // error naming that folder.
            Assert.Null(control.RenderDocumentModel(new object[] { "export", Path.Combine(folder, "scene.pov") }));
            Assert.Equal(new string[] { "outputFolder : " + folder + " does not exist." }, errors);
        }

        [Fact]
        public void AddedFiguresReachTheNextExportUnlessAutoRegenIsOff()
        {
            vdDocument document = FaceBoxAndLine();
            vdRayComponent control = TestScene.Control(document, 80, 60);
            ExportScene(control);
            document.AddItem(new vdFace(new gPoint(0, 0, 0), new gPoint(1, 0, 0), new gPoint(0, 1, 0)) { Color = Color.FromArgb(51, 102, 153) });
            // Color 51, 102, 153 becomes 0.2, 0.4, 0.6, with each channel divided by 255; it
            // appears without Regen because AutoRegen starts on.
            Assert.Contains("rgbft <0.2, 0.4, 0.6, 0>", ExportScene(control));

            control.AutoRegen = false;
            document.AddItem(new vdFace(new gPoint(0, 0, 0), new gPoint(1, 0, 0), new gPoint(0, 1, 0)) { Color = Color.FromArgb(153, 102, 51) });
            // With AutoRegen off, a figure added afterwards stays out of the scene until Regen
            // rebuilds the figure set.
            Assert.DoesNotContain("rgbft <0.6, 0.4, 0.2, 0>", ExportScene(control));
            control.Regen();
            Assert.Contains("rgbft <0.6, 0.4, 0.2, 0>", ExportScene(control));
        }

        [Fact]
        public void MaterialValuesBecomeThePigmentAndFinish()
        {
            vdDocument document = new vdDocument();
            document.AddItem(new vdFace(new gPoint(0, 0, 0), new gPoint(1, 0, 0), new gPoint(0, 1, 0))
            {
                Color = Color.Red, Transparency = 0.75, Ambient = 0.3, Diffuse = 0.6, Specular = 0.5, Roughness = 0.01, Metallic = 0.2, Reflection = 0.1, Refraction = 1.33
            });

            string scene = ExportScene(TestScene.Control(document, 80, 60));

            // Transparency 0.75 is written as 0.25 in the last rgbft slot, that is 1 − 0.75. The
            // other values reach the finish block unchanged, with Metallic written twice and
            // Refraction written as ior.
            Assert.Contains("pigment { color rgbft <1, 0, 0, 0.25> }", scene);
            Assert.Contains("finish { ambient 0.3 diffuse 0.6 specular 0.5 roughness 0.01 metallic 0.2 reflection { 0.1 metallic 0.2 } ior 1.33 }", scene);
        }

        [Fact]
        public void PolylinesBecomeCylindersAndSpheresOnlyWithDrawLines()
        {
            vdRayComponent control = TestScene.Control(FaceBoxAndLine(), 80, 60);
            Assert.DoesNotContain("cylinder", ExportScene(control));

            control.RenderFlags = vdRayComponent.RenderFlagsEnum.DrawLines;
            control.Regen();
            string scene = ExportScene(control);

            // The three-point polyline has two segments and three vertices, so it gives two
            // cylinders and three spheres. <1, 2, 1> is its last point (1, 1, 2) in swapped axis
            // order, followed by its 0.1.
            Assert.Equal(2, Regex.Matches(scene, "cylinder\n").Count);
            Assert.Equal(3, Regex.Matches(scene, "sphere\n").Count);
            Assert.Contains("<1, 2, 1> 0.1 open", scene);
            Assert.Contains("pigment { color rgb <0, 0, 1> }", scene);
        }

        [Fact]
        public void SectionClipsClipEveryFigureWithAtMostSixPlanes()
        {
            vdDocument document = FaceBoxAndLine();
            document.Model.SectionClips.Add(new SECTION(new gPoint(0, 0, 1), new Vector(0, 0, 2)));
            string scene = ExportScene(TestScene.Control(document, 80, 60));
            // With one section, the face and the box each get a clipped_by block, while the
            // undrawn polyline and the lights get none.
            Assert.Equal(2, Regex.Matches(scene, "clipped_by").Count);
            // The section at z = 1 with vector (0, 0, 2) becomes the unit normal reversed, <0, -1,
            // 0> in swapped order, with offset -1. The pattern allows -0 because a negated zero
            // can print that way.
            Assert.Equal(2, Regex.Matches(scene, @"plane \{ <-?0, -1, -?0>, -1 \}").Count);

            // Six more sections make seven, yet each of the two clipped figures gets only six
            // planes.
            for (int i = 0; i < 6; i++)
                document.Model.SectionClips.Add(new SECTION(new gPoint(0, 0, -i), new Vector(0, 0, 1)));
            scene = ExportScene(TestScene.Control(document, 80, 60));
            Assert.Equal(2 * 6, Regex.Matches(scene, @"plane \{").Count);
        }

        [Fact]
        public void RadiosityIsWrittenOnlyWhenUsed()
        {
            vdRayComponent control = TestScene.Control(FaceBoxAndLine(), 80, 60);
            Assert.DoesNotContain("radiosity", ExportScene(control));

            control.Radiosity.UseRadiosity = true;
            control.Radiosity.PredefinedQuality = Radiosity.RadiosityPredefined.Fast;
            control.Radiosity.UseAmbientLight = false;
            // With the Fast preset and no ambient light, a radiosity block is nested in
            // global_settings with the preset's count, error bound and pretrace end, and
            // ambient_light is set to 0.
            string scene = ExportScene(control);

            Assert.Matches(@"global_settings\n\{\n[^}]*radiosity\n    \{\n", scene);
            Assert.Contains("      count 80\n", scene);
            Assert.Contains("      error_bound 0.4\n", scene);
            Assert.Contains("      pretrace_end 0.02\n", scene);
            Assert.Contains("    }\n    ambient_light 0\n}\n", scene);
        }

        [Fact]
        public void EachPredefinedQualityReadsBack()
        {
            Radiosity radiosity = new Radiosity();
            Assert.Equal(Radiosity.RadiosityPredefined.Default, radiosity.PredefinedQuality);
            // Every preset except Custom must read back after being set. Custom is what the
            // property reports once count leaves the preset values, as the last assert shows.
            foreach (Radiosity.RadiosityPredefined quality in Enum.GetValues(typeof(Radiosity.RadiosityPredefined)))
            {
                if (quality == Radiosity.RadiosityPredefined.Custom)
                    continue;
                radiosity.PredefinedQuality = quality;
                Assert.Equal(quality, radiosity.PredefinedQuality);
            }
            radiosity.count = 123;
            Assert.Equal(Radiosity.RadiosityPredefined.Custom, radiosity.PredefinedQuality);
        }

        [Fact]
        public void ASkyImageBecomesASkySphere()
        {
            vdRayComponent control = TestScene.Control(FaceBoxAndLine(), 80, 60);
            Assert.Contains("background { color rgb bkcolor }", ExportScene(control));

            // An 8×4 sky image is written beside the scene as sky.tiff, listed among the returned
            // files, and mapped on a sky_sphere with map_type 1 in place of the plain bkcolor
            // background.
            control.SkyImage = new Bitmap(8, 4);
            string folder = TestScene.NewFolder();
            string[] files = Export(control, folder);
            string scene = File.ReadAllText(files[0]);

            Assert.Contains(Path.Combine(folder, "sky.tiff"), files);
            Assert.True(File.Exists(Path.Combine(folder, "sky.tiff")));
            Assert.Contains("sky_sphere\n{", scene);
            Assert.Contains("map_type 1", scene);
            Assert.DoesNotContain("background {", scene);
        }

        [Fact]
        public void ATexturedPolyfaceExportsItsImage()
        {
            vdDocument document = new vdDocument();
            vdPolyface textured = TestScene.Box(new gPoint(0, 0, 0), new gPoint(1, 1, 1), Color.White);
            textured.MaterialImage = new ImageBind(new Bitmap(4, 4));
            textured.UVs = new gPoints();
            // Each vertex gets the UV (x, y), so the box carries coordinates for uv_vectors and
            // uv_indices.
            foreach (gPoint p in textured.Vertexes)
                textured.UVs.Add(new gPoint(p.x, p.y));
            document.AddItem(textured);
            string folder = TestScene.NewFolder();

            string[] files = Export(TestScene.Control(document, 80, 60), folder);
            // The file name joins "image", the image's Id and ".tif".
            string image = Path.Combine(folder, "image" + textured.MaterialImage.Id + ".tif");
            string scene = File.ReadAllText(files[0]);

            Assert.Contains(image, files);
            Assert.True(File.Exists(image));
            // The scene refers to the image by its full path, as a tiff mapped once.
            Assert.Contains("tiff \"" + image + "\"", scene);
            Assert.Contains("once", scene);
            Assert.Contains("uv_vectors", scene);
            Assert.Contains("uv_indices", scene);
        }

        [Fact]
        public void PointViewsFromPointsLookAtTheNextPoint()
        {
            // Each view stands at its point and targets the vector to the next point. For the
            // second view this is (1, 2, 0) − (1, 0, 0) = (0, 2, 0).
            vdPointViews views = new vdPointViews(new gPoint[] { new gPoint(0, 0, 0), new gPoint(1, 0, 0), new gPoint(1, 2, 0) });

            Assert.Equal(3, views.Count);
            Assert.Equal(new double[] { 1, 0, 0, 2 }, new double[] { views[1].CameraPosition.x, views[1].CameraPosition.y, views[1].TargetDirection.x, views[1].TargetDirection.y });
            // The last view has no next point, so it shares the direction object of the view
            // before it; a single point yields no views.
            Assert.Same(views[1].TargetDirection, views[2].TargetDirection);
            Assert.Equal(2, views.Last.CameraPosition.y);
            Assert.Empty(new vdPointViews(new gPoint[] { new gPoint(0, 0, 0) }));
        }
    }
}
