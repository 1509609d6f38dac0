// Stand-in for Managed DirectX (Microsoft.DirectX.AudioVideoPlayback): plays a WAV file silently,
// keeping its position in seconds against the clock and its length from the WAV header.
using System;
using System.IO;
using System.Text;

namespace Microsoft.DirectX.AudioVideoPlayback
{
	public class Audio
	{
		private DateTime mStart;
		private bool mStarted;

		public double Duration { get; private set; }

		public static Audio FromFile(string file)
		{
			byte[] wav = File.ReadAllBytes(file);
			Audio audio = new Audio();
			// The chunks follow the 12-byte RIFF header; "data" holds the samples, and the format
			// chunk's bytes per second sit at offset 28.
			for (int i = 12; i + 8 <= wav.Length; i += 8 + BitConverter.ToInt32(wav, i + 4))
			{
				if (Encoding.ASCII.GetString(wav, i, 4) == "data")
				{
					audio.Duration = BitConverter.ToInt32(wav, i + 4) / (double)BitConverter.ToInt32(wav, 28);
				}
			}
			return audio;
		}

		public void Play()
		{
			mStart = DateTime.Now;
			mStarted = true;
		}

		public double CurrentPosition
		{
			get { return mStarted ? (DateTime.Now - mStart).TotalSeconds : 0; }
			set { mStart = DateTime.Now.AddSeconds(-value); }
		}

		public bool Playing { get { return mStarted && CurrentPosition < Duration; } }
	}
}
