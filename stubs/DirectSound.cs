// Stand-in for Managed DirectX (Microsoft.DirectX.DirectSound): a plain sound device with no audio
// output. Buffers read their files and hold their state, volume and 3D settings.
using System;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectSound
{
	public enum CooperativeLevel { Priority }
	public enum BufferPlayFlags { Default, Looping }

	public class Device
	{
		private Control mOwner;
		private CooperativeLevel mLevel;

		public void SetCooperativeLevel(Control owner, CooperativeLevel level)
		{
			mOwner = owner;
			mLevel = level;
		}
	}

	public class BufferDescription
	{
		public bool PrimaryBuffer;
		public bool Control3D;
		public bool ControlVolume;
		public bool StickyFocus;
	}

	public struct BufferStatus
	{
		public bool Playing;
	}

	public class Buffer : IDisposable
	{
		protected byte[] mData;

		public int Volume;
		public BufferStatus Status { get; private set; }

		public Buffer(BufferDescription description, Device device) { }

		public void Play(int priority, BufferPlayFlags flags)
		{
			Status = new BufferStatus { Playing = true };
		}

		public void Stop() { Status = new BufferStatus(); }

		public void Dispose() { mData = null; }
	}

	public class SecondaryBuffer : Buffer
	{
		/// <summary>Reads the sound file; a missing file throws.</summary>
		public SecondaryBuffer(string file, BufferDescription description, Device device) : this(File.ReadAllBytes(file)) { }

		private SecondaryBuffer(byte[] data) : base(null, null) { mData = data; }

		/// <summary>A buffer of its own on the same sound data.</summary>
		public SecondaryBuffer Clone(Device device) { return new SecondaryBuffer(mData); }
	}

	public class Buffer3D : IDisposable
	{
		private SecondaryBuffer mBuffer;

		public bool Deferred;
		public Vector3 Position;
		public Vector3 Velocity;

		public Buffer3D(SecondaryBuffer buffer) { mBuffer = buffer; }

		public void Dispose() { mBuffer = null; }
	}

	public struct Listener3DOrientation
	{
		public Vector3 Front;
		public Vector3 Top;
	}

	public class Listener3D
	{
		private Buffer mPrimary;

		public bool Deferred;
		public Vector3 Position;
		public Listener3DOrientation Orientation;

		public Listener3D(Buffer primary) { mPrimary = primary; }

		/// <summary>With no audio output there is nothing to hear the settings through.</summary>
		public void CommitDeferredSettings() { }
	}
}
