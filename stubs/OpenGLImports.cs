// Stand-in for VectorDraw's OpenGL imports: the gl* calls go to Debian's libOSMesa.so.8, and the wgl calls
// draw into an OSMesa buffer that is copied into the bitmap behind the HDC when the context is released.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using VectorDraw.Geometry;

namespace VectorDraw.Render.OpenGL
{
    public static class OpenGLImports
    {
        private const string GL = "libOSMesa.so.8";

        public enum GLCap : uint
        {
            GL_COLOR_MATERIAL = 0x0B57, GL_LIGHTING = 0x0B50, GL_CULL_FACE = 0x0B44, GL_POLYGON_SMOOTH = 0x0B41,
            GL_FOG = 0x0B60, GL_DEPTH_TEST = 0x0B71, GL_STENCIL_TEST = 0x0B90, GL_NORMALIZE = 0x0BA1,
            GL_ALPHA_TEST = 0x0BC0, GL_DITHER = 0x0BD0, GL_BLEND = 0x0BE2, GL_INDEX_LOGIC_OP = 0x0BF1,
            GL_AUTO_NORMAL = 0x0D80, GL_TEXTURE_1D = 0x0DE0, GL_TEXTURE_2D = 0x0DE1, GL_CLIP_PLANE0 = 0x3000,
            GL_LIGHT0 = 0x4000, GL_POLYGON_OFFSET_FILL = 0x8037
        }
        public enum ClipPlaneName : uint { GL_CLIP_PLANE0 = 0x3000 }
        [Flags]
        public enum ClearMask : uint { GL_DEPTH_BUFFER_BIT = 0x0100, GL_COLOR_BUFFER_BIT = 0x4000 }
        public enum BlendingFactorSrc : uint { GL_SRC_ALPHA = 0x0302 }
        public enum BlendingFactorDest : uint { GL_ONE_MINUS_SRC_ALPHA = 0x0303 }
        public enum ColorBuffers : uint { GL_BACK = 0x0405 }
        public enum ColorMaterialParameter : uint { GL_AMBIENT_AND_DIFFUSE = 0x1602 }
        public enum ComparisonFunction : uint { GL_EQUAL = 0x0202, GL_LEQUAL = 0x0203, GL_ALWAYS = 0x0207 }
        public enum FaceMode : uint { GL_FRONT_AND_BACK = 0x0408 }
        public enum FrontFaceDirection : uint { GL_CW = 0x0900, GL_CCW = 0x0901 }
        public enum HintMode : uint { GL_FASTEST = 0x1101 }
        public enum HintTarget : uint { GL_PERSPECTIVE_CORRECTION_HINT = 0x0C50 }
        public enum LightModelParameter : uint { GL_LIGHT_MODEL_LOCAL_VIEWER = 0x0B51, GL_LIGHT_MODEL_TWO_SIDE = 0x0B52, GL_LIGHT_MODEL_AMBIENT = 0x0B53 }
        public enum LightName : uint { GL_LIGHT0 = 0x4000 }
        public enum LightParameter : uint { GL_DIFFUSE = 0x1201, GL_POSITION = 0x1203, GL_SPOT_DIRECTION = 0x1204, GL_SPOT_CUTOFF = 0x1206 }
        public enum ListMode : uint { GL_COMPILE = 0x1300 }
        public enum MatrixMode : uint { GL_MODELVIEW = 0x1700, GL_PROJECTION = 0x1701 }
        public enum Parameters : uint { GL_LIGHTING = 0x0B50 }
        public enum PixelStore : uint { GL_UNPACK_ALIGNMENT = 0x0CF5, GL_PACK_ALIGNMENT = 0x0D05 }
        public enum PixelTransfer : uint
        {
            GL_RED_SCALE = 0x0D14, GL_RED_BIAS = 0x0D15, GL_GREEN_SCALE = 0x0D18, GL_GREEN_BIAS = 0x0D19,
            GL_BLUE_SCALE = 0x0D1A, GL_BLUE_BIAS = 0x0D1B, GL_ALPHA_SCALE = 0x0D1C, GL_ALPHA_BIAS = 0x0D1D
        }
        public enum PixelType : uint { GL_UNSIGNED_BYTE = 0x1401 }
        public enum Primitives : uint { GL_LINE_STRIP = 0x0003, GL_TRIANGLES = 0x0004 }
        public enum RenderingMode : uint { GL_RENDER = 0x1C00 }
        public enum ShadingModel : uint { GL_FLAT = 0x1D00, GL_SMOOTH = 0x1D01 }
        public enum TargetTexture : uint { GL_TEXTURE_2D = 0x0DE1 }
        public enum TexturePixelFormat : uint { GL_BGRA_EXT = 0x80E1 }

