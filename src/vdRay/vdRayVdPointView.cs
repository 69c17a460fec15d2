/*
 * Holds one camera stop of a path animation, exposed to COM through IvdPointView. A stop is a
 * camera position, a target direction and a twist angle. The two-point constructor derives the
 * direction with new Vector(camera, target) instead of taking it directly.
 */
using System;
using System.Runtime.InteropServices;
using VectorDraw.Geometry;

namespace vdRay
{
    /// <summary>
    /// Encapsulates point view member which is used for camera path animation
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IvdPointView))]
    [Guid("27EC0A6A-E387-41AB-BE7F-BDB0850BEDB2")]
    public class vdPointView : IvdPointView
    {
        double mTwistAngle;
        gPoint mcameraposition = new gPoint();
        Vector mtargetDirection = new Vector();
        /// <summary>
        /// Leaves position and direction as freshly constructed gPoint and Vector and the twist
        /// angle at 0.
        /// </summary>
        public vdPointView() { }

        public vdPointView(gPoint cameraposition, Vector targetDirection)
        {
            mcameraposition = cameraposition;
            mtargetDirection = targetDirection;
        }

        public vdPointView(gPoint cameraposition, gPoint targetPosition)
        {
            mcameraposition = cameraposition;
            // The target point itself is not kept; only the Vector built from the two points is
            // stored.
            mtargetDirection = new Vector(cameraposition, targetPosition);
        }

        public gPoint CameraPosition
        {
            get { return mcameraposition; }
            set { mcameraposition = value; }
        }

        public Vector TargetDirection
        {
            get { return mtargetDirection; }
            set { mtargetDirection = value; }
        }

        public double TwistAngle
        {
            // TwistAngle is set only through this property; no constructor takes it, so it starts
            // at 0.
            get { return mTwistAngle; }
            set { mTwistAngle = value; }
        }
    }
}
