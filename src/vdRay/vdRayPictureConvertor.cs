/*
 * Converts between System.Drawing images and OLE picture objects (IPictureDisp) through
 * OleCreatePictureIndirect in oleaut32. A Bitmap or an icon handle is packed into a PICTDESCbmp
 * descriptor and handed to the native call. In the other direction, the picture's type is checked
 * and its handle becomes a Bitmap or a Cursor. BitmapToPictureMarshaler wraps the Bitmap
 * conversions as an ICustomMarshaler. Apart from BitmapToIPictureDisp, the conversions catch
 * failures and return null.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Security;

namespace vdRay
{
    /// <summary>
    /// Skips the runtime's security stack walk on calls into the native functions declared in this
    /// class.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    static class PictureConvertor
    {
        /// <summary>
        /// Values match the OLE PICTYPE constants; this class only builds and accepts the BITMAP
        /// and ICON kinds.
        /// </summary>
        internal enum PICTYPE : int
        {
            PICTYPE_UNINITIALIZED = -1,
            PICTYPE_NONE = 0,
            PICTYPE_BITMAP = 1,
            PICTYPE_METAFILE = 2,
            PICTYPE_ICON = 3,
            PICTYPE_ENHMETAFILE = 4
        }

        /// <summary>
        /// This GUID is the interface ID requested from OleCreatePictureIndirect. The interface is
        /// dispatch-only, so its members are reached through IDispatch.
        /// </summary>
        [Guid("7BF80981-BF32-101A-8BBB-00AA00300CAB")]
        [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        [ComImport]
        interface IPictureDisp
        {
            IntPtr Handle { get; }
            IntPtr HPal { get; }
            short PictureType { get; }

            int Width { get; }

            int Height { get; }

            void Render(
              IntPtr hdc,
              int x,
              int y,
              int cx,
              int cy,
              int xSrc,
              int ySrc,
              int cxSrc,
              int cySrc);
        }

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into an exception and returns the out
        /// interface as the result. AsAny marshals the PICTDESCbmp object by its sequential layout.
        /// fOwn = true hands the handle to the new picture object.
        /// </summary>
        [DllImport("oleaut32.dll", EntryPoint = "OleCreatePictureIndirect", PreserveSig = false)]
        static extern IPictureDisp OleCreateIPictureDispIndirect(
            [MarshalAs(UnmanagedType.AsAny)] object pictdesc,
            ref Guid iid,
            bool fOwn);

        public static object BitmapToIPictureDisp(System.Drawing.Bitmap bmp)
        {
            if (bmp == null)
                return null;
            // The descriptor carries a new GDI handle from GetHbitmap, which the picture takes
            // over because fOwn is true.
            PICTDESCbmp pdesc = new PICTDESCbmp(bmp);
            Guid guid = typeof(IPictureDisp).GUID;
            return OleCreateIPictureDispIndirect(pdesc, ref guid, true);
        }

        public static Bitmap IPictureDispToBitmap(object Picture)
        {
            IPictureDisp pic = Picture as IPictureDisp;
            if (pic == null)
                return null;
            // Only bitmap pictures are converted; icons, metafiles and empty pictures give null.
            if (pic.PictureType != (int)PICTYPE.PICTYPE_BITMAP)
                return null;
            Bitmap bmp;
            try
            {
                bmp = System.Drawing.Image.FromHbitmap(pic.Handle, pic.HPal);
            }
            catch
            {
                return null;
            }

            return bmp;
        }

        public static object IconHandleToIPictureDisp(IntPtr iconhandle)
        {
            // The icon handle is stored in the hbitmap slot, the handle field directly after
            // picType, and the descriptor is tagged as an icon.
            PICTDESCbmp pdesc = new PICTDESCbmp(iconhandle);
            Guid guid = typeof(IPictureDisp).GUID;
            try
            {
                return OleCreateIPictureDispIndirect(pdesc, ref guid, true);
            }
            catch
            {
                return null;
            }
        }

        public static System.Windows.Forms.Cursor IPictureDispToCursor(object Picture)
        {
            IPictureDisp pic = Picture as IPictureDisp;
            if (pic == null)
                return null;
            if (pic.PictureType != (int)PICTYPE.PICTYPE_ICON)
                return null;
            System.Windows.Forms.Cursor icn = null;
            try
            {
                icn = new System.Windows.Forms.Cursor(pic.Handle);
                // The first Cursor only wraps the picture's handle. CopyHandle gives a separate
                // handle, so the returned Cursor does not rely on the handle the picture holds.
                icn = new System.Windows.Forms.Cursor(icn.CopyHandle());
            }
            catch
            {
                return null;
            }

            return icn;
        }

        /// <summary>
        /// Field order must match the native descriptor: size, type, then handles. cbSizeOfStruct
        /// comes from Marshal.SizeOf, so it counts the trailing unused int.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class PICTDESCbmp
        {
            internal int cbSizeOfStruct;
            internal int picType;
            internal IntPtr hbitmap;
            internal IntPtr hpalette;
            internal int unused;
            public PICTDESCbmp(IntPtr iconhandle)
            {
                cbSizeOfStruct = Marshal.SizeOf(typeof(PICTDESCbmp));
                picType = (int)PICTYPE.PICTYPE_ICON;
                hbitmap = IntPtr.Zero;
                hpalette = IntPtr.Zero;
                hbitmap = iconhandle;
            }

            public PICTDESCbmp(System.Drawing.Bitmap bitmap)
            {
                cbSizeOfStruct = Marshal.SizeOf(typeof(PICTDESCbmp));
                picType = (int)PICTYPE.PICTYPE_BITMAP;
                hbitmap = IntPtr.Zero;
                hpalette = IntPtr.Zero;
                hbitmap = bitmap.GetHbitmap();
            }
        }

        /// <summary>
        /// GetInstance returns one shared instance whatever cookie is passed.
        /// </summary>
        internal class BitmapToPictureMarshaler : ICustomMarshaler
        {
            static ICustomMarshaler marshaler = new BitmapToPictureMarshaler();

            public static ICustomMarshaler GetInstance(string cookie)
            {
                return marshaler;
            }

            public void CleanUpManagedData(Object ManagedObj)
            {
                // Nothing to do.
            }

            // This method implements ICustomMarshaler.CleanUpNativeData.
            public void CleanUpNativeData(IntPtr pNativeData)
            {
                // Releases the COM reference that GetIDispatchForObject added in
                // MarshalManagedToNative.
                Marshal.Release(pNativeData);
            }

            // This method implements ICustomMarshaler.GetNativeDataSize.
            public int GetNativeDataSize()
            {
                return NativeDataSize;
            }

            // This method implements ICustomMarshaler.MarshalManagedToNative.
            public IntPtr MarshalManagedToNative(Object ManagedObj)
            {
                if (ManagedObj == null) return IntPtr.Zero;
                if (ManagedObj is System.Drawing.Bitmap)
                {
                    // Chain is Bitmap to IPictureDisp to an IDispatch pointer. Anything that is
                    // not a Bitmap marshals as IntPtr.Zero.
                    return Marshal.GetIDispatchForObject(PictureConvertor.BitmapToIPictureDisp(ManagedObj as System.Drawing.Bitmap));
                }
                else return IntPtr.Zero;
            }

            // This method implements ICustomMarshaler.MarshalNativeToManaged.
            public Object MarshalNativeToManaged(IntPtr pNativeData)
            {
                if (pNativeData.Equals(IntPtr.Zero))
                {
                    return null;
                }

                // Wraps the native pointer as a managed object; a picture that is not a bitmap
                // comes back as null from IPictureDispToBitmap.
                return IPictureDispToBitmap(Marshal.GetObjectForIUnknown(pNativeData));
            }

            private const int NativeDataSize = 4;
        }
    }
}