        [DllImport(GL)] public static extern void glAlphaFunc(ComparisonFunction func, float reference);
        [DllImport(GL)] public static extern void glBegin(Primitives mode);
        [DllImport(GL)] public static extern void glBindTexture(TargetTexture target, uint texture);
        [DllImport(GL)] public static extern void glBlendFunc(BlendingFactorSrc sfactor, BlendingFactorDest dfactor);
        [DllImport(GL)] public static extern void glCallList(uint list);
        [DllImport(GL)] public static extern void glClear(ClearMask mask);
        [DllImport(GL)] public static extern void glClearColor(float red, float green, float blue, float alpha);
        [DllImport(GL)] public static extern void glClearDepth(double depth);
        [DllImport(GL)] public static extern void glClipPlane(ClipPlaneName plane, double[] equation);
        [DllImport(GL)] public static extern void glColor4ub(byte red, byte green, byte blue, byte alpha);
        [DllImport(GL)] public static extern void glColorMask(byte red, byte green, byte blue, byte alpha);
        [DllImport(GL)] public static extern void glColorMaterial(FaceMode face, ColorMaterialParameter mode);
        [DllImport(GL)] public static extern void glDepthFunc(ComparisonFunction func);
        [DllImport(GL)] public static extern void glDepthMask(byte flag);
        [DllImport(GL)] public static extern void glDisable(GLCap cap);
        [DllImport(GL)] public static extern void glDrawBuffer(ColorBuffers mode);
        [DllImport(GL)] public static extern void glEnable(GLCap cap);
        [DllImport(GL)] public static extern void glEnd();
        [DllImport(GL)] public static extern void glEndList();
        [DllImport(GL)] public static extern void glFinish();
        [DllImport(GL)] public static extern void glFlush();
        [DllImport(GL)] public static extern void glFrontFace(FrontFaceDirection mode);
        [DllImport(GL)] public static extern void glFrustum(double left, double right, double bottom, double top, double zNear, double zFar);
        [DllImport(GL)] public static extern uint glGenLists(int range);
        [DllImport(GL)] public static extern void glGenTextures(int n, uint[] textures);
        [DllImport(GL)] public static extern void glGetBooleanv(Parameters pname, byte[] parameters);
        [DllImport(GL)] public static extern void glHint(HintTarget target, HintMode mode);
        [DllImport(GL)] public static extern byte glIsList(uint list);
        [DllImport(GL)] public static extern void glLightfv(LightName light, LightParameter pname, float[] parameters);
        [DllImport(GL)] public static extern void glLightModelfv(LightModelParameter pname, float[] parameters);
        [DllImport(GL)] public static extern void glLightModeli(LightModelParameter pname, int param);
        [DllImport(GL)] public static extern void glLineWidth(float width);
        [DllImport(GL)] public static extern void glLoadIdentity();
        [DllImport(GL)] public static extern void glLoadMatrixd(double[] m);
        [DllImport(GL)] public static extern void glMatrixMode(MatrixMode mode);
        [DllImport(GL)] public static extern void glNewList(uint list, ListMode mode);
        [DllImport(GL)] public static extern void glNormal3d(double nx, double ny, double nz);
        [DllImport(GL)] public static extern void glOrtho(double left, double right, double bottom, double top, double zNear, double zFar);
        [DllImport(GL)] public static extern void glPixelStorei(PixelStore pname, int param);
        [DllImport(GL)] public static extern void glPixelTransferi(PixelTransfer pname, int param);
        [DllImport(GL)] public static extern void glPolygonOffset(float factor, float units);
        [DllImport(GL)] public static extern int glRenderMode(RenderingMode mode);
        [DllImport(GL)] public static extern void glScaled(double x, double y, double z);
        [DllImport(GL)] public static extern void glShadeModel(ShadingModel mode);
        [DllImport(GL)] public static extern void glTexCoord2d(double s, double t);
        [DllImport(GL)] public static extern void glTranslated(double x, double y, double z);
        [DllImport(GL)] public static extern void glVertex3d(double x, double y, double z);
        [DllImport(GL)] public static extern void glViewport(int x, int y, int width, int height);
        [DllImport(GL)] private static extern void glTexParameteri(TargetTexture target, uint pname, int param);
        [DllImport(GL)] private static extern void glTexImage2D(TargetTexture target, int level, int internalFormat, int width, int height, int border, TexturePixelFormat format, PixelType type, IntPtr pixels);

        private const uint GL_TEXTURE_MIN_FILTER = 0x2801;
        private const int GL_LINEAR_MIPMAP_LINEAR = 0x2703;
        private const uint GL_GENERATE_MIPMAP = 0x8191;
        private const int GL_RGBA = 0x1908;

        /// <summary>
        /// Loads the texture with its mipmaps, which OSMesa's GL generates.
        /// </summary>
        public static int gluBuild2DMipmaps(TargetTexture target, int components, int width, int height, TexturePixelFormat format, PixelType type, IntPtr data)
        {
            // Mipmaps come from GL_GENERATE_MIPMAP on the level-0 image. Unlike GLU's
            // gluBuild2DMipmaps, this stub does not rescale a width or height that is not a power
            // of two.
            glTexParameteri(target, GL_GENERATE_MIPMAP, 1);
            glTexParameteri(target, GL_TEXTURE_MIN_FILTER, GL_LINEAR_MIPMAP_LINEAR);
            glTexImage2D(target, 0, components == 4 ? GL_RGBA : components, width, height, 0, format, type, data);
            // The stub always reports 0, whereas GLU returns an error code when the build fails.
            return 0;
        }

