using VectorDraw.Geometry;
using System.Runtime.InteropServices;
namespace vdRay
{
    /// <summary>
    /// Paired Classes that hold camera position and orientation. Allows building frame coherent camera paths
    /// </summary>
    [ComVisible(true)]
    [Guid("B4060C7D-EAD8-46D8-82E7-F06F93F295D6")]
    public interface IvdPointView
    {
        /// <summary>
        /// The camera position
        /// </summary>
        gPoint CameraPosition
        {
            get;
            set;
        }

        /// <summary>
        ///Direction of camera. (normalized)
        /// </summary>
        Vector TargetDirection
        {
            // The summary says this direction is normalized, but an interface cannot enforce that,
            // so callers should set a unit-length vector.
            get;
            set;
        }

        /// <summary>
        /// 2D vector twist angle
        /// </summary>
        double TwistAngle
        {
            get;
            set;
        }
    }
}
