// Stand-in for the Windows audio endpoints behind NAudio.CoreAudioApi: endpoints are WAV files in the folder named
// by the environment variable AUDIO_STANDIN_DIR (capture/<Name>.wav records, render/<Name>.wav receives what is played).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
	/// <summary>
	/// One endpoint: a WAV file under capture/ or render/.
	/// </summary>
	internal sealed class Endpoint
	{
		/// <summary>
		/// Format of a render endpoint whose file holds no readable WAV header.
		/// </summary>
		internal const int DEFAULT_RENDER_RATE = 48000;
		internal const int DEFAULT_RENDER_CHANNELS = 2;

		internal Endpoint(DataFlow flow, string name, string path)
		{
			Flow = flow;
			Name = name;
			Path = path;

			using (MD5 md5 = MD5.Create())
			{
				Id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes((flow == DataFlow.Capture ? "capture/" : "render/") + System.IO.Path.GetFileName(path))));
			}
			EndpointId = (flow == DataFlow.Capture ? "{0.0.1.00000000}.{" : "{0.0.0.00000000}.{") + Id.ToString() + "}";
		}

		internal DataFlow Flow { get; }

		internal string Name { get; }

		internal string Path { get; }

		internal Guid Id { get; }

		internal string EndpointId { get; }

		/// <summary>
		/// The device format: 16-bit PCM at the file's rate and channels (render: 48 kHz stereo when the file has no WAV header).
		/// </summary>
		internal WaveFormat GetDeviceFormat()
		{
			try
			{
				using (FileStream fs = Endpoints.OpenShared(Path, FileMode.Open, FileAccess.Read))
				using (WaveFileReader reader = new WaveFileReader(fs))
				{
					return new WaveFormat(reader.WaveFormat.SampleRate, 16, reader.WaveFormat.Channels);
				}
			}
			catch (Exception ex)
			{
				if (Flow == DataFlow.Capture)
				{
					throw new InvalidDataException("Capture endpoint '" + Name + "': " + Path + " is not a readable WAV file", ex);
				}
				return new WaveFormat(DEFAULT_RENDER_RATE, 16, DEFAULT_RENDER_CHANNELS);
			}
		}

		/// <summary>
		/// The samples of a capture file as 16-bit PCM at the file's rate and channels.
		/// </summary>
		internal byte[] ReadCaptureSamples()
		{
			using (FileStream fs = Endpoints.OpenShared(Path, FileMode.Open, FileAccess.Read))
			using (WaveFileReader reader = new WaveFileReader(fs))
			{
				if (reader.WaveFormat.Encoding == WaveFormatEncoding.Pcm && reader.WaveFormat.BitsPerSample == 16)
				{
					byte[] data = new byte[reader.Length - reader.Length % reader.WaveFormat.BlockAlign];
					int read = 0;
					while (read < data.Length)
					{
						int n = reader.Read(data, read, data.Length - read);
						if (n <= 0)
						{
							break;
						}
						read += n;
					}
					if (read < data.Length)
					{
						Array.Resize(ref data, read);
					}
					return data;
				}

				// other sample formats (8/24/32-bit PCM, float) go through NAudio's sample provider to 16-bit
				ISampleProvider samples = reader.ToSampleProvider();
				MemoryStream pcm = new MemoryStream();
				float[] buffer = new float[4096];
				int count;
				while ((count = samples.Read(buffer, 0, buffer.Length)) > 0)
				{
					for (int i = 0; i < count; i++)
					{
						float v = Math.Max(-1f, Math.Min(1f, buffer[i]));
						short s = (short)Math.Round(v * 32767f);
						pcm.WriteByte((byte)s);
						pcm.WriteByte((byte)(s >> 8));
					}
				}
				return pcm.ToArray();
			}
		}

		/// <summary>
		/// Starts the render file anew: a WAV header for the format, no samples.
		/// </summary>
		internal void StartRenderFile(WaveFormat format)
		{
			lock (Endpoints.FileLock)
			{
				using (FileStream fs = Endpoints.OpenShared(Path, FileMode.Create, FileAccess.ReadWrite))
				{
					writeHeader(fs, format, 0);
				}
			}
		}

		/// <summary>
		/// Appends played samples to the render file and brings its header up to date.
		/// A file removed meanwhile is an endpoint gone: the samples are dropped.
		/// </summary>
		internal void AppendRenderSamples(WaveFormat format, byte[] data, int count)
		{
			if (count <= 0)
			{
				return;
			}
			lock (Endpoints.FileLock)
			{
				try
				{
					using (FileStream fs = Endpoints.OpenShared(Path, FileMode.Open, FileAccess.ReadWrite))
					{
						if (fs.Length < 44)
						{
							fs.SetLength(0);
							writeHeader(fs, format, 0);
						}
						fs.Seek(0, SeekOrigin.End);
						fs.Write(data, 0, count);
						long dataLength = fs.Length - 44;
						fs.Seek(4, SeekOrigin.Begin);
						fs.Write(BitConverter.GetBytes((uint)(36 + dataLength)), 0, 4);
						fs.Seek(40, SeekOrigin.Begin);
						fs.Write(BitConverter.GetBytes((uint)dataLength), 0, 4);
					}
				}
				catch (FileNotFoundException)
				{
				}
				catch (DirectoryNotFoundException)
				{
				}
			}
		}

		private static void writeHeader(Stream fs, WaveFormat format, uint dataLength)
		{
			BinaryWriter w = new BinaryWriter(fs);
			w.Write(Encoding.ASCII.GetBytes("RIFF"));
			w.Write(36 + dataLength);
			w.Write(Encoding.ASCII.GetBytes("WAVE"));
			w.Write(Encoding.ASCII.GetBytes("fmt "));
			w.Write(16);
			w.Write((short)1);
			w.Write((short)format.Channels);
			w.Write(format.SampleRate);
			w.Write(format.SampleRate * format.Channels * 2);
			w.Write((short)(format.Channels * 2));
			w.Write((short)16);
			w.Write(Encoding.ASCII.GetBytes("data"));
			w.Write(dataLength);
			w.Flush();
		}
	}

	/// <summary>
	/// The endpoints in the stand-in folder, their volumes and the watch that notifies registered clients.
	/// </summary>
	internal static class Endpoints
	{
		internal const string FOLDER_VARIABLE = "AUDIO_STANDIN_DIR";

		/// <summary>
		/// How often the folder is looked at for added or removed files while clients are registered.
		/// </summary>
		private const int WATCH_INTERVAL_MS = 250;

		internal static readonly object FileLock = new object();

		private static readonly object s_volumeLock = new object();
		private static readonly Dictionary<string, float> s_volumes = new Dictionary<string, float>();

		private static readonly object s_watchLock = new object();
		private static readonly List<Interfaces.IMMNotificationClient> s_clients = new List<Interfaces.IMMNotificationClient>();
		private static System.Threading.Timer s_watchTimer = null;
		private static Dictionary<string, Endpoint> s_known = null;
		private static string s_knownDefaultRender = null;
		private static string s_knownDefaultCapture = null;
		private static bool s_watching = false;

		internal static FileStream OpenShared(string path, FileMode mode, FileAccess access)
		{
			return new FileStream(path, mode, access, FileShare.ReadWrite | FileShare.Delete);
		}

		/// <summary>
		/// Endpoints of a direction (All: render then capture), each in ordinal order of its name.
		/// </summary>
		internal static List<Endpoint> List(DataFlow flow)
		{
			List<Endpoint> result = new List<Endpoint>();
			if (flow == DataFlow.Render || flow == DataFlow.All)
			{
				result.AddRange(list(DataFlow.Render, "render"));
			}
			if (flow == DataFlow.Capture || flow == DataFlow.All)
			{
				result.AddRange(list(DataFlow.Capture, "capture"));
			}
			return result;
		}

		private static List<Endpoint> list(DataFlow flow, string folder)
		{
			List<Endpoint> result = new List<Endpoint>();
			string root = Environment.GetEnvironmentVariable(FOLDER_VARIABLE);
			if (string.IsNullOrEmpty(root))
			{
				return result;
			}
			string dir = System.IO.Path.Combine(root, folder);
			string[] files;
			try
			{
				files = Directory.GetFiles(dir);
			}
			catch (IOException)
			{
				return result;
			}
			catch (UnauthorizedAccessException)
			{
				return result;
			}
			foreach (string file in files)
			{
				if (string.Equals(System.IO.Path.GetExtension(file), ".wav", StringComparison.OrdinalIgnoreCase))
				{
					result.Add(new Endpoint(flow, System.IO.Path.GetFileNameWithoutExtension(file), file));
				}
			}
			result.Sort((x, y) => string.CompareOrdinal(x.Name, y.Name));
			return result;
		}

		/// <summary>
		/// The default endpoint of a direction: the first name in ordinal order, or null.
		/// </summary>
		internal static Endpoint Default(DataFlow flow)
		{
			List<Endpoint> endpoints = List(flow == DataFlow.Capture ? DataFlow.Capture : DataFlow.Render);
			return endpoints.Count > 0 ? endpoints[0] : null;
		}

		internal static Endpoint Find(string endpointId)
		{
			foreach (Endpoint endpoint in List(DataFlow.All))
			{
				if (endpoint.EndpointId == endpointId)
				{
					return endpoint;
				}
			}
			return null;
		}

		/// <summary>
		/// Master volume (0..1) of an endpoint, kept in memory for this process; 1 until set.
		/// </summary>
		internal static float GetVolume(string endpointId)
		{
			lock (s_volumeLock)
			{
				float volume;
				return s_volumes.TryGetValue(endpointId, out volume) ? volume : 1f;
			}
		}

		internal static void SetVolume(string endpointId, float volume)
		{
			if (float.IsNaN(volume))
			{
				throw new ArgumentOutOfRangeException(nameof(volume));
			}
			lock (s_volumeLock)
			{
				s_volumes[endpointId] = Math.Max(0f, Math.Min(1f, volume));
			}
		}

		/// <summary>
		/// Scales 16-bit samples by the endpoint's volume, in place.
		/// </summary>
		internal static void ApplyVolume(string endpointId, byte[] data, int count)
		{
			float volume = GetVolume(endpointId);
			if (volume >= 1f)
			{
				return;
			}
			for (int i = 0; i + 1 < count; i += 2)
			{
				short s = (short)(data[i] | (data[i + 1] << 8));
				s = (short)Math.Round(s * volume);
				data[i] = (byte)s;
				data[i + 1] = (byte)(s >> 8);
			}
		}

		internal static void Register(Interfaces.IMMNotificationClient client)
		{
			if (client == null)
			{
				throw new ArgumentNullException(nameof(client));
			}
			lock (s_watchLock)
			{
				if (!s_clients.Contains(client))
				{
					s_clients.Add(client);
				}
				if (s_watchTimer == null)
				{
					takeSnapshot(out s_known, out s_knownDefaultRender, out s_knownDefaultCapture);
					s_watchTimer = new System.Threading.Timer(watch, null, WATCH_INTERVAL_MS, WATCH_INTERVAL_MS);
				}
			}
		}

		internal static void Unregister(Interfaces.IMMNotificationClient client)
		{
			lock (s_watchLock)
			{
				s_clients.Remove(client);
				if (s_clients.Count == 0 && s_watchTimer != null)
				{
					s_watchTimer.Dispose();
					s_watchTimer = null;
					s_known = null;
				}
			}
		}

		private static void takeSnapshot(out Dictionary<string, Endpoint> known, out string defaultRender, out string defaultCapture)
		{
			known = new Dictionary<string, Endpoint>();
			foreach (Endpoint endpoint in List(DataFlow.All))
			{
				known[endpoint.EndpointId] = endpoint;
			}
			defaultRender = Default(DataFlow.Render)?.EndpointId;
			defaultCapture = Default(DataFlow.Capture)?.EndpointId;
		}

		/// <summary>
		/// Compares the folder with what was seen before and tells the registered clients what changed.
		/// </summary>
		private static void watch(object state)
		{
			List<Action<Interfaces.IMMNotificationClient>> calls = new List<Action<Interfaces.IMMNotificationClient>>();
			Interfaces.IMMNotificationClient[] clients;
			lock (s_watchLock)
			{
				if (s_watching || s_known == null)
				{
					return;
				}
				s_watching = true;
				clients = s_clients.ToArray();
			}
			try
			{
				Dictionary<string, Endpoint> known;
				string defaultRender, defaultCapture;
				takeSnapshot(out known, out defaultRender, out defaultCapture);

				lock (s_watchLock)
				{
					if (s_known == null)
					{
						return;
					}
					foreach (string id in s_known.Keys)
					{
						if (!known.ContainsKey(id))
						{
							string removed = id;
							calls.Add(c => c.OnDeviceRemoved(removed));
						}
					}
					foreach (string id in known.Keys)
					{
						if (!s_known.ContainsKey(id))
						{
							string added = id;
							calls.Add(c => c.OnDeviceAdded(added));
						}
					}
					if (defaultRender != s_knownDefaultRender)
					{
						addDefaultChanged(calls, DataFlow.Render, defaultRender);
					}
					if (defaultCapture != s_knownDefaultCapture)
					{
						addDefaultChanged(calls, DataFlow.Capture, defaultCapture);
					}
					s_known = known;
					s_knownDefaultRender = defaultRender;
					s_knownDefaultCapture = defaultCapture;
				}

				foreach (Action<Interfaces.IMMNotificationClient> call in calls)
				{
					foreach (Interfaces.IMMNotificationClient client in clients)
					{
						try
						{
							call(client);
						}
						catch
						{
						}
					}
				}
			}
			catch
			{
			}
			finally
			{
				lock (s_watchLock)
				{
					s_watching = false;
				}
			}
		}

		private static void addDefaultChanged(List<Action<Interfaces.IMMNotificationClient>> calls, DataFlow flow, string id)
		{
			foreach (Role role in new[] { Role.Console, Role.Multimedia, Role.Communications })
			{
				Role r = role;
				calls.Add(c => c.OnDefaultDeviceChanged(flow, r, id));
			}
		}
	}
}