        /// <summary>
        /// The matrix's 16 values in OpenGL's column order.
        /// </summary>
        public static double[] GetGLMatrix(Matrix m)
        {
            double[] values = new double[16];
            for (int column = 0; column < 4; column++)
                for (int row = 0; row < 4; row++)
                    values[column * 4 + row] = m[row, column];
            return values;
        }

        private const uint OSMESA_BGRA = 0x1;

        [DllImport(GL)] private static extern IntPtr OSMesaCreateContextExt(uint format, int depthBits, int stencilBits, int accumBits, IntPtr sharelist);
        [DllImport(GL)] private static extern byte OSMesaMakeCurrent(IntPtr ctx, IntPtr buffer, PixelType type, int width, int height);
        [DllImport(GL)] private static extern void OSMesaDestroyContext(IntPtr ctx);

        private class Context
        {
            internal IntPtr buffer;
            internal int width;
            internal int height;
        }

        private static Dictionary<IntPtr, Context> contexts = new Dictionary<IntPtr, Context>();
        /// <summary>
        /// One current HDC and one current context are held for the whole process, whereas WGL
        /// keeps a current context per thread.
        /// </summary>
        private static IntPtr currentHdc;
        private static IntPtr currentContext;

        /// <summary>
        /// An OSMesa context whose buffer has the size of the bitmap behind the HDC.
        /// </summary>
        public static IntPtr wglCreateContext(IntPtr hdc)
        {
            Context context = new Context();
            using (Graphics graphics = Graphics.FromHdc(hdc))
            {
                RectangleF bounds = graphics.VisibleClipBounds;
                // The buffer size comes from the HDC's visible clip bounds, truncated to whole
                // pixels. Windows' wglCreateContext instead works from the pixel format set on the
                // device.
                context.width = (int)bounds.Width;
                context.height = (int)bounds.Height;
            }
            IntPtr handle = OSMesaCreateContextExt(OSMESA_BGRA, 24, 8, 0, IntPtr.Zero);
            if (handle == IntPtr.Zero)
                return IntPtr.Zero;
            context.buffer = Marshal.AllocHGlobal(context.width * context.height * 4);
            contexts[handle] = context;
            return handle;
        }

        /// <summary>
        /// Makes the context current on the HDC; releasing it (zero handles) copies its buffer into the bitmap, row 0 at the top.
        /// </summary>
        public static bool wglMakeCurrent(IntPtr hdc, IntPtr hglrc)
        {
            // In Windows, wglMakeCurrent with a null context only releases the thread's current
            // context. This stub also copies the released buffer into the bitmap behind the HDC it
            // was made current on, so the picture reaches that bitmap only at this call.
            if (hglrc == IntPtr.Zero)
            {
                Context released;
                if (currentContext != IntPtr.Zero && contexts.TryGetValue(currentContext, out released))
                {
                    // The picture is opaque, whatever the color mask left in the alpha bytes.
                    byte[] pixels = new byte[released.width * released.height * 4];
                    Marshal.Copy(released.buffer, pixels, 0, pixels.Length);
                    for (int alpha = 3; alpha < pixels.Length; alpha += 4)
                        pixels[alpha] = 255;
                    Marshal.Copy(pixels, 0, released.buffer, pixels.Length);
                    using (Graphics graphics = Graphics.FromHdc(currentHdc))
                    using (Bitmap frame = new Bitmap(released.width, released.height, released.width * 4, PixelFormat.Format32bppArgb, released.buffer))
                    {
                        graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                        graphics.DrawImageUnscaled(frame, 0, 0);
                    }
                }
                currentHdc = IntPtr.Zero;
                currentContext = IntPtr.Zero;
                return true;
            }
            Context context;
            if (!contexts.TryGetValue(hglrc, out context) || OSMesaMakeCurrent(hglrc, context.buffer, PixelType.GL_UNSIGNED_BYTE, context.width, context.height) == 0)
                return false;
            currentHdc = hdc;
            currentContext = hglrc;
            return true;
        }

        public static bool wglDeleteContext(IntPtr hglrc)
        {
            Context context;
            if (!contexts.TryGetValue(hglrc, out context))
                return false;
            OSMesaDestroyContext(hglrc);
            Marshal.FreeHGlobal(context.buffer);
            contexts.Remove(hglrc);
            return true;
        }

        public class PIXELFORMATDESCRIPTOR
        {
            public static PIXELFORMATDESCRIPTOR DefaultBitmapPixelFormat = new PIXELFORMATDESCRIPTOR();
            public static int[] DefaultFormatSearchOrder = new int[0];

            /// <summary>
            /// OSMesa draws into its own BGRA buffer, so the requested format is the one chosen.
            /// </summary>
            public static PIXELFORMATDESCRIPTOR ChoosePixelFormat(IntPtr hdc, PIXELFORMATDESCRIPTOR format, int[] searchOrder)
            {
                return format;
            }
        }
    }
}
