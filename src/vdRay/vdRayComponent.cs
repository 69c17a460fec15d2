/*
 * Renders a VectorDraw document by ray tracing. The document's render primitives are exported into
 * a POV-Ray scene file, and a native pvengine library loaded at run time renders that file row by
 * row through a callback. The rows are written into a locked bitmap, which the control paints
 * letterboxed. The scene file starts with a block of #declare lines (camera, aspect, background,
 * global light) that later steps reread and rewrite in place, so refitting the aspect or moving
 * the camera needs no new export. The StreamWriter m_file is shared by SetCamera, setSky and every
 * Add* writer and is open only inside ExportToFile; m_bitmapdata is non-null exactly while the
 * bitmap is locked for direct pixel writes. Videos are made either by re-rendering the exported
 * scene once per camera or, for a test video, by drawing the same primitives with OpenGL into an
 * offscreen bitmap, and Pause and Stop act through the progress handler, which polls mPlayMode on
 * every progress tick.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using VectorDraw.Render;
using VectorDraw.Generics;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdPrimaries;      //for vdFigure class
using VectorDraw.Professional.vdObjects;        //for vdDocument class
using VectorDraw.Professional.vdFigures;        //for vdLight class
using VectorDraw.Serialize;
using VectorDraw.WinMessages;
using VectorDraw.Render.OpenGL;
using VectorDraw.Professional.Components;
using VectorDraw.Professional.Utilities;

using PrimitiveRender3d = RenderFormats.PrimitiveRender3d;

namespace vdRay
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IvdRayComponent))]
    [ComSourceInterfaces(typeof(IvdRayComponentEvents))]
    [Guid("37FFF2DF-411A-4879-A9AD-B49028F9E2D7")]
    [ProgId("vdRayComponent")]
    [ComVisible(true)]
    [ToolboxBitmap(typeof(vdRay.Properties.Resources), "Resources.vdRayComponent.bmp")]
    [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Assert, UnmanagedCode = true)]
    [System.Security.Permissions.UIPermission(System.Security.Permissions.SecurityAction.Assert, Window = System.Security.Permissions.UIPermissionWindow.AllWindows)]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Assert, Name = "FullTrust")]
    public sealed partial class vdRayComponent : System.Windows.Forms.UserControl, IvdRayComponent
    {
        /// <summary>
        /// getSaveVideoFileDialog falls back to this as the default file name when it is given an
        /// empty name.
        /// </summary>
        internal const string CategoryName = "VectorDraw";
        /// <summary>
        /// Set from LicManager.Validate in the constructor and disposed in Dispose. IsLicensed asks
        /// LicManager separately and never reads this field.
        /// </summary>
        private System.ComponentModel.License license = null;
        /// <summary>
        /// Shared message table. Every RaiseError call takes its text from here and fills the {0}
        /// and {1} placeholders with string.Format.
        /// </summary>
        internal static vdRayComponent.ErrorMessages errors = new vdRayComponent.ErrorMessages();
        /// <summary>
        /// Every number written into a scene file, an image name or parsed back from a #declare
        /// line goes through this culture, so decimals always use a period whatever the user's
        /// regional settings are. For example, 0.5 is written as 0.5 and not 0,5.
        /// </summary>
        internal static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");

        /// <summary>
        /// Maps each errorNo to a message template. The indexer has no fallback and throws
        /// KeyNotFoundException for a value without an entry, so a new enum member needs a matching
        /// dict.Add in the constructor.
        /// </summary>
        internal class ErrorMessages
        {
            private Dictionary<vdRayComponent.ErrorMessages.errorNo, string> dict = new Dictionary<vdRayComponent.ErrorMessages.errorNo, string>();

            /// <summary>
            /// Thirteen codes, each registered exactly once in the constructor. Registering one
            /// twice would make Dictionary.Add throw when the table is built.
            /// </summary>
            public enum errorNo
            {
                Stopped_by_user,
                File_nonexistant,
                File_incorrect_extension,
                Library_method_nonexistant,
                Bitmap_not_24_32_BPP,
                Less_filled_rows_than_height,
                Null_bitmap,
                Output_folder_nonexist,
                Rprops_null,
                Renderwidth_0,
                Renderheight_0,
                Render_Width_Renderheight_0,
                Bad_frame
            }

            /// <summary>
            /// Callers fill the templates that contain {0} or {1}. For example,
            /// Less_filled_rows_than_height formatted with 479 and 599 reads "Filled rows = 479
            /// &lt; 599."
            /// </summary>
            public ErrorMessages()
            {
                dict.Add(vdRayComponent.ErrorMessages.errorNo.Stopped_by_user, "Stopped by user.");
                dict.Add(vdRayComponent.ErrorMessages.errorNo.File_nonexistant, "Temp file ({0}) missing.");
                dict.Add(vdRayComponent.ErrorMessages.errorNo.File_incorrect_extension, "Temp file ({0}) error.");
                dict.Add(vdRayComponent.ErrorMessages.errorNo.Library_method_nonexistant, "Loadded library does not export {0} method name.");
                dict.Add(vdRayComponent.ErrorMessages.errorNo.Bitmap_not_24_32_BPP, "Created bitmap must be 24 or 32 BitsPerPixel only.");
                dict.Add(vdRayComponent.ErrorMessages.errorNo.Less_filled_rows_than_height, "Filled rows = {0} < {1}.");
                dict.Add(vdRayComponent.ErrorMessages.errorNo.Null_bitmap, "The method returned a null Bitmap.Temp file error.");
                dict.Add(vdRayComponent.ErrorMessages.errorNo.Output_folder_nonexist, "outputFolder : {0} does not exist.");
                dict.Add(vdRayComponent.ErrorMessages.errorNo.Rprops_null, "Value of input parameter rprops is null.");
                dict.Add(vdRayComponent.ErrorMessages.errorNo.Renderwidth_0, "Value of input parameter RenderWidth is {0}.");
                dict.Add(vdRayComponent.ErrorMessages.errorNo.Renderheight_0, "Value of input parameter RenderHeight is {0}.");
                dict.Add(vdRayComponent.ErrorMessages.errorNo.Render_Width_Renderheight_0, "Wrong input parameter RenderWidth or RenderHeight must be both > 0.");
                dict.Add(vdRayComponent.ErrorMessages.errorNo.Bad_frame, "Bad frame in video.");
            }

            public string this[vdRayComponent.ErrorMessages.errorNo item]
            {
                get { return dict[item]; }
            }
        }

        /// <summary>
        /// Passed to OnRefresh and OnNextFrame handlers. A handler sets Cancel to true to stop the
        /// control's own repaint in RefreshGraphics, or to keep the frame out of the video, because
        /// RaiseOnNextFrame returns the flag to its caller.
        /// </summary>
        [Guid("2B822DB4-75E1-4A6C-8D13-43A084DE1E1A")]
        [ComVisible(true)]
        [ClassInterface(ClassInterfaceType.None)]
        [ComDefaultInterface(typeof(IRefreshFrameParams))]
        public class RefreshFrameParams : IRefreshFrameParams
        {
            private Bitmap mframe;
            private int mTotalFrames;
            private int mcurrentFrame;
            private bool mCancel;

            /// <summary>
            /// A new instance is made for each event, so Cancel starts false every time.
            /// </summary>
            internal RefreshFrameParams(Bitmap frame, int totalFrames, int currentFrame)
            {
                mframe = frame;
                mTotalFrames = totalFrames;
                mcurrentFrame = currentFrame;
            }
            /// <summary>
            /// Lets RefreshGraphics give handlers the copy with the text instead of the live
            /// bitmap. That copy is disposed as soon as the handler returns, so a handler that
            /// needs the image later must copy it.
            /// </summary>
            internal void UpdateBitmap(Bitmap newBitmap)
            {
                mframe = newBitmap;
            }
            public bool Cancel
            {
                get { return mCancel; }
                set { mCancel = value; }
            }
            /// <summary>
            /// Typed as object so COM clients receive it without a Bitmap type. It may be a
            /// temporary copy that is disposed after the event.
            /// </summary>
            public object CurrentFrame
            {
                get { return mframe; }
            }
            public int CurrentFrameIndex
            {
                get { return mcurrentFrame; }
            }
            public int TotalFrames
            {
                get { return mTotalFrames; }
            }
        }

        /// <summary>
        /// The stage the current operation is in. RefreshPreview uses it to restart the progress
        /// meter once, when the native callback switches from reading to rendering, and
        /// PauseStopParse ignores Stop while the stage is ReadingPov.
        /// </summary>
        private enum RenderState
        {
            ExportingPrimitives,
            CreatingPov,
            ReadingPov,
            RenderingView,
            CreatingVideo,
            PlayingVideo,
            Idle

        }

        /// <summary>
        /// Last row index written by RefreshPreview. RenderFile compares it with RenderHeight - 1
        /// to detect an incomplete render; for example, a 600-pixel-high render counts as complete
        /// only when this reaches 599.
        /// </summary>
        private int mFilledRow = -1;
        private vdRayComponent.RenderState State = vdRayComponent.RenderState.Idle;
        /// <summary>
        /// One meter drives all stages. Its events are forwarded to this control's OnProgress,
        /// OnProgressStart and OnProgressStop, and GetPrimitives lends it to the document during
        /// export.
        /// </summary>
        private ProgressMeter meterProgress = new ProgressMeter();
        /// <summary>
        /// Open only during ExportToFile. Every scene-writing method returns false without writing
        /// when it is null.
        /// </summary>
        private System.IO.StreamWriter m_file;
        /// <summary>
        /// Last whole percentage drawn while the native library reads the scene file.
        /// RefreshPreview extends the progress bar from the column at this percentage, and
        /// RenderFile resets it to 0 before and after each render.
        /// </summary>
        private int m_percentage;

        /// <summary>
        /// The image that OnPaint shows and that RenderFile copies as its result.
        /// ReallocCurrentBitmap keeps its size equal to RenderWidth by RenderHeight.
        /// </summary>
        private Bitmap m_bitmap;
        /// <summary>
        /// Non-null only while m_bitmap is locked. SetPixel writes through its Scan0 and Stride,
        /// and any GDI+ drawing of m_bitmap has to wait until it is unlocked.
        /// </summary>
        private System.Drawing.Imaging.BitmapData m_bitmapdata;
        /// <summary>
        /// Worked out in LockBitmap as Stride / Width. RenderFile accepts only 3 or 4 before it
        /// starts the native render.
        /// </summary>
        private int m_bitmapBytesPerPixel;

        /// <summary>
        /// Cached export of the document. Null means the next GetPrimitives call must export again,
        /// which Regen and NeedRegen rely on.
        /// </summary>
        private PrimitiveRender3d.PrimitivesRender mPrimitives;

        private enum PlayMode
        {
            Play,
            Stop,
            Pause
        }

        /// <summary>
        /// Polled by PauseStopParse on each progress tick and by PlayVideo between frames. Play,
        /// Pause and Stop do nothing except set this field.
        /// </summary>
        private vdRayComponent.PlayMode mPlayMode;

        /// <summary>
        /// Defaults for the public properties. The same constants feed the DefaultValue attributes,
        /// which tell the designer which values need not be serialized.
        /// </summary>
        private const bool cIsAntialiasing = true;
        private const int cAntialiasDepth = 3;
        private const double cAntialiasThreshold = 0.3;
        private const vdRayComponent.RenderFlagsEnum cRenderFlags = vdRayComponent.RenderFlagsEnum.None;
        private const bool cKeepFiles = false;
        private const double cFocalLength = 0.05;
        private const double cLensAngle = 60;
        /// <summary>
        /// Zero means no explicit size. ReallocCurrentBitmap replaces a zero width or height with
        /// the control's own size.
        /// </summary>
        private const int cRenderWidth = 0;
        private const int cRenderHeight = 0;
        private const bool cAutoFitBitmap = true;
        private const bool cAutoRegen = true;
        private const bool cFreezeEvents = false;
        private const bool cFreezeRefreshEvents = false;
        private const vdRayComponent.SkyImageTypeEnum cSkyImageType = vdRayComponent.SkyImageTypeEnum.SphericalSingle;
        private const double cSkyTwist = 0;
        private vdRayComponent.RenderFlagsEnum mRenderFlags;
        private bool mKeepFiles;
        private vdDocument mDocument;
        /// <summary>
        /// Starts at 0, and the property sets it only to values of 1 or more. ReallocCurrentBitmap
        /// fills it from the control size while it is still 0.
        /// </summary>
        private int mRenderWidth;
        private int mRenderHeight;
        private bool mIsAntialiasing = cIsAntialiasing;
        private int mAntialiasDepth = cAntialiasDepth;
        private double mAntialiasThreshold = cAntialiasThreshold;
        private double mFocalLength = cFocalLength;
        private double mLensAngle = cLensAngle;
        private bool mAutoFitBitmap = cAutoFitBitmap;
        private bool mAutoRegen = cAutoRegen;
        private bool mFreezeEvents;
        private bool mFreezeRefreshEvents;

        /// <summary>
        /// SetCamera writes these settings into global_settings through Radiosity.WriteRadiosity.
        /// </summary>
        private Radiosity radiosity = new Radiosity();
        /// <summary>
        /// When set, setSky saves it next to the scene as sky.tiff and SetCamera leaves out the
        /// plain background color line.
        /// </summary>
        private Bitmap mSkyImage;
        private vdRayComponent.SkyImageTypeEnum mSkyImageType;
        private double mSkyTwist;
        /// <summary>
        /// Direction the sky image faces. The SkyImage setter gives it (0, 1, 0) the first time if
        /// it is still null.
        /// </summary>
        private VectorDraw.Geometry.Vector mSkyFront;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Writes global_settings, the background and a camera block. The camera refers only to
        /// identifiers such as camera_location and view_angle, whose values come from the #declare
        /// header, so rewriting the header with EditPov moves the camera without touching this
        /// block. Returns false when no scene file is open.
        /// </summary>
        internal bool SetCamera(bool isPerspective)
        {
            if (this.m_file == null)
                return false;
            this.m_file.Write("\n");
            this.m_file.Write("global_settings\n");
            this.m_file.Write("{\n");
            this.m_file.Write("    max_trace_level 10\n");
            this.m_file.Write("    max_intersections 64\n");
            // Radiosity settings must sit inside global_settings, so they are written between its
            // braces.
            this.Radiosity.WriteRadiosity(this.m_file);
            this.m_file.Write("}\n");
            this.m_file.Write("\n");
            // A sky_sphere written by setSky takes the place of the background, so bkcolor is used
            // only when no sky image is set.
            if (this.SkyImage == null)
                this.m_file.Write("background { color rgb bkcolor }\n");
            this.m_file.Write("\n");
            this.m_file.Write("camera\n");
            this.m_file.Write("{\n");
            // Perspective cameras use view_angle from the header. Orthographic cameras use up and
            // right, whose lengths come from viewsize and AspectRatioX.
            if (!isPerspective)
                this.m_file.Write("    orthographic\n");
            this.m_file.Write("    up camera_up \n");
            this.m_file.Write("    right camera_right \n");
            this.m_file.Write("    location camera_location \n");
            this.m_file.Write("    sky   camera_sky \n");
            this.m_file.Write("    look_at camera_lookat \n");
            this.m_file.Write("    angle view_angle \n");
            this.m_file.Write("}\n");
            this.m_file.Write("\n");
            return true;
        }

        /// <summary>
        /// A plain numeric cast. RenderFlagsEnum values 1 and 2 must mean the same in DrawFlags for
        /// DrawStrings and DrawLines to carry through.
        /// </summary>
        private PrimitiveRender3d.DrawFlags ConvertRenderFlagsEnum(
          vdRayComponent.RenderFlagsEnum rflags)
        {
            return (PrimitiveRender3d.DrawFlags)rflags;
        }

        /// <summary>
        /// Width over height of the output image; for example, 800 x 600 gives 1.333. It goes to
        /// RenderProperties and ModifyDeclaresAspect so that the scene's horizontal extent matches
        /// the bitmap.
        /// </summary>
        private double Aspect
        {
            get
            {
                return (double)this.RenderWidth / this.RenderHeight;
            }
        }

        [Category("VectorDraw")]
        [Description("Fired whenever an error occurs during the rendering.")]
        public event vdDocument.GenericErrorEventHandler OnError;

        [Category("VectorDraw")]
        [Description("Fired whenever progress is made in every of the stages of the rendering.")]
        public event vdRayComponent.ProgressEventHandler OnProgress;

        [Category("VectorDraw")]
        [Description("Fired when the Progress meter is initialized.")]
        public event vdRayComponent.ProgressStartEventHandler OnProgressStart;

        [Category("VectorDraw")]
        [Description("Fired when the Progress meter is terminated.")]
        public event vdRayComponent.ProgressStopEventHandler OnProgressStop;

        [Category("VectorDraw")]
        [Description("Fired every time the bitmap of the rendered image is refreshed.")]
        public event vdRayComponent.RefreshDelegate OnRefresh;

        /// <summary>
        /// Validates the license and creates the first bitmap with the checkerboard background. It
        /// then routes the shared progress meter's events to this control's public events.
        /// </summary>
        public vdRayComponent()
        {
            this.license = LicManager.Validate(typeof(vdRayComponent), (object)this, System.Reflection.Assembly.GetCallingAssembly()) as System.ComponentModel.License;
            this.InitializeComponent();
            // OnLoad runs this again, which picks up any size change made after construction.
            this.InitBitmap();
            this.meterProgress.OnProgress += new VectorDraw.Professional.Utilities.ProgressEventHandler(meterProgress_OnProgress);
            this.meterProgress.OnProgressStart += new VectorDraw.Professional.Utilities.ProgressStartEventHandler(meterProgress_OnProgressStart);
            this.meterProgress.OnProgressStop += new VectorDraw.Professional.Utilities.ProgressStopEventHandler(meterProgress_OnProgressStop);
        }

        /// <summary>
        /// Checked on every paint and image request. When false, the images shown or returned carry
        /// the text drawn by DrawEvlText.
        /// </summary>
        private bool IsLicensed
        {
            get
            {
                return LicManager.IsLicensed(typeof(vdRayComponent));
            }
        }

        /// <summary>
        /// Refresh repaints at once so the letterboxed bitmap is centered again for the new size.
        /// The bitmap itself is not reallocated here.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            this.Refresh();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.InitBitmap();
        }

        /// <summary>
        /// Reallocates the bitmap at the current render size and locks it so SetPixel can write. It
        /// then fills the checkerboard and unlocks again so OnPaint can draw it.
        /// </summary>
        private void InitBitmap()
        {
            this.ReallocCurrentBitmap();
            this.LockBitmap();
            this.SetDefaultBitmapBackGround(System.Drawing.Color.Empty);
            this.UnLockBitmap();
        }

        /// <summary>
        /// Returns null when licensed, so callers such as RefreshGraphics keep using m_bitmap.
        /// Otherwise it returns a new bitmap holding a copy of bmp with the text drawn over it, and
        /// the caller must dispose that bitmap.
        /// </summary>
        private Bitmap ModiFyBitmapWithEval(Bitmap bmp)
        {
            if (this.IsLicensed)
                return (Bitmap)null;
            Bitmap bitmap = new Bitmap(bmp.Width, bmp.Height);
            System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage((Image)bitmap);
            graphics.DrawImageUnscaled((Image)bmp, 0, 0);
            this.DrawEvlText(graphics, new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height));
            graphics.Dispose();
            return bitmap;
        }

        /// <summary>
        /// Scales the text so its width equals rc.Width and centers it vertically. For example, rc
        /// of 800 x 600 and a measured text of 200 x 20 give scale 4, so the text is drawn 80
        /// pixels high starting at y = 300 - 20 * 0.5 * 4 = 260.
        /// </summary>
        private void DrawEvlText(System.Drawing.Graphics gr, System.Drawing.Rectangle rc)
        {
            if (this.IsLicensed)
                return;
            int width = rc.Width;
            int height = rc.Height;
            gr.PageUnit = System.Drawing.GraphicsUnit.Pixel;
            Font font = new Font("Arial", 12f, System.Drawing.FontStyle.Italic);
            char[] chars = new char[21] { 'V', 'e', 'c', 't', 'o', 'r', 'D', 'r', 'a', 'w', ' ', 'E', 'v', 'a', 'l', 'u', 'a', 't', 'i', 'o', 'n' };
            string text = new string(chars);
            System.Drawing.SizeF textSize = gr.MeasureString(text, font);
            float scale = (float)width / textSize.Width;
            System.Drawing.Drawing2D.Matrix matrix = new System.Drawing.Drawing2D.Matrix();
            matrix.Scale(scale, scale, System.Drawing.Drawing2D.MatrixOrder.Append);
            matrix.Translate((float)rc.Left + 0.0f, (float)((double)rc.Top + (double)((float)height / 2.0f) - ((double)textSize.Height * 0.5 * (double)scale)), System.Drawing.Drawing2D.MatrixOrder.Append);
            gr.Transform = matrix;
            // An alpha of 64 out of 255 keeps the image visible under the text.
            gr.DrawString(text, font, (System.Drawing.Brush)new SolidBrush(System.Drawing.Color.FromArgb(64, System.Drawing.Color.Firebrick)), 0.0f, 0.0f);
            // Set back to identity afterwards so later drawing on gr is not scaled.
            gr.Transform = new System.Drawing.Drawing2D.Matrix();
        }

        /// <summary>
        /// GDI+ cannot draw a bitmap whose bits are locked. A lock taken for rendering is therefore
        /// released for the draw and taken again afterwards, which lets a render in progress keep
        /// writing pixels.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            bool wasLocked = this.IsLock;
            if (wasLocked)
                this.UnLockBitmap();
            // Letterboxing keeps the bitmap's aspect inside the control; this call leaves the
            // strips outside it unpainted.
            System.Drawing.Rectangle aspectRect = vdRayComponent.GetAspectRect(this.Width, this.Height, this.m_bitmap.Width, this.m_bitmap.Height);
            e.Graphics.DrawImage(this.m_bitmap, aspectRect, new System.Drawing.Rectangle(0, 0, this.m_bitmap.Width, this.m_bitmap.Height), System.Drawing.GraphicsUnit.Pixel);
            this.DrawEvlText(e.Graphics, aspectRect);
            if (!wasLocked)
                return;
            this.LockBitmap();
        }

        /// <summary>
        /// Called when the assembly is registered for COM. It adds the keys under
        /// HKEY_CLASSES_ROOT\CLSID\{guid} that let COM hosts treat the class as an insertable
        /// control: Control, MiscStatus, Insertable, ToolboxBitmap32, InprocServer32, TypeLib,
        /// Version and one implemented category. OpenSubKey returns null when the CLSID key does
        /// not exist yet, so that key must already be there.
        /// </summary>
        [ComRegisterFunction]
        private static void ComRegister(Type t)
        {
            string name = "CLSID\\" + t.GUID.ToString("B");
            RegistryKey clsidKey = Registry.ClassesRoot.OpenSubKey(name, true);
            RegistryKey controlKey = clsidKey.CreateSubKey("Control");
            controlKey.Close();
            RegistryKey miscStatusKey = clsidKey.CreateSubKey("MiscStatus");
            miscStatusKey.SetValue("", "131473");
            RegistryKey miscStatusAspectKey = miscStatusKey.CreateSubKey("1");
            miscStatusAspectKey.SetValue("", "131473");
            miscStatusKey.Close();
            miscStatusAspectKey.Close();
            RegistryKey insertableKey = clsidKey.CreateSubKey("Insertable");
            insertableKey.SetValue("", "");
            insertableKey.Close();
            RegistryKey toolboxBitmapKey = clsidKey.CreateSubKey("ToolboxBitmap32");
            toolboxBitmapKey.SetValue("", VectorDraw.Serialize.Activator.GetAssemplyPath() + "\\vdraw.ocx , 208", RegistryValueKind.String);
            toolboxBitmapKey.Close();
            RegistryKey inprocServerKey = clsidKey.CreateSubKey("InprocServer32");
            inprocServerKey.SetValue("", Environment.SystemDirectory + "\\mscoree.dll");
            inprocServerKey.Close();
            RegistryKey typeLibKey = clsidKey.CreateSubKey("TypeLib");
            // TypeLib takes the assembly-level GuidAttribute when there is one. Otherwise the key
            // is left with no value.
            object[] customAttributes = typeof(vdRayComponent).Assembly.GetCustomAttributes(typeof(GuidAttribute), false);
            if (customAttributes != null && customAttributes.Length != 0)
            {
                GuidAttribute guidAttribute = customAttributes[0] as GuidAttribute;
                if (guidAttribute != null)
                    typeLibKey.SetValue("", guidAttribute.Value);
            }
            typeLibKey.Close();
            RegistryKey versionKey = clsidKey.CreateSubKey("Version");
            // Only the first two parts of the assembly version are stored, joined with a period.
            Version version = t.Assembly.GetName().Version;
            string versionText = string.Format("{0}.{1}", version.Major, version.Minor);
            versionKey.SetValue("", versionText);
            versionKey.Close();
            RegistryKey categoriesKey = clsidKey.CreateSubKey("Implemented Categories");
            categoriesKey.CreateSubKey("{40FC6ED4-2438-11CF-A3DB-080036F12502}").Close();
            categoriesKey.Close();
            clsidKey.Close();
        }

        /// <summary>
        /// Removes the keys that registration wrote. DeleteSubKeyTree(name) throws when a key is
        /// missing, while the last two calls pass false so missing category keys are ignored.
        /// Returns quietly when the CLSID key is already gone.
        /// </summary>
        [ComUnregisterFunction]
        private static void ComUnregister(Type t)
        {
            string name = "CLSID\\" + t.GUID.ToString("B");
            RegistryKey registryKey = Registry.ClassesRoot.OpenSubKey(name, true);
            if (registryKey == null)
                return;
            registryKey.DeleteSubKeyTree("Control");
            registryKey.DeleteSubKeyTree("MiscStatus");
            registryKey.DeleteSubKeyTree("TypeLib");
            registryKey.DeleteSubKeyTree("Version");
            registryKey.DeleteSubKeyTree("Implemented Categories\\{40FC6ED4-2438-11CF-A3DB-080036F12502}");
            registryKey.DeleteSubKeyTree("Implemented Categories\\{7DD95801-9882-11CF-9FA9-00AA006C42C4}", false);
            registryKey.DeleteSubKeyTree("Implemented Categories\\{7DD95802-9882-11CF-9FA9-00AA006C42C4}", false);
        }

        /// <summary>
        /// The native renderer calls this in two modes. With Reds non-null it delivers one finished
        /// row y: pixels FirstColumn to LastColumn - 1 are copied into the locked bitmap and
        /// mFilledRow moves forward. With Reds null it reports how much of the scene file has been
        /// read, as y out of ScreenWidth, drawn as a blue bar along the bottom of the preview. Both
        /// modes go through meterProgress_OnProgress, so Pause and Stop are applied here.
        /// </summary>
        private unsafe void RefreshPreview(
          double ScreenWidth,
          double y,
          int FirstColumn,
          int LastColumn,
          byte* Reds,
          byte* Greens,
          byte* Blues,
          byte* Alphas)
        {
            bool refreshNeeded = false;
            if (Reds != (byte*)null)
            {
                // First row after the reading phase. The meter is restarted once for the render
                // stage, with RenderHeight steps.
                if (this.State != vdRayComponent.RenderState.RenderingView)
                {
                    this.State = vdRayComponent.RenderState.RenderingView;
                    this.meterProgress.stop();
                    this.meterProgress.start("Rendering View", this.RenderHeight);
                }
                // For example, row 150 of 600 reports 25 percent. This call can throw
                // Stopped_by_user from PauseStopParse.
                this.meterProgress_OnProgress(this, (int)(100.0 * y / this.RenderHeight), "Rendering View");
                // Row 0 marks a new image, so the previous render is replaced by the checkerboard
                // before rows arrive.
                if (y == 0.0)
                    this.SetDefaultBitmapBackGround(System.Drawing.Color.Empty);
                for (int index = FirstColumn; index < LastColumn; ++index)
                    this.SetPixel(index, (int)y, Reds[index], Greens[index], Blues[index]);
                this.mFilledRow = (int)y;
                refreshNeeded = true;
            }
            else
            {
                // For example, ScreenWidth 1000 and y 250 give 25 percent. The bar then grows from
                // the column at the previous percentage up to RenderWidth * 25 / 100.
                int percentage = (int)(y * 100.0 / ScreenWidth);
                if (this.m_percentage != percentage)
                {
                    // Columns are clamped to 1 through RenderWidth - 1 so the bar stays inside the
                    // bitmap. For example, with RenderWidth 800, going from 10 to 25 percent fills
                    // columns 80 to 199.
                    int startColumn = this.RenderWidth * this.m_percentage / 100;
                    int endColumn = this.RenderWidth * percentage / 100;
                    if (startColumn <= 0)
                        startColumn = 1;
                    if (endColumn >= this.RenderWidth - 1)
                        endColumn = this.RenderWidth - 1;
                    if (percentage > 0)
                    {
                        if (this.State != vdRayComponent.RenderState.ReadingPov)
                        {
                            this.State = vdRayComponent.RenderState.ReadingPov;
                            // The meter limit is ScreenWidth / y at the first reported step; for
                            // example, a first report of y 10 out of 1000 gives 100.
                            this.meterProgress.start("Reading File", (long)(ScreenWidth / y));
                        }
                        this.meterProgress_OnProgress(this, percentage, "Reading File");
                        for (int column = startColumn; column < endColumn; ++column)
                        {
                            // The bar covers the 7 rows from RenderHeight - 8 to RenderHeight - 2.
                            for (int row = this.RenderHeight - 8; row < this.RenderHeight - 1; ++row)
                                this.SetPixel(column, row, 0, 0, byte.MaxValue);
                        }
                        refreshNeeded = true;
                        this.m_percentage = percentage;
                    }
                }
            }
            if (!refreshNeeded)
                return;
            // Callbacks that changed nothing, such as a repeated percentage, skip the repaint.
            this.RefreshGraphics(true);
        }

        /// <summary>
        /// With KeepFiles the scene is always named Scene.pov, so a later render into the same
        /// folder overwrites it. Otherwise Environment.TickCount makes the temp name differ between
        /// calls, for example Scene_[123456].pov.
        /// </summary>
        private string GetSceneFilename()
        {
            return this.KeepFiles ? "Scene.pov" : "Scene_[" + Environment.TickCount + "].pov";
        }

        /// <summary>
        /// For example, id 7 gives image7.tif. ExportToFile writes each distinct material image
        /// once under this name.
        /// </summary>
        private string GetImageName(int imageNumber)
        {
            return "image" + imageNumber.ToString("G", vdRayComponent.Culture) + ".tif";
        }

        /// <summary>
        /// Static, so all instances share one loaded module. RenderFile's static lock keeps them
        /// from using it at the same time.
        /// </summary>
        private static IntPtr PovdllModule
        {
            get;
            set;
        }

        /// <summary>
        /// The handle is cleared after FreeLibrary so the next GetPovdllModule loads the library
        /// again. RenderFile calls this when rendering throws.
        /// </summary>
        private void FreeModuleLibrary()
        {
            if (vdRayComponent.PovdllModule == IntPtr.Zero)
                return;
            Kernel32.FreeLibrary(vdRayComponent.PovdllModule);
            vdRayComponent.PovdllModule = IntPtr.Zero;
        }

        /// <summary>
        /// Returns the module handle. It returns IntPtr.Zero after raising an error when the file
        /// does not exist or loading throws.
        /// </summary>
        private IntPtr LoadModuleLibrary(string filename)
        {
            try
            {
                if (System.IO.File.Exists(filename))
                    return Kernel32.LoadLibrary(filename, (string)null);
            }
            catch (Exception ex)
            {
                this.RaiseError("LoadModuleLibrary", ex.Message);
                return IntPtr.Zero;
            }
            this.RaiseError("LoadModuleLibrary", string.Format(vdRayComponent.errors[vdRayComponent.ErrorMessages.errorNo.File_nonexistant], filename));
            return IntPtr.Zero;
        }

        /// <summary>
        /// Picks the x64 or x86 build from the pointer size, where 8 bytes means a 64-bit process.
        /// It looks for the file through Activator.FindFile, then under a VDF_x86 or VDF_x64
        /// subfolder. A failed load leaves the cache at zero, so the search runs again on the next
        /// call.
        /// </summary>
        private IntPtr GetPovdllModule()
        {
            if (vdRayComponent.PovdllModule != IntPtr.Zero)
                return vdRayComponent.PovdllModule;
            string filename = "pvengine" + (IntPtr.Size == 8 ? "x64" : "x86") + ".dll";
            string path = VectorDraw.Serialize.Activator.FindFile(filename);
            if (!System.IO.File.Exists(path))
                path = VectorDraw.Serialize.Activator.FindFile((IntPtr.Size == 4 ? "\\VDF_x86\\" : "\\VDF_x64\\") + filename);
            vdRayComponent.PovdllModule = this.LoadModuleLibrary(path);
            return vdRayComponent.PovdllModule;
        }

        /// <summary>
        /// Does nothing while the bitmap is locked, because the locked BitmapData must keep
        /// describing m_bitmap. When the size changes, it creates a bitmap filled with BackColor,
        /// draws the old image letterboxed into it and disposes the old one, so the preview
        /// survives a resize.
        /// </summary>
        private void ReallocCurrentBitmap()
        {
            if (this.IsLock)
                return;
            // For example, a 640 x 480 control with AutoFitBitmap true gets RenderWidth 640 and
            // RenderHeight 480, whatever was set before.
            if (this.RenderWidth == 0 || this.RenderHeight == 0 || this.AutoFitBitmap)
            {
                this.RenderWidth = this.Width;
                this.RenderHeight = this.Height;
            }
            if (this.m_bitmap != null && this.m_bitmap.Width == this.RenderWidth && this.m_bitmap.Height == this.RenderHeight)
                return;
            Bitmap bitmap = new Bitmap(this.RenderWidth, this.RenderHeight);
            System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap);
            graphics.FillRectangle(new SolidBrush(this.BackColor), new System.Drawing.Rectangle(0, 0, this.RenderWidth, this.RenderHeight));
            if (this.m_bitmap != null)
            {
                System.Drawing.Rectangle aspectRect = vdRayComponent.GetAspectRect(this.RenderWidth, this.RenderHeight, this.m_bitmap.Width, this.m_bitmap.Height);
                graphics.DrawImage(this.m_bitmap, aspectRect, new System.Drawing.Rectangle(0, 0, this.m_bitmap.Width, this.m_bitmap.Height), System.Drawing.GraphicsUnit.Pixel);
            }
            graphics.Dispose();
            if (this.m_bitmap != null)
                this.m_bitmap.Dispose();
            this.m_bitmap = bitmap;
        }

        /// <summary>
        /// Returns the largest centered rectangle with the aspect sourceAspect that fits inside
        /// TotalWidth x TotalHeight. For example, 800 x 600 (aspect 1.333) with sourceAspect 2.0
        /// gives height min(600, 800 / 2) = 400 at Y = 100, and with sourceAspect 1.0 it gives
        /// width 600 at X = 100.
        /// </summary>
        private static System.Drawing.Rectangle GetAspectRect(int TotalWidth, int TotalHeight, double sourceAspect)
        {
            System.Drawing.Size size = new System.Drawing.Size(TotalWidth, TotalHeight);
            System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(0, 0, size.Width, size.Height);
            double totalAspect = (double)size.Width / size.Height;
            if (sourceAspect > totalAspect)
            {
                rectangle.Height = Math.Min(size.Height, (int)(rectangle.Width / sourceAspect));
                rectangle.Y = (size.Height - rectangle.Height) / 2;
            }
            else
            {
                rectangle.Width = Math.Min(size.Width, (int)(rectangle.Height * sourceAspect));
                rectangle.X = (size.Width - rectangle.Width) / 2;
            }
            return rectangle;
        }

        /// <summary>
        /// Divides as doubles so integer sizes keep their fraction; for example, 800 / 600 gives
        /// 1.333 and not 1.
        /// </summary>
        private static System.Drawing.Rectangle GetAspectRect(
          int TotalWidth,
          int TotalHeight,
          int SourceWidth,
          int SourceHeight)
        {
            return vdRayComponent.GetAspectRect(TotalWidth, TotalHeight, (double)SourceWidth / SourceHeight);
        }

        /// <summary>
        /// Writes one pixel straight into the locked bitmap memory in blue, green, red order, which
        /// is how 24 and 32 bpp GDI+ formats store the bytes. For 4-byte pixels the fourth byte is
        /// set to 255 so the pixel is opaque. There is no bounds check, so x and y must lie inside
        /// the locked area. For example, x 10, y 2, 4 bytes per pixel and Stride 3200 give offset
        /// 40 + 6400 = 6440.
        /// </summary>
        private unsafe void SetPixel(int x, int y, byte red, byte green, byte blue)
        {
            int columnOffset = x * this.m_bitmapBytesPerPixel;
            int stride = this.m_bitmapdata.Stride;
            int pixelIndex = columnOffset + y * stride;
            byte* pointer = (byte*)this.m_bitmapdata.Scan0.ToPointer();
            pointer[pixelIndex] = blue;
            int greenIndex = pixelIndex + 1;
            pointer[greenIndex] = green;
            int redIndex = greenIndex + 1;
            pointer[redIndex] = red;
            if (this.m_bitmapBytesPerPixel != 4)
                return;
            pointer[redIndex + 1] = byte.MaxValue;
        }

        /// <summary>
        /// The bitmap must be locked, since every pixel goes through SetPixel. An empty color draws
        /// a checkerboard of 20-pixel squares in two grays. For example, pixel (25, 5) gives 25/20
        /// + 5/20 = 1, which is odd, so it gets the darker gray 63.
        /// </summary>
        private void SetDefaultBitmapBackGround(System.Drawing.Color fillColor)
        {
            for (int y = 0; y < this.RenderHeight; ++y)
            {
                for (int x = 0; x < this.RenderWidth; ++x)
                {
                    if (fillColor.IsEmpty)
                    {
                        if ((x / 20 + y / 20) % 2 == 0)
                            this.SetPixel(x, y, 127, 127, 127);
                        else
                            this.SetPixel(x, y, 63, 63, 63);
                    }
                    else
                        this.SetPixel(x, y, fillColor.R, fillColor.G, fillColor.B);
                }
            }
        }

        /// <summary>
        /// Lock state depends on m_bitmapdata alone. RenderWidth, RenderHeight,
        /// ReallocCurrentBitmap and CurrentImage all check it.
        /// </summary>
        private bool IsLock
        {
            get
            {
                return this.m_bitmapdata != null;
            }
        }

        /// <summary>
        /// Locks the whole bitmap for reading and writing in its own pixel format. Bytes per pixel
        /// is Stride / Width in integer division, which drops the row padding: width 101 at 24 bpp
        /// has Stride 304, and 304 / 101 = 3.
        /// </summary>
        private void LockBitmap()
        {
            if (this.m_bitmapdata != null)
                return;
            this.m_bitmapdata = this.m_bitmap.LockBits(new System.Drawing.Rectangle(0, 0, this.m_bitmap.Width, this.m_bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, this.m_bitmap.PixelFormat);
            this.m_bitmapBytesPerPixel = this.m_bitmapdata.Stride / this.m_bitmapdata.Width;
        }

        /// <summary>
        /// Clears both the data and the pixel size so IsLock turns false and a stale Scan0 cannot
        /// be reused.
        /// </summary>
        private void UnLockBitmap()
        {
            if (this.m_bitmapdata == null)
                return;
            this.m_bitmap.UnlockBits(this.m_bitmapdata);
            this.m_bitmapdata = null;
            this.m_bitmapBytesPerPixel = 0;
        }

        /// <summary>
        /// Swaps y and z to match the x, z, y order that every writer uses for scene coordinates.
        /// The scene language's default up direction is y, so the drawing's z becomes the scene's
        /// up axis.
        /// </summary>
        private static void SwapYZ(ref VectorDraw.Geometry.Vector p)
        {
            double y = p.y;
            p.y = p.z;
            p.z = y;
        }

        /// <summary>
        /// Point version of the same swap, used on the camera, look-at and light positions.
        /// </summary>
        private static void SwapYZ(ref VectorDraw.Geometry.gPoint p)
        {
            double y = p.y;
            p.y = p.z;
            p.z = y;
        }

        /// <summary>
        /// Renders a .pov file into m_bitmap through the native RenderFile export and returns a
        /// copy, or returns null after raising an error. Before rendering it reads the file's
        /// #declare header, replaces AspectRatioX and view_angle for the current bitmap aspect, and
        /// writes the header back, so a scene exported for another size still fills the bitmap. The
        /// static lock lets only one render use the shared native module at a time.
        /// </summary>
        private unsafe Bitmap RenderFile(string filename)
        {
            lock (vdRayComponent.lockThreadObj)
            {
                if (!filename.EndsWith(".pov", StringComparison.InvariantCultureIgnoreCase))
                {
                    this.RaiseError("RenderFile", string.Format(vdRayComponent.errors[vdRayComponent.ErrorMessages.errorNo.File_incorrect_extension], filename));
                    return null;
                }
                if (!System.IO.File.Exists(filename))
                {
                    this.RaiseError("RenderFile", string.Format(vdRayComponent.errors[vdRayComponent.ErrorMessages.errorNo.File_nonexistant], filename));
                    return null;
                }
                IntPtr povdllModule = this.GetPovdllModule();
                // GetPovdllModule has already raised an error when loading failed.
                if (povdllModule == IntPtr.Zero)
                    return null;
                else
                {
                    string lpProcName = "RenderFile";
                    IntPtr procAddress = Kernel32.GetProcAddress(povdllModule, lpProcName);
                    if (procAddress == IntPtr.Zero)
                    {
                        this.RaiseError("RenderFile", string.Format(vdRayComponent.errors[vdRayComponent.ErrorMessages.errorNo.Library_method_nonexistant], lpProcName));
                        return null;
                    }
                    // Wraps the exported function in the RenderFileMethod delegate. Its parameter
                    // list has to match the one the native function uses.
                    vdRayComponent.RenderFileMethod renderFileMethod = (vdRayComponent.RenderFileMethod)Marshal.GetDelegateForFunctionPointer(procAddress, typeof(vdRayComponent.RenderFileMethod));
                    bool rendered = false;
                    this.m_percentage = 0;
                    try
                    {
                        // Must run before LockBitmap: reallocation is skipped while the bitmap is
                        // locked, and RenderWidth and RenderHeight must be final before the aspect
                        // goes into the header.
                        this.ReallocCurrentBitmap();
                        // The aspect comes from the possibly new RenderWidth and RenderHeight. If
                        // EditPov fails, the error is reported but rendering still goes ahead with
                        // the unchanged header.
                        string[] declares = this.ModifyDeclaresAspect(filename, this.Aspect);
                        if (declares != null)
                        {
                            string errorMessage = vdRayComponent.EditPov(filename, declares);
                            if (errorMessage != null)
                                this.RaiseError("RenderFile", errorMessage);
                        }
                        this.LockBitmap();
                        // SetPixel handles only 3- and 4-byte pixels, so any other format is
                        // reported and the native call is skipped.
                        if (this.m_bitmapBytesPerPixel == 3 || this.m_bitmapBytesPerPixel == 4)
                        {
                            this.RefreshGraphics(true);
                            // TranspBk is passed as false. While this call blocks, the renderer
                            // calls RefreshPreview back for progress and for each finished row.
                            rendered = renderFileMethod(this.Antialiasing, this.AntialiasDepth, this.AntialiasThreshold, false, this.RenderWidth, this.RenderHeight, filename, new vdRayComponent.VDrawCallBack(this.RefreshPreview));
                            this.meterProgress.stop();
                        }
                        else
                            this.RaiseError("RenderFile", vdRayComponent.errors[vdRayComponent.ErrorMessages.errorNo.Bitmap_not_24_32_BPP]);
                        // Checked whether or not the call succeeded, because a render stopped part
                        // way leaves mFilledRow below the last row.
                        if (this.mFilledRow != this.RenderHeight - 1)
                            this.RaiseError("RenderFile", string.Format(vdRayComponent.errors[vdRayComponent.ErrorMessages.errorNo.Less_filled_rows_than_height], this.mFilledRow.ToString(), (this.RenderHeight - 1).ToString()));
                    }
                    catch (Exception ex)
                    {
                        // Play clears a Stop request so the next render is not stopped at once.
                        // The native module is unloaded so the next call starts from a fresh load.
                        this.Play();
                        this.FreeModuleLibrary();
                        this.RaiseError("RenderFile", ex.Message);
                        rendered = false;
                        this.meterProgress.Clear();
                    }
                    // Both paths end here. The bitmap is unlocked before the copy below because
                    // GDI+ cannot copy a locked bitmap, and RefreshGraphics(false) repaints
                    // regardless of the freeze flags.
                    this.State = vdRayComponent.RenderState.Idle;
                    this.UnLockBitmap();
                    this.Play();
                    Bitmap result = null;
                    if (rendered)
                    {
                        this.RefreshGraphics(false);
                        // Returns a copy that the caller owns apart from m_bitmap, which the next
                        // render overwrites. When unlicensed, the text is drawn only on this copy.
                        result = new Bitmap(this.m_bitmap);
                        System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(result);
                        this.DrawEvlText(graphics, new System.Drawing.Rectangle(0, 0, result.Width, result.Height));
                        graphics.Dispose();
                    }
                    else
                        this.RaiseError("RenderFile", vdRayComponent.errors[vdRayComponent.ErrorMessages.errorNo.Null_bitmap]);
                    this.m_percentage = 0;
                    return result;
                }
            }
        }

        /// <summary>
        /// Adds a sky_sphere showing SkyImage when one is set; the image is saved as sky.tiff in
        /// outputFolder and listed in createdFiles for cleanup. Its orientation matrix starts from
        /// SkyFront, turns -90 degrees about Y and then SkyTwist degrees about X. Columns are
        /// written in the order 0, 2, 1 so the matrix follows the same y/z swap as the geometry.
        /// </summary>
        private void setSky(
          VectorDraw.Render.PrimitivesExport.RenderProperties rprops,
          string outputFolder,
          ref System.Collections.Generic.List<string> createdFiles)
        {
            if (this.SkyImage == null)
                return;
            // outputFolder must already end with a separator; ExportToFile makes sure of that
            // before calling here.
            string path = outputFolder + "sky.tiff";
            this.SkyImage.Save(path, System.Drawing.Imaging.ImageFormat.Tiff);
            createdFiles.Add(path);
            VectorDraw.Geometry.Matrix matrix = new VectorDraw.Geometry.Matrix();
            matrix.SetToViewDirection(this.SkyFront, 0.0);
            matrix.RotateYMatrix(VectorDraw.Geometry.Globals.DegreesToRadians(-90.0));
            matrix.RotateXMatrix(VectorDraw.Geometry.Globals.DegreesToRadians(this.SkyTwist));
            this.m_file.Write("sky_sphere\n");
            this.m_file.Write("{\n");
            this.m_file.Write("  pigment\n");
            this.m_file.Write("  {\n");
            this.m_file.Write("      image_map\n");
            this.m_file.Write("      {\n");
            this.m_file.Write("          tiff \"" + path + "\" \n");
            if (this.mSkyImageType == vdRayComponent.SkyImageTypeEnum.SphericalTiles)
                this.m_file.Write("          map_type 0\n");
            else if (this.mSkyImageType == vdRayComponent.SkyImageTypeEnum.SphericalSingle)
                this.m_file.Write("          map_type 1\n");
            this.m_file.Write("          interpolate 2\n");
            this.m_file.Write("      }\n");
            this.m_file.Write("matrix < \n");
            this.m_file.Write("        " + matrix.A00.ToString("G", vdRayComponent.Culture) + ", " + matrix.A02.ToString("G", vdRayComponent.Culture) + ", " + matrix.A01.ToString("G", vdRayComponent.Culture) + ",\n");
            this.m_file.Write("        " + matrix.A10.ToString("G", vdRayComponent.Culture) + ", " + matrix.A12.ToString("G", vdRayComponent.Culture) + ", " + matrix.A11.ToString("G", vdRayComponent.Culture) + ",\n");
            this.m_file.Write("        " + matrix.A20.ToString("G", vdRayComponent.Culture) + ", " + matrix.A22.ToString("G", vdRayComponent.Culture) + ", " + matrix.A21.ToString("G", vdRayComponent.Culture) + ",\n");
            this.m_file.Write("        " + matrix.A30.ToString("G", vdRayComponent.Culture) + ", " + matrix.A32.ToString("G", vdRayComponent.Culture) + ", " + matrix.A31.ToString("G", vdRayComponent.Culture) + ">\n");
            this.m_file.Write("  } \n");
            this.m_file.Write("}\n");
            this.m_file.Write("\n");
        }

        /// <summary>
        /// Writes a complete scene file into outputFolder and returns the paths it created, scene
        /// file first, or returns null after raising an error. The order matters: the #declare
        /// header comes first so GetDeclares and EditPov can find and replace it. After it come
        /// SetCamera, the sky, lights, section planes and saved textures, and then, for each pen
        /// style, a triangle mesh, mesh2 blocks and polyline tubes. m_file is opened here and
        /// closed on both the success and the failure path.
        /// </summary>
        private string[] ExportToFile(
          string outputFolder,
          string filename,
          bool isPerspective,
          vdPointView pointview,
          double ViewSize)
        {
            // GetPrimitives may run a full export, so State marks that stage. Export errors arrive
            // as exceptions and are reported here.
            this.State = vdRayComponent.RenderState.ExportingPrimitives;
            PrimitiveRender3d.PrimitivesRender primitivesRender;
            try
            {
                primitivesRender = this.GetPrimitives();
            }
            catch (Exception ex)
            {
                this.Play();
                this.meterProgress.Clear();
                this.State = vdRayComponent.RenderState.Idle;
                this.RaiseError("ExportToFile", ex.Message);
                return null;
            }
            this.State = vdRayComponent.RenderState.Idle;
            if (primitivesRender == null)
                return null;
            gPoint cameraPosition = pointview.CameraPosition;
            // TargetDirection is added to the camera position, so the look-at point lies one
            // direction length in front of the camera.
            gPoint targetPosition = pointview.CameraPosition + (gPoint)pointview.TargetDirection;
            double twistAngle = pointview.TwistAngle;
            // The aspect is taken from RenderWidth / RenderHeight at export time. RenderFile
            // refits it later if the bitmap size has changed.
            VectorDraw.Render.PrimitivesExport.RenderProperties rprops = new VectorDraw.Render.PrimitivesExport.RenderProperties(primitivesRender, isPerspective, this.FocalLength, this.LensAngle, ViewSize, this.Aspect, twistAngle, cameraPosition, targetPosition);
            this.State = vdRayComponent.RenderState.CreatingPov;
            try
            {
                if (!System.IO.Directory.Exists(outputFolder))
                {
                    this.RaiseError("ExportToFile", string.Format(vdRayComponent.errors[vdRayComponent.ErrorMessages.errorNo.Output_folder_nonexist], outputFolder));
                    return null;
                }
                if (!filename.EndsWith(".pov", StringComparison.InvariantCultureIgnoreCase))
                {
                    this.RaiseError("ExportToFile", string.Format(vdRayComponent.errors[vdRayComponent.ErrorMessages.errorNo.File_incorrect_extension], filename));
                    return null;
                }
            }
            catch (Exception ex)
            {
                this.State = vdRayComponent.RenderState.Idle;
                this.RaiseError("ExportToFile", ex.Message);
                return null;
            }
            if (rprops == null)
            {
                this.RaiseError("ExportToFile", vdRayComponent.errors[vdRayComponent.ErrorMessages.errorNo.Rprops_null]);
                return null;
            }
            if (this.RenderWidth <= 0)
            {
                this.RaiseError("ExportToFile", string.Format(vdRayComponent.errors[vdRayComponent.ErrorMessages.errorNo.Renderwidth_0], this.RenderWidth.ToString()));
                return null;
            }
            if (this.RenderHeight <= 0)
            {
                this.RaiseError("ExportToFile", string.Format(vdRayComponent.errors[vdRayComponent.ErrorMessages.errorNo.Renderheight_0], this.RenderHeight.ToString()));
                return null;
            }
            // A folder given with or without trailing separators ends up with exactly one, and
            // only the file-name part of filename is kept.
            outputFolder = outputFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            Planes planes = new Planes();
            filename = outputFolder + System.IO.Path.GetFileName(filename);
            System.Collections.Generic.List<string> createdFiles = new System.Collections.Generic.List<string>();
            createdFiles.Add(filename);
            // The header goes first: WriteDeclares writes the 14 #declare lines and then an empty
            // line, and GetDeclares later stops at that empty line.
            this.m_file = new System.IO.StreamWriter(filename);
            vdRayComponent.WriteDeclares(rprops, this.m_file);
            try
            {
                this.SetCamera(rprops.IsPerspective);
                this.setSky(rprops, outputFolder, ref createdFiles);
                // Light positions and targets are swapped into y/z order here, because AddLight
                // writes them as given.
                for (int index = 0; index < rprops.Primitives.lights.Count; ++index)
                {
                    PrimitiveRender3d.LIGHT light = rprops.Primitives.lights[index];
                    gPoint position = new gPoint(light.position);
                    gPoint target = position + (gPoint)light.direction;
                    vdRayComponent.SwapYZ(ref position);
                    vdRayComponent.SwapYZ(ref target);
                    this.AddLight(light.global, light.type, position, target, light.SpotAngle, light.SpotFallOff, light.color, light.IntensityValue);
                }
                for (int index = 0; index < rprops.Primitives.sectionclips.Count; ++index)
                {
                    // Only the first six sections become clipping planes, the same limit
                    // ApplySections uses for the OpenGL clip planes.
                    if (index <= 5)
                    {
                        PrimitiveRender3d.SECTION sectionclip = rprops.Primitives.sectionclips[index];
                        planes.Add(new PovPlane(sectionclip.direction, sectionclip.origin));
                    }
                }
                // Maps a material image id to its saved TIFF path, so an image shared by several
                // pen styles is written only once. The second loop reads the path back for each
                // Material.
                System.Collections.Generic.Dictionary<int, string> imagePaths = new System.Collections.Generic.Dictionary<int, string>();
                this.meterProgress.start("Creating Images", rprops.Primitives.items.Count);
                foreach (PrimitiveRender3d.PenStylePrimitiveObjects penStylePrimitiveObjects in rprops.Primitives.items)
                {
                    ImageBind materialImage = penStylePrimitiveObjects.penstyle.MaterialImage;
                    // Missing or invalid images get an empty name and are not saved. A null bitmap
                    // is skipped with continue, which also skips this item's progress step.
                    string imageName = materialImage == null || !materialImage.IsValid() ? "" : this.GetImageName(materialImage.Id);
                    if (imageName != "" && !imagePaths.ContainsKey(materialImage.Id))
                    {
                        Bitmap bitmap = materialImage.GetBitmap();
                        if (bitmap == null)
                            continue;
                        string imagePath = outputFolder + imageName;
                        imagePaths.Add(materialImage.Id, imagePath);
                        bitmap.Save(imagePath, System.Drawing.Imaging.ImageFormat.Tiff);
                        createdFiles.Add(imagePath);
                    }
                    this.meterProgress.Progress();
                }
                this.meterProgress.stop();
                this.meterProgress.start("Creating primitives", rprops.Primitives.items.Count);
                foreach (PrimitiveRender3d.PenStylePrimitiveObjects penStylePrimitiveObjects in rprops.Primitives.items)
                {
                    ImageBind materialImage = penStylePrimitiveObjects.penstyle.MaterialImage;
                    bool isImageRepeated = penStylePrimitiveObjects.penstyle.IsImageRepeated;
                    string imageFilename = "";
                    if (materialImage != null)
                        imagePaths.TryGetValue(materialImage.Id, out imageFilename);
                    int triangleCount = 0;
                    Material material = new Material(penStylePrimitiveObjects.penstyle.color, penStylePrimitiveObjects.penstyle.Transparency, penStylePrimitiveObjects.penstyle.Transmit, penStylePrimitiveObjects.penstyle.Ambient, penStylePrimitiveObjects.penstyle.Diffuse, penStylePrimitiveObjects.penstyle.Specular, penStylePrimitiveObjects.penstyle.Roughness, penStylePrimitiveObjects.penstyle.Metallic, penStylePrimitiveObjects.penstyle.Reflection, penStylePrimitiveObjects.penstyle.Refraction, isImageRepeated, imageFilename);
                    // Each of the three passes below steps the meter once per item, so the limit
                    // is Count * 3.
                    this.meterProgress.start("", penStylePrimitiveObjects.items.Count * 3);
                    foreach (PrimitiveRender3d.Primitive primitive in penStylePrimitiveObjects.items)
                    {
                        if (primitive is PrimitiveRender3d.TRIANGLE)
                        {
                            PrimitiveRender3d.TRIANGLE triangle = primitive as PrimitiveRender3d.TRIANGLE;
                            // Triangles with two corners closer than 1e-6 are dropped, since a
                            // degenerate triangle has no surface.
                            if (!triangle.p1.AreEqual(triangle.p2, 1E-06) && !triangle.p1.AreEqual(triangle.p3, 1E-06) && !triangle.p2.AreEqual(triangle.p3, 1E-06))
                            {
                                // The mesh block opens only at the first triangle that is kept, so
                                // a pen style with only degenerate or non-triangle primitives
                                // writes no empty mesh.
                                if (triangleCount == 0)
                                    this.StartTriangleMesh(material);
                                // When all three vertex normals are null a flat triangle is
                                // written; if any normal is set, a smooth_triangle is written.
                                if (triangle.n1 == (VectorDraw.Geometry.gPoint)null && triangle.n2 == (VectorDraw.Geometry.gPoint)null && triangle.n3 == (VectorDraw.Geometry.gPoint)null)
                                    this.AddTriangle(material, triangle.p1, triangle.p2, triangle.p3, triangle.tp1, triangle.tp2, triangle.tp3);
                                else
                                    this.AddSmoothTriangle(material, triangle.p1, triangle.p2, triangle.p3, triangle.n1, triangle.n2, triangle.n3, triangle.tp1, triangle.tp2, triangle.tp3);
                                ++triangleCount;
                            }
                        }
                        this.meterProgress.Progress();
                    }
                    // Closes the mesh with the material and the section planes. All triangles of
                    // one pen style share this one mesh block.
                    if (triangleCount > 0)
                        this.FinishTriangleMesh(planes, material);
                    foreach (PrimitiveRender3d.Primitive primitive in penStylePrimitiveObjects.items)
                    {
                        if (primitive is PrimitiveRender3d.MESH)
                        {
                            PrimitiveRender3d.MESH mesh = primitive as PrimitiveRender3d.MESH;
                            // Each MESH primitive becomes its own mesh2 block, with the same
                            // material and planes.
                            this.AddMesh(planes, material, mesh, rprops);
                        }
                        this.meterProgress.Progress();
                    }
                    foreach (PrimitiveRender3d.Primitive primitive in penStylePrimitiveObjects.items)
                    {
                        if (primitive is PrimitiveRender3d.POLYLINE)
                        {
                            PrimitiveRender3d.POLYLINE polyline = primitive as PrimitiveRender3d.POLYLINE;
                            // AddPolyline gets null for object2view, so the points are written
                            // untransformed, in the pen color.
                            this.AddPolyline(polyline.pts, polyline.radius, penStylePrimitiveObjects.penstyle.color, null);
                        }
                        this.meterProgress.Progress();
                    }
                    this.meterProgress.stop();
                    this.meterProgress.Progress();
                }
                this.meterProgress.stop();
            }
            catch (Exception ex)
            {
                // After any writing error the partial scene file is closed, released and deleted
                // before the error is raised.
                this.Play();
                this.meterProgress.Clear();
                this.State = vdRayComponent.RenderState.Idle;
                this.m_file.Flush();
                this.m_file.Close();
                this.m_file.Dispose();
                this.m_file = null;
                System.IO.File.Delete(filename);
                this.RaiseError("ExportToFile", ex.Message);
                return null;
            }
            this.State = vdRayComponent.RenderState.Idle;
            this.m_file.Flush();
            this.m_file.Close();
            this.m_file.Dispose();
            this.m_file = null;
            return createdFiles.ToArray();
        }

        /// <summary>
        /// Exports the scene and renders it in one step. Files go to the temp folder unless
        /// KeepFiles is on and the document has a file name, in which case they go next to the
        /// document. If that folder cannot be worked out, the temp folder is used and the files are
        /// deleted after rendering. Returns RenderFile's copy, or null.
        /// </summary>
        private Bitmap RenderPrimitives(
          bool isPerspective,
          vdPointView pointview,
          double ViewSize,
          string documentFilename)
        {
            // Clears any Stop left over from an earlier run before starting.
            this.Play();
            bool keepFiles = this.KeepFiles;
            System.Drawing.Bitmap bitmap = null;
            if (this.RenderWidth > 0 && this.RenderHeight > 0)
            {
                string tempPath = System.IO.Path.GetTempPath();
                string outputFolder = tempPath;
                try
                {
                    if (keepFiles)
                    {
                        if (documentFilename != null)
                        {
                            if (documentFilename != "")
                                outputFolder = System.IO.Path.GetDirectoryName(documentFilename);
                        }
                    }
                }
                catch
                {
                    outputFolder = "";
                }
                if (outputFolder == "")
                {
                    keepFiles = false;
                    outputFolder = tempPath;
                }
                string sceneFilename = this.GetSceneFilename();
                string[] createdFiles = this.ExportToFile(outputFolder, sceneFilename, isPerspective, pointview, ViewSize);
                if (createdFiles != null && createdFiles.Length != 0)
                {
                    // createdFiles[0] is always the scene file; the other entries are the textures
                    // and sky image it refers to.
                    bitmap = this.RenderFile(createdFiles[0]);
                    if (!keepFiles)
                    {
                        foreach (string path in createdFiles)
                        {
                            if (System.IO.File.Exists(path))
                                System.IO.File.Delete(path);
                        }
                    }
                }
            }
            else
                this.RaiseError("Render", vdRayComponent.errors[vdRayComponent.ErrorMessages.errorNo.Render_Width_Renderheight_0]);
            return bitmap;
        }

        /// <summary>
        /// Returns the cached export, builds it from Document, or returns null when there is no
        /// document. During the export the document's MeterProgress is swapped for this control's
        /// meter and put back in finally, even when the export throws. The exception rethrown to
        /// callers keeps only the message.
        /// </summary>
        private PrimitiveRender3d.PrimitivesRender GetPrimitives()
        {
            if (this.mPrimitives != null)
                return this.mPrimitives;
            if (this.Document != null)
            {
                ProgressMeter savedMeterProgress = this.Document.GlobalRenderProperties.MeterProgress;
                this.Document.GlobalRenderProperties.MeterProgress = this.meterProgress;
                try
                {
                    this.mPrimitives = VectorDraw.Render.PrimitivesExport.Export(this.Document, this.ConvertRenderFlagsEnum(this.RenderFlags));
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
                finally
                {
                    this.Document.GlobalRenderProperties.MeterProgress = savedMeterProgress;
                }
            }
            return this.mPrimitives;
        }

        /// <summary>
        /// Builds a camera from the document model's current view. A world-to-view matrix centered
        /// on the view center is inverted to map a camera on the view z axis back to world space.
        /// The target lies one unit along view -z, and the view's twist angle is copied.
        /// </summary>
        private vdPointView PointViewFromDocumentModel(ref bool isperspective)
        {
            if (this.Document == null)
                return null;
            vdView vdView = new vdView(this.Document.Model, "none");
            Matrix wcs2ucs = vdView.ViewWorldToViewMatrix;
            // Moving by -ViewCenter puts the view center at the view-space origin, so a camera on
            // the view z axis looks straight at it.
            wcs2ucs.TranslateMatrix(vdView.ViewCenter * -1.0);
            // Sets the caller's flag. Callers start it as true, and it becomes false unless the
            // model's perspective mode is on.
            isperspective = this.Document.Model.PerspectiveMod == vdRender.VdConstPerspectiveMod.PerspectON;
            double eyeNear;
            double eyeFar;
            double twistAngle;
            VectorDraw.Geometry.Vector up;
            wcs2ucs.GetWorldToViewProperties(out up, out eyeNear, out eyeFar, out twistAngle);
            Matrix invertion = wcs2ucs.GetInvertion();
            double viewZ = 0.0;
            if (!isperspective)
            {
                PrimitiveRender3d.PrimitivesRender primitives;
                try
                {
                    primitives = this.GetPrimitives();
                }
                catch (Exception ex)
                {
                    this.RaiseError("PointViewFromDocumentModel", ex.Message);
                    return null;
                }
                Box box = new Box(primitives.extents);
                box.TransformBy(wcs2ucs);
                // An orthographic camera sits 0.001 beyond the largest view-space z of the
                // primitive extents, so all geometry lies in front of it. For example, extents
                // reaching z = 12.5 put the camera at z = 12.501.
                viewZ = box.ZMax + 0.001;
            }
            else
                viewZ = this.Document.Model.FocalLength;
            gPoint viewCamera = new gPoint(0.0, 0.0, viewZ);
            gPoint viewTarget = viewCamera + (gPoint)new VectorDraw.Geometry.Vector(0.0, 0.0, -1.0);
            gPoint cameraPosition = invertion.Transform(viewCamera);
            gPoint targetPosition = invertion.Transform(viewTarget);
            return new vdPointView(cameraPosition, targetPosition)
            {
                TwistAngle = twistAngle
            };
        }

        /// <summary>
        /// Only drops the cache; the next render exports again.
        /// </summary>
        private void OnDocumentModified()
        {
            this.Regen();
        }

        /// <summary>
        /// True when no export is cached. The document event handlers do nothing then, since the
        /// next GetPrimitives exports anyway.
        /// </summary>
        private bool NeedRegen
        {
            get
            {
                return this.mPrimitives == null;
            }
        }

        /// <summary>
        /// Unhooks first so that repeated calls never attach a handler twice.
        /// </summary>
        private void InitDocumentEvents()
        {
            this.UnInitDocumentEvents();
            if (this.Document == null)
                return;
            this.Document.OnAfterNewDocument += new vdDocument.AfterNewDocument(this.Document_OnAfterNewDocument);
            this.Document.OnAfterOpenDocument += new vdDocument.AfterOpenDocument(this.Document_OnAfterOpenDocument);
            this.Document.OnAfterModifyObject += new vdDocument.AfterModifyObjectEventHandler(this.Document_OnAfterModifyObject);
            this.Document.OnAfterAddItem += new vdDocument.AfterAddItemEventHandler(this.Document_OnAfterAddItem);
        }

        /// <summary>
        /// Removing a handler that was never added has no effect, so this is harmless on a fresh
        /// document.
        /// </summary>
        private void UnInitDocumentEvents()
        {
            if (this.Document == null)
                return;
            this.Document.OnAfterNewDocument -= new vdDocument.AfterNewDocument(this.Document_OnAfterNewDocument);
            this.Document.OnAfterOpenDocument -= new vdDocument.AfterOpenDocument(this.Document_OnAfterOpenDocument);
            this.Document.OnAfterModifyObject -= new vdDocument.AfterModifyObjectEventHandler(this.Document_OnAfterModifyObject);
            this.Document.OnAfterAddItem -= new vdDocument.AfterAddItemEventHandler(this.Document_OnAfterAddItem);
        }

        /// <summary>
        /// Only added figures, lights, layers and colors drop the cache. Other added objects leave
        /// it in place.
        /// </summary>
        private void Document_OnAfterAddItem(object obj)
        {
            if (!this.AutoRegen || this.NeedRegen)
                return;
            bool isSceneObject = false;
            if (obj is vdFigure || obj is vdLight || (obj is vdLayer || obj is vdColor))
                isSceneObject = true;
            if (!isSceneObject)
                return;
            this.OnDocumentModified();
        }

        /// <summary>
        /// Applies the same filter as Document_OnAfterAddItem to the modified object.
        /// </summary>
        private void Document_OnAfterModifyObject(object sender, string propertyname)
        {
            if (!this.AutoRegen || this.NeedRegen)
                return;
            bool isSceneObject = false;
            if (sender is vdFigure || sender is vdLight || (sender is vdLayer || sender is vdColor))
                isSceneObject = true;
            if (!isSceneObject)
                return;
            this.OnDocumentModified();
        }

        /// <summary>
        /// Opening a document, like creating a new one, always drops the cache while AutoRegen is
        /// on.
        /// </summary>
        private void Document_OnAfterOpenDocument(object sender)
        {
            if (!this.AutoRegen || this.NeedRegen)
                return;
            this.OnDocumentModified();
        }

        private void Document_OnAfterNewDocument(object sender)
        {
            if (!this.AutoRegen || this.NeedRegen)
                return;
            this.OnDocumentModified();
        }

        /// <summary>
        /// Kept in vdRayGlobals, so all instances share the value instead of each control having
        /// its own.
        /// </summary>
        [Description("The name of the DLL containing the definition of component's forms")]
        [Category("VectorDraw")]
        public string ResourcesDllName
        {
            get
            {
                return vdRayGlobals.ResourcesDllName;
            }
            set
            {
                vdRayGlobals.ResourcesDllName = value;
            }
        }

        [Browsable(false)]
        public vdDocument Document
        {
            get
            {
                return this.mDocument;
            }
            // Switching documents moves the event handlers to the new one and drops the cached
            // primitives. Assigning the same document does nothing.
            set
            {
                if (this.mDocument == value)
                    return;
                this.UnInitDocumentEvents();
                this.mDocument = value;
                this.InitDocumentEvents();
                this.OnDocumentModified();
            }
        }

        [Category("VectorDraw")]
        [Description("Width of Bitmap that will be created.")]
        [DefaultValue(cRenderWidth)]
        public int RenderWidth
        {
            get
            {
                return this.mRenderWidth;
            }
            // Values below 1, and any change while the bitmap is locked, are ignored without
            // notice, so the size cannot change in the middle of a render.
            set
            {
                if (this.IsLock || value < 1)
                    return;
                this.mRenderWidth = value;
            }
        }

        [Category("VectorDraw")]
        [Description("Height of Bitmap that will be created.")]
        [DefaultValue(cRenderHeight)]
        public int RenderHeight
        {
            get
            {
                return this.mRenderHeight;
            }
            set
            {
                if (this.IsLock || value < 1)
                    return;
                this.mRenderHeight = value;
            }
        }

        /// <summary>
        /// When true, ReallocCurrentBitmap overrides RenderWidth and RenderHeight with the control
        /// size at every render.
        /// </summary>
        [DefaultValue(cAutoFitBitmap)]
        [Category("VectorDraw")]
        [Description("If true, the component's Width and Height will be used as RenderWidht and RenderHeight.")]
        public bool AutoFitBitmap
        {
            get
            {
                return this.mAutoFitBitmap;
            }
            set
            {
                this.mAutoFitBitmap = value;
            }
        }

        /// <summary>
        /// Null while a render holds the lock. When licensed it returns the live m_bitmap, which
        /// later renders overwrite; when unlicensed it returns a new copy with the text, owned by
        /// the caller.
        /// </summary>
        [Browsable(false)]
        public object CurrentImage
        {
            get
            {
                if (this.IsLock)
                    return (object)null;
                if (!this.IsLicensed)
                    return (object)this.ModiFyBitmapWithEval(this.m_bitmap);
                return (object)this.m_bitmap;
            }
        }

        [DefaultValue(cIsAntialiasing)]
        [Category("VectorDraw")]
        [Description("Whether or not the render will use an Antialiasing algorithm.")]
        public bool Antialiasing
        {
            get
            {
                return this.mIsAntialiasing;
            }
            set
            {
                this.mIsAntialiasing = value;
            }
        }

        /// <summary>
        /// AntialiasDepth, AntialiasThreshold and Antialiasing are passed unchanged to the native
        /// RenderFile call.
        /// </summary>
        [Category("VectorDraw")]
        [Description("The depth of the Antialiasing of the object.")]
        [DefaultValue(cAntialiasDepth)]
        public int AntialiasDepth
        {
            get
            {
                return this.mAntialiasDepth;
            }
            set
            {
                this.mAntialiasDepth = value;
            }
        }

        [DefaultValue(cAntialiasThreshold)]
        [Category("VectorDraw")]
        [Description("The Threshold (limit) of the Antialiasing.")]
        public double AntialiasThreshold
        {
            get
            {
                return this.mAntialiasThreshold;
            }
            set
            {
                this.mAntialiasThreshold = value;
            }
        }

        /// <summary>
        /// Also chooses the scene name (the fixed Scene.pov or a tick-count name) and, when the
        /// document has a file name, puts the output next to it.
        /// </summary>
        [Description("Whether or not, the temporary files used for the rendering will be deleted.")]
        [DefaultValue(cKeepFiles)]
        [Category("VectorDraw")]
        public bool KeepFiles
        {
            get
            {
                return this.mKeepFiles;
            }
            set
            {
                this.mKeepFiles = value;
            }
        }

        [Category("VectorDraw")]
        [Description("The flags defining if Text and Lines will be included in the rendering.")]
        [DefaultValue(cRenderFlags)]
        public vdRayComponent.RenderFlagsEnum RenderFlags
        {
            get
            {
                return this.mRenderFlags;
            }
            // Changing the flags drops the cached primitives, since those were exported with the
            // old flags.
            set
            {
                if (this.mRenderFlags == value)
                    return;
                this.Regen();
                this.mRenderFlags = value;
            }
        }

        /// <summary>
        /// Used for the perspective view angle and the OpenGL frustum. RenderDocumentModel
        /// temporarily replaces it with the model's focal length.
        /// </summary>
        [Browsable(false)]
        public double FocalLength
        {
            get
            {
                return this.mFocalLength;
            }
            set
            {
                this.mFocalLength = value;
            }
        }

        [Browsable(false)]
        public double LensAngle
        {
            get
            {
                return this.mLensAngle;
            }
            set
            {
                this.mLensAngle = value;
            }
        }

        /// <summary>
        /// When false, document changes leave the cached primitives in place until Regen is called.
        /// </summary>
        [Description("Automatically call the Regen method whenever needed")]
        [DefaultValue(cAutoRegen)]
        [Category("VectorDraw")]
        public bool AutoRegen
        {
            get
            {
                return this.mAutoRegen;
            }
            set
            {
                this.mAutoRegen = value;
            }
        }

        /// <summary>
        /// Stops OnProgress, OnProgressStart, OnProgressStop, OnNextFrame and OnRefresh from
        /// firing. Pause and stop still work, because PauseStopParse runs before this flag is
        /// checked.
        /// </summary>
        [Category("VectorDraw")]
        [Description("Freeze all events of the component")]
        [DefaultValue(cFreezeEvents)]
        public bool FreezeEvents
        {
            get
            {
                return this.mFreezeEvents;
            }
            set
            {
                this.mFreezeEvents = value;
            }
        }

        /// <summary>
        /// Stops OnRefresh and the repaints during rendering. RenderFile's final
        /// RefreshGraphics(false) still repaints the control.
        /// </summary>
        [Description("Freeze all events that cause the component to redraw itself")]
        [Category("VectorDraw")]
        [DefaultValue(cFreezeRefreshEvents)]
        public bool FreezeRefreshEvents
        {
            get
            {
                return this.mFreezeRefreshEvents;
            }
            set
            {
                this.mFreezeRefreshEvents = value;
            }
        }

        [Category("VectorDraw")]
        [Description("Use of Radiosity")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public Radiosity Radiosity
        {
            get
            {
                return this.radiosity;
            }
            set
            {
                this.radiosity = value;
            }
        }

        [DefaultValue((string)null)]
        [Category("VectorDraw")]
        [Description("Image set as background for your scene")]
        public Bitmap SkyImage
        {
            get
            {
                return this.mSkyImage;
            }
            // The first assignment also gives SkyFront its default of (0, 1, 0) if it was never
            // set. A null image is allowed and turns the sky off.
            set
            {
                if ((gPoint)this.mSkyFront == (gPoint)null)
                    this.mSkyFront = new VectorDraw.Geometry.Vector(0.0, 1.0, 0.0);
                this.mSkyImage = value;
            }
        }

        [Category("VectorDraw")]
        [Description("How the sky image will be displayed on your scene")]
        [DefaultValue(cSkyImageType)]
        public vdRayComponent.SkyImageTypeEnum SkyImageType
        {
            get
            {
                return this.mSkyImageType;
            }
            set
            {
                this.mSkyImageType = value;
            }
        }

        /// <summary>
        /// Degrees about the sky's X axis, applied in setSky after the -90 degree turn about Y.
        /// </summary>
        [DefaultValue(cSkyTwist)]
        [Description("Twist angle of sky")]
        [Category("VectorDraw")]
        public double SkyTwist
        {
            get
            {
                return this.mSkyTwist;
            }
            set
            {
                this.mSkyTwist = value;
            }
        }

        [DefaultValue(typeof(VectorDraw.Geometry.Vector), "(0.0000,1.0000,0.0000)")]
        [Description("Up direction of sky")]
        [Category("VectorDraw")]
        public VectorDraw.Geometry.Vector SkyFront
        {
            get
            {
                return this.mSkyFront;
            }
            set
            {
                this.mSkyFront = value;
            }
        }

        /// <summary>
        /// Takes effect at the next progress tick through PauseStopParse, or between frames in
        /// PlayVideo. Every public render and video entry point calls Play first, which clears it.
        /// </summary>
        public void Stop()
        {
            this.mPlayMode = vdRayComponent.PlayMode.Stop;
        }

        public void Play()
        {
            this.mPlayMode = vdRayComponent.PlayMode.Play;
        }

        /// <summary>
        /// PauseStopParse then loops on DoEvents until Play or Stop is called, so the UI stays
        /// responsive while paused.
        /// </summary>
        public void Pause()
        {
            this.mPlayMode = vdRayComponent.PlayMode.Pause;
        }

        /// <summary>
        /// Drops the cached primitives. Nothing is exported again until a render needs them.
        /// </summary>
        public void Regen()
        {
            this.mPrimitives = null;
        }

        /// <summary>
        /// Render a previously created Povray scene file. It can also use the current document's scene.
        /// </summary>
        /// <param name="inputParams">If a string type, should be the name of the Povray(.pov) file. If it is a string[] type the "export" word must be followed by the name of a (.pov) file in which the current scene will be exported. If it is null, it will attempt to render the current document.If it is null and a document is not loaded, the function will fail and return a null Bitmap. </param>
        /// <returns>A bitmap of the rendered image or null if not successfull.</returns>
        public object RenderDocumentModel(object inputParams)
        {
            this.Play();
            if (inputParams == null)
            {
                if (this.Document == null)
                    return null;
                bool isperspective = true;
                vdPointView pointView = this.PointViewFromDocumentModel(ref isperspective);
                if (pointView == null)
                    return null;
                // The component's FocalLength and LensAngle are swapped for the model's values
                // during this render and restored afterwards, so the model's camera settings apply
                // only to this call.
                double savedFocalLength = this.FocalLength;
                double savedLensAngle = this.LensAngle;
                this.FocalLength = this.Document.Model.FocalLength;
                this.LensAngle = this.Document.Model.LensAngle;
                // The model's ViewSize sets the view height, and the document's file name decides
                // the KeepFiles folder.
                Bitmap bitmap = this.RenderPrimitives(isperspective, pointView, this.Document.Model.ViewSize, this.Document.FileName);
                this.FocalLength = savedFocalLength;
                this.LensAngle = savedLensAngle;
                return bitmap;
            }
            else if (inputParams is string)
                return this.RenderFile((string)inputParams);
            else if (inputParams is Array && ((Array)inputParams).Length == 2 && (((object[])inputParams)[0].Equals("export") && ((object[])inputParams)[1] is string))
            {
                // Export-only form. It writes the scene and returns the created file paths as
                // string[] instead of a bitmap.
                if (this.Document == null)
                    return null;
                string path = (string)((object[])inputParams)[1];
                string fileNameWithoutExtension;
                string directoryName;
                try
                {
                    fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(path);
                    directoryName = System.IO.Path.GetDirectoryName(path);
                }
                catch
                {
                    fileNameWithoutExtension = "";
                    directoryName = "";
                }
                // A path without a file name or folder opens a save dialog that starts at the
                // desktop, and cancelling it returns null. Any extension in the path is replaced
                // with .pov.
                if (fileNameWithoutExtension == "" || directoryName == "")
                {
                    SaveFileDialog saveFileDialog = new SaveFileDialog();
                    saveFileDialog.Filter = "POV Files(*.pov)|*.pov||";
                    saveFileDialog.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
                    saveFileDialog.FileName = "Scene";
                    if (saveFileDialog.ShowDialog() != DialogResult.OK)
                        return null;
                    directoryName = System.IO.Path.GetDirectoryName(saveFileDialog.FileName);
                    fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(saveFileDialog.FileName);
                }
                string filename = fileNameWithoutExtension + ".pov";
                bool isperspective = true;
                vdPointView pointView = this.PointViewFromDocumentModel(ref isperspective);
                if (pointView == null)
                    return null;
                double savedFocalLength = this.FocalLength;
                double savedLensAngle = this.LensAngle;
                this.FocalLength = this.Document.Model.FocalLength;
                this.LensAngle = this.Document.Model.LensAngle;
                string[] createdFiles = this.ExportToFile(directoryName, filename, isperspective, pointView, this.Document.Model.ViewSize);
                this.FocalLength = savedFocalLength;
                this.LensAngle = savedLensAngle;
                return createdFiles;
            }
            else
                return null;
        }

        /// <summary>
        /// Render an orthographic projection of the current document's scene View.
        /// </summary>
        /// <param name="pointview">Position and Direction of camera and point of view. The position and direction must been in current document's world coordinate system.</param>
        /// <param name="ViewSize">The Height of the renger window</param>
        /// <returns>Returns a bitmap of the rendered image or null if not successfull.</returns>
        public object RenderOrthographic(vdPointView pointview, double ViewSize)
        {
            this.Play();
            return this.RenderPrimitives(false, pointview, ViewSize, this.Document != null ? this.Document.FileName : null);
        }

        /// <summary>
        /// Render an perspective projection of the current document's scene View.
        /// </summary>
        /// <param name="pointview">Position and Direction of the render's camera. The position and direction must been in current document's world coordinate system.</param>
        /// <returns>A bitmap of the rendered image or null if not successfull.</returns>
        public object Render(vdPointView pointview)
        {
            this.Play();
            // Perspective render with ViewSize 1.0, so the view angle depends on FocalLength and
            // the aspect. For example, the default 0.05 and aspect 1 give 2 * atan(0.5 / 0.05),
            // about 168.6 degrees.
            return this.RenderPrimitives(true, pointview, 1.0, this.Document != null ? this.Document.FileName : null);
        }

        /// <summary>
        /// Runs on every progress tick. It pumps window messages so that Stop and Pause can be
        /// clicked during a blocking render, throws Stopped_by_user when stopped, and keeps looping
        /// while paused. A Stop during ReadingPov is held back until the render stage begins, so
        /// only export and rendering are interrupted.
        /// </summary>
        private void PauseStopParse()
        {
            do
            {
                Application.DoEvents();
                if (this.mPlayMode == vdRayComponent.PlayMode.Stop && this.State != vdRayComponent.RenderState.ReadingPov)
                    throw new Exception(vdRayComponent.errors[vdRayComponent.ErrorMessages.errorNo.Stopped_by_user]);
            }
            while (this.mPlayMode == vdRayComponent.PlayMode.Pause);
        }

        private void meterProgress_OnProgressStop(object sender, string jobDescription)
        {
            if (this.FreezeEvents)
                return;
            if (this.OnProgressStop != null)
                this.OnProgressStop(this, jobDescription);
        }

        /// <summary>
        /// meterLimit is cast from long to int for the public event.
        /// </summary>
        private void meterProgress_OnProgressStart(object sender, string jobDescription, long meterLimit)
        {
            if (this.FreezeEvents)
                return;
            if (this.OnProgressStart != null)
                this.OnProgressStart(this, jobDescription, (int)meterLimit);
        }

        /// <summary>
        /// The pause/stop check runs before FreezeEvents is looked at, so freezing events never
        /// turns off Stop.
        /// </summary>
        private void meterProgress_OnProgress(object sender, long percent, string jobDescription)
        {
            this.PauseStopParse();
            if (this.FreezeEvents)
                return;
            if (this.OnProgress != null)
                this.OnProgress(this, (int)percent, jobDescription);
        }

        /// <summary>
        /// With no OnError handler, errors are dropped and callers see only a null or false result.
        /// </summary>
        private void RaiseError(string Membername, string errormessage)
        {
            if (this.OnError == null)
                return;
            this.OnError(this, Membername, errormessage);
        }

        /// <summary>
        /// With checkFreezeEvents false the control repaints even while events are frozen. The
        /// bitmap is unlocked around the event and Invalidate because handlers and the copy with
        /// the text need GDI+ access, then locked again if it was locked before. A handler that
        /// sets Cancel prevents the repaint.
        /// </summary>
        private void RefreshGraphics(bool checkFreezeEvents)
        {
            if (checkFreezeEvents && this.FreezeEvents)
                return;
            if (checkFreezeEvents && this.FreezeRefreshEvents)
                return;
            bool wasLocked = this.IsLock;
            if (wasLocked)
                this.UnLockBitmap();
            // Both frame counts are 0 for still renders; only RaiseOnNextFrame fills them in.
            vdRayComponent.RefreshFrameParams parameters = new vdRayComponent.RefreshFrameParams(this.m_bitmap, 0, 0);
            if (!this.FreezeEvents && !this.FreezeRefreshEvents && this.OnRefresh != null)
            {
                Bitmap bmp = this.ModiFyBitmapWithEval(this.m_bitmap);
                if (bmp != null)
                    parameters.UpdateBitmap(bmp);
                this.OnRefresh(this, parameters);
                if (bmp != null)
                    bmp.Dispose();
            }
            if (!parameters.Cancel && this.Visible)
                this.Invalidate();
            if (!wasLocked)
                return;
            this.LockBitmap();
        }

        [ComVisible(false)]
        public delegate void NextFrame(object sender, vdRayComponent.RefreshFrameParams frameparams);

        /// <summary>
        /// Fired every time a new bitmap is created when making a video
        /// </summary>
        [Category("VectorDraw")]
        [Description("Fired every time a new bitmap is created when making a video")]
        public event NextFrame OnNextFrame;

        /// <summary>
        /// Handles each video frame, both while creating and while playing. m_bitmap is replaced by
        /// a copy of bmp, so OnPaint shows the latest frame even after the caller disposes bmp.
        /// Returns true when a handler cancelled, in which case the frame is not drawn here and the
        /// creation loops do not add it to the video. Drawing goes straight onto the control
        /// through CreateGraphics, letterboxed.
        /// </summary>
        private bool RaiseOnNextFrame(Bitmap bmp, int frameIndex, int TotalFrames)
        {
            vdRayComponent.RefreshFrameParams parameters = new vdRayComponent.RefreshFrameParams(bmp, TotalFrames, frameIndex);
            this.m_bitmap.Dispose();
            this.m_bitmap = new Bitmap(bmp);
            if (!this.FreezeEvents && this.OnNextFrame != null)
                this.OnNextFrame(this, parameters);
            this.meterProgress.Progress();
            if (parameters.Cancel)
                return parameters.Cancel;
            try
            {
                if (this.Visible)
                {
                    System.Drawing.Graphics graphics = this.CreateGraphics();
                    System.Drawing.Rectangle aspectRect = vdRayComponent.GetAspectRect(this.Width, this.Height, bmp.Width, bmp.Height);
                    graphics.DrawImage(bmp, aspectRect, new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.GraphicsUnit.Pixel);
                    graphics.Dispose();
                }
            }
            catch
            {
                // A drawing failure is reported with the Stopped_by_user text but does not cancel
                // the frame.
                this.RaiseError("RaiseOnNextFrame", vdRayComponent.errors[vdRayComponent.ErrorMessages.errorNo.Stopped_by_user]);
            }
            return parameters.Cancel;
        }

        /// <summary>
        /// Stop is set so any loop still polling mPlayMode ends. The document's handlers and the
        /// reference to it are released, so the document no longer holds this control through its
        /// events.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.UnInitDocumentEvents();
                if (this.components != null)
                    this.components.Dispose();
                this.components = null;
                if (this.license != null)
                    this.license.Dispose();
                this.license = (System.ComponentModel.License)null;
                this.Stop();
                this.mDocument = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer setup that turns on double buffering, so the frequent repaints during
        /// row-by-row rendering do not flicker.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.DoubleBuffered = true;
            this.Name = "vdRayComponent";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Writes one light_source. The color is scaled by intensity / 255; for example, intensity
        /// 128 and red 255 give about 0.502. A spot's radius is spotAngle - spotFallOff and its
        /// falloff is spotAngle, so 30 and 5 give radius 25 and falloff 30. Global lights use
        /// global_light_position and global_light_point_at from the header, which hold the first
        /// global light's values, so all global lights share that position. Other lights write
        /// explicit coordinates, and any type other than Distant or Point is written as a
        /// spotlight.
        /// </summary>
        internal bool AddLight(bool isglobal, VectorDraw.Professional.vdFigures.LightType type, gPoint position, gPoint target, double spotAngle, double spotFallOff, System.Drawing.Color color, byte intensity)
        {
            if (this.m_file == null)
                return false;
            System.Globalization.CultureInfo culture = vdRayComponent.Culture;
            double factor = intensity / 255.0;
            string colorText = "    color <" + (factor * (color.R / 255.0)).ToString("G", culture) + ", " + (factor * (color.G / 255.0)).ToString("G", culture) + ", " + (factor * (color.B / 255.0)).ToString("G", culture) + ">\n";
            string positionText = "    <" + position.x.ToString("G", culture) + ", " + position.y.ToString("G", culture) + ", " + position.z.ToString("G", culture) + ">\n";
            string pointAtText = "    point_at <" + target.x.ToString("G", culture) + ", " + target.y.ToString("G", culture) + ", " + target.z.ToString("G", culture) + ">\n";
            string radiusText = "    radius " + (spotAngle - spotFallOff).ToString("G", culture) + "\n";
            string falloffText = "    falloff " + spotAngle.ToString("G", culture) + "\n";
            this.m_file.Write("light_source\n");
            this.m_file.Write("{\n");
            if (isglobal)
            {
                this.m_file.Write("    global_light_position \n");
                this.m_file.Write(colorText);
                if (type == VectorDraw.Professional.vdFigures.LightType.Distant)
                {
                    this.m_file.Write("    parallel\n");
                    this.m_file.Write("    point_at global_light_point_at \n");
                }
                else if (type == VectorDraw.Professional.vdFigures.LightType.Spot)
                {
                    this.m_file.Write("    spotlight\n");
                    this.m_file.Write("    point_at global_light_point_at \n");
                    this.m_file.Write(radiusText);
                    this.m_file.Write(falloffText);
                }
            }
            else if (type == VectorDraw.Professional.vdFigures.LightType.Distant)
            {
                this.m_file.Write(positionText);
                this.m_file.Write(colorText);
                this.m_file.Write("    parallel\n");
                this.m_file.Write(pointAtText);
            }
            else if (type == VectorDraw.Professional.vdFigures.LightType.Point)
            {
                this.m_file.Write(positionText);
                this.m_file.Write(colorText);
            }
            else
            {
                this.m_file.Write(positionText);
                this.m_file.Write(colorText);
                this.m_file.Write("    spotlight\n");
                this.m_file.Write(pointAtText);
                this.m_file.Write(radiusText);
                this.m_file.Write(falloffText);
            }
            this.m_file.Write("}\n");
            this.m_file.Write("\n");
            return true;
        }

        /// <summary>
        /// Callback for MESH.EnumVertexes. It writes x, z, y in the same order as every other
        /// coordinate.
        /// </summary>
        private void DrawVertex(gPoint p)
        {
            this.m_file.Write("        <" + p.x.ToString("G", vdRayComponent.Culture) + ", " + p.z.ToString("G", vdRayComponent.Culture) + ", " + p.y.ToString("G", vdRayComponent.Culture) + ">\n");
        }

        private void DrawUv(PrimitiveRender3d.pt2d p)
        {
            this.m_file.Write("        <" + p.x.ToString("G", vdRayComponent.Culture) + ", " + p.y.ToString("G", vdRayComponent.Culture) + ">\n");
        }

        /// <summary>
        /// A null normal is written as &lt;0, 1, 0&gt; so the number of entries still matches the
        /// count declared before them.
        /// </summary>
        private void DrawNormal(VectorDraw.Geometry.Vector v)
        {
            if ((gPoint)v == (gPoint)null)
            {
                this.m_file.Write("        <0, 1, 0>\n");
                return;
            }
            this.m_file.Write("        <" + v.x.ToString("G", vdRayComponent.Culture) + ", " + v.z.ToString("G", vdRayComponent.Culture) + ", " + v.y.ToString("G", vdRayComponent.Culture) + ">\n");
        }

        /// <summary>
        /// Shared by the face_indices, normal_indices and uv_indices enumerations; the indexes are
        /// written as given.
        /// </summary>
        private void DrawIndexes(int i0, int i1, int i2)
        {
            this.m_file.Write("        <" + i0.ToString("G", vdRayComponent.Culture) + ", " + i1.ToString("G", vdRayComponent.Culture) + ", " + i2.ToString("G", vdRayComponent.Culture) + ">\n");
        }

        /// <summary>
        /// Writes one MESH primitive as a mesh2 block: vertices, normals, uv vectors when the
        /// material has an image, face and normal indices, then the material and section planes.
        /// Each list starts with its element count, which has to equal the number of entries the
        /// enumeration writes. An empty mesh returns false and writes nothing.
        /// </summary>
        internal bool AddMesh(Planes planes, Material material, PrimitiveRender3d.MESH mesh, VectorDraw.Render.PrimitivesExport.RenderProperties rprops)
        {
            int triangleCount = mesh.getNumTriangles();
            if (this.m_file == null || triangleCount <= 0)
                return false;
            System.Globalization.CultureInfo culture = vdRayComponent.Culture;
            // An empty ImageFilename means no texture, so both uv lists are left out.
            bool isTextured = material.ImageFilename != "";
            this.m_file.Write("mesh2\n");
            this.m_file.Write("{\n");
            this.m_file.Write("    vertex_vectors\n");
            this.m_file.Write("    {\n");
            this.m_file.Write("        " + mesh.getNumVertexes().ToString("G", culture) + "\n");
            mesh.EnumVertexes(new PrimitiveRender3d.MESH.VertexMethod(this.DrawVertex));
            this.m_file.Write("    }\n");
            this.m_file.Write("\n");
            this.m_file.Write("    normal_vectors\n");
            this.m_file.Write("    {\n");
            this.m_file.Write("        " + mesh.SmoothNormals.Count.ToString("G", culture) + "\n");
            mesh.EnumNormals(new PrimitiveRender3d.MESH.Normal_VectorMethod(this.DrawNormal));
            this.m_file.Write("    }\n");
            this.m_file.Write("\n");
            if (isTextured)
            {
                this.m_file.Write("    uv_vectors\n");
                this.m_file.Write("    {\n");
                this.m_file.Write("        " + mesh.SmoothNormals.Count.ToString("G", culture) + "\n");
                mesh.EnumUV_Vectors(new PrimitiveRender3d.MESH.UV_VectorMethod(this.DrawUv));
                this.m_file.Write("    }\n");
                this.m_file.Write("\n");
            }
            this.m_file.Write("    face_indices\n");
            this.m_file.Write("    {\n");
            this.m_file.Write("        " + triangleCount.ToString("G", culture) + "\n");
            mesh.EnumTriangle_indices(new PrimitiveRender3d.MESH.Triangle_indicesMethod(this.DrawIndexes));
            this.m_file.Write("    }\n");
            this.m_file.Write("\n");
            this.m_file.Write("    normal_indices\n");
            this.m_file.Write("    {\n");
            this.m_file.Write("        " + triangleCount.ToString("G", culture) + "\n");
            mesh.EnumNormal_indices(new PrimitiveRender3d.MESH.Triangle_indicesMethod(this.DrawIndexes));
            this.m_file.Write("    }\n");
            this.m_file.Write("\n");
            if (isTextured)
            {
                this.m_file.Write("    uv_indices\n");
                this.m_file.Write("    {\n");
                this.m_file.Write("        " + triangleCount.ToString("G", culture) + "\n");
                mesh.EnumNormal_indices(new PrimitiveRender3d.MESH.Triangle_indicesMethod(this.DrawIndexes));
                this.m_file.Write("    }\n");
                this.m_file.Write("\n");
            }
            material.Write(this.m_file);
            planes.Write(this.m_file);
            this.m_file.Write("}\n");
            this.m_file.Write("\n");
            return true;
        }

        /// <summary>
        /// Writes a mesh2 from raw arrays, transforming vertices by object2view. Normals come in
        /// two layouts: one per vertex when normalVertices has points.Count entries, or one per
        /// triangle corner, indexed triangle * 3 + corner, when it is longer. Null entries are
        /// filled with the triangle's normal in place, so the caller's array is changed. A color is
        /// written only when colors holds exactly one entry, with transmit = 1 - alpha; for
        /// example, alpha 0.25 gives 0.75.
        /// </summary>
        internal bool AddMesh(List<float[]> colors, int[] colorTriangles, gPoints points, VectorDraw.Geometry.Vector[] normalTriangles, VectorDraw.Geometry.Vector[] normalVertices, List<int[]> triangles, VectorDraw.Geometry.Matrix object2view)
        {
            if (this.m_file == null)
                return false;
            System.Globalization.CultureInfo culture = vdRayComponent.Culture;
            bool hasVertexNormals = normalVertices != null && normalVertices.Length == points.Count;
            bool hasCornerNormals = normalVertices != null && normalVertices.Length > points.Count;
            this.m_file.Write("mesh2\n");
            this.m_file.Write("{\n");
            this.m_file.Write("    vertex_vectors\n");
            this.m_file.Write("    {\n");
            this.m_file.Write("        " + points.Count.ToString("G", culture) + "\n");
            foreach (gPoint point in points)
            {
                gPoint viewPoint = object2view.Transform(point);
                this.m_file.Write("        <" + viewPoint.x.ToString("G", culture) + ", " + viewPoint.z.ToString("G", culture) + ", " + viewPoint.y.ToString("G", culture) + ">\n");
            }
            this.m_file.Write("    }\n");
            this.m_file.Write("\n");
            if (hasVertexNormals || hasCornerNormals)
            {
                for (int index = 0; index < triangles.Count; ++index)
                {
                    for (int corner = 0; corner < 3; ++corner)
                    {
                        // For example, corner 2 of triangle 4 uses slot 14 in the per-corner
                        // layout, or that corner's vertex index in the per-vertex layout.
                        int normalSlot = hasCornerNormals ? index * 3 + corner : triangles[index][corner];
                        if ((gPoint)normalVertices[normalSlot] == (gPoint)null)
                            normalVertices[normalSlot] = normalTriangles[index];
                    }
                }
                this.m_file.Write("    normal_vectors\n");
                this.m_file.Write("    {\n");
                this.m_file.Write("        " + normalVertices.Length.ToString("G", culture) + "\n");
                foreach (VectorDraw.Geometry.Vector normal in normalVertices)
                {
                    if ((gPoint)normal == (gPoint)null)
                    {
                        this.m_file.Write("        <0, 1, 0>\n");
                        continue;
                    }
                    VectorDraw.Geometry.Vector writtenNormal = normal;
                    // Only per-vertex normals are transformed; per-corner normals are written as
                    // stored.
                    if (hasVertexNormals)
                    {
                        writtenNormal = new VectorDraw.Geometry.Vector(normal);
                        object2view.TransformVector(writtenNormal);
                    }
                    this.m_file.Write("        <" + writtenNormal.x.ToString("G", culture) + ", " + writtenNormal.z.ToString("G", culture) + ", " + writtenNormal.y.ToString("G", culture) + ">\n");
                }
                this.m_file.Write("    }\n");
                this.m_file.Write("\n");
            }
            this.m_file.Write("    face_indices\n");
            this.m_file.Write("    {\n");
            this.m_file.Write("        " + triangles.Count.ToString("G", culture) + "\n");
            foreach (int[] triangle in triangles)
                this.m_file.Write("        <" + triangle[0].ToString("G", culture) + ", " + triangle[1].ToString("G", culture) + ", " + triangle[2].ToString("G", culture) + ">\n");
            this.m_file.Write("    }\n");
            if (hasCornerNormals)
            {
                int normalIndex = 0;
                this.m_file.Write("    normal_indices\n");
                this.m_file.Write("    {\n");
                this.m_file.Write("        " + triangles.Count.ToString("G", culture) + "\n");
                for (int index = 0; index < triangles.Count; ++index)
                {
                    // Per-corner normals are stored in triangle order, so triangle k uses entries
                    // 3k, 3k + 1 and 3k + 2.
                    this.m_file.Write("        <" + normalIndex.ToString("G", culture) + ", " + (normalIndex + 1).ToString("G", culture) + ", " + (normalIndex + 2).ToString("G", culture) + ">\n");
                    normalIndex += 3;
                }
                this.m_file.Write("    }\n");
            }
            if (colors.Count == 1)
            {
                this.m_file.Write("    pigment { color rgbt <" + colors[0][0].ToString("G", culture) + ", " + colors[0][1].ToString("G", culture) + ", " + colors[0][2].ToString("G", culture) + ", " + (1f - colors[0][3]).ToString("G", culture) + "> }\n");
                this.m_file.Write("    finish { ambient 0.2 diffuse 1.0 specular 1 }\n");
            }
            this.m_file.Write("}\n");
            this.m_file.Write("\n");
            return true;
        }

        /// <summary>
        /// Converts a 0-255 channel to the 0-1 range: 255 gives 1.0 and 128 gives about 0.502.
        /// </summary>
        internal static double Double(byte c)
        {
            return c / 255.0;
        }

        /// <summary>
        /// Writes a sphere at the point, transformed first when object2view is given. AddPolyline
        /// uses these spheres to round the joints between its open cylinders.
        /// </summary>
        internal bool AddPoint(gPoint _position, double radius, System.Drawing.Color color, VectorDraw.Geometry.Matrix object2view)
        {
            if (this.m_file == null)
                return false;
            System.Globalization.CultureInfo culture = vdRayComponent.Culture;
            gPoint center = _position;
            if (object2view != (VectorDraw.Geometry.Matrix)null)
                center = object2view.Transform(_position);
            this.m_file.Write("sphere\n");
            this.m_file.Write("{\n");
            this.m_file.Write("    <" + center.x.ToString("G", culture) + ", " + center.z.ToString("G", culture) + ", " + center.y.ToString("G", culture) + "> " + radius.ToString("G", culture) + "\n");
            this.m_file.Write("    pigment { color rgb <" + vdRayComponent.Double(color.R).ToString("G", culture) + ", " + vdRayComponent.Double(color.G).ToString("G", culture) + ", " + vdRayComponent.Double(color.B).ToString("G", culture) + "> }\n");
            this.m_file.Write("    finish { ambient 1.0 diffuse 1.0 specular 1 }\n");
            this.m_file.Write("}\n");
            this.m_file.Write("\n");
            return true;
        }

        /// <summary>
        /// Writes an open cylinder between the two points after the optional transform. Segments
        /// shorter than 1e-7 are skipped and return false, since a cylinder needs two distinct
        /// ends.
        /// </summary>
        internal bool AddLine(gPoint _position0, gPoint _position1, double radius, System.Drawing.Color color, VectorDraw.Geometry.Matrix object2view)
        {
            if (this.m_file == null)
                return false;
            System.Globalization.CultureInfo culture = vdRayComponent.Culture;
            gPoint start = _position0;
            if (object2view != (VectorDraw.Geometry.Matrix)null)
                start = object2view.Transform(_position0);
            gPoint end = _position1;
            if (object2view != (VectorDraw.Geometry.Matrix)null)
                end = object2view.Transform(_position1);
            if (start.AreEqual(end, 1E-07))
                return false;
            this.m_file.Write("cylinder\n");
            this.m_file.Write("{\n");
            this.m_file.Write("    <" + start.x.ToString("G", culture) + ", " + start.z.ToString("G", culture) + ", " + start.y.ToString("G", culture) + "> ");
            this.m_file.Write("<" + end.x.ToString("G", culture) + ", " + end.z.ToString("G", culture) + ", " + end.y.ToString("G", culture) + "> " + radius.ToString("G", culture) + " open\n");
            this.m_file.Write("    pigment { color rgb <" + vdRayComponent.Double(color.R).ToString("G", culture) + ", " + vdRayComponent.Double(color.G).ToString("G", culture) + ", " + vdRayComponent.Double(color.B).ToString("G", culture) + "> }\n");
            this.m_file.Write("    finish { ambient 1.0 diffuse 1.0 specular 1 }\n");
            this.m_file.Write("}\n");
            this.m_file.Write("\n");
            return true;
        }

        /// <summary>
        /// Writes a sphere at the first vertex, then a cylinder and a sphere for each further
        /// vertex, so n vertices give n spheres and up to n - 1 cylinders. vertices must hold at
        /// least one point.
        /// </summary>
        internal bool AddPolyline(gPoints vertices, double radius, System.Drawing.Color color, VectorDraw.Geometry.Matrix object2view)
        {
            if (this.m_file == null)
                return false;
            this.AddPoint(vertices[0], radius, color, object2view);
            for (int index = 1; index < vertices.Count; ++index)
            {
                gPoint previous = vertices[index - 1];
                gPoint current = vertices[index];
                this.AddLine(previous, current, radius, color, object2view);
                this.AddPoint(current, radius, color, object2view);
            }
            return true;
        }

        /// <summary>
        /// Opens a mesh block that AddTriangle and AddSmoothTriangle fill and FinishTriangleMesh
        /// closes. The material is applied when the block is closed, not here.
        /// </summary>
        internal bool StartTriangleMesh(Material material)
        {
            if (this.m_file == null)
                return false;
            this.m_file.Write("mesh\n");
            this.m_file.Write("{\n");
            return true;
        }

        /// <summary>
        /// The material and clipping planes go after the triangles, inside the braces, so they
        /// apply to the whole mesh.
        /// </summary>
        internal bool FinishTriangleMesh(Planes planes, Material material)
        {
            if (this.m_file == null)
                return false;
            material.Write(this.m_file);
            planes.Write(this.m_file);
            this.m_file.Write("}\n");
            this.m_file.Write("\n");
            return true;
        }

        /// <summary>
        /// Writes a triangle inside an open mesh block. Texture coordinates, one per vertex, are
        /// written only when the material is textured.
        /// </summary>
        internal bool AddTriangle(Material material, gPoint vertex0, gPoint vertex1, gPoint vertex2, PrimitiveRender3d.pt2d uv0, PrimitiveRender3d.pt2d uv1, PrimitiveRender3d.pt2d uv2)
        {
            if (this.m_file == null)
                return false;
            System.Globalization.CultureInfo culture = vdRayComponent.Culture;
            this.m_file.Write("    triangle\n");
            this.m_file.Write("    {\n");
            this.m_file.Write("        <" + vertex0.x.ToString("G", culture) + ", " + vertex0.z.ToString("G", culture) + ", " + vertex0.y.ToString("G", culture) + ">, ");
            this.m_file.Write("<" + vertex1.x.ToString("G", culture) + ", " + vertex1.z.ToString("G", culture) + ", " + vertex1.y.ToString("G", culture) + ">, ");
            this.m_file.Write("<" + vertex2.x.ToString("G", culture) + ", " + vertex2.z.ToString("G", culture) + ", " + vertex2.y.ToString("G", culture) + ">\n");
            if (material.IsTextured)
            {
                this.m_file.Write("\n");
                this.m_file.Write("        uv_vectors <" + uv0.x.ToString("G", culture) + ", " + uv0.y.ToString("G", culture) + ">, ");
                this.m_file.Write("<" + uv1.x.ToString("G", culture) + ", " + uv1.y.ToString("G", culture) + ">, ");
                this.m_file.Write("<" + uv2.x.ToString("G", culture) + ", " + uv2.y.ToString("G", culture) + ">\n");
            }
            this.m_file.Write("    }\n");
            this.m_file.Write("\n");
            return true;
        }

        /// <summary>
        /// Like AddTriangle, but each vertex is followed by its normal so shading is interpolated
        /// across the face.
        /// </summary>
        internal bool AddSmoothTriangle(Material material, gPoint vertex0, gPoint vertex1, gPoint vertex2, VectorDraw.Geometry.Vector normal0, VectorDraw.Geometry.Vector normal1, VectorDraw.Geometry.Vector normal2, PrimitiveRender3d.pt2d uv0, PrimitiveRender3d.pt2d uv1, PrimitiveRender3d.pt2d uv2)
        {
            if (this.m_file == null)
                return false;
            System.Globalization.CultureInfo culture = vdRayComponent.Culture;
            this.m_file.Write("    smooth_triangle\n");
            this.m_file.Write("    {\n");
            this.m_file.Write("        <" + vertex0.x.ToString("G", culture) + ", " + vertex0.z.ToString("G", culture) + ", " + vertex0.y.ToString("G", culture) + ">, <" + normal0.x.ToString("G", culture) + ", " + normal0.z.ToString("G", culture) + ", " + normal0.y.ToString("G", culture) + ">, ");
            this.m_file.Write("<" + vertex1.x.ToString("G", culture) + ", " + vertex1.z.ToString("G", culture) + ", " + vertex1.y.ToString("G", culture) + ">, <" + normal1.x.ToString("G", culture) + ", " + normal1.z.ToString("G", culture) + ", " + normal1.y.ToString("G", culture) + ">, ");
            this.m_file.Write("<" + vertex2.x.ToString("G", culture) + ", " + vertex2.z.ToString("G", culture) + ", " + vertex2.y.ToString("G", culture) + ">, <" + normal2.x.ToString("G", culture) + ", " + normal2.z.ToString("G", culture) + ", " + normal2.y.ToString("G", culture) + ">\n");
            if (material.IsTextured)
            {
                this.m_file.Write("\n");
                this.m_file.Write("        uv_vectors <" + uv0.x.ToString("G", culture) + ", " + uv0.y.ToString("G", culture) + ">, ");
                this.m_file.Write("<" + uv1.x.ToString("G", culture) + ", " + uv1.y.ToString("G", culture) + ">, ");
                this.m_file.Write("<" + uv2.x.ToString("G", culture) + ", " + uv2.y.ToString("G", culture) + ">\n");
            }
            this.m_file.Write("    }\n");
            this.m_file.Write("\n");
            return true;
        }

        /// <summary>
        /// A standalone triangle with its own pigment and finish. Unlike AddPoint, it transforms
        /// with object2view without a null check, so a matrix must be given.
        /// </summary>
        internal bool AddTriangle(System.Drawing.Color color, gPoint _vertex0, gPoint _vertex1, gPoint _vertex2, VectorDraw.Geometry.Matrix object2view)
        {
            if (this.m_file == null)
                return false;
            System.Globalization.CultureInfo culture = vdRayComponent.Culture;
            gPoint point0 = object2view.Transform(_vertex0);
            gPoint point1 = object2view.Transform(_vertex1);
            gPoint point2 = object2view.Transform(_vertex2);
            this.m_file.Write("triangle\n");
            this.m_file.Write("{\n");
            this.m_file.Write("    <" + point0.x.ToString("G", culture) + ", " + point0.z.ToString("G", culture) + ", " + point0.y.ToString("G", culture) + ">, ");
            this.m_file.Write("    <" + point1.x.ToString("G", culture) + ", " + point1.z.ToString("G", culture) + ", " + point1.y.ToString("G", culture) + ">, ");
            this.m_file.Write("    <" + point2.x.ToString("G", culture) + ", " + point2.z.ToString("G", culture) + ", " + point2.y.ToString("G", culture) + ">\n");
            this.m_file.Write("    pigment { color rgb <" + vdRayComponent.Double(color.R).ToString("G", culture) + ", " + vdRayComponent.Double(color.G).ToString("G", culture) + ", " + vdRayComponent.Double(color.B).ToString("G", culture) + "> }\n");
            this.m_file.Write("    finish { ambient 1.0 diffuse 1.0 specular 1 }\n");
            this.m_file.Write("}\n");
            this.m_file.Write("\n");
            return true;
        }

        /// <summary>
        /// A standalone smooth triangle. The normals are copied before TransformVector so the
        /// caller's vectors stay unchanged.
        /// </summary>
        internal bool AddSmoothTriangle(System.Drawing.Color color, gPoint _vertex0, gPoint _vertex1, gPoint _vertex2, VectorDraw.Geometry.Vector _normal0, VectorDraw.Geometry.Vector _normal1, VectorDraw.Geometry.Vector _normal2, VectorDraw.Geometry.Matrix object2view)
        {
            if (this.m_file == null)
                return false;
            System.Globalization.CultureInfo culture = vdRayComponent.Culture;
            gPoint point0 = object2view.Transform(_vertex0);
            gPoint point1 = object2view.Transform(_vertex1);
            gPoint point2 = object2view.Transform(_vertex2);
            VectorDraw.Geometry.Vector normal0 = new VectorDraw.Geometry.Vector(_normal0);
            object2view.TransformVector(normal0);
            VectorDraw.Geometry.Vector normal1 = new VectorDraw.Geometry.Vector(_normal1);
            object2view.TransformVector(normal1);
            VectorDraw.Geometry.Vector normal2 = new VectorDraw.Geometry.Vector(_normal2);
            object2view.TransformVector(normal2);
            this.m_file.Write("smooth_triangle\n");
            this.m_file.Write("{\n");
            this.m_file.Write("    <" + point0.x.ToString("G", culture) + ", " + point0.z.ToString("G", culture) + ", " + point0.y.ToString("G", culture) + ">, <" + normal0.x.ToString("G", culture) + ", " + normal0.z.ToString("G", culture) + ", " + normal0.y.ToString("G", culture) + "> ");
            this.m_file.Write("    <" + point1.x.ToString("G", culture) + ", " + point1.z.ToString("G", culture) + ", " + point1.y.ToString("G", culture) + ">, <" + normal1.x.ToString("G", culture) + ", " + normal1.z.ToString("G", culture) + ", " + normal1.y.ToString("G", culture) + "> ");
            this.m_file.Write("    <" + point2.x.ToString("G", culture) + ", " + point2.z.ToString("G", culture) + ", " + point2.y.ToString("G", culture) + ">, <" + normal2.x.ToString("G", culture) + ", " + normal2.z.ToString("G", culture) + ", " + normal2.y.ToString("G", culture) + "> ");
            this.m_file.Write("    pigment { color rgb <" + vdRayComponent.Double(color.R).ToString("G", culture) + ", " + vdRayComponent.Double(color.G).ToString("G", culture) + ", " + vdRayComponent.Double(color.B).ToString("G", culture) + "> }\n");
            this.m_file.Write("    finish { ambient 1.0 diffuse 1.0 specular 1 }\n");
            this.m_file.Write("}\n");
            this.m_file.Write("\n");
            return true;
        }

        /// <summary>
        /// Writes a polygon with one transformed point per vertex, in the given order, followed by
        /// its own pigment and finish.
        /// </summary>
        internal bool AddPolygon(System.Drawing.Color color, gPoints vertices, VectorDraw.Geometry.Matrix object2view)
        {
            if (this.m_file == null)
                return false;
            System.Globalization.CultureInfo culture = vdRayComponent.Culture;
            this.m_file.Write("polygon\n");
            this.m_file.Write("{\n");
            foreach (gPoint vertex in vertices)
            {
                gPoint point = object2view.Transform(vertex);
                this.m_file.Write("    <" + point.x.ToString("G", culture) + ", " + point.z.ToString("G", culture) + ", " + point.y.ToString("G", culture) + ">\n");
            }
            this.m_file.Write("    pigment { color rgb <" + vdRayComponent.Double(color.R).ToString("G", culture) + ", " + vdRayComponent.Double(color.G).ToString("G", culture) + ", " + vdRayComponent.Double(color.B).ToString("G", culture) + "> }\n");
            this.m_file.Write("    finish { ambient 1.0 diffuse 1.0 specular 1 }\n");
            this.m_file.Write("}\n");
            this.m_file.Write("\n");
            return true;
        }

        /// <summary>
        /// Writes the header from GetNewDeclares, one element per line. The empty last element
        /// becomes the blank line that ends the header for GetDeclares.
        /// </summary>
        private static void WriteDeclares(VectorDraw.Render.PrimitivesExport.RenderProperties rprops, System.IO.StreamWriter mfile)
        {
            foreach (string declare in vdRayComponent.GetNewDeclares(rprops))
                mfile.Write(declare + "\n");
        }

        /// <summary>
        /// Replaces the first declares.Length lines of the scene file with the given lines: it
        /// writes a .tmp file and moves it over the original, and returns null on success or the
        /// exception message. The new header must have as many lines as the one it replaces. For a
        /// scene written by ExportToFile, RenderFile passes the 14 lines from GetDeclares, while
        /// createVideo passes the 15 elements from GetNewDeclares, whose empty last element also
        /// replaces the blank line after the header.
        /// </summary>
        private static string EditPov(string filename, string[] declares)
        {
            System.IO.FileStream tempStream = System.IO.File.Open(filename + ".tmp", System.IO.FileMode.CreateNew, System.IO.FileAccess.Write);
            System.IO.StreamReader reader = null;
            try
            {
                string header = "";
                foreach (string declare in declares)
                    header = header + declare + "\n";
                System.IO.StreamWriter writer = new System.IO.StreamWriter(tempStream);
                reader = new System.IO.StreamReader(System.IO.File.Open(filename, System.IO.FileMode.Open));
                writer.Write(header);
                writer.Flush();
                int lineIndex = 0;
                string line = reader.ReadLine();
                while (line != null)
                {
                    if (lineIndex++ >= declares.Length)
                        writer.WriteLine(line);
                    line = reader.ReadLine();
                }
                writer.Close();
                reader.Close();
                writer.Dispose();
                reader.Dispose();
                // Deletes first and then moves, because File.Move does not overwrite an existing
                // target.
                System.IO.File.Delete(filename);
                System.IO.File.Move(filename + ".tmp", filename);
            }
            catch (Exception ex)
            {
                tempStream.Dispose();
                if (reader != null)
                    reader.Dispose();
                // Once the scene is deleted, the temp file holds it.
                if (System.IO.File.Exists(filename))
                    System.IO.File.Delete(filename + ".tmp");
                return ex.Message;
            }
            tempStream.Dispose();
            return null;
        }

        /// <summary>
        /// Reads the header and sets AspectRatioX to newAspect. When view_angle is positive, it
        /// recomputes it as 2 * atan(viewsize * newAspect / 2 / focalLength) in degrees; for
        /// example, viewsize 0.1, aspect 1 and focalLength 0.05 give 2 * atan(1) = 90 degrees.
        /// viewsize and focalLength must come from earlier lines, and GetNewDeclares writes both
        /// before view_angle. A zero view_angle marks an orthographic scene and stays zero.
        /// </summary>
        private string[] ModifyDeclaresAspect(string filename, double newAspect)
        {
            System.Globalization.CultureInfo culture = vdRayComponent.Culture;
            double viewSize = 0.0;
            double focalLength = 0.0;
            string[] declares = vdRayComponent.GetDeclares(filename);
            for (int index = 0; index < declares.Length; ++index)
            {
                string declare = declares[index];
                if (declare.Contains("#declare AspectRatioX"))
                {
                    string[] parts = declare.Split('=');
                    if (parts.Length == 2)
                    {
                        // The old value is only checked here: double.Parse throws on a malformed
                        // number, and RenderFile's catch reports it.
                        double.Parse(parts[1].Trim().Trim(';'), culture);
                        parts[1] = newAspect.ToString("G", culture) + " ;";
                        declares[index] = parts[0] + "=" + parts[1];
                    }
                }
                else if (declare.Contains("#declare viewsize"))
                {
                    string[] parts = declare.Split('=');
                    if (parts.Length == 2)
                        viewSize = double.Parse(parts[1].Trim().Trim(';'), culture);
                }
                else if (declare.Contains("#declare lensAngle"))
                {
                    string[] parts = declare.Split('=');
                    if (parts.Length == 2)
                        double.Parse(parts[1].Trim().Trim(';'), culture);
                }
                else if (declare.Contains("#declare focalLength"))
                {
                    string[] parts = declare.Split('=');
                    if (parts.Length == 2)
                        focalLength = double.Parse(parts[1].Trim().Trim(';'), culture);
                }
                else if (declare.Contains("#declare view_angle"))
                {
                    string[] parts = declare.Split('=');
                    if (parts.Length == 2 && double.Parse(parts[1].Trim().Trim(';'), culture) > 0.0)
                    {
                        double viewAngle = VectorDraw.Geometry.Globals.RadiansToDegrees(Math.Atan(viewSize * newAspect * 0.5 / focalLength)) * 2.0;
                        parts[1] = viewAngle.ToString("G", culture) + " ;";
                        declares[index] = parts[0] + "=" + parts[1];
                    }
                }
            }
            return declares;
        }

        /// <summary>
        /// Returns the first line and every line after it up to the first one without #declare. The
        /// first line is taken even if it is not a declare, and an empty file gives one empty
        /// string.
        /// </summary>
        private static string[] GetDeclares(string filename)
        {
            System.IO.StreamReader reader = System.IO.File.OpenText(filename);
            List<string> declares = new List<string>();
            string line = reader.ReadLine() ?? "";
            do
            {
                declares.Add(line);
                line = reader.ReadLine();
            }
            while (line != null && line.Contains("#declare"));
            reader.Close();
            reader.Dispose();
            return declares.ToArray();
        }

        /// <summary>
        /// Builds the 14-line header that the camera and light blocks refer to. Perspective scenes
        /// get a view angle from ViewSize, AspectRatioX and FocalLength. Orthographic scenes get 0,
        /// and their camera is moved in view space to look one unit along -z. The first global
        /// light provides global_light_position and global_light_point_at, placed at the camera in
        /// perspective. All points are swapped into y/z order, and splitting on newline leaves an
        /// empty last element.
        /// </summary>
        private static string[] GetNewDeclares(VectorDraw.Render.PrimitivesExport.RenderProperties rprops)
        {
            System.Globalization.CultureInfo culture = vdRayComponent.Culture;
            string declares = "";
            VectorDraw.Geometry.Matrix world2view = rprops.GetWorld2ViewMatrix();
            double eyeNearest = rprops.GetEyeNearest();
            double eyeFarthest = rprops.GetEyeFarthest();
            gPoint cameraLocation = new gPoint(rprops.CameraPosition);
            gPoint cameraLookAt = new gPoint(rprops.TargetPosition);
            VectorDraw.Geometry.Vector cameraSky = new VectorDraw.Geometry.Vector(rprops.GetCameraUpDirection());
            System.Drawing.Color background = rprops.Primitives.palette.Background;
            double viewAngle = 0.0;
            if (rprops.IsPerspective)
            {
                viewAngle = VectorDraw.Geometry.Globals.RadiansToDegrees(Math.Atan(rprops.ViewSize * rprops.AspectRatioX * 0.5 / rprops.FocalLength)) * 2.0;
            }
            else
            {
                gPoint viewLocation = world2view.Transform(cameraLocation);
                // The camera's view z is raised to at least eyeNearest. For example, a camera at
                // view z 5 with eyeNearest 8 moves to z 8.
                viewLocation.z = Math.Max(viewLocation.z, eyeNearest);
                gPoint viewLookAt = viewLocation + (gPoint)new VectorDraw.Geometry.Vector(0.0, 0.0, -1.0);
                VectorDraw.Geometry.Matrix view2world = world2view.GetInvertion();
                cameraLocation = view2world.Transform(viewLocation);
                cameraLookAt = view2world.Transform(viewLookAt);
            }
            // Without a global light both points stay at the origin and are still declared, so the
            // identifiers that AddLight writes always exist.
            gPoint lightPosition = new gPoint();
            gPoint lightPointAt = new gPoint();
            for (int index = 0; index < rprops.Primitives.lights.Count; ++index)
            {
                PrimitiveRender3d.LIGHT light = rprops.Primitives.lights[index];
                if (light.global)
                {
                    lightPosition = light.getPosition(world2view, eyeNearest, eyeFarthest);
                    if (rprops.IsPerspective)
                        lightPosition = new gPoint(cameraLocation);
                    lightPointAt = lightPosition + (gPoint)light.getDirection(world2view);
                    break;
                }
            }
            vdRayComponent.SwapYZ(ref lightPosition);
            vdRayComponent.SwapYZ(ref lightPointAt);
            vdRayComponent.SwapYZ(ref cameraLocation);
            vdRayComponent.SwapYZ(ref cameraLookAt);
            vdRayComponent.SwapYZ(ref cameraSky);
            declares = declares + "#declare AspectRatioX = " + rprops.AspectRatioX.ToString("G", culture) + " ;\n";
            declares = declares + "#declare viewsize = " + rprops.ViewSize.ToString("G", culture) + " ;\n";
            declares = declares + "#declare lensAngle = " + rprops.LensAngle.ToString("G", culture) + " ;\n";
            declares = declares + "#declare focalLength = " + rprops.FocalLength.ToString("G", culture) + " ;\n";
            // camera_up and camera_right are expressions built on viewsize and AspectRatioX, so
            // rewriting those two values resizes the orthographic view.
            declares += "#declare camera_up = < 0 , viewsize , 0 > ;\n";
            declares += "#declare camera_right = < viewsize * AspectRatioX , 0 , 0 > ;\n";
            declares = declares + "#declare view_angle = " + viewAngle.ToString("G", culture) + " ;\n";
            declares = declares + "#declare camera_location = < " + cameraLocation.x.ToString("G", culture) + ", " + cameraLocation.y.ToString("G", culture) + ", " + cameraLocation.z.ToString("G", culture) + " > ;\n";
            declares = declares + "#declare camera_sky = < " + cameraSky.x.ToString("G", culture) + ", " + cameraSky.y.ToString("G", culture) + ", " + cameraSky.z.ToString("G", culture) + " > ;\n";
            declares = declares + "#declare camera_lookat = < " + cameraLookAt.x.ToString("G", culture) + ", " + cameraLookAt.y.ToString("G", culture) + ", " + cameraLookAt.z.ToString("G", culture) + " > ;\n";
            declares = declares + "#declare bkcolor = < " + vdRayComponent.Double(background.R).ToString("G", culture) + " , " + vdRayComponent.Double(background.G).ToString("G", culture) + " , " + vdRayComponent.Double(background.B).ToString("G", culture) + " > ;\n";
            declares = declares + "#declare global_light_position = < " + lightPosition.x.ToString("G", culture) + ", " + lightPosition.y.ToString("G", culture) + ", " + lightPosition.z.ToString("G", culture) + " > ;\n";
            declares = declares + "#declare global_light_point_at = < " + lightPointAt.x.ToString("G", culture) + ", " + lightPointAt.y.ToString("G", culture) + ", " + lightPointAt.z.ToString("G", culture) + " > ;\n";
            // Last header line. Its name contains #declare like the others, so GetDeclares keeps
            // reading through it.
            declares += "#declare end_of_vd_declare = 0 ;\n";
            return declares.Split('\n');
        }

        /// <summary>
        /// Restores the opaque drawing state after a transparent pass: blending off, depth writes
        /// on, color writes for RGB only, and a less-or-equal depth test.
        /// </summary>
        private static void DisableBlending()
        {
            OpenGLImports.glDisable(OpenGLImports.GLCap.GL_BLEND);
            OpenGLImports.glDepthMask(1);
            OpenGLImports.glColorMask(1, 1, 1, 0);
            OpenGLImports.glDepthFunc(OpenGLImports.ComparisonFunction.GL_LEQUAL);
        }

        /// <summary>
        /// Two passes per transparent primitive. The front pass writes only depth, with color
        /// masked. The back pass blends color where the depth equals the stored value, without
        /// writing depth, so only the nearest surface of the primitive is blended, once.
        /// </summary>
        private static void SetBlendDrawMode(bool isFront)
        {
            if (isFront)
            {
                OpenGLImports.glDisable(OpenGLImports.GLCap.GL_BLEND);
                OpenGLImports.glDepthMask(1);
                OpenGLImports.glColorMask(0, 0, 0, 0);
                OpenGLImports.glDepthFunc(OpenGLImports.ComparisonFunction.GL_LEQUAL);
                return;
            }
            OpenGLImports.glEnable(OpenGLImports.GLCap.GL_BLEND);
            OpenGLImports.glDepthMask(0);
            OpenGLImports.glColorMask(1, 1, 1, 0);
            OpenGLImports.glDepthFunc(OpenGLImports.ComparisonFunction.GL_EQUAL);
        }

        /// <summary>
        /// Lines are drawn without lighting. The lighting state is read first and restored
        /// afterwards, so the caller's setting is kept.
        /// </summary>
        private static void DrawPline(PrimitiveRender3d.POLYLINE pl)
        {
            byte[] lightingEnabled = new byte[1];
            OpenGLImports.glGetBooleanv(OpenGLImports.Parameters.GL_LIGHTING, lightingEnabled);
            OpenGLImports.glDisable(OpenGLImports.GLCap.GL_LIGHTING);
            OpenGLImports.glBegin(OpenGLImports.Primitives.GL_LINE_STRIP);
            foreach (gPoint point in pl.pts)
                OpenGLImports.glVertex3d(point.x, point.y, point.z);
            OpenGLImports.glEnd();
            if (lightingEnabled[0] == 1)
                OpenGLImports.glEnable(OpenGLImports.GLCap.GL_LIGHTING);
        }

        /// <summary>
        /// Sends the face normal first, then each vertex's own normal and texture coordinate when
        /// present. A vertex without its own normal uses the last normal sent.
        /// </summary>
        private static void DrawTRIANGLE(PrimitiveRender3d.TRIANGLE o)
        {
            OpenGLImports.glBegin(OpenGLImports.Primitives.GL_TRIANGLES);
            OpenGLImports.glNormal3d(o.normal.x, o.normal.y, o.normal.z);
            if ((gPoint)o.n1 != (gPoint)null)
                OpenGLImports.glNormal3d(o.n1.x, o.n1.y, o.n1.z);
            if ((object)o.tp1 != null)
                OpenGLImports.glTexCoord2d(o.tp1.x, o.tp1.y);
            OpenGLImports.glVertex3d(o.p1.x, o.p1.y, o.p1.z);
            if ((gPoint)o.n2 != (gPoint)null)
                OpenGLImports.glNormal3d(o.n2.x, o.n2.y, o.n2.z);
            if ((object)o.tp2 != null)
                OpenGLImports.glTexCoord2d(o.tp2.x, o.tp2.y);
            OpenGLImports.glVertex3d(o.p2.x, o.p2.y, o.p2.z);
            if ((gPoint)o.n3 != (gPoint)null)
                OpenGLImports.glNormal3d(o.n3.x, o.n3.y, o.n3.z);
            if ((object)o.tp3 != null)
                OpenGLImports.glTexCoord2d(o.tp3.x, o.tp3.y);
            OpenGLImports.glVertex3d(o.p3.x, o.p3.y, o.p3.z);
            OpenGLImports.glEnd();
        }

        /// <summary>
        /// Blending is turned on for textured materials that do not repeat, and always turned off
        /// afterwards.
        /// </summary>
        private static void DrawMESH(PrimitiveRender3d.PENSTYLE penstyle, PrimitiveRender3d.MESH o)
        {
            if (penstyle.MaterialImage != null && !penstyle.IsImageRepeated)
                OpenGLImports.glEnable(OpenGLImports.GLCap.GL_BLEND);
            o.EnumTriangles(new PrimitiveRender3d.MESH.TriangleMethod(vdRayComponent.DrawTRIANGLE));
            OpenGLImports.glDisable(OpenGLImports.GLCap.GL_BLEND);
        }

        /// <summary>
        /// In a blending pass the state is set on every call: isFront true for the depth-only pass
        /// and false for the color pass.
        /// </summary>
        private static void DrawPrimitiveItem(PrimitiveRender3d.PENSTYLE penstyle, PrimitiveRender3d.Primitive prim, bool IsBlending, bool isFront)
        {
            if (IsBlending)
                vdRayComponent.SetBlendDrawMode(isFront);
            if (prim is PrimitiveRender3d.TRIANGLE)
                vdRayComponent.DrawTRIANGLE(prim as PrimitiveRender3d.TRIANGLE);
            else if (prim is PrimitiveRender3d.MESH)
                vdRayComponent.DrawMESH(penstyle, prim as PrimitiveRender3d.MESH);
            else if (prim is PrimitiveRender3d.POLYLINE)
                vdRayComponent.DrawPline(prim as PrimitiveRender3d.POLYLINE);
        }

        /// <summary>
        /// In a blending pass each primitive is drawn twice, depth first and then color; otherwise
        /// it is drawn once.
        /// </summary>
        private static void DrawPrimitives(PrimitiveRender3d.PenStylePrimitiveObjects item, bool IsBlending)
        {
            foreach (PrimitiveRender3d.Primitive primitive in item.items)
            {
                vdRayComponent.DrawPrimitiveItem(item.penstyle, primitive, IsBlending, true);
                if (IsBlending)
                    vdRayComponent.DrawPrimitiveItem(item.penstyle, primitive, IsBlending, false);
            }
        }

        /// <summary>
        /// Binds the pen style's texture when one was uploaded, and otherwise turns texturing off.
        /// The opaque pass (IsBlending false) draws only pen styles with alpha 255 or more, and the
        /// blending pass draws only those with other alpha values, so each pen style is drawn in
        /// exactly one pass.
        /// </summary>
        private static void DrawPrimitivesPenStyle(PrimitiveRender3d.PrimitivesRender Primitives, bool IsBlending, Dictionary<ImageBind, uint> binds)
        {
            foreach (PrimitiveRender3d.PenStylePrimitiveObjects item in Primitives.items)
            {
                uint textureId = 0;
                if (item.penstyle.MaterialImage != null && binds.ContainsKey(item.penstyle.MaterialImage))
                    textureId = binds[item.penstyle.MaterialImage];
                if (textureId > 0)
                {
                    OpenGLImports.glEnable(OpenGLImports.GLCap.GL_TEXTURE_2D);
                    OpenGLImports.glBindTexture(OpenGLImports.TargetTexture.GL_TEXTURE_2D, textureId);
                }
                else
                    OpenGLImports.glDisable(OpenGLImports.GLCap.GL_TEXTURE_2D);
                if (item.penstyle.MaterialImage != null)
                    OpenGLImports.glColor4ub(255, 255, 255, item.penstyle.alpha);
                else
                    OpenGLImports.glColor4ub(item.penstyle.red, item.penstyle.green, item.penstyle.blue, item.penstyle.alpha);
                if (IsBlending || item.penstyle.alpha >= 255)
                {
                    if (!IsBlending || item.penstyle.alpha != 255)
                        vdRayComponent.DrawPrimitives(item, IsBlending);
                }
            }
            vdRayComponent.DisableBlending();
        }

        /// <summary>
        /// Opaque geometry goes first, so the transparent pass is depth-tested against the finished
        /// opaque scene.
        /// </summary>
        private static void DrawScene(PrimitiveRender3d.PrimitivesRender Primitives, Dictionary<ImageBind, uint> binds)
        {
            vdRayComponent.DrawPrimitivesPenStyle(Primitives, false, binds);
            vdRayComponent.DrawPrimitivesPenStyle(Primitives, true, binds);
        }

        /// <summary>
        /// Turns all six clip planes off, then turns one on for each section, up to six. Each plane
        /// is set after translating to the section origin, because glClipPlane takes the equation
        /// in the current model-view space; the equation (direction, 0) then passes through that
        /// origin. The translation is undone afterwards.
        /// </summary>
        private static void ApplySections(PrimitiveRender3d.PrimitivesRender Primitives)
        {
            for (int index = 0; index <= 5; ++index)
                OpenGLImports.glDisable((OpenGLImports.GLCap)((int)OpenGLImports.GLCap.GL_CLIP_PLANE0 + index));
            for (int index = 0; index < Primitives.sectionclips.Count; ++index)
            {
                if (index <= 5)
                {
                    PrimitiveRender3d.SECTION section = Primitives.sectionclips[index];
                    double[] equation = new double[] { section.direction.x, section.direction.y, section.direction.z, 0.0 };
                    OpenGLImports.glTranslated(section.origin.x, section.origin.y, section.origin.z);
                    OpenGLImports.glClipPlane((OpenGLImports.ClipPlaneName)((int)OpenGLImports.ClipPlaneName.GL_CLIP_PLANE0 + index), equation);
                    OpenGLImports.glEnable((OpenGLImports.GLCap)((int)OpenGLImports.GLCap.GL_CLIP_PLANE0 + index));
                    OpenGLImports.glTranslated(-section.origin.x, -section.origin.y, -section.origin.z);
                }
            }
        }

        /// <summary>
        /// Sets up to eight lights and turns the rest off. Distant lights use w = 0 with the
        /// negated direction, which OpenGL reads as a direction toward the light; other lights use
        /// their position with w = 1. Spots get a cutoff equal to their angle capped at 90, and
        /// others get 180, which OpenGL reads as no spot cone. Diffuse color is scaled by intensity
        /// / 255.
        /// </summary>
        private static void ApplyLights(PrimitiveRender3d.PrimitivesRender Primitives, double nearPlane, double farPlane, VectorDraw.Geometry.Matrix world2view)
        {
            int index = 0;
            for (; index < Primitives.lights.Count && index < 8; ++index)
            {
                PrimitiveRender3d.LIGHT light = Primitives.lights[index];
                OpenGLImports.LightName lightName = (OpenGLImports.LightName)((int)OpenGLImports.LightName.GL_LIGHT0 + index);
                gPoint position = light.getPosition(world2view, -nearPlane, -farPlane);
                VectorDraw.Geometry.Vector direction = light.getDirection(world2view);
                float factor = light.IntensityValue / 255f;
                OpenGLImports.glLightfv(lightName, OpenGLImports.LightParameter.GL_DIFFUSE, new float[] { factor * light.color.R / 255f, factor * light.color.G / 255f, factor * light.color.B / 255f, 1f });
                if (light.type == VectorDraw.Professional.vdFigures.LightType.Distant)
                    OpenGLImports.glLightfv(lightName, OpenGLImports.LightParameter.GL_POSITION, new float[] { (float)-direction.x, (float)-direction.y, (float)-direction.z, 0f });
                else
                    OpenGLImports.glLightfv(lightName, OpenGLImports.LightParameter.GL_POSITION, new float[] { (float)position.x, (float)position.y, (float)position.z, 1f });
                OpenGLImports.glLightfv(lightName, OpenGLImports.LightParameter.GL_SPOT_DIRECTION, new float[] { (float)direction.x, (float)direction.y, (float)direction.z });
                OpenGLImports.glLightfv(lightName, OpenGLImports.LightParameter.GL_SPOT_CUTOFF, new float[] { light.type == VectorDraw.Professional.vdFigures.LightType.Spot ? (float)Math.Min(light.SpotAngle, 90.0) : 180f });
                OpenGLImports.glEnable((OpenGLImports.GLCap)((int)OpenGLImports.GLCap.GL_LIGHT0 + index));
            }
            for (; index < 8; ++index)
                OpenGLImports.glDisable((OpenGLImports.GLCap)((int)OpenGLImports.GLCap.GL_LIGHT0 + index));
        }

        /// <summary>
        /// Sets a fixed OpenGL state for the offscreen walkthrough: materials that follow the
        /// current color, two-sided lighting with a local viewer, smooth shading, source-alpha
        /// blending, depth testing, and an identity model-view matrix.
        /// </summary>
        private static void InitOpenGLSelectMode()
        {
            OpenGLImports.glEnable(OpenGLImports.GLCap.GL_COLOR_MATERIAL);
            OpenGLImports.glColorMaterial(OpenGLImports.FaceMode.GL_FRONT_AND_BACK, OpenGLImports.ColorMaterialParameter.GL_AMBIENT_AND_DIFFUSE);
            float[] ambient = new float[] { 0.15f, 0.15f, 0.15f, 1f };
            OpenGLImports.glLightModelfv(OpenGLImports.LightModelParameter.GL_LIGHT_MODEL_AMBIENT, ambient);
            OpenGLImports.glLightModeli(OpenGLImports.LightModelParameter.GL_LIGHT_MODEL_TWO_SIDE, 1);
            OpenGLImports.glLightModeli(OpenGLImports.LightModelParameter.GL_LIGHT_MODEL_LOCAL_VIEWER, 1);
            OpenGLImports.glPolygonOffset(0.5f, 0f);
            OpenGLImports.glEnable(OpenGLImports.GLCap.GL_POLYGON_OFFSET_FILL);
            OpenGLImports.glLineWidth(1f);
            OpenGLImports.glShadeModel(OpenGLImports.ShadingModel.GL_FLAT);
            OpenGLImports.glDisable(OpenGLImports.GLCap.GL_NORMALIZE);
            OpenGLImports.glEnable(OpenGLImports.GLCap.GL_LIGHTING);
            OpenGLImports.glEnable(OpenGLImports.GLCap.GL_NORMALIZE);
            OpenGLImports.glShadeModel(OpenGLImports.ShadingModel.GL_SMOOTH);
            OpenGLImports.glBlendFunc(OpenGLImports.BlendingFactorSrc.GL_SRC_ALPHA, OpenGLImports.BlendingFactorDest.GL_ONE_MINUS_SRC_ALPHA);
            OpenGLImports.glFrontFace(OpenGLImports.FrontFaceDirection.GL_CCW);
            OpenGLImports.glDisable(OpenGLImports.GLCap.GL_DITHER);
            OpenGLImports.glDisable(OpenGLImports.GLCap.GL_POLYGON_SMOOTH);
            OpenGLImports.glDisable(OpenGLImports.GLCap.GL_FOG);
            OpenGLImports.glDisable(OpenGLImports.GLCap.GL_INDEX_LOGIC_OP);
            OpenGLImports.glDisable(OpenGLImports.GLCap.GL_TEXTURE_1D);
            OpenGLImports.glPixelStorei(OpenGLImports.PixelStore.GL_PACK_ALIGNMENT, 1);
            OpenGLImports.glPixelStorei(OpenGLImports.PixelStore.GL_UNPACK_ALIGNMENT, 1);
            OpenGLImports.glPixelTransferi(OpenGLImports.PixelTransfer.GL_RED_SCALE, 1);
            OpenGLImports.glPixelTransferi(OpenGLImports.PixelTransfer.GL_RED_BIAS, 0);
            OpenGLImports.glPixelTransferi(OpenGLImports.PixelTransfer.GL_GREEN_SCALE, 1);
            OpenGLImports.glPixelTransferi(OpenGLImports.PixelTransfer.GL_GREEN_BIAS, 0);
            OpenGLImports.glPixelTransferi(OpenGLImports.PixelTransfer.GL_BLUE_SCALE, 1);
            OpenGLImports.glPixelTransferi(OpenGLImports.PixelTransfer.GL_BLUE_BIAS, 0);
            OpenGLImports.glPixelTransferi(OpenGLImports.PixelTransfer.GL_ALPHA_SCALE, 1);
            OpenGLImports.glPixelTransferi(OpenGLImports.PixelTransfer.GL_ALPHA_BIAS, 0);
            OpenGLImports.glDisable(OpenGLImports.GLCap.GL_STENCIL_TEST);
            OpenGLImports.glDisable(OpenGLImports.GLCap.GL_BLEND);
            OpenGLImports.glDisable(OpenGLImports.GLCap.GL_ALPHA_TEST);
            OpenGLImports.glAlphaFunc(OpenGLImports.ComparisonFunction.GL_ALWAYS, 0f);
            OpenGLImports.glColorMask(1, 1, 1, 0);
            OpenGLImports.glDepthMask(1);
            OpenGLImports.glDepthFunc(OpenGLImports.ComparisonFunction.GL_LEQUAL);
            OpenGLImports.glDisable(OpenGLImports.GLCap.GL_AUTO_NORMAL);
            OpenGLImports.glHint(OpenGLImports.HintTarget.GL_PERSPECTIVE_CORRECTION_HINT, OpenGLImports.HintMode.GL_FASTEST);
            OpenGLImports.glDrawBuffer(OpenGLImports.ColorBuffers.GL_BACK);
            OpenGLImports.glDisable(OpenGLImports.GLCap.GL_CULL_FACE);
            OpenGLImports.glEnable(OpenGLImports.GLCap.GL_DEPTH_TEST);
            OpenGLImports.glRenderMode(OpenGLImports.RenderingMode.GL_RENDER);
            OpenGLImports.glClearDepth(1.0);
            OpenGLImports.glMatrixMode(OpenGLImports.MatrixMode.GL_MODELVIEW);
            OpenGLImports.glLoadIdentity();
        }

        /// <summary>
        /// Draws the primitives with OpenGL into one offscreen bitmap per camera/target pair and
        /// hands each frame to RaiseOnNextFrame and the video; missing or mismatched lists fall
        /// back to a single frame at rprops' camera. Setup runs once: a GL context on the bitmap's
        /// device context, one texture per material image that passes IsValid, and a display list
        /// of the whole scene. Each frame sets the projection, view matrix, clip planes and lights,
        /// then replays the list.
        /// </summary>
        private bool CreateWalkThroughBitmaps(VectorDraw.Render.PrimitivesExport.RenderProperties rprops, int ImageWidth, int ImageHeight, gPoints CameraPositions, gPoints TargetPositions, VdVideo video, System.IO.Stream stream)
        {
            bool result = true;
            if (CameraPositions == null || TargetPositions == null || CameraPositions.Count != TargetPositions.Count)
            {
                CameraPositions = new gPoints(new gPoint[] { new gPoint(rprops.CameraPosition) });
                TargetPositions = new gPoints(new gPoint[] { new gPoint(rprops.TargetPosition) });
            }
            rprops.NumPrimitives();
            Bitmap bitmap = new Bitmap(ImageWidth, ImageHeight);
            System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap);
            IntPtr hdc = graphics.GetHdc();
            // The pixel format chosen for this device context is stored back into the shared
            // static DefaultBitmapPixelFormat.
            OpenGLImports.PIXELFORMATDESCRIPTOR.DefaultBitmapPixelFormat = OpenGLImports.PIXELFORMATDESCRIPTOR.ChoosePixelFormat(hdc, OpenGLImports.PIXELFORMATDESCRIPTOR.DefaultBitmapPixelFormat, OpenGLImports.PIXELFORMATDESCRIPTOR.DefaultFormatSearchOrder);
            IntPtr glContext = OpenGLImports.wglCreateContext(hdc);
            OpenGLImports.wglMakeCurrent(hdc, glContext);
            vdRayComponent.InitOpenGLSelectMode();
            Dictionary<ImageBind, uint> textureBinds = new Dictionary<ImageBind, uint>();
            foreach (PrimitiveRender3d.PenStylePrimitiveObjects item in rprops.Primitives.items)
            {
                ImageBind materialImage = item.penstyle.MaterialImage;
                if (materialImage == null || textureBinds.ContainsKey(materialImage) || !materialImage.IsValid())
                    continue;
                Bitmap texture = materialImage.GetBitmap();
                // Flipped vertically because OpenGL texture rows start at the bottom while bitmap
                // rows start at the top.
                texture.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);
                int bytesPerPixel = 4;
                System.Drawing.Imaging.BitmapData textureData = texture.LockBits(new System.Drawing.Rectangle(0, 0, texture.Width, texture.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                uint[] textureIds = new uint[1];
                OpenGLImports.glGenTextures(1, textureIds);
                OpenGLImports.glBindTexture(OpenGLImports.TargetTexture.GL_TEXTURE_2D, textureIds[0]);
                // The width is taken as Stride / 4, which equals the pixel width for a 32 bpp
                // lock.
                OpenGLImports.gluBuild2DMipmaps(OpenGLImports.TargetTexture.GL_TEXTURE_2D, bytesPerPixel, textureData.Stride / bytesPerPixel, textureData.Height, OpenGLImports.TexturePixelFormat.GL_BGRA_EXT, OpenGLImports.PixelType.GL_UNSIGNED_BYTE, textureData.Scan0);
                texture.UnlockBits(textureData);
                texture.Dispose();
                OpenGLImports.glBindTexture(OpenGLImports.TargetTexture.GL_TEXTURE_2D, textureIds[0]);
                textureBinds.Add(materialImage, textureIds[0]);
            }
            uint listId = OpenGLImports.glGenLists(1);
            // The scene is compiled once, and each frame replays it under a different view matrix.
            // If the list is gone later, DrawScene runs directly instead.
            OpenGLImports.glNewList(listId, OpenGLImports.ListMode.GL_COMPILE);
            vdRayComponent.DrawScene(rprops.Primitives, textureBinds);
            OpenGLImports.glEndList();
            OpenGLImports.glFinish();
            OpenGLImports.glFlush();
            // The context is released after setup and made current again for each frame, with a
            // fresh HDC from the same Graphics.
            OpenGLImports.wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
            graphics.ReleaseHdc();
            for (int index = 0; index < CameraPositions.Count; ++index)
            {
                VectorDraw.Render.PrimitivesExport.RenderProperties frameProps = new VectorDraw.Render.PrimitivesExport.RenderProperties(rprops, CameraPositions[index], TargetPositions[index]);
                VectorDraw.Geometry.Matrix world2view = frameProps.GetWorld2ViewMatrix();
                // Eye distances are negated for the projection, and ApplyLights negates them back
                // when it places lights.
                double nearPlane = frameProps.GetEyeNearest() * -1.0;
                double farPlane = frameProps.GetEyeFarthest() * -1.0;
                OpenGLImports.wglMakeCurrent(graphics.GetHdc(), glContext);
                gPoint center = new gPoint();
                // A view box centered on the origin, ViewSize high and ViewSize * AspectRatioX
                // wide. For example, ViewSize 10 and aspect 1.5 give x from -7.5 to 7.5 and y from
                // -5 to 5.
                Box viewBox = new Box(new gPoint(center.x - frameProps.ViewSize * frameProps.AspectRatioX * 0.5, center.y - frameProps.ViewSize * 0.5), new gPoint(center.x + frameProps.ViewSize * frameProps.AspectRatioX * 0.5, center.y + frameProps.ViewSize * 0.5));
                // The viewport is letterboxed inside the bitmap with the frame's aspect.
                System.Drawing.Rectangle viewport = vdRayComponent.GetAspectRect(bitmap.Width, bitmap.Height, frameProps.AspectRatioX);
                OpenGLImports.glViewport(viewport.Left, viewport.Top, viewport.Width, viewport.Height);
                OpenGLImports.glMatrixMode(OpenGLImports.MatrixMode.GL_PROJECTION);
                OpenGLImports.glLoadIdentity();
                if (!rprops.IsPerspective)
                {
                    OpenGLImports.glOrtho((float)viewBox.Min.x, (float)viewBox.Max.x, (float)viewBox.Min.y, (float)viewBox.Max.y, nearPlane, farPlane);
                }
                else
                {
                    double top = frameProps.ViewSize * 0.5;
                    double right = frameProps.AspectRatioX * top;
                    // The near plane is the focal length. For example, ViewSize 1 and aspect 1.5
                    // give top 0.5 and right 0.75.
                    OpenGLImports.glFrustum(-right, right, -top, top, frameProps.FocalLength, farPlane);
                }
                if (Environment.OSVersion.Platform >= PlatformID.Win32NT)
                {
                    // Mirroring y reverses the winding of every face, so the front face is
                    // switched to clockwise to keep the same faces in front.
                    OpenGLImports.glScaled(1.0, -1.0, 1.0);
                    OpenGLImports.glFrontFace(OpenGLImports.FrontFaceDirection.GL_CW);
                }
                OpenGLImports.glMatrixMode(OpenGLImports.MatrixMode.GL_MODELVIEW);
                System.Drawing.Color background = rprops.Primitives.palette.Background;
                OpenGLImports.glClearColor(background.R / 255f, background.G / 255f, background.B / 255f, 0f);
                OpenGLImports.glClear(OpenGLImports.ClearMask.GL_COLOR_BUFFER_BIT | OpenGLImports.ClearMask.GL_DEPTH_BUFFER_BIT);
                OpenGLImports.glColor4ub(255, 255, 255, 255);
                OpenGLImports.glMatrixMode(OpenGLImports.MatrixMode.GL_MODELVIEW);
                OpenGLImports.glLoadIdentity();
                OpenGLImports.glLoadMatrixd(OpenGLImports.GetGLMatrix(world2view));
                vdRayComponent.ApplySections(frameProps.Primitives);
                ApplyLights(frameProps.Primitives, nearPlane, farPlane, world2view);
                if (OpenGLImports.glIsList(listId) != 0)
                    OpenGLImports.glCallList(listId);
                else
                    vdRayComponent.DrawScene(frameProps.Primitives, textureBinds);
                OpenGLImports.glFinish();
                OpenGLImports.glFlush();
                OpenGLImports.wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
                // The HDC is released before GDI+ draws the text, because a Graphics cannot draw
                // while its HDC is held.
                graphics.ReleaseHdc();
                this.DrawEvlText(graphics, new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height));
                // RaiseOnNextFrame returns true on cancel, so only frames that were not cancelled
                // are added.
                if (!this.RaiseOnNextFrame(bitmap, index, video.FrameNum))
                    video.AddFrame(bitmap, stream);
            }
            if (glContext != IntPtr.Zero)
                OpenGLImports.wglDeleteContext(glContext);
            graphics.Dispose();
            textureBinds.Clear();
            bitmap.Dispose();
            return result;
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled. An empty default becomes
        /// CategoryName, and null leaves the dialog with no preset name or folder.
        /// </summary>
        public string getSaveVideoFileDialog(string defaultVideoFileName)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "VdRayVideo files(*.vrv)|*.vrv";
            if (defaultVideoFileName == "")
                defaultVideoFileName = vdRayComponent.CategoryName;
            if (defaultVideoFileName != null && defaultVideoFileName != "")
            {
                saveFileDialog.FileName = vdGlobals.GetFileNameWithoutExtension(defaultVideoFileName);
                saveFileDialog.InitialDirectory = vdGlobals.GetDirectoryName(defaultVideoFileName);
            }
            if (saveFileDialog.ShowDialog() != DialogResult.OK)
                return null;
            return saveFileDialog.FileName;
        }

        /// <summary>
        /// Writes to filename a video with one frame per point view, and returns false on failure.
        /// A test video is drawn with OpenGL through CreateWalkThroughBitmaps. Otherwise the scene
        /// is exported once to the temp folder, and for each view its header is rewritten for that
        /// camera with EditPov and the file is ray traced through RenderDocumentModel. The video
        /// header is written first, and Finalize always runs before the stream is closed.
        /// </summary>
        public bool createVideo(string filename, vdPointViews pointViews, bool testVideo)
        {
            this.Play();
            if (filename == null || pointViews == null || pointViews.Count == 0)
                return false;
            System.IO.Stream stream;
            try
            {
                stream = System.IO.File.Open(filename, System.IO.FileMode.Create);
            }
            catch (Exception ex)
            {
                this.RaiseError("createvid", ex.Message);
                return false;
            }
            PrimitiveRender3d.PrimitivesRender primitives = null;
            try
            {
                primitives = this.GetPrimitives();
            }
            catch (Exception ex)
            {
                this.RaiseError("createVideo", ex.Message);
            }
            if (primitives == null)
            {
                stream.Close();
                return false;
            }
            bool result = true;
            VdVideo video = new VdVideo();
            try
            {
                // The last Initialize argument is 10 for a test video and 25 otherwise.
                if (testVideo)
                    video.Initialize(this.RenderWidth, this.RenderHeight, pointViews.Count, 10);
                else
                    video.Initialize(this.RenderWidth, this.RenderHeight, pointViews.Count, 25);
                video.SaveHeader(stream);
                // A placeholder camera at (0, 0, 1) looking at the origin. Each frame's real
                // camera comes from the point views.
                VectorDraw.Render.PrimitivesExport.RenderProperties rprops = new VectorDraw.Render.PrimitivesExport.RenderProperties(primitives, true, this.FocalLength, this.LensAngle, 1.0, this.Aspect, 0.0, new gPoint(0.0, 0.0, 1.0), new gPoint(0.0, 0.0, 0.0));
                this.ReallocCurrentBitmap();
                this.meterProgress.start("Video creation", pointViews.Count);
                if (testVideo)
                {
                    try
                    {
                        gPoints cameraPositions = new gPoints();
                        gPoints targetPositions = new gPoints();
                        foreach (vdPointView pointView in pointViews)
                        {
                            cameraPositions.Add(pointView.CameraPosition);
                            targetPositions.Add(pointView.CameraPosition + (gPoint)pointView.TargetDirection);
                        }
                        this.State = vdRayComponent.RenderState.CreatingVideo;
                        result = this.CreateWalkThroughBitmaps(rprops, this.RenderWidth, this.RenderHeight, cameraPositions, targetPositions, video, stream);
                        this.State = vdRayComponent.RenderState.Idle;
                    }
                    catch (Exception ex)
                    {
                        this.State = vdRayComponent.RenderState.Idle;
                        this.RaiseError("createvid", ex.Message);
                        result = false;
                    }
                }
                else
                {
                    // Must equal the path ExportToFile builds: the temp folder, trimmed and given
                    // one separator, plus this file name.
                    string povFilename = System.IO.Path.GetTempPath() + System.IO.Path.GetFileNameWithoutExtension(filename) + ".pov";
                    // Exported with a dummy perspective camera. Each frame's header replaces that
                    // camera before the frame is rendered.
                    string[] createdFiles = this.ExportToFile(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(filename) + ".pov", true, new vdPointView(new gPoint(0.0, 0.0), new gPoint(0.0, 0.0, 1.0)), 1.0);
                    if (createdFiles != null)
                    {
                        try
                        {
                            int frameIndex = 0;
                            foreach (vdPointView pointView in pointViews)
                            {
                                // A fresh header for this view. Its 15 elements replace the 14
                                // header lines and the blank line after them.
                                string[] declares = vdRayComponent.GetNewDeclares(new VectorDraw.Render.PrimitivesExport.RenderProperties(primitives, true, this.FocalLength, this.LensAngle, 1.0, this.Aspect, pointView.TwistAngle, pointView.CameraPosition, pointView.CameraPosition + (gPoint)pointView.TargetDirection));
                                string errorMessage = vdRayComponent.EditPov(povFilename, declares);
                                if (errorMessage != null)
                                    throw new Exception(errorMessage);
                                // Rendering goes through RenderFile, which also refits the header
                                // to the bitmap's aspect. A null frame ends the loop.
                                Bitmap frame = this.RenderDocumentModel(povFilename) as Bitmap;
                                if (frame == null)
                                {
                                    result = false;
                                    break;
                                }
                                if (!this.RaiseOnNextFrame(frame, frameIndex, video.FrameNum))
                                    video.AddFrame(frame, stream);
                                frame.Dispose();
                                ++frameIndex;
                            }
                        }
                        catch (Exception ex)
                        {
                            this.RaiseError("createvid", ex.Message);
                            result = false;
                        }
                        // Temp files are deleted one by one, and any delete failure is ignored.
                        foreach (string path in createdFiles)
                        {
                            try
                            {
                                System.IO.File.Delete(path);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.RaiseError("createvideo", ex.Message);
                result = false;
            }
            this.meterProgress.stop();
            // Finalize and Close run on every path once the stream is open and the primitives are
            // exported.
            video.Finalize(stream);
            stream.Close();
            video.Dispose();
            this.Play();
            return result;
        }

        public VdVideo OpenVideo(System.IO.Stream stream)
        {
            return VdVideo.Open(stream);
        }

        public VdVideo OpenVideo(string videoFileName)
        {
            return VdVideo.Open(videoFileName);
        }

        /// <summary>
        /// Plays frames on the control at a fixed interval. frameRate -1 uses the video's own rate
        /// and any other value overrides it; for example, 25 gives 1000 / 25 = 40 ms per frame.
        /// Each frame waits in a DoEvents loop until the interval has passed and no pause is
        /// active, then is shown through RaiseOnNextFrame. Stop, or a frame that is not a Bitmap,
        /// ends playback with an error event.
        /// </summary>
        public void PlayVideo(VdVideo Video, int frameRate)
        {
            this.Play();
            if (Video == null)
                return;
            double frameInterval;
            if (frameRate == -1)
                frameInterval = 1000.0 / Video.FrameRate;
            else
                frameInterval = 1000.0 / frameRate;
            DateTime frameStart;
            TimeSpan elapsed;
            this.meterProgress.start("Playing Video", Video.FrameNum);
            Bitmap background = new Bitmap(this.Width, this.Height);
            System.Drawing.Graphics graphics = this.CreateGraphics();
            // Fills a control-sized bitmap with BackColor pixel by pixel, then draws it once to
            // clear the control before the first frame.
            for (int x = 0; x < this.Width; ++x)
            {
                for (int y = 0; y < this.Height; ++y)
                    background.SetPixel(x, y, this.BackColor);
            }
            graphics.DrawImage(background, new System.Drawing.Point(0, 0));
            graphics.Dispose();
            this.State = vdRayComponent.RenderState.PlayingVideo;
            for (int index = 0; index < Video.FrameNum; ++index)
            {
                if (this.mPlayMode == vdRayComponent.PlayMode.Stop)
                {
                    this.RaiseError("PlayVideo", vdRayComponent.errors[vdRayComponent.ErrorMessages.errorNo.Stopped_by_user]);
                    break;
                }
                frameStart = DateTime.Now;
                // getFrame returns object, and anything that is not a Bitmap counts as a bad
                // frame.
                Bitmap frame = Video.getFrame(index) as Bitmap;
                if (frame == null)
                {
                    this.RaiseError("PlayVideo", vdRayComponent.errors[vdRayComponent.ErrorMessages.errorNo.Bad_frame]);
                    break;
                }
                do
                {
                    Application.DoEvents();
                    elapsed = DateTime.Now - frameStart;
                }
                while (elapsed.TotalMilliseconds < frameInterval || this.mPlayMode == vdRayComponent.PlayMode.Pause);
                if (this.Visible)
                {
                    try
                    {
                        // Frames are not shown while the control is hidden. Disposing the frame
                        // below is fine either way, since RaiseOnNextFrame keeps its own copy.
                        this.RaiseOnNextFrame(frame, index, Video.FrameNum + 1);
                    }
                    catch (Exception ex)
                    {
                        this.Play();
                        this.RaiseError("PlayVideo", ex.Message);
                        this.State = vdRayComponent.RenderState.Idle;
                        this.meterProgress.stop();
                        return;
                    }
                }
                frame.Dispose();
            }
            this.Play();
            this.State = vdRayComponent.RenderState.Idle;
            this.meterProgress.stop();
        }

        public delegate void ProgressEventHandler(object sender, int percent, string jobDescription);

        public delegate void ProgressStartEventHandler(object sender, string jobDescription, int meterLimit);

        public delegate void ProgressStopEventHandler(object sender, string jobDescription);

        /// <summary>
        /// Bit flags: DrawAll is 3, meaning both strings and lines. The value is cast unchanged to
        /// the exporter's DrawFlags.
        /// </summary>
        [ComVisible(true)]
        [Flags]
        public enum RenderFlagsEnum
        {
            None = 0,
            DrawStrings = 1,
            DrawLines = 2,
            DrawAll = DrawLines | DrawStrings,
        }

        /// <summary>
        /// Fired every time the bitmap of the rendered image is refreshed.
        /// </summary>
        /// <param name="sender">Inherited control.</param>
        /// <param name="parameters">Reefresh parameters and current bitmap as well as rendering status parameters.</param>
        public delegate void RefreshDelegate(object sender, vdRayComponent.RefreshFrameParams parameters);

        /// <summary>
        /// Signature of the native RenderFile export. RenderFile treats a true result as a
        /// successful render.
        /// </summary>
        private delegate bool RenderFileMethod(bool IsAntialiasing, int AntialiasDepth, double AntialiasThreshold, bool TranspBk, int Width, int Height, string filename, vdRayComponent.VDrawCallBack callback);

        /// <summary>
        /// Chooses map_type in setSky: SphericalSingle writes 1 and SphericalTiles writes 0.
        /// </summary>
        public enum SkyImageTypeEnum
        {
            SphericalSingle,
            SphericalTiles
        }
        /// <summary>
        /// The native renderer calls this with raw pointers. Reds null means a reading-progress
        /// report and non-null means a finished row, as RefreshPreview handles them.
        /// </summary>
        private unsafe delegate void VDrawCallBack(
      double ScreenWidth,
      double y,
      int FirstColumn,
      int LastColumn,
      byte* Reds,
      byte* Greens,
      byte* Blues,
      byte* Alphas);
        /// <summary>
        /// Static, so RenderFile calls from all instances are serialized together, matching the
        /// static module handle they share.
        /// </summary>
        private static object lockThreadObj = new object();
    }
}
