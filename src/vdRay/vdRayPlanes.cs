/*
 * Emits a POV-Ray clipped_by block built from a list of clipping planes. Planes is the list and
 * writes one "plane { <A, B, C>, D }" line per entry. PovPlane turns a direction and a point into
 * those four coefficients, swapping y and z and negating each value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VectorDraw.Geometry;
namespace vdRay
{
    class Planes : List<PovPlane>
    {
        /// <summary>
        /// Returns true only when it wrote the block; a null stream or an empty list writes nothing
        /// and returns false.
        /// </summary>
        public bool Write(StreamWriter file)
		{
			if ((file != null) && (Count>0))
			{
				file.Write("\n");
				file.Write("    clipped_by\n");
				file.Write("    {\n");
				foreach (PovPlane plane in this)
				{
					// Numbers are formatted with "G" and vdRayComponent.Culture, so the separator
					// written does not depend on the machine's locale.
					file.Write("    plane { <" +
						plane.A.ToString("G",vdRayComponent.Culture) + ", " +
						plane.B.ToString("G",vdRayComponent.Culture) + ", " +
						plane.C.ToString("G",vdRayComponent.Culture) + ">, " +
						plane.D.ToString("G",vdRayComponent.Culture) + " }\n");
				}
				file.Write("    }\n");
				return true;
			}
			return false;
		}
    }
    class PovPlane
    {
        public double A
        {
            get
            {
                return m_a;
            }
            set
            {
                m_a = value;
            }
        }
        public double B
        {
            get
            {
                return m_b;
            }
            set
            {
                m_b = value;
            }
        }
        public double C
        {
            get
            {
                return m_c;
            }
            set
            {
                m_c = value;
            }
        }
        public double D
        {
            get
            {
                return m_d;
            }
            set
            {
                m_d = value;
            }
        }

        private double m_a;
		private double m_b;
		private double m_c;
		private double m_d;

        /// <summary>
        /// Example: direction (0,0,2) and position (1,2,3) normalize to (0,0,1), giving D = 3. The
        /// result is A = -0, B = -1 taken from z, C = -0 taken from y, and D = -3.
        /// </summary>
        public PovPlane(Vector direction, gPoint position)
		{
			Vector plane_normal = new Vector(direction);
			Vector plane_position = new Vector(position);
			plane_normal.Normalize();
			double D = plane_normal.Dot(plane_position);
			m_a =-plane_normal.x;
			m_b =-plane_normal.z;
			m_c =-plane_normal.y;
			m_d =-D; //invert the direction and use as arbitrary plane
        }
    }
}
