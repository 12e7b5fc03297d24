using System;
using System.Reflection;
using System.IO;

namespace GALVETIX.Audio.AudioSes
{
	/// <summary>
	/// AudioSes Manager.
	/// </summary>
	internal static class AudioSesManager
	{
		/// <summary>
		/// Is available or not.
		/// </summary>
		private static bool m_available;
		/// <summary>
		/// Assembly.
		/// </summary>
		private static Assembly m_assembly;

		/// <summary>
		/// Type of mode enum.
		/// </summary>
		private static Type m_typeMode;
		/// <summary>
		/// Type of decoder configuration class.
		/// </summary>
		private static Type m_typeDecoderConf;
		/// <summary>
		/// Type of decoder class.
		/// </summary>
		private static Type m_typeDecoder;

		/// <summary>
		/// Constructor of decoder configuration class.
		/// </summary>
		private static ConstructorInfo m_ctorDecoderConf;
		/// <summary>
		/// Constructor of decoder class.
		/// </summary>
		private static ConstructorInfo m_ctorDecoder;

		/// <summary>
		/// Decoder method Dispose.
		/// </summary>
		private static MethodInfo m_methodDecoder_Dispose;
		/// <summary>
		/// Decoder method Decode.
		/// </summary>
		private static MethodInfo m_methodDecoder_Decode;

		/// <summary>
		/// Decoder configuration property GainPercentage.
		/// </summary>
		private static PropertyInfo m_propDecoderConf_GainPercentage;


		/// <summary>
		/// Type of encoder configuration class.
		/// </summary>
		private static Type m_typeEncoderConf;
		/// <summary>
		/// Type of encoder class.
		/// </summary>
		private static Type m_typeEncoder;

		/// <summary>
		/// Constructor of encoder configuration class.
		/// </summary>
		private static ConstructorInfo m_ctorEncoderConf;
		/// <summary>
		/// Constructor of encoder class.
		/// </summary>
		private static ConstructorInfo m_ctorEncoder;

		/// <summary>
		/// Encoder method Dispose.
		/// </summary>
		private static MethodInfo m_methodEncoder_Dispose;
		/// <summary>
		/// Encoder method Encode.
		/// </summary>
		private static MethodInfo m_methodEncoder_Encode;

		/// <summary>
		/// Encoder configuration property NoiseSuppresion.
		/// </summary>
		private static PropertyInfo m_propEncoderConf_NoiseSuppresion;
		/// <summary>
		/// Encoder configuration property NoiseSuppresionGain.
		/// </summary>
		private static PropertyInfo m_propEncoderConf_NoiseSuppresionGain;
		/// <summary>
		/// Encoder configuration property ToneDetection.
		/// </summary>
		private static PropertyInfo m_propEncoderConf_ToneDetection;


		/// <summary>
		/// Is available or not.
		/// </summary>
		public static bool IsAvailable
		{
			get { return m_available; }
		}

		/// <summary>
		/// Initialize.
		/// </summary>
		public static void Initialize()
		{
			// This is cleared first, so any failure leaves the manager unavailable: a missing
			// file, a missing type, or any exception swallowed below.
			m_available = false;

			try
			{
				// The file is looked up only in the 32-bit system folder; if it is absent, nothing
				// is loaded and IsAvailable stays false.
				string assemblyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "AudioSes32.dll");

				if (File.Exists(assemblyPath))
				{
					m_assembly = Assembly.LoadFile(Path.GetFullPath(assemblyPath));

					m_typeMode = findType(m_assembly, "Wma9Clr.Wma9Mode");
					m_typeDecoderConf = findType(m_assembly, "Wma9Clr.Wma9DecoderConf");
					m_typeDecoder = findType(m_assembly, "Wma9Clr.Wma9Decoder");

					m_ctorDecoderConf = m_typeDecoderConf.GetConstructor(new Type[] { m_typeMode });
					m_ctorDecoder = m_typeDecoder.GetConstructor(new Type[] { m_typeDecoderConf });

					m_methodDecoder_Dispose = m_typeDecoder.GetMethod("Dispose");
					m_methodDecoder_Decode = m_typeDecoder.GetMethod("DecodeBlock", new Type[] { typeof(byte[]), typeof(int), typeof(byte[]) });

					m_propDecoderConf_GainPercentage = m_typeDecoderConf.GetProperty("GainPercentage", typeof(short));


					m_typeEncoderConf = findType(m_assembly, "Wma9Clr.Wma9EncoderConf");
					m_typeEncoder = findType(m_assembly, "Wma9Clr.Wma9Encoder");

					m_ctorEncoderConf = m_typeEncoderConf.GetConstructor(new Type[] { m_typeMode });
					m_ctorEncoder = m_typeEncoder.GetConstructor(new Type[] { m_typeEncoderConf });

					m_methodEncoder_Dispose = m_typeEncoder.GetMethod("Dispose");
					m_methodEncoder_Encode = m_typeEncoder.GetMethod("EncodeBlock", new Type[] { typeof(byte[]), typeof(int), typeof(byte[]) });

					m_propEncoderConf_NoiseSuppresion = m_typeEncoderConf.GetProperty("NoiseSuppresion", typeof(bool));
					m_propEncoderConf_NoiseSuppresionGain = m_typeEncoderConf.GetProperty("NoiseSuppresionGain", typeof(short));
					m_propEncoderConf_ToneDetection = m_typeEncoderConf.GetProperty("ToneDetection", typeof(bool));


					// This is set last, only after every lookup above has finished without
					// throwing.
					m_available = true;
				}
			}
			catch { }
		}

