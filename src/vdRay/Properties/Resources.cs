namespace vdRay.Properties
{
    /// <summary>
    /// Anchors the assembly's resources, such as the toolbox bitmap of vdRayComponent.
    /// </summary>
    internal class Resources
    {
    }
}
