/*
 * Reads and writes a frame file laid out in this order: a 16-byte header of four Int32 values
 * (width, height, frame rate, frame count); each frame as JPEG bytes; an optional length-prefixed
 * primitives block; and a table of frame sizes at the end. Writing is Initialize, then SaveHeader,
 * then AddFrame once per frame, then Finalize. Reading opens the file, takes the size table from
 * the last frameNum*4 bytes, and finds a frame by summing the sizes of the frames before it.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using RenderFormats.PrimitiveRender3d;


namespace vdRay
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IVdVideo))]
    [Guid("111EF3F1-CEC2-47C9-AE98-7FA1E5A76E74")]
    public class VdVideo : IDisposable, IVdVideo
    {
        internal VdVideo()
        { }

        /// <summary>
        /// Writes an Int32 byte count and then the bytes. The BinaryWriter is not disposed, so the
        /// caller's stream stays open.
        /// </summary>
        void SavePrimitives(byte[] byteArray, Stream stream)
        {
            BinaryWriter binWriter = new BinaryWriter(stream);
            // Write byteArray length in bytes
            binWriter.Write(byteArray.Length);
            // Write primitives
            binWriter.Write(byteArray);
        }

        /// <summary>
        /// Only stores the values; SaveHeader must run next because it allocates frameSizes from
        /// frameNum.
        /// </summary>
        internal void Initialize(int _width, int _height, int _frameNum, int _framerate)
        {
            this.framerate = _framerate;
            this.width = _width;
            this.height = _height;
            this.frameNum = _frameNum;
        }

        /// <summary>
        /// The size table must be the last thing written, because Open reads it from the end of the
        /// file.
        /// </summary>
        internal void Finalize(Stream stream)
        {
            if (stream== null) return;
            BinaryWriter binWriter = new BinaryWriter(stream);
            foreach (int size in frameSizes)
            {
                binWriter.Write(size);
                binWriter.Flush();
            }
        }

        /// <summary>
        /// The primitives block sits between the frames and the size table. getFrame sums only
        /// frame sizes from offset 16, so it never reaches this block.
        /// </summary>
        internal void Finalize(Stream stream, PrimitivesRender rendPrims)
        {
            if (stream == null) return;
            SavePrimitives(rendPrims.ToByteArray(true, 8), stream);
            BinaryWriter binWriter = new BinaryWriter(stream);
            foreach (int size in frameSizes)
            {
                binWriter.Write(size);
                binWriter.Flush();
            }
        }

        /// <summary>
        /// Resets the frame index and sizes the table to frameNum; AddFrame before this fails on a
        /// null array. The four Int32 values make the 16-byte header that the readers skip.
        /// </summary>
        internal void SaveHeader(Stream stream)
        {
            frameSizes = new int[frameNum];
            currentFrameIndex = 0;
            BinaryWriter binWriter = new BinaryWriter(stream);
            binWriter.Write(width);
            binWriter.Write(height);
            binWriter.Write(framerate);
            binWriter.Write(frameNum);
            binWriter.Flush();
        }

        internal void AddFrame(Bitmap bitmap, Stream stream)
        {
            if (bitmap == null) return;
            MemoryStream ms = new MemoryStream();
            bitmap.Save(ms, ImageFormat.Jpeg);
            // GetBuffer returns the underlying buffer, whose length can exceed the bytes saved.
            // The recorded size and the write both use that same length, so reader offsets stay
            // aligned.
            byte[] jpegBytes = ms.GetBuffer();
            // Adding more frames than frameNum throws IndexOutOfRangeException here.
            frameSizes[currentFrameIndex] = jpegBytes.Length;
            stream.Write(jpegBytes, 0, jpegBytes.Length);
            ms.Dispose();

            stream.Flush();
            currentFrameIndex++;
        }

        /// <summary>
        /// The reader takes the 16-byte header, then seeks back from the end. With frameNum = 3 it
        /// seeks -12 and reads three Int32 sizes.
        /// </summary>
        internal static VdVideo Open(Stream stream)
        {
            VdVideo video = new VdVideo();
            video.mstream = stream;
            BinaryReader binReader = new BinaryReader(stream);
            video.width = binReader.ReadInt32();
            video.height = binReader.ReadInt32();
            video.framerate = binReader.ReadInt32();
            video.frameNum = binReader.ReadInt32();

            stream.Seek(-video.frameNum*4, SeekOrigin.End);
            video.frameSizes = new int[video.frameNum];

            for (int i = 0; i < video.frameNum; i++)
                video.frameSizes[i] = binReader.ReadInt32();

            return video;
        }

        /// <summary>
        /// Seeks just past the last frame, where Finalize(Stream, PrimitivesRender) put the
        /// length-prefixed primitives block.
        /// </summary>
        void GetBlindPart(Stream stream, VdVideo video)
        {
            if (stream == null) return;
            int pos = 16;
            for (int i = 0; i < video.frameNum; i++)
            {
                pos += this.frameSizes[i];
            }
            stream.Seek(pos, SeekOrigin.Begin);
            BinaryReader binReader = new BinaryReader(stream);
        }

        int framerate;
        Stream mstream;
        /// <summary>
        /// Set only by Open(string), so Dispose closes just the streams this class opened itself.
        /// </summary>
        bool disposeOpenStream;

        int width;
        int height;
        int frameNum;
        int currentFrameIndex;
        int[] frameSizes;
        /// <summary>
        /// Get the width 
        /// </summary>
        public int Width
        {
            get
            {
                return this.width;
            }
        }

        /// <summary>
        /// Get the height
        /// </summary>
        public int Height
        {
            get
            {
                return this.height;
            }
        }

        /// <summary>
        /// Get the frame number
        /// </summary>
        public int FrameNum
        {
            get
            {
                return this.frameNum;
            }
        }

        /// <summary>
        /// Get the frame rate
        /// </summary>
        public int FrameRate
        {
            get
            {
                return this.framerate;
            }
        }

        /// <summary>
        /// Opens a Stream and read the header part
        /// </summary>
        /// <param name="videoFileName"></param>
        /// <returns></returns>
        public static VdVideo Open(string videoFileName)
        {
            Stream stream;
            try
            {
                stream = File.Open(videoFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch { return null; }
            VdVideo video;
            try
            {
                video = Open(stream);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
            video.disposeOpenStream = true;
            return video;
        }

        /// <summary>
        /// Get the desired frame from a valid vdVideo object.
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public object getFrame(int position)
        {
            // A VdVideo built for writing has no stream set, so this returns null.
            if (mstream == null)
                return null;

            // With sizes {100, 250, 80} and position 2, pos = 16 + 100 + 250 = 366 and 80 bytes
            // are read. A position outside 0..frameNum-1 throws.
            int pos = 16;
            for (int i = 0; i < position; i++)
            {
                pos += this.frameSizes[i];
            }
            mstream.Seek(pos, SeekOrigin.Begin);
            int bytesToRead = this.frameSizes[position];

            BinaryReader binReader = new BinaryReader(mstream);
            try
            {
                // Bytes that do not decode as an image return null instead of throwing.
                return (Bitmap)Image.FromStream(new MemoryStream(binReader.ReadBytes(bytesToRead)));
            }
            catch { return null; }
        }

        /// <summary>
        /// Performs Dispose of the open stream if neccessary.
        /// </summary>
        public void Dispose()
        {
            // A stream passed to Open(Stream) stays with its caller. mstream is cleared either
            // way, so getFrame returns null after Dispose.
            if (mstream != null && disposeOpenStream)
            {
                mstream.Dispose();
            }
            mstream = null;
        }
    }
}