		/// <summary>
		/// Find type in assembly by name.
		/// </summary>
		/// <param name="assembly">Assembly.</param>
		/// <param name="name">Type name.</param>
		/// <returns>Type.</returns>
		private static Type findType(Assembly assembly, string name)
		{
			// Matching is on FullName, so names passed in must include the namespace.
			foreach (Type type in m_assembly.GetTypes())
			{
				if (type.FullName == name)
				{
					return type;
				}
			}

			// This throws inside Initialize, where the catch turns it into IsAvailable being
			// false.
			throw new Exception("Type '" + name + "' not found");
		}



		/// <summary>
		/// Create ambe decoder.
		/// </summary>
		/// <param name="agc">AGC.</param>
		/// <returns>Instance.</returns>
		public static object AmbeDecoder_Create(short agc)
		{
			// AgcMode: 1 => 400
			// AgcMode: 2 => 320
			// AgcMode: 3 => 240
			// AgcMode: 4 => 200
			// AgcMode: 5 => 120

			short agcVal = 100;

			// Values outside 0 to 5 keep the default of 100 percent, the same as 0. For example,
			// agc 3 sets GainPercentage to 240.
			switch (agc)
			{
				case 0: agcVal = 100; break;
				case 1: agcVal = 400; break;
				case 2: agcVal = 320; break;
				case 3: agcVal = 240; break;
				case 4: agcVal = 200; break;
				case 5: agcVal = 120; break;
			}

			object decoderConf = m_ctorDecoderConf.Invoke(new object[] { 1 });
			// agcVal must stay a short: the property was looked up as short, and reflection
			// SetValue does not narrow a boxed int.
			m_propDecoderConf_GainPercentage.SetValue(decoderConf, agcVal);

			// All Ambe* methods require a successful Initialize, because the cached constructors
			// and methods are only set there.
			return m_ctorDecoder.Invoke(new object[] { decoderConf });
		}

		/// <summary>
		/// Delete ambe decoder.
		/// </summary>
		/// <param name="instance">Instance.</param>
		public static void AmbeDecoder_Delete(object instance)
		{
			m_methodDecoder_Dispose.Invoke(instance, new object[] { });
		}

		/// <summary>
		/// Decode.
		/// </summary>
		/// <param name="instance">Instance.</param>
		/// <param name="dataIn">Data input.</param>
		/// <param name="dataOut">Data output.</param>
		public static void AmbeDecoder_Decode(object instance, byte[] dataIn, byte[] dataOut)
		{
			// The length argument 7 is one AMBE frame, and dataOut must hold 320 bytes. Exceptions
			// from the decoder arrive wrapped in TargetInvocationException.
			m_methodDecoder_Decode.Invoke(instance, new object[] { dataIn, 7, dataOut });
		}



		/// <summary>
		/// Create ambe encoder.
		/// </summary>
		/// <param name="ncse">NCSE.</param>
		/// <returns>Instance.</returns>
		public static object AmbeEncoder_Create(short ncse)
		{
			object encoderConf = m_ctorEncoderConf.Invoke(new object[] { 1 });
			// Tone detection is enabled for every encoder, whatever ncse is.
			m_propEncoderConf_ToneDetection.SetValue(encoderConf, true);

			// With ncse 0, suppression is switched off and its gain is left unset.
			if (ncse == 0)
			{
				m_propEncoderConf_NoiseSuppresion.SetValue(encoderConf, false);
			}
			else
			{
				// Values outside 1 to 5 fall back to 100, the same as 4. For example, ncse 2 sets
				// the gain to 160. The value must stay a short to match the property type.
				short ncseVal = 100;
				switch (ncse)
				{
					case 1: ncseVal = 200; break;
					case 2: ncseVal = 160; break;
					case 3: ncseVal = 120; break;
					case 4: ncseVal = 100; break;
					case 5: ncseVal = 60; break;
				}

				m_propEncoderConf_NoiseSuppresion.SetValue(encoderConf, true);
				m_propEncoderConf_NoiseSuppresionGain.SetValue(encoderConf, ncseVal);
			}

			return m_ctorEncoder.Invoke(new object[] { encoderConf });
		}

		/// <summary>
		/// Delete ambe encoder.
		/// </summary>
		/// <param name="instance">Instance.</param>
		public static void AmbeEncoder_Delete(object instance)
		{
			m_methodEncoder_Dispose.Invoke(instance, new object[] { });
		}

		/// <summary>
		/// Encode.
		/// </summary>
		/// <param name="instance">Instance.</param>
		/// <param name="dataIn">Data input.</param>
		/// <param name="dataOut">Data output.</param>
		public static void AmbeEncoder_Encode(object instance, byte[] dataIn, byte[] dataOut)
		{
			// 320 is one PCM frame, and dataOut must hold 7 bytes.
			m_methodEncoder_Encode.Invoke(instance, new object[] { dataIn, 320, dataOut });
		}
	}
}
