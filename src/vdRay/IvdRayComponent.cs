using System;
using System.Runtime.InteropServices;
using VectorDraw.Professional.vdObjects;
namespace vdRay
{
    /// <summary>
    /// The delegate for several events that can be fired during ray tracing.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("89452E2B-1A48-4BF3-AF82-C68C1386698C")]
    public interface IvdRayComponentEvents
    {
        /// <summary>
        /// Error event.
        /// </summary>
        [DispId(1)]
        void OnError(object sender, string Membername, string errormessage);
        /// <summary>
        /// Progress event.
        /// </summary>
        [DispId(2)]
        void OnProgress(object sender, int percent, string jobDescription);
        /// <summary>
        /// Progress bar started.
        /// </summary>
        [DispId(3)]
        void OnProgressStart(object sender, string jobDescription, int meterLimit);
        /// <summary>
        /// Progress bar stopped.
        /// </summary>
        [DispId(4)]
        void OnProgressStop(object sender, string jobDescription);
        /// <summary>
        /// Image generated (this fires after OnNextFrame(video only)), give the image to any control.
        /// </summary>
        [DispId(5)]
        void OnRefresh(object sender, vdRayComponent.RefreshFrameParams parameters);
        /// <summary>
        /// In case of images, this event is fired when the image is valid. In case of video, it means that a new image is available and the application should stop playing and ask if the user wants to display the video, or perform anti-aliasing. 
        /// </summary>
        [DispId(6)]
        void OnNextFrame(object sender, vdRayComponent.RefreshFrameParams frameparams);

    }
    /// <summary>
    /// Ray-tracing agent.
    /// </summary>
    [ComVisible(true)]
    [Guid("C5564CA2-4F75-4920-883E-DE8DDD9E7C5C")]
    public interface IvdRayComponent
    {
        /// <summary>
        /// Specify the resource file for the created ray tracing package.
        /// </summary>
        string ResourcesDllName { get; set; }

        /// <summary>
        /// Specify the Document. Use variables types vdDocument
        /// </summary>
        vdDocument Document { get; set; }

        /// <summary>
        /// The output image width.
        /// </summary>
        int RenderWidth { get; set; }

        /// <summary>
        /// The output image heigth.
        /// </summary>
        int RenderHeight { get; set; }

        /// <summary>
        /// If true the produced image will take the bitmap dimension
        /// </summary>
        bool AutoFitBitmap { get; set; }

        /// <summary>
        ///Returns the current image
        /// </summary>
        object CurrentImage
        {
            // The return attribute sits on the get accessor because a property cannot carry one
            // itself. COM clients receive whatever BitmapToPictureMarshaler produces from the
            // returned object, not the managed Bitmap. On vdRayComponent the getter returns null
            // while the render bitmap is locked, so a COM caller asking mid-render gets an empty
            // result. When unlicensed it returns a fresh copy with the evaluation text on each
            // call. When licensed it returns the live bitmap, which a later resize or render may
            // dispose.
            [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PictureConvertor.BitmapToPictureMarshaler))]
            get;
        }

        /// <summary>
        /// Specify a anti-aliasing operation after the image calculation. If true in case of video is not enabled
        /// </summary>
        bool Antialiasing { get; set; }

        /// <summary>
        /// Specify the depth of the anti-aliasing. Used for gradient anti aliasing
        /// </summary>
        int AntialiasDepth { get; set; }

        /// <summary>
        ///  Specify the threshold that will lead to additional super sampling.
        /// </summary>
        double AntialiasThreshold { get; set; }

        /// <summary>
        ///  Specify if the temporary files should be generated.
        /// </summary>
        bool KeepFiles { get; set; }

        /// <summary>
        /// Specify several aspects of the ray-tracing process.
        /// </summary>
        vdRayComponent.RenderFlagsEnum RenderFlags { get; set; }

        /// <summary>
        /// Specify the focal point distance value.
        /// </summary>
        double FocalLength { get; set; }

        /// <summary>
        /// Specify the degrees of the lens angle.
        /// </summary>
        double LensAngle { get; set; }

        /// <summary>
        /// Specify if the video or the image should be regenerated based on the changes in DocumentModel. If false only the results from last run are produced. If true the scene should be regenerated. 
        /// </summary>
        bool AutoRegen { get; set; }

        /// <summary>
        /// Specify if events should be fired. 
        /// </summary>
        bool FreezeEvents { get; set; }

        /// <summary>
        /// Specify if a event will be fired that could freeze the execution of the current thread.
        /// </summary>
        bool FreezeRefreshEvents { get; set; }

        /// <summary>
        /// Pause execution.
        /// </summary>
        void Pause();

        /// <summary>
        /// Resume execution.
        /// </summary>
        void Play();

        /// <summary>
        /// Abort execution.
        /// </summary>
        void Stop();

        /// <summary>
        /// Regenerate the scene.
        /// </summary>
        void Regen();

        /// <summary>
        /// Generate an image based on the Document
        /// </summary>
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PictureConvertor.BitmapToPictureMarshaler))]
        object RenderDocumentModel(object inputParams);

        /// <summary>
        /// Generate an orthographic image using the given camera point view.
        /// </summary>
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PictureConvertor.BitmapToPictureMarshaler))]
        object RenderOrthographic(vdPointView pointview, double ViewSize);

        /// <summary>
        /// Generate an image using the given camera point view.
        /// </summary>
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PictureConvertor.BitmapToPictureMarshaler))]
        object Render(vdPointView pointview);

        /// <summary>
        ///  Get a save video file dialog.
        /// </summary>
        string getSaveVideoFileDialog(string defaultVideoFileName);

        /// <summary>
        /// Generate video file based on a collection of vdPoinView objects. For example you can restore a 3D pan and produce ta video. 
        /// </summary>
        ///<example>
        /// ///<code>
        ///private void button1_Click(object sender, EventArgs e)  
        ///   {   
        ///   AxvdFrame2.EditorObject.Editor.Command(&quot;Eview&quot;,true);   ///Turn on Eview
        ///
        ///   AxvdFrame2.EditorObject.Editor.Command(&quot;Pan&quot;);  ///Start pan
        ///      
        ///   AxvdFrame2.EditorObject.Editor.InputStatus.WaitForUserInput(null);
        ///
        ///   AxvdFrame2.EditorObject.Editor.PostCommand(&quot;Eview&quot;); // Turn off Eview
        ///
        ///   AxvdFrame2.Document.Redraw(false);    //Regen document
        ///
        ///   string filename = null;
        ///   if ((filename = vdRayControl1.getSaveVideoFileDialog(AxvdFrame2.EditorObject.Editor.FileName)) == null) //Open a save video file dialog.
        ///     return;
        /// 
        ///   vdPointViews list=AxvdFrame2.EditorObject.Editor.getInputStatus().markeInputStatus.LastPointViews();
        ///
        ///   vdRayControl1.createVideo(filename, list,false); //Create video
        /// }
        /// </code></example>
        bool createVideo(string filename, vdPointViews pointViews, bool testVideo);

        /// <summary>
        /// Opens a video and returns an instance of IVdVideo object.
        /// You can use this object to control your playback. (play,pause,resume,stop,single step).  
        /// </summary>
        VdVideo OpenVideo(string videoFileName);
    }
}
