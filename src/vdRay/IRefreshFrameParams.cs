using System.Runtime.InteropServices;
namespace vdRay
{
    /// <summary>
    /// The parameters that are used in OnRefresh and OnNextFrame event. These parameters can be used to cancel the progress or to select the current image for the screen.
    /// </summary>
    [ComVisible(true)]
    [Guid("1FFB2655-E9F8-4F22-BA07-204C1CA6FA35")]
    public interface IRefreshFrameParams
    {
        /// <summary>
        /// Set Cancel to true in order to break the progress.
        /// </summary>
        bool Cancel { get; set; }

        /// <summary>
        /// Set the image if you want to update your controls.
        /// </summary>
        object CurrentFrame
        {
            // COM callers get this getter's return value passed through
            // PictureConvertor.BitmapToPictureMarshaler rather than the raw managed object, so
            // removing the attribute changes what COM clients receive.
            [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PictureConvertor.BitmapToPictureMarshaler))]
            get;
        }

        /// <summary>
        /// Get the current frame index.
        /// </summary>
        int CurrentFrameIndex { get; }

        /// <summary>
        /// Get the total frames that are supposed to be rendered.
        /// </summary>
        int TotalFrames { get; }
    }
}
