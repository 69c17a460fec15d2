using System;
using System.Drawing;
using System.IO;
using VectorDraw.Geometry;

namespace vdRay
{
	/// <summary>
	/// Encapsulates the material member function of Point-Of-View Ray-Tracer.
	/// </summary>
	class Material
	{
		/// <summary>
		/// m_type is set only by the constructors and SetTypeAndMembers. The property setters
		/// change the values but never recompute Type.
		/// </summary>
		private MaterialType m_type;
		private double[] m_color = new double[3];
		/// <summary>
		/// A value of 1 means opaque. GetPigment and Write emit 1 - m_transparency as the filter
		/// value, and classification treats any value below 1 as transparent.
		/// </summary>
		private double m_transparency;
		private double m_transmit;
		private double m_ambient;
		private double m_diffuse;
		private double m_specular;
		private double m_roughness;
		private double m_reflection;
		/// <summary>
		/// This is written out as ior. Classification treats any value above 1 as refracting.
		/// </summary>
		private double m_refraction;
		private bool m_isTextured;
		private double m_Metallic;
		private string m_imageFilename = "";
		private bool m_isImageRepeated;
		public MaterialType Type
		{
			get
			{
				return m_type;
			}
		}
		public string TypeName
		{
			get
			{
				// m_types is indexed by the numeric value of m_type, so its order must match the
				// order of MaterialType.
				return m_types[(int) m_type];
			}
		}
		public double Red
		{
			get
			{
				return m_color[0];
			}
			set
			{
				m_color[0] = value;
			}
		}
		public double Green
		{
			get
			{
				return m_color[1];
			}
			set
			{
				m_color[1] = value;
			}
		}
		public double Blue
		{
			get
			{
				return m_color[2];
			}
			set
			{
				m_color[2] = value;
			}
		}
		public double Transparency
		{
			get
			{
				return m_transparency;
			}
			set
			{
				m_transparency = value;
			}
		}
		public double Transmit
		{
			get
			{
				return m_transmit;
			}
			set
			{
				m_transmit = value;
			}
		}
		public double Ambient
		{
			get
			{
				return m_ambient;
			}
			set
			{
				m_ambient = value;
			}
		}
		public double Diffuse
		{
			get
			{
				return m_diffuse;
			}
			set
			{
				m_diffuse = value;
			}
		}
		public double Specular
		{
			get
			{
				return m_specular;
			}
			set
			{
				m_specular = value;
			}
		}
		public double Roughness
		{
			get
			{
				return m_roughness;
			}
			set
			{
				m_roughness = value;
			}
		}
		public double Reflection
		{
			get
			{
				return m_reflection;
			}
			set
			{
				m_reflection = value;
			}
		}
		public bool IsTextured
		{
			get
			{
				return m_isTextured;
			}
			set
			{
				m_isTextured = value;
			}
		}
		public double Metallic
		{
			get
			{
				return m_Metallic;
			}
			set
			{
				m_Metallic = value;
			}
		}
		public bool IsImageRepeated
		{
			get
			{
				return m_isImageRepeated;
			}
			set
			{
				m_isImageRepeated = value;
			}
		}
		public string ImageFilename
		{
			get
			{
				return m_imageFilename;
			}
			set
			{
				m_imageFilename = value;
			}
		}
        /// <summary>
        /// Initializes a new instance of the Material class.
        /// </summary>
		public Material()
		{
			// These defaults (ambient 1, specular 0, reflection 0, transparency 1, refraction 1)
			// classify as Matte.
			m_type = this.GetTypeAndSetMembers(Color.White, 1, 1, 1, 0, 0, 0, 0, 0, 1);
			m_imageFilename = "";
		}
        /// <summary>
        /// Initializes a new instance of the Material class.
        /// </summary>
        /// <param name="color">The (begin) color of the Material.</param>
		public Material(Color color)
		{
			m_type = this.GetTypeAndSetMembers(color, 1, 1, 1, 0, 0, 0, 0, 0, 1);
			m_imageFilename = "";
		}
        /// <summary>
        /// Initializes a new instance of the Material class.
        /// </summary>
        /// <param name="color">The (begin) color of the Material.</param>
        /// <param name="ambient">The ambient value of the Material (0 to 1).</param>
        /// <param name="diffuse">The diffuse value of the Material (0 to 1).</param>
		public Material(Color color, double ambient, double diffuse)
		{
			// With ambient below 1 and no specular this classifies as Lambert. Ambient exactly 1
			// gives Matte instead.
			m_type = this.GetTypeAndSetMembers(color, 1, 1, ambient, diffuse, 0, 0, 0, 0, 1);
			m_imageFilename = "";
		}
        /// <summary>
        /// Initializes a new instance of the Material class.
        /// </summary>
        /// <param name="color">The (begin) color of the Material.</param>
        /// <param name="ambient">The ambient value of the Material (0 to 1).</param>
        /// <param name="diffuse">The diffuse value of the Material (0 to 1).</param>
        /// <param name="specular">The specular value of the Material (0 to 1).</param>
        /// <param name="roughness">The roughness parameter that controls the size of the specular highlight for non-reflective objects.</param>
		public Material(Color color, double ambient, double diffuse, double specular, double roughness)
		{
			m_type = this.GetTypeAndSetMembers(color, 1, 1, ambient, diffuse, specular, roughness, 0, 0, 1);
			m_imageFilename = "";
		}
        /// <summary>
        /// Initializes a new instance of the Material class.
        /// </summary>
        /// <param name="color">The (begin) color of the Material.</param>
        /// <param name="ambient">The ambient value of the Material (0 to 1).</param>
        /// <param name="diffuse">The diffuse value of the Material (0 to 1).</param>
        /// <param name="specular">The specular value of the Material (0 to 1).</param>
        /// <param name="roughness">The roughness parameter that controls the size of the specular highlight for non-reflective objects.</param>
        /// <param name="Metallic">The specular highlight size for reflective objects.</param>
        /// <param name="reflection">The reflection coefficient.</param>
		public Material(Color color, double ambient, double diffuse, double specular, double roughness, double Metallic, double reflection)
		{
			m_type = this.GetTypeAndSetMembers(color, 1, 1, ambient, diffuse, specular, roughness, Metallic, reflection, 1);
			m_imageFilename = "";
		}
        /// <summary>
        /// Initializes a new instance of the Material class.
        /// </summary>
        /// <param name="color">The (begin) color of the Material.</param>
        /// <param name="ambient">The ambient value of the Material (0 to 1).</param>
        /// <param name="diffuse">The diffuse value of the Material (0 to 1).</param>
        /// <param name="specular">The specular value of the Material (0 to 1).</param>
        /// <param name="roughness">The roughness parameter that controls the size of the specular highlight for non-reflective objects.</param>
        /// <param name="Metallic">The specular highlight size for reflective objects.</param>
        /// <param name="reflection">The reflection coefficient.</param>
        /// <param name="refraction">The refraction coefficient.</param>
		public Material(Color color, double ambient, double diffuse, double specular, double roughness, double Metallic, double reflection, double refraction)
		{
			m_type = this.GetTypeAndSetMembers(color, 1, 1, ambient, diffuse, specular, roughness, Metallic, reflection, refraction);
			m_imageFilename = "";
		}
        /// <summary>
        /// Initializes a new instance of the Material class.
        /// </summary>
        /// <param name="transparency">The transparency coefficient (0 to 1).</param>
        /// <param name="transmit">The transmit coefficient (0 to 1).</param>
        /// <param name="ambient">The ambient value of the Material (0 to 1).</param>
        /// <param name="diffuse">The diffuse value of the Material (0 to 1).</param>
        /// <param name="specular">The specular value of the Material (0 to 1).</param>
        /// <param name="roughness">The roughness parameter that controls the size of the specular 
        /// highlight for non-reflective objects.</param>
        /// <param name="Metallic">The specular highlight size for reflective objects.</param>
        /// <param name="reflection">The reflection coefficient.</param>
        /// <param name="refraction">The refraction coefficient.</param>
        /// <param name="imageFilename">The filename image.</param>
        public Material(Color color, double transparency, double transmit, double ambient, double diffuse, double specular, double roughness, double Metallic, double reflection, double refraction, bool isImageRepeated, string imageFilename)
		{
			m_type = this.GetTypeAndSetMembers(color, transparency, transmit, ambient, diffuse, specular, roughness, Metallic, reflection, refraction);
			// The texture flag follows the filename: a null or empty name means untextured.
			if ((imageFilename != null) && (imageFilename != ""))
				m_isTextured = true;
			else
				m_isTextured = false;
			m_isImageRepeated = isImageRepeated;
			m_imageFilename = imageFilename;
			// Write compares the name against the empty string, so null is stored as "".
			if (m_imageFilename == null)
			{
				m_imageFilename = "";
			}
		}
        /// <summary>
        /// Gets the Povray pigment information From material.
        /// </summary>
        /// <returns>The Povray pigment string.</returns>
        public string GetPigment()
		{
			// Example: transparency 0.1 gives a filter of 0.9, and transparency 1 gives 0. Every
			// number is formatted with vdRayComponent.Culture rather than the thread's culture.
			string pigment = "pigment { color rgbft <" + m_color[0].ToString("G", vdRayComponent.Culture) + ", " + m_color[1].ToString("G", vdRayComponent.Culture) + ", " + m_color[2].ToString("G", vdRayComponent.Culture) + ", " + (1 - m_transparency).ToString("G", vdRayComponent.Culture) + "> }\n";
			return pigment;
		}
        /// <summary>
        /// Gets the Povray finish information from material.
        /// </summary>
        /// <returns>The Povray finish string.</returns>
        public string GetFinish()
		{
			// Metallic is written twice, once in the finish itself and once inside the reflection
			// block.
			return "finish { ambient " + m_ambient.ToString("G", vdRayComponent.Culture) + " diffuse " + m_diffuse.ToString("G", vdRayComponent.Culture) + " specular " + m_specular.ToString("G", vdRayComponent.Culture) + " roughness " + m_roughness.ToString("G", vdRayComponent.Culture) + " metallic " + m_Metallic.ToString("G", vdRayComponent.Culture) + " reflection { " + m_reflection.ToString("G", vdRayComponent.Culture) + " metallic " + m_Metallic.ToString("G", vdRayComponent.Culture) + " } ior " + m_refraction.ToString("G", vdRayComponent.Culture) + " }\n";
		}
        /// <summary>
        /// Writes the Material information to a Povray include file.
        /// </summary>
        /// <param name="file">The Povray include file stream to write.</param>
        /// <returns>Return true if the file parameter is not null, otherwise return false.</returns>
        public bool Write(StreamWriter file)
		{
			// Returns false only for a null writer, and nothing is written in that case.
			if (file != null)
			{
				// The branch depends on the filename, not on IsTextured. The finish is nested
				// inside the texture block here, but written beside the pigment otherwise.
				if (m_imageFilename != "")
				{
					file.Write("    texture\n");
					file.Write("    {\n");
					file.Write("      uv_mapping pigment\n");
					file.Write("      {\n");
					file.Write("        image_map\n");
					file.Write("        {\n");
					file.Write("          tiff \"" + m_imageFilename + "\"\n");
					// Leaving out once lets the image tile across the uv range. With once it is
					// drawn a single time.
					if (!this.IsImageRepeated)
					{
						file.Write("          once\n");
					}
					file.Write("          map_type 0\n");
					file.Write("          interpolate 4\n");
					// The same 1 - transparency filter as in GetPigment. Example: 0.1 gives 0.9.
					file.Write("          filter all " + (1 - m_transparency).ToString("G", vdRayComponent.Culture) + "\n");
					file.Write("        }\n");
					file.Write("      }\n");
					file.Write("\n");
					file.Write("      " + this.GetFinish());
					file.Write("    }\n");
				}
				else
				{
					file.Write("    " + this.GetPigment());
					file.Write("    " + this.GetFinish());
				}
				return true;
			}
			return false;
		}
		/// <summary>
		/// Ordered like MaterialType, because TypeName indexes this array by the enum value.
		/// </summary>
		static string[] m_types = {"Matte", "Lambert", "Plastic", "Metal", "Glass", "Water", "Diamond", "Mirror"};
		/// <summary>
		/// Stores every value and returns the type they classify as, but does not assign m_type;
		/// callers assign the result. The checks run in this order: transparent and refracting,
		/// then reflecting, then full ambient, then specular, and otherwise Lambert.
		/// </summary>
		public MaterialType GetTypeAndSetMembers(Color color, double transparency, double transmit, double ambient, double diffuse, double specular, double roughness, double Metallic, double reflection, double refraction)
		{
			m_color[0] = vdRayComponent.Double(color.R);
			m_color[1] = vdRayComponent.Double(color.G);
			m_color[2] = vdRayComponent.Double(color.B);
			m_transparency = transparency;
			m_transmit = transmit;
			m_ambient = ambient;
			m_diffuse = diffuse;
			m_specular = specular;
			m_roughness = roughness;
			m_reflection = reflection;
			m_refraction = refraction;
			m_Metallic = Metallic;
			// This is an exact comparison, so ambient 0.999 is not full ambient.
			bool isFullAmbient = (m_ambient == 1);
			bool isTransp = (m_transparency < 1);
			bool isSpec = (m_specular > 0);
			bool isRefl = (m_reflection > 0);
			bool isRefract = (m_refraction > 1);
			// The refraction bands are (1, 1.33] water, (1.33, 1.5] glass and 1.5 or above
			// diamond. 1.5 itself is glass because the glass test runs first. Together the bands
			// cover every value above 1.
			bool isRefractWater = (m_refraction > 1) && (m_refraction <= 1.33);
			bool isRefractGlass = (m_refraction > 1.33) && (m_refraction <= 1.5);
			bool isRefractDiamond = (m_refraction >= 1.5);
			// A transparent material with refraction of 1 or less skips this block. It is then
			// classified by reflection, ambient and specular, like an opaque one.
			if (isTransp && isRefract)
			{
				if (isRefractWater)
				{
					return MaterialType.Water;
				}
				else if (isRefractGlass)
				{
					return MaterialType.Glass;
				}
				else if (isRefractDiamond)
				{
					return MaterialType.Diamond;
				}
			}
			else if (isRefl)
			{
				// Any reflection with a non-zero Metallic gives Metal. Zero Metallic gives Mirror.
				if (Metallic != 0.0)
					return MaterialType.Metal;
				return MaterialType.Mirror;			
			}
			else if (isFullAmbient)
			{
				if (isSpec)
				{
					return MaterialType.Plastic;
				}
				return MaterialType.Matte;
			}
			else if (isSpec)
			{
				return MaterialType.Plastic;
			}
			return MaterialType.Lambert;
		}
		/// <summary>
		/// Types at or above Max are ignored and leave the material unchanged. Transmit,
		/// IsTextured, IsImageRepeated and ImageFilename are never touched here. Each preset
		/// classifies back to its own type under GetTypeAndSetMembers.
		/// </summary>
		public void SetTypeAndMembers(MaterialType type)
		{
			if (type < MaterialType.Max)
			{
				m_type = type;
				switch (type)
				{
					case MaterialType.Matte:
					{
						m_color[0] = vdRayComponent.Double(System.Drawing.Color.White.R);
						m_color[1] = vdRayComponent.Double(System.Drawing.Color.White.G);
						m_color[2] = vdRayComponent.Double(System.Drawing.Color.White.B);
						m_transparency = 1;
						m_ambient = 1;
						m_diffuse = 0;
						m_specular = 0;
						m_roughness = 0;
						m_reflection = 0;
						m_refraction = 1;
						m_Metallic = 0;
						break;
					}
					case MaterialType.Lambert:
					{
						m_color[0] = vdRayComponent.Double(System.Drawing.Color.White.R);
						m_color[1] = vdRayComponent.Double(System.Drawing.Color.White.G);
						m_color[2] = vdRayComponent.Double(System.Drawing.Color.White.B);
						m_transparency = 1;
						m_ambient = 0.20;
						m_diffuse = 1;
						m_specular = 0;
						m_roughness = 0;
						m_reflection = 0;
						m_refraction = 1;
						m_Metallic = 0;
						break;
					}
					case MaterialType.Plastic:
					{
						m_color[0] = vdRayComponent.Double(System.Drawing.Color.White.R);
						m_color[1] = vdRayComponent.Double(System.Drawing.Color.White.G);
						m_color[2] = vdRayComponent.Double(System.Drawing.Color.White.B);
						m_transparency = 1;
						m_ambient = 0.20;
						m_diffuse = 1;
						m_specular = 0.75;
						m_roughness = 0.001;
						m_reflection = 0;
						m_refraction = 1;
						m_Metallic = 0;
						break;
					}
					case MaterialType.Metal:
					{
						m_color[0] = vdRayComponent.Double(System.Drawing.Color.White.R);
						m_color[1] = vdRayComponent.Double(System.Drawing.Color.White.G);
						m_color[2] = vdRayComponent.Double(System.Drawing.Color.White.B);
						m_transparency = 1;
						m_ambient = 0.10;
						m_diffuse = 0.10;
						m_specular = 0.10;
						m_roughness = 0.001;
						m_reflection = 0.75;
						m_refraction = 1;
						m_Metallic = 1;
						break;
					}
					case MaterialType.Glass:
					{
						m_color[0] = vdRayComponent.Double(System.Drawing.Color.White.R);
						m_color[1] = vdRayComponent.Double(System.Drawing.Color.White.G);
						m_color[2] = vdRayComponent.Double(System.Drawing.Color.White.B);
						m_transparency = 0.10;
						m_ambient = 0.10;
						m_diffuse = 0.10;
						m_specular = 0.10;
						m_roughness = 0.001;
						m_reflection = 0.75;
						// 1.5 falls in the glass band, because the glass test precedes the diamond
						// test.
						m_refraction = 1.5;
						m_Metallic = 1;
						break;
					}
					case MaterialType.Water:
					{
						// Water is the only preset with a blue base color.
						m_color[0] = vdRayComponent.Double(System.Drawing.Color.Blue.R);
						m_color[1] = vdRayComponent.Double(System.Drawing.Color.Blue.G);
						m_color[2] = vdRayComponent.Double(System.Drawing.Color.Blue.B);
						m_transparency = 0.10;
						m_ambient = 0.10;
						m_diffuse = 0.10;
						m_specular = 0.10;
						m_roughness = 0.001;
						m_reflection = 0.75;
						// 1.33 is the upper edge of the water band.
						m_refraction = 1.33;
						m_Metallic = 1;
						break;
					}
					case MaterialType.Diamond:
					{
						m_color[0] = vdRayComponent.Double(System.Drawing.Color.White.R);
						m_color[1] = vdRayComponent.Double(System.Drawing.Color.White.G);
						m_color[2] = vdRayComponent.Double(System.Drawing.Color.White.B);
						m_transparency = 0.10;
						m_ambient = 0.10;
						m_diffuse = 0.10;
						m_specular = 0.10;
						m_roughness = 0.001;
						m_reflection = 0.75;
						// 2.40 lies in the diamond band.
						m_refraction = 2.40;
						m_Metallic = 1;
						break;
					}
					case MaterialType.Mirror:
					{
						// Metallic 0 is what makes this classify as Mirror rather than Metal.
						m_color[0] = vdRayComponent.Double(System.Drawing.Color.Black.R);
						m_color[1] = vdRayComponent.Double(System.Drawing.Color.Black.G);
						m_color[2] = vdRayComponent.Double(System.Drawing.Color.Black.B);
						m_transparency = 1;
						m_ambient = 0.10;
						m_diffuse = 0.10;
						m_specular = 0.10;
						m_roughness = 0.001;
						m_reflection = 0.75;
						m_refraction = 1;
						m_Metallic = 0;
						break;
					}
				}
			}
		}
	}
}
