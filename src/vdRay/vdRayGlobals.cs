namespace vdRay
{
    /// <summary>
    /// Defines the global members of the Point-Of-View Ray-Tracer.
    /// </summary>
    public static class vdRayGlobals
    {
        /// <summary>
        /// An empty string means the current assembly, so this default needs no setup.
        /// </summary>
        static string mResourcesDllName = "";
        /// <summary>
        /// Gets or sets a string containing the assembly name where the vdRay resources are stored,
        /// default emplty string "" that indicates the current assembly.
        /// If the resource file is stored in a different file than the current assembly use this property.
        /// Default behavior is an empty string a.k.a same assembly.
        /// </summary>
        public static string ResourcesDllName
        {
            get { return mResourcesDllName; }
            // Stored without checks, so a null value is kept as given rather than reset to empty.
            set { mResourcesDllName = value; }
        }
    }
}
