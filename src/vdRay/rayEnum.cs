namespace vdRay
{
   /// <summary>
   /// Materials use the gapless values 0 to 7 and Max equals their count; add a new type before Max
   /// and raise Max to match.
   /// </summary>
   internal enum MaterialType
    {
        /// <summary>
        /// Matte
        /// </summary>
        Matte=0,
        /// <summary>
        /// Lambert
        /// </summary>
        Lambert=1,
        /// <summary>
        /// Plastic
        /// </summary>
        Plastic=2,
        /// <summary>
        /// Metal
        /// </summary>
        Metal=3,
        /// <summary>
        /// Glass
        /// </summary>
        Glass=4,
        /// <summary>
        /// Water
        /// </summary>
        Water=5,
        /// <summary>
        /// Diamond
        /// </summary>
        Diamond=6,
        /// <summary>
        /// Mirror
        /// </summary>
        Mirror=7,
        /// <summary>
        /// Max index
        /// </summary>
        Max= 8
    }

   
}
