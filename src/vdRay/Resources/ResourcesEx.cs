/*
 * Loads a fixed set of embedded PNG images into static Bitmap fields, each through
 * vdResourceManager.GetResourceBitmap with this class's type, a file name and one shared resource
 * path. Static field initializers run together the first time the class is used, so touching any
 * one field loads all eleven images.
 */
using System.Drawing;
using VectorDraw.Serialize;
using VectorDraw.Generics;
using VectorDraw.Geometry;

namespace vdRay.Resources
{
    internal static class ResourcesEx
    {
        /// <summary>
        /// Shared resource path passed with every file name below, so changing it moves every
        /// lookup at once.
        /// </summary>
        private const string ResorcePath = "vdRay.Resources";
        /// <summary>
        /// The plain and "1" pairs (accept/accept1, cancel/cancel1, layer_redraw/layer_redraw1) are
        /// separate image files, each loaded on its own.
        /// </summary>
        internal static Bitmap accept = vdResourceManager.GetResourceBitmap(typeof(ResourcesEx), "accept.png", ResorcePath);
        internal static Bitmap accept1 = vdResourceManager.GetResourceBitmap(typeof(ResourcesEx), "accept1.png", ResorcePath);
        internal static Bitmap cancel = vdResourceManager.GetResourceBitmap(typeof(ResourcesEx), "cancel.png", ResorcePath);
        internal static Bitmap cancel1 = vdResourceManager.GetResourceBitmap(typeof(ResourcesEx), "cancel1.png", ResorcePath);
        internal static Bitmap cube = vdResourceManager.GetResourceBitmap(typeof(ResourcesEx), "cube.png", ResorcePath);
        internal static Bitmap layer_redraw = vdResourceManager.GetResourceBitmap(typeof(ResourcesEx), "layer_redraw.png", ResorcePath);
        internal static Bitmap layer_redraw1 = vdResourceManager.GetResourceBitmap(typeof(ResourcesEx), "layer_redraw1.png", ResorcePath);
        internal static Bitmap ok = vdResourceManager.GetResourceBitmap(typeof(ResourcesEx), "ok.png", ResorcePath);
        internal static Bitmap refresh = vdResourceManager.GetResourceBitmap(typeof(ResourcesEx), "refresh.png", ResorcePath);
        internal static Bitmap sphere = vdResourceManager.GetResourceBitmap(typeof(ResourcesEx), "sphere.png", ResorcePath);
        internal static Bitmap square = vdResourceManager.GetResourceBitmap(typeof(ResourcesEx), "square.png", ResorcePath);
    }
}
