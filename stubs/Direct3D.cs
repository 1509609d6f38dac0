// Stand-in for Managed DirectX (Microsoft.DirectX.Direct3D): a plain renderer that draws each frame
// with System.Drawing into a bitmap and shows it in the device's window. Meshes are drawn as a dot
// at their origin; states, lights, materials, textures and effects hold what they are given.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
	public enum DeviceType { Hardware }
	public enum CreateFlags { MixedVertexProcessing }
	public enum SwapEffect { Discard }
	public enum DepthFormat { D16 }
	public enum TextureFilter { Anisotropic }
	public enum LightType { Directional }
	[Flags] public enum ClearFlags { Target = 1, ZBuffer = 2 }
	[Flags] public enum VertexFormats { Position = 2, Diffuse = 0x40 }
	public enum PrimitiveType { LineList = 2 }
	public enum MeshFlags { Managed }
	public enum ShaderFlags { None }
	public enum FX { None }
	public enum EffectDefaultType { String, Floats, Dword }

	public class PresentParameters
	{
		public bool Windowed;
		public SwapEffect SwapEffect;
		public bool EnableAutoDepthStencil;
		public DepthFormat AutoDepthStencilFormat;
	}

	public class RenderStates
	{
		public bool ZBufferEnable;
		public bool Lighting;
		public Color Ambient;
	}

	public class SamplerStates
	{
		public TextureFilter MinFilter;
		public TextureFilter MagFilter;
	}

	public class Light
	{
		public LightType Type;
		public Color Ambient;
		public Color Diffuse;
		public Vector3 Direction;
		public bool Enabled;
		/// <summary>
		/// Only Diffuse reaches the drawing, through Update; Type, Ambient, Direction and Enabled
		/// never affect the dot colour here, unlike Direct3D lighting.
		/// </summary>
		internal Color mApplied = Color.White;

		/// <summary>Hands the light's values to the device.</summary>
		public void Update() { mApplied = Diffuse; }
	}

	public class Transforms
	{
		public Matrix World = Matrix.Identity;
		public Matrix View = Matrix.Identity;
		public Matrix Projection = Matrix.Identity;
	}

	public struct Material { }

	public class Texture
	{
		internal byte[] mData;
	}

	public static class TextureLoader
	{
		public static Texture FromFile(Device device, string file) { return new Texture { mData = File.ReadAllBytes(file) }; }
	}

	public static class CustomVertex
	{
		public struct PositionColored
		{
			public Vector3 Position;
			public int Color;
		}
	}

	public class Device
	{
		private Control mWindow;
		internal Bitmap mFrame;

		public readonly RenderStates RenderState = new RenderStates();
		public readonly SamplerStates[] SamplerState = { new SamplerStates() };
		public readonly Light[] Lights = { new Light() };
		public readonly Transforms Transform = new Transforms();
		private readonly Texture[] mTextures = new Texture[8];
		public Material Material;
		public VertexFormats VertexFormat;

		public event EventHandler DeviceReset;

		public Device(int adapter, DeviceType type, Control window, CreateFlags flags, PresentParameters args)
		{
			mWindow = window;
		}

		/// <summary>Starts a frame the size of the window, filled with the colour.</summary>
		public void Clear(ClearFlags flags, Color color, float z, int stencil)
		{
			// The flags, depth and stencil are ignored and a new bitmap replaces the frame each
			// call, whereas Direct3D clears only the targets the flags name.
			Size size = mWindow.ClientSize;
			mFrame = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
			using (Graphics g = Graphics.FromImage(mFrame))
			{
				g.Clear(color);
			}
		}

		// The frame is drawn as the calls come, so a scene needs no bracketing.
		public void BeginScene() { }
		public void EndScene() { }

		public void Present()
		{
			using (Graphics g = mWindow.CreateGraphics())
			{
				g.DrawImage(mFrame, 0, 0);
			}
		}

		public void SetTexture(int stage, Texture texture) { mTextures[stage] = texture; }

		/// <summary>The plain renderer draws no debug lines.</summary>
		public void DrawUserPrimitives(PrimitiveType type, int count, object vertices) { }

		internal void DrawDot(Vector3 position)
		{
			Vector3 p = Vector3.TransformCoordinate(position, Transform.World * Transform.View * Transform.Projection);
			float x = (p.X + 1) * mFrame.Width / 2, y = (1 - p.Y) * mFrame.Height / 2;
			using (Graphics g = Graphics.FromImage(mFrame))
			using (Brush brush = new SolidBrush(Lights[0].mApplied))
			{
				g.FillEllipse(brush, x - 3, y - 3, 6, 6);
			}
		}
	}

	public struct FontDescription
	{
		public string FaceName;
		public int Height;
	}

	public class Font
	{
		private Device mDevice;
		private System.Drawing.Font mFont;

		public FontDescription Description { get; private set; }

		public Font(Device device, FontDescription description)
		{
			mDevice = device;
			Description = description;
			mFont = new System.Drawing.Font(description.FaceName, description.Height, GraphicsUnit.Pixel);
		}

		public void DrawText(object sprite, string text, int x, int y, Color color)
		{
			using (Graphics g = Graphics.FromImage(mDevice.mFrame))
			using (Brush brush = new SolidBrush(color))
			{
				g.DrawString(text, mFont, brush, x, y);
			}
		}
	}

	public struct ExtendedMaterial
	{
		public Material Material3D;
		public string TextureFilename;
	}

	public class EffectDefault
	{
		public string ParameterName;
		public EffectDefaultType Type;
		public object Data;
	}

	public struct EffectInstance
	{
		public string EffectFilename;

		public EffectDefault[] GetDefaults() { return new EffectDefault[0]; }
	}

	public class Mesh
	{
		private Device mDevice;

		/// <summary>Opens the file and gives one subset with a plain material, no texture and no effect.</summary>
		public static Mesh FromFile(string file, MeshFlags flags, Device device, out ExtendedMaterial[] materials, out EffectInstance[] effects)
		{
			File.ReadAllBytes(file);
			materials = new ExtendedMaterial[1];
			effects = new EffectInstance[1];
			return new Mesh { mDevice = device };
		}

		public void DrawSubset(int subset) { mDevice.DrawDot(new Vector3(0, 0, 0)); }
	}

	public class Effect
	{
		private string mSource;
		private Dictionary<string, object> mValues = new Dictionary<string, object>();

		public string Technique;

		public static Effect FromFile(Device device, string file, object defines, object include, ShaderFlags flags, object pool)
		{
			return new Effect { mSource = File.ReadAllText(file) };
		}

		/// <summary>
		/// The name is found anywhere in the effect's text and the technique is ignored, so a
		/// mention in a comment counts as used; Direct3D checks whether the technique references
		/// the parameter.
		/// </summary>
		public bool IsParameterUsed(string parameter, string technique) { return mSource.Contains(parameter); }

		public void SetValue(string parameter, object value) { mValues[parameter] = value; }

		/// <summary>A plain effect has one pass, which the renderer draws as it is.</summary>
		public int Begin(FX flags) { return 1; }
		public void BeginPass(int pass) { }
		public void EndPass() { }
		public void End() { }
	}
}
