using System;
using System.Runtime.InteropServices;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Geometry;
using VectorDraw.Serialize;
using VectorDraw.Render;
using System.Runtime.CompilerServices;

namespace vdRay
{
    /// <summary>
    /// Represents an opened video. Allows the user to read its dimensions, frame count, frame rate and frames.
    /// </summary>
    [ComVisible(true)]
    [Guid("64BBE396-BA54-4D63-B134-E880830631D2")]
    public interface IVdVideo
    {
        /// <summary>
        /// The video height
        /// </summary>
        int Height { get; }

        /// <summary>
        /// The video width
        /// </summary>
        int Width { get; }

        /// <summary>
        /// The total video frames
        /// </summary>
        int FrameNum { get; }

        /// <summary>
        /// The video frame rate
        /// </summary>
        int FrameRate { get; }

        /// <summary>
        /// Get video frame based on given position
        /// </summary>
        /// <param name="position">The frame position</param>
        /// <returns>The video frame</returns>
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PictureConvertor.BitmapToPictureMarshaler))]
        object getFrame(int position);
       
        /// <summary>
        /// Releases all resources from video
        /// </summary>
        void Dispose();
       
    }
  
}
