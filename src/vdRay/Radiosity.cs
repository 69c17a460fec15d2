/*
 * Holds the radiosity settings of a render as properties that each pair a constant default with a
 * backing field, and turns them into a text block for a scene file. Named quality presets are not
 * stored: the PredefinedQuality property writes a preset's values through the other properties,
 * and reads one back by comparing the current values against each preset in turn, answering Custom
 * when none matches. WriteRadiosity emits the block only while UseRadiosity is true, so settings
 * can be tuned at any time but are left out of the output until radiosity is switched on.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.ComponentModel;

namespace vdRay
{
	/// <summary>
	/// Each setting follows one pattern: a c_ constant serves both as the field initializer and as
	/// the DefaultValue attribute, so tools that honour DefaultValue, such as XmlSerializer, can
	/// treat an untouched setting as default.
	/// </summary>
	public class Radiosity {

		/// <summary>
		/// OnOff
		/// </summary>
		public enum OnOff
		{
			/// <summary>
			/// when value is on
			/// </summary>
			on =0 ,
			/// <summary>
			/// when value is off
			/// </summary>
			off =1 
		}

		/// <summary>
		/// Computed rather than stored: every read derives the preset again from the current
		/// values, so editing any one setting after choosing a preset can turn the reported value
		/// into Custom.
		/// </summary>
		[Description("")]
		[DefaultValue(RadiosityPredefined.Default)]
		public RadiosityPredefined PredefinedQuality
		{
			get {
				return GetPredefinedQuality();
			}
			set {
				SetPredefinedQuality(value);
			}
		}


		const double c_adc_bailout=0.0039;
		double m_adc_bailout=c_adc_bailout;
		[Description("")]
		[DefaultValue(c_adc_bailout)]
		public double adc_bailout
		{
			get { return m_adc_bailout; }
			set { m_adc_bailout=value; }
		}

		const OnOff c_always_sample=OnOff.on;
		/// <summary>
		/// No initializer, but an enum field starts at its zero value, OnOff.on, which equals
		/// c_always_sample, so a new instance still matches Default.
		/// </summary>
		OnOff m_always_sample;
		/// <summary>
		/// always_sample
		/// </summary>
		[Description("")]
		[DefaultValue(c_always_sample)]
		public OnOff always_sample
		{
			get { return m_always_sample; }
			set { m_always_sample=value; }
		}

		const double c_brightness=1.0;
		double m_brightness=c_brightness;
		/// <summary>
		/// around 1 will not change the lighting level
		/// </summary>
		[Description("")]
		[DefaultValue(c_brightness)]
		public double brightness
		{
			get { return m_brightness; }
			set { m_brightness=value; }
		}


		const int c_count=35;
		int m_count=c_count;
		/// <summary>
		/// 35 good for sket scenes  and 200 and up for real scenes, 1600 quite high
		/// </summary>
		[Description("")]
		[DefaultValue(c_count)]
		public int count
		{
			get { return m_count; }
			// Only an upper cap: 5000 is stored as 1600, while zero or negative values pass
			// through unchanged.
			set { m_count=System.Math.Min(1600,value);}
		}

		const double c_error_bound=1.8;
		double m_error_bound=c_error_bound;
		/// <summary>
		/// errount_bount Default 1.8 and 0.3 for high quality sample.
		/// </summary>
		[Description("")]
		[DefaultValue(c_error_bound)]
		public double error_bound
		{
			get { return m_error_bound; }
			set { m_error_bound=value; }
		}


		const double c_gray_threshold=0.0;
		/// <summary>
		/// Left at the double default 0.0, which equals c_gray_threshold, so a new instance still
		/// matches Default.
		/// </summary>
		double m_gray_threshold;
		/// <summary>
		/// gray_threshold
		/// </summary>
		[Description("")]
		[DefaultValue(c_gray_threshold)]
		public double gray_threshold
		{
			get { return m_gray_threshold; }
			set { m_gray_threshold=value;}
		}

		const double c_low_error_factor=0.50;
		double m_low_error_factor=c_low_error_factor;
		/// <summary>
		/// low_error_factor
		/// </summary>
		[Description("")]
		[DefaultValue(c_low_error_factor)]
		public double low_error_factor
		{
			get { return m_low_error_factor;}
			// Clamped into the range 0.001 to 1: 1.5 becomes 1, and 0 or -2 becomes 0.001; the
			// preset values from 0.5 to 0.9 pass unchanged, so the exact comparisons in
			// GetPredefinedQuality still match after a preset is applied.
			set { m_low_error_factor=System.Math.Max(0.001,System.Math.Min(1,value));}
		}


		/// <summary>
		/// Written as -1 by default; no preset except Default touches it, so applying any other
		/// preset keeps whatever value it held before.
		/// </summary>
		const double c_max_sample=-1.0;
		double m_max_sample=c_max_sample;
		/// <summary>
		/// max_sample
		/// </summary>
		[Description("")]
		[DefaultValue(c_max_sample)]
		public double max_sample
		{
			get { return m_max_sample; }
			set { m_max_sample=value;}
		}


		const double c_minimum_reuse=0.015;
		double m_minimum_reuse=c_minimum_reuse;
		/// <summary>
		/// minimum_reuse
		/// </summary>
		[Description("")]
		[DefaultValue(c_minimum_reuse)]
		public double minimum_reuse
		{
			get { return m_minimum_reuse;}
			set {m_minimum_reuse=value; }
		}

		const int c_nearest_count=5;
		int m_nearest_count=c_nearest_count;
		/// <summary>
		/// nearest_count
		/// </summary>
		[Description("")]
		[DefaultValue(c_nearest_count)]
		public int nearest_count
		{
			get { return m_nearest_count; }
			// Capped at 20 from above only; zero or negative counts are stored as given.
			set  { m_nearest_count=System.Math.Min(20,value);}
		}

		const OnOff c_normal=OnOff.off;
		OnOff m_normal=c_normal;
		/// <summary>
		/// normal
		/// </summary>
		[Description("")]
		[DefaultValue(c_normal)]
		public OnOff normal
		{
			get { return m_normal; }
			set { m_normal=value;}
		}

		const double c_pretrace_start=0.08;
		double m_pretrace_start=c_pretrace_start;
		/// <summary>
		/// pretrace_start
		/// </summary>
		[Description("")]
		[DefaultValue(c_pretrace_start)]
		public double pretrace_start
		{
			get { return m_pretrace_start; }
			set { m_pretrace_start=value;}
		}

		/// <summary>
		/// The default 0.04 differs from every preset's value (0.02, 0.01 or 0.004), which is one
		/// of the reasons a fresh instance never matches a named preset.
		/// </summary>
		const double c_pretrace_end=0.040;
		double m_pretrace_end=c_pretrace_end;
		/// <summary>
		/// pretrace_end
		/// </summary>
		[Description("")]
		[DefaultValue(c_pretrace_end)]
		public double pretrace_end
		{
			get { return m_pretrace_end; }
			set { m_pretrace_end=value;}
		}


		const int c_recursion_limit=3;
		int m_recursion_limit=c_recursion_limit;
		/// <summary>
		/// recursion_limit 
		/// </summary>
		[Description("")]
		[DefaultValue(c_recursion_limit)]
		public int recursion_limit
		{
			get { return m_recursion_limit; }
			// Clamped into the range 1 to 20: 0 becomes 1 and 25 becomes 20, so a limit below one
			// can never be stored.
			set { m_recursion_limit=System.Math.Max(1,System.Math.Min(20,value));}
		}

		const bool c_useRadiosity=false;
		/// <summary>
		/// Starts false, equal to c_useRadiosity; it is not part of any preset or of the Default
		/// comparison, so switching presets never turns radiosity on or off.
		/// </summary>
		bool useRadiosity;
		/// <summary>
		/// to use radiosity set this parameter to true
		/// </summary>
		[Description("")]
		[DefaultValue(c_useRadiosity)]
		public bool UseRadiosity
		{
			get { return useRadiosity;}
			set  
			{ 
				useRadiosity=value;
			}
		}

		const bool c_useAmbientLight=true;
		/// <summary>
		/// Only matters in WriteRadiosity, where false adds an ambient_light 0 line; Default resets
		/// it to true, but the other presets leave it alone.
		/// </summary>
		bool useAmbientLight=c_useAmbientLight;
		[Description("")]
		[DefaultValue(c_useAmbientLight)]
		public bool UseAmbientLight
		{
			get { return useAmbientLight; }
			set { useAmbientLight = value; }
		}

		/// <summary>
		/// Tests the presets in a fixed order with exact double equality and returns the first
		/// whose eleven values all match. always_sample, normal, max_sample and UseAmbientLight are
		/// not part of these tests, so a preset is still reported when they differ. Example: the
		/// Normal values with recursion_limit 2 fail the Normal test and match TwoBounce next.
		/// </summary>
		RadiosityPredefined GetPredefinedQuality()
		{
			if (pretrace_start==0.08 && pretrace_end==0.02 && 
				count==10 && nearest_count==1 && 
				error_bound==0.3 && recursion_limit==1 && 
				low_error_factor==0.8 && gray_threshold==0 &&
				minimum_reuse==0.015 && brightness==1 && 
				adc_bailout==0.005)
			{
				return RadiosityPredefined.Debug;
			}
			else if (pretrace_start==0.08 && pretrace_end==0.02 && 
				count==80 && nearest_count==5 && 
				error_bound==0.4 && recursion_limit==1 && 
				low_error_factor==0.9 && gray_threshold==0 &&
				minimum_reuse==0.025 && brightness==1 && 
				adc_bailout==0.005)
			{
				return RadiosityPredefined.Fast;
			}
			else if (pretrace_start==0.08 && pretrace_end==0.01 && 
				count==200 && nearest_count==7 && 
				error_bound==0.3 && recursion_limit==1 && 
				low_error_factor==0.75 && gray_threshold==0 &&
				minimum_reuse==0.017 && brightness==1 && 
				adc_bailout==0.005)
			{
				return RadiosityPredefined.Normal;
			}
			else if (pretrace_start==0.08 && pretrace_end==0.01 && 
				count==200 && nearest_count==7 && 
				error_bound==0.3 && recursion_limit==2 && 
				low_error_factor==0.75 && gray_threshold==0 &&
				minimum_reuse==0.017 && brightness==1 && 
				adc_bailout==0.005)
			{
				return RadiosityPredefined.TwoBounce;
			}
			else if (pretrace_start==0.08 && pretrace_end==0.004 && 
				count==800 && nearest_count==9 && 
				error_bound==0.2 && recursion_limit==1 && 
				low_error_factor==0.7 && gray_threshold==0 &&
				minimum_reuse==0.010 && brightness==1 && 
				adc_bailout==0.005)
			{
				return RadiosityPredefined.Final;
			}
			else if (pretrace_start==0.08 && pretrace_end==0.01 && 
				count==80 && nearest_count==4 && 
				error_bound==0.6 && recursion_limit==1 && 
				low_error_factor==0.8 && gray_threshold==0 &&
				minimum_reuse==0.015 && brightness==1 && 
				adc_bailout==0.005)
			{
				return RadiosityPredefined.OutdoorLQ;
			}
			else if (pretrace_start==0.08 && pretrace_end==0.004 && 
				count==500 && nearest_count==7 && 
				error_bound==0.1 && recursion_limit==1 && 
				low_error_factor==0.5 && gray_threshold==0 &&
				minimum_reuse==0.015 && brightness==1 && 
				adc_bailout==0.005)
			{
				return RadiosityPredefined.OutdoorHQ;
			}
			else if (pretrace_start==0.08 && pretrace_end==0.01 && 
				count==50 && nearest_count==4 && 
				error_bound==0.8 && recursion_limit==1 && 
				low_error_factor==0.9 && gray_threshold==0 &&
				minimum_reuse==0.015 && brightness==1 && 
				adc_bailout==0.005)
			{
				return RadiosityPredefined.OutdoorLight;
			}
			else if (pretrace_start==0.08 && pretrace_end==0.01 && 
				count==80 && nearest_count==5 && 
				error_bound==0.7 && recursion_limit==2 && 
				low_error_factor==0.8 && gray_threshold==0 &&
				minimum_reuse==0.015 && brightness==1 && 
				adc_bailout==0.005)
			{
				return RadiosityPredefined.IndoorLQ;
			}
			else if (pretrace_start==0.08 && pretrace_end==0.004 && 
				count==400 && nearest_count==8 && 
				error_bound==0.15 && recursion_limit==3 && 
				low_error_factor==0.5 && gray_threshold==0 &&
				minimum_reuse==0.015 && brightness==1 && 
				adc_bailout==0.005)
			{
				return RadiosityPredefined.IndoorHQ;
			}
			else if (this.m_adc_bailout==c_adc_bailout && 
				this.m_always_sample==c_always_sample && 
				this.m_brightness==c_brightness && 
				this.m_count==c_count && 
				this.m_error_bound==c_error_bound && 
				this.m_gray_threshold==c_gray_threshold && 
				this.m_low_error_factor==c_low_error_factor && 
				this.m_max_sample==c_max_sample && 
				this.m_minimum_reuse==c_minimum_reuse && 
				this.m_nearest_count==c_nearest_count && 
				this.m_normal==c_normal && 
				this.m_pretrace_start==c_pretrace_start && 
				this.m_pretrace_end==c_pretrace_end && 
				this.m_recursion_limit==c_recursion_limit && 
				this.useAmbientLight==c_useAmbientLight)
			{
				return RadiosityPredefined.Default;
			}
			// Any other combination lands here, such as a preset with one setting edited
			// afterwards.
			return RadiosityPredefined.Custom;
		}

		/// <summary>
		/// Preset cases assign through the public properties, so their clamps run, and they set the
		/// same eleven values that GetPredefinedQuality tests; a value here and its test above must
		/// change together, or the preset will read back as Custom. Custom has no case and leaves
		/// every setting as it is.
		/// </summary>
		internal void SetPredefinedQuality(RadiosityPredefined quality)
		{
			switch (quality)
			{
				case RadiosityPredefined.Debug:

					// pretrace_start is 0.08 in every preset, the same value as its default.
					this.pretrace_start=c_pretrace_start;
					this.pretrace_end=0.02;
					this.count=10;
					this.nearest_count=1;
					this.error_bound=0.30;
					this.recursion_limit=1;
					this.low_error_factor=0.8;
					this.gray_threshold=0;
					this.minimum_reuse=0.015;
					this.brightness=1;
					this.adc_bailout=0.005;
					break;
				case RadiosityPredefined.Fast:
					this.pretrace_start=c_pretrace_start;
					this.pretrace_end=0.02;
					this.count=80;
					this.nearest_count=5;
					this.error_bound=0.4;
					this.recursion_limit=1;
					this.low_error_factor=0.9;
					this.gray_threshold=0;
					this.minimum_reuse=0.025;
					this.brightness=1;
					this.adc_bailout=0.005;
					break;
				case RadiosityPredefined.Final:
					this.pretrace_start=c_pretrace_start;
					this.pretrace_end=0.004;
					this.count=800;
					this.nearest_count=9;
					this.error_bound=0.20;
					this.recursion_limit=1;
					this.low_error_factor=0.7;
					this.gray_threshold=0;
					this.minimum_reuse=0.01;
					this.brightness=1;
					this.adc_bailout=0.005;
					break;
				case RadiosityPredefined.IndoorHQ:
					this.pretrace_start=c_pretrace_start;
					this.pretrace_end=0.004;
					this.count=400;
					this.nearest_count=8;
					this.error_bound=0.15;
					this.recursion_limit=3;
					this.low_error_factor=0.5;
					this.gray_threshold=0;
					this.minimum_reuse=0.015;
					this.brightness=1;
					this.adc_bailout=0.005;
					break;
				case RadiosityPredefined.IndoorLQ:
					this.pretrace_start=c_pretrace_start;
					this.pretrace_end=0.01;
					this.count=80;
					this.nearest_count=5;
					this.error_bound=0.7;
					this.recursion_limit=2;
					this.low_error_factor=0.8;
					this.gray_threshold=0;
					this.minimum_reuse=0.015;
					this.brightness=1;
					this.adc_bailout=0.005;
					break;
				case RadiosityPredefined.Normal:
					this.pretrace_start=c_pretrace_start;
					this.pretrace_end=0.01;
					this.count=200;
					this.nearest_count=7;
					this.error_bound=0.3;
					this.recursion_limit=1;
					this.low_error_factor=0.75;
					this.gray_threshold=0;
					this.minimum_reuse=0.017;
					this.brightness=1;
					this.adc_bailout=0.005;
					break;
				case RadiosityPredefined.OutdoorHQ:
					this.pretrace_start=c_pretrace_start;
					this.pretrace_end=0.004;
					this.count=500;
					this.nearest_count=7;
					this.error_bound=0.1;
					this.recursion_limit=1;
					this.low_error_factor=0.5;
					this.gray_threshold=0;
					this.minimum_reuse=0.015;
					this.brightness=1;
					this.adc_bailout=0.005;
					break;
				case RadiosityPredefined.OutdoorLight:
					this.pretrace_start=c_pretrace_start;
					this.pretrace_end=0.01;
					this.count=50;
					this.nearest_count=4;
					this.error_bound=0.8;
					this.recursion_limit=1;
					this.low_error_factor=0.9;
					this.gray_threshold=0;
					this.minimum_reuse=0.015;
					this.brightness=1;
					this.adc_bailout=0.005;
					break;
				case RadiosityPredefined.OutdoorLQ:
					this.pretrace_start=c_pretrace_start;
					this.pretrace_end=0.01;
					this.count=80;
					this.nearest_count=4;
					this.error_bound=0.6;
					this.recursion_limit=1;
					this.low_error_factor=0.8;
					this.gray_threshold=0;
					this.minimum_reuse=0.015;
					this.brightness=1;
					this.adc_bailout=0.005;
					break;

				case RadiosityPredefined.TwoBounce:
					this.pretrace_start=c_pretrace_start;
					this.pretrace_end=0.01;
					this.count=200;
					this.nearest_count=7;
					this.error_bound=0.3;
					this.recursion_limit=2;
					this.low_error_factor=0.75;
					this.gray_threshold=0;
					this.minimum_reuse=0.017;
					this.brightness=1;
					this.adc_bailout=0.005;
					break;

				// Writes the backing fields directly, bypassing the setters, and also resets
				// always_sample, normal, max_sample and UseAmbientLight, which the other presets
				// never touch; UseRadiosity is not reset.
				case RadiosityPredefined.Default:
					this.m_adc_bailout=c_adc_bailout;
					this.m_always_sample=c_always_sample;
					this.m_brightness=c_brightness;
					this.m_count=c_count;
					this.m_error_bound=c_error_bound;
					this.m_gray_threshold=c_gray_threshold;
					this.m_low_error_factor=c_low_error_factor;
					this.m_max_sample=c_max_sample;
					this.m_minimum_reuse=c_minimum_reuse;
					this.m_nearest_count=c_nearest_count;
					this.m_normal=c_normal;
					this.m_pretrace_start=c_pretrace_start;
					this.m_pretrace_end=c_pretrace_end;
					this.m_recursion_limit=c_recursion_limit;
					this.useAmbientLight=c_useAmbientLight;

					break;
			}

		}

		/// <summary>
		/// Returns false without writing when the stream is null or radiosity is off, so callers
		/// can tell whether a block was emitted. Numbers use the G format with the culture held by
		/// vdRayComponent.Culture rather than the current thread culture.
		/// </summary>
		internal bool WriteRadiosity(StreamWriter stream)
		{
			if (null==stream || !useRadiosity)
			{
				return false;
			}
			// Each setting becomes an indented name and value line inside braces; for a new
			// instance with radiosity on, the first lines read adc_bailout 0.0039, always_sample
			// on, brightness 1.
			stream.Write("    radiosity\n");
			stream.Write("    {\n"); 
			stream.Write("      adc_bailout "+this.m_adc_bailout.ToString("G",vdRay.vdRayComponent.Culture)+"\n"); 
			stream.Write("      always_sample "+this.m_always_sample.ToString()+"\n"); 
			stream.Write("      brightness "+this.m_brightness.ToString("G", vdRay.vdRayComponent.Culture)+"\n"); 
			stream.Write("      count "+this.m_count.ToString("G", vdRay.vdRayComponent.Culture)+"\n"); 
			stream.Write("      error_bound "+this.m_error_bound.ToString("G", vdRay.vdRayComponent.Culture)+"\n"); 
			stream.Write("      gray_threshold "+this.m_gray_threshold.ToString("G", vdRay.vdRayComponent.Culture)+"\n"); 
			stream.Write("      low_error_factor "+this.m_low_error_factor.ToString("G", vdRay.vdRayComponent.Culture)+"\n"); 
			stream.Write("      max_sample "+this.m_max_sample.ToString("G", vdRay.vdRayComponent.Culture)+"\n"); 
			stream.Write("      minimum_reuse "+this.m_minimum_reuse.ToString("G", vdRay.vdRayComponent.Culture)+"\n"); 
			stream.Write("      nearest_count "+this.m_nearest_count.ToString("G", vdRay.vdRayComponent.Culture)+"\n"); 
			stream.Write("      normal "+this.m_normal.ToString()+"\n"); 
			stream.Write("      pretrace_start "+this.m_pretrace_start.ToString("G", vdRay.vdRayComponent.Culture)+"\n"); 
			stream.Write("      pretrace_end "+this.m_pretrace_end.ToString("G", vdRay.vdRayComponent.Culture)+"\n"); 
			stream.Write("      recursion_limit "+this.m_recursion_limit.ToString("G", vdRay.vdRayComponent.Culture)+"\n"); 
			stream.Write("    }\n"); 
			// Written after the closing brace, outside the radiosity block, and only when
			// UseAmbientLight is false.
			if (!UseAmbientLight)
			{
				stream.Write("    ambient_light 0\n");
			}
			return true;

		}

		/// <returns>quality</returns>
		public override string ToString()
		{
			// Shows the derived preset name, for example Normal, or Custom when the settings match
			// no preset.
			return this.PredefinedQuality.ToString();
		}

		/// <summary>
		/// Custom is only ever returned by GetPredefinedQuality; passing it to SetPredefinedQuality
		/// does nothing. The members have no explicit values, so Debug is 0 and Default is 11.
		/// </summary>
		public enum RadiosityPredefined
		{
			Debug,
			Fast,
			Normal,
			TwoBounce,
			Final,
			OutdoorLQ,
			OutdoorHQ,
			OutdoorLight,
			IndoorLQ,
			IndoorHQ,
			Custom,
			Default
		}

	}
}
