/*
 * A Windows Forms game in which the player drags disks from a stack across a table into scoring
 * gates, over three turns. The constructor sets up Direct3D, DirectSound, the meshes, music and
 * sounds, attaches the mouse handlers and starts a game. Each paint is one frame: UpdateGameLogic
 * ends a turn once every disk rests, UpdatePhysics steps the disks, the scene and score are drawn,
 * and Invalidate queues the next frame. The mouse handlers share mIsPickingUp, mIsThrowing and the
 * two mThrowState samples: a press picks a disk up, a move puts it down and records samples, and a
 * release turns the last two samples into the new disk's velocity. Rectangle, RootFinder and
 * StaticMesh are helpers for areas, quadratic roots and mesh drawing.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DX = Microsoft.DirectX;
using DXD3D = Microsoft.DirectX.Direct3D;
using DXDSound = Microsoft.DirectX.DirectSound;
using DXAVP = Microsoft.DirectX.AudioVideoPlayback;
using System.Diagnostics;
using System.IO;

namespace SjoelIt
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Camera position and target share x = 2.545, so the view runs along z, looking down from
		/// y 3.315. The same values place the 3D sound listener in InitializeSound and anchor the
		/// mouse ray in MouseToWorldPosition.
		/// </summary>
		private static readonly DX.Vector3 cWorldCameraPosition = new DX.Vector3(2.545f, 3.315f, 4.470f);
		private static readonly DX.Vector3 cWorldCameraTarget = new DX.Vector3(2.545f, 0f, 1.555f);
		private static readonly DX.Vector3 cWorldCameraUp = new DX.Vector3(0f, 0f, -1f);	// the y-axis inverted

		/// <summary>
		/// Largest physics substep in seconds; UpdatePhysics splits each frame's elapsed time into
		/// steps of at most 0.01 s.
		/// </summary>
		private static readonly float cMaxDeltaTime = 1.0f / 100.0f;

		/// <summary>
		/// Walls as segments in the table plane, with vector X as world x and vector Y as world z;
		/// every disk is tested against all of them in each substep.
		/// </summary>
		private static readonly LineSegment2D[] cCollisionData =
		{
			new LineSegment2D(new DX.Vector2(1.000f, -0.635f), new DX.Vector2(0.650f, -0.285f - Disk.cRadius)),
			new LineSegment2D(new DX.Vector2(0.650f, -0.285f), new DX.Vector2(0.650f, 2.720f)),
			new LineSegment2D(new DX.Vector2(0.650f, 2.720f), new DX.Vector2(1.000f, 3.070f + Disk.cRadius)),
			new LineSegment2D(new DX.Vector2(0.650f, 2.720f), new DX.Vector2(0.915f, 2.985f)),
			new LineSegment2D(new DX.Vector2(0.650f, -0.285f), new DX.Vector2(0.915f, 0.020f)),
			new LineSegment2D(new DX.Vector2(1.000f, 3.070f), new DX.Vector2(7.090f, 3.070f)),
			new LineSegment2D(new DX.Vector2(1.000f, -0.635f), new DX.Vector2(7.090f, -0.635f)),
			new LineSegment2D(new DX.Vector2(1.000f, -0.635f), new DX.Vector2(1.000f, 3.070f)),
			new LineSegment2D(new DX.Vector2(7.090f, 3.070f), new DX.Vector2(7.090f, -0.635f)),
		};

		/// <summary>
		/// Rectangles here are given by min x, min z, max x, max z corners, not by sizes. A throw
		/// sample is only accepted inside cThrowingArea.
		/// </summary>
		private static readonly Rectangle cThrowingArea = new Rectangle(1.65f, 0.0f, 6.36f, 2.1f);
		/// <summary>
		/// Gate strips along x. GetScoreArea returns the first strip that holds a point, so a point
		/// on a shared edge such as x = 1.860 counts for the lower index.
		/// </summary>
		private static readonly Rectangle[] cScoreArea =
		{
			new Rectangle(0.915f, -0.635f, 1.860f, 3.070f),
			new Rectangle(1.860f, -0.635f, 2.795f, 3.070f),
			new Rectangle(2.795f, -0.635f, 3.730f, 3.070f),
			new Rectangle(3.730f, -0.635f, 4.665f, 3.070f),
			new Rectangle(4.665f, -0.635f, 5.600f, 3.070f),
			new Rectangle(5.600f, -0.635f, 6.535f, 3.070f),
			new Rectangle(6.535f, -0.285f, 7.090f, 3.070f),
		};
		private static readonly Rectangle cNonScoreArea = new Rectangle(0.91500f, -0.63500f, 7.08999f, 3.06999f);
		/// <summary>
		/// After a turn, a non-scoring disk inside cPlayArea goes back to the stack and one outside
		/// it becomes a foul. cTableArea bounds where a thrown disk may be spawned.
		/// </summary>
		private static readonly Rectangle cPlayArea = new Rectangle(0.65f, -1f, 7.42f, 4.4f);
		private static readonly Rectangle cTableArea = new Rectangle(0f, -1f, 7.42f, 4.4f);

		/// <summary>
		/// Stack layout: index % stack size steps by the vertical delta and index / stack size by
		/// the horizontal one, so every fifth disk starts a new layer.
		/// </summary>
		private static readonly DX.Vector3 cRemainingDisksPosition = new DX.Vector3(0.5075f, 0.0f, 2.371f);
		private static readonly DX.Vector3 cRemainingDisksDeltaVertical = new DX.Vector3(0.118f, 0f, 0f);
		private static readonly DX.Vector3 cRemainingDisksDeltaHorizontal = new DX.Vector3(0f, 0.047f, 0f);
		private static readonly int cRemainingDisksStackSize = 5;
		
		/// <summary>
		/// A press must hit cPickUpArea on the table plane to lift a disk, which is then held at
		/// height cPickupY.
		/// </summary>
		private static readonly Rectangle cPickUpArea = new Rectangle(0.5f, 2.0f, 1.8f, 3.2f);
		private static readonly float cPickupY = 0.9f;
		
		private static readonly DX.Vector3 cFoulDisksPosition = new DX.Vector3(0.689f, 0.0f, -0.152f);
		private static readonly DX.Vector3 cFoulDisksDeltaVertical = new DX.Vector3(0f, 0f, -0.118f);
		private static readonly DX.Vector3 cFoulDisksDeltaHorizontal = new DX.Vector3(0.047f, 0.0f, 0.0f);
		private static readonly int cFoulDisksStackSize = 5;

		private static readonly DX.Vector3[] cScoredDisksPosition = { new DX.Vector3(3.0588f, 0f, -0.9488f), new DX.Vector3(4.1717f, 0f, -0.9488f), new DX.Vector3(5.2846f, 0f, -0.9488f) };
		private static readonly DX.Vector3 cScoredDisksDeltaHorizontalLeft = new DX.Vector3(0f, -0.048f, 0f);
		private static readonly DX.Vector3 cScoredDisksDeltaHorizontalRight = new DX.Vector3(0f, 0.048f, 0f);
		private static readonly DX.Vector3 cScoredDisksDeltaVertical = new DX.Vector3(-0.118f, 0f, 0f);
		private static readonly int cScoredDisksStackSize = 5;
		
		/// <summary>
		/// Disks on the table inside these areas are darkened, ramping in over
		/// cShadowTransitionDistance from an area's edge; see DrawDisk.
		/// </summary>
		private static readonly float cShadowTransitionDistance = 0.5f;
		private static readonly Rectangle[] cShadowArea =
		{
			new Rectangle(-0.5f, -0.5f, 0.5f, 5.0f),		// Left
			new Rectangle(7.42f, -0.5f, 7.92f, 5.0f),		// Right
			new Rectangle(0.0f, -0.5f, 7.42f, -0.2f),		// Top
			new Rectangle(0.0f, 4.0f, 7.42f, 5.5f),		// Bottom
		};

		//
		// DATA
		//

		private DXD3D.Device mVDevice;
		private DXD3D.Font mFont;
		
		private StaticMesh mWorldGeometry;
		private StaticMesh mDiskMesh;
		private StaticMesh mDiskShadow;

		private DXDSound.Device mSDevice;
		private DXDSound.Listener3D mListener;
		private DXAVP.Audio mMusic;

		private bool mIsPickingUp = false;
		private DX.Vector3 mPickUpPosition;
		
		private bool mIsThrowing = false;
		/// <summary>
		/// The two newest throw samples: index 1 is the latest and index 0 the one before it.
		/// mIsValid marks whether a slot holds a sample.
		/// </summary>
		private struct ThrowState
		{
			public DX.Vector2 mPosition;
			public float mTime;
			public bool mIsValid;
		}
		private ThrowState[] mThrowState = new ThrowState[2];
		
		private long mStartTime;
		private float mLastUpdateTime = 0.0f;

		/// <summary>
		/// Turns run from 1 to 3, and a value above 3 means game over. mRemainingDisks includes a
		/// disk that is held but not yet thrown.
		/// </summary>
		private int mCurrentTurn;
		private int mRemainingDisks;
		private int mFoulDisks;
		private ArrayList mDisks = new ArrayList();

		private MainForm()
		{
			// The setup order matters: the meshes need mVDevice, so graphics come first, and the
			// sound buffers need mSDevice. Each stage shows a message and rethrows, so Main never
			// runs a half-built form.
			InitializeComponent();

			mStartTime = DateTime.Now.Ticks;

			// Initialize all resources
			try
			{
				InitializeGraphics();
			}
			catch
			{
				MessageBox.Show("Error initializing graphics. Please install DirectX 9.0c.", "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				throw;
			}

			try
			{
				InitializeSound();
			}
			catch
			{
				MessageBox.Show("Error initializing sound. Please install DirectX 9.0c.", "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				throw;
			}

			try
			{
				mWorldGeometry = new StaticMesh(mVDevice, "Sjoelbak.X");
				mDiskMesh = new StaticMesh(mVDevice, "Disk.X");
				mDiskShadow = new StaticMesh(mVDevice, "Shadow.X");
			}
			catch
			{
				MessageBox.Show("Error loading graphics. Please reinstall the application.", "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				throw;
			}

			try
			{
				// Music is optional. The first file in the working directory that matches Music.*
				// is played; with none, mMusic stays null and OnPaint skips the replay check.
				DirectoryInfo cwd = new DirectoryInfo(".");
				FileInfo[] music = cwd.GetFiles("Music.*");
				if (music.Length > 0)
				{
					mMusic = DXAVP.Audio.FromFile(music[0].Name);
					mMusic.Play();
				}
			}
			catch
			{
				MessageBox.Show("Error initializing music. Please install DirectX 9.0c.", "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				throw;
			}
			
			try
			{
				// Both buffers are static on Disk, so all disks share one slide sound and one
				// collide sound.
				DXDSound.BufferDescription desc = new DXDSound.BufferDescription();
				desc.Control3D = true;
				desc.ControlVolume = true;
				Disk.sSlideSound = new DXDSound.SecondaryBuffer("Slide.wav", desc, mSDevice);
				Disk.sCollideSound = new DXDSound.SecondaryBuffer("Collide.wav", desc, mSDevice);
			}
			catch
			{
				MessageBox.Show("Error loading sound. Please reinstall the application.", "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				throw;
			}

			// Handle mouse events
			MouseUp += new MouseEventHandler(OnMouseUp);
			MouseDown += new MouseEventHandler(OnMouseDown);
			MouseMove += new MouseEventHandler(OnMouseMove);

			RestartGame();
		}

		/// <summary>
		/// Initialize graphics components
		/// </summary>
		private void InitializeGraphics()
		{
			DXD3D.PresentParameters args = new DXD3D.PresentParameters();
			args.Windowed = true;
			args.SwapEffect = DXD3D.SwapEffect.Discard;
			args.EnableAutoDepthStencil = true;
			args.AutoDepthStencilFormat = DXD3D.DepthFormat.D16;
			
			// The device reads its depth format from args, and OnResetDevice enables the z-buffer.
			// DeviceReset re-runs OnResetDevice because a reset device loses its render states,
			// lights and transforms; the direct call below sets them the first time.
			mVDevice = new DXD3D.Device(0, DXD3D.DeviceType.Hardware, this, DXD3D.CreateFlags.MixedVertexProcessing, args);
			mVDevice.DeviceReset += new EventHandler(this.OnResetDevice);

			DXD3D.FontDescription desc = new DXD3D.FontDescription();
			desc.FaceName = "Arial";
			desc.Height = 22;
			mFont = new DXD3D.Font(mVDevice, desc);

			OnResetDevice(null, new EventArgs());
		}
		
		/// <summary>
		/// Initialize render states and matrices
		/// </summary>
		private void OnResetDevice(object sender, EventArgs args)
		{
			// States
			mVDevice.RenderState.ZBufferEnable = true;
			mVDevice.RenderState.Lighting = true;
			mVDevice.SamplerState[0].MinFilter = DXD3D.TextureFilter.Anisotropic;
			mVDevice.SamplerState[0].MagFilter = DXD3D.TextureFilter.Anisotropic;
			
			// Light
			mVDevice.Lights[0].Type = DXD3D.LightType.Directional;
			mVDevice.Lights[0].Ambient = Color.White;
			mVDevice.Lights[0].Diffuse = Color.White;
			mVDevice.Lights[0].Direction = new DX.Vector3(1, -1, 0);
			mVDevice.Lights[0].Enabled = true;
			mVDevice.RenderState.Ambient = Color.White;

			// Camera
			mVDevice.Transform.View = DX.Matrix.LookAtLH(cWorldCameraPosition, cWorldCameraTarget, cWorldCameraUp);
			// The aspect ratio is fixed at 1, so the view stretches when the client area is not
			// square.
			mVDevice.Transform.Projection = DX.Matrix.PerspectiveFovLH((float)Math.PI / 4.0f, 1, 0.01f, 1000.0f);
		}

		/// <summary>
		/// Initialize all sound
		/// </summary>
		private void InitializeSound()
		{
			mSDevice = new DXDSound.Device();
			mSDevice.SetCooperativeLevel(this, DXDSound.CooperativeLevel.Priority);

			// Create primary buffer
			DXDSound.BufferDescription bd = new DXDSound.BufferDescription();
			bd.PrimaryBuffer = true;
			bd.Control3D = true;
			bd.ControlVolume = true;
			bd.StickyFocus = true;
			DXDSound.Buffer db = new DXDSound.Buffer(bd, mSDevice);

			// Create global listener for 3D sound
			mListener = new DXDSound.Listener3D(db);
			// With Deferred set, listener changes take effect only when UpdateSound calls
			// CommitDeferredSettings each frame.
			mListener.Deferred = true;

			// Setup listener (= head of player)
			mListener.Position = cWorldCameraPosition;
			DXDSound.Listener3DOrientation lo = mListener.Orientation;
			// The listener faces the way the camera does and shares its up vector, so sound
			// positions match the screen.
			lo.Front = cWorldCameraTarget - cWorldCameraPosition;
			lo.Top = cWorldCameraUp;
			mListener.Orientation = lo;
		}

		///
		/// Event handlers
		///

		protected override void OnPaintBackground(PaintEventArgs args)
		{
			// No-op to avoid flickering caused by the lack of background pattern
		}

		/// <summary>
		/// The first frame's delta covers all the time since the constructor set mStartTime;
		/// UpdatePhysics splits it into substeps. Game logic runs before physics, so a turn ends on
		/// the first frame after every disk has stopped.
		/// </summary>
		protected override void OnPaint(PaintEventArgs args)
		{
			// Calculate time delta since last update in seconds
			float currentTime = GetTime();
			float delta_time = currentTime - mLastUpdateTime;
			mLastUpdateTime = currentTime;

			// Update game logic
			UpdateGameLogic();

			// Update physics and implicit logic
			UpdatePhysics(delta_time);

			// Clear buffer and clear the screen
			mVDevice.Clear(DXD3D.ClearFlags.Target | DXD3D.ClearFlags.ZBuffer, Color.DarkSlateGray, 1.0f, 0);
			mVDevice.BeginScene();

			// Draw stuff
			mVDevice.Transform.World = DX.Matrix.Identity;
			mVDevice.Lights[0].Diffuse = Color.White;
			mVDevice.Lights[0].Update();
			mWorldGeometry.Draw();
			DrawDisks();
			
			// Update sound
			UpdateSound();

			// Draw score
			int[] diskCount;
			int score;
			// The score is worked out each frame from disk positions, so disks that are still
			// sliding can change the total shown.
			CalculateScore(out diskCount, out score);
			if (mCurrentTurn > 3)
			{
				mFont.DrawText(null, "Game over", 5, 5, Color.White);
			}
			else
			{
				mFont.DrawText(null, "Turn: " + mCurrentTurn, 5, 5, Color.White);
			}
			mFont.DrawText(null, "Points: " + diskCount[1] + "x2 " + diskCount[2] + "x3 " + diskCount[3] + "x4 " + diskCount[0] + "x1 = " + score, 5, 5 + mFont.Description.Height, Color.White);

			mVDevice.EndScene();
			mVDevice.Present();

			// Check if music has ended, then replay it
			if (mMusic != null)
			{
				// Setting the position back to 0 loops the music once it stops or reaches its end.
				if (!mMusic.Playing || mMusic.CurrentPosition >= mMusic.Duration)
				{
					mMusic.CurrentPosition = 0;
				}
			}

			// Invalidate so it can be repainted immediately (could be replaced with game loop)
			Invalidate();
		}

		/// <summary>
		/// Casts a ray from the camera through the mouse point and returns where it crosses the
		/// plane y = height, as (x, z). The mouse maps to device coordinates at z 1, the inverse
		/// view-projection takes that point to world space, and the camera-to-point vector is
		/// scaled to reach the plane; for example, at height 0 the scale is -3.315 /
		/// eye_to_vertex.Y.
		/// </summary>
		private DX.Vector2 MouseToWorldPosition(MouseEventArgs args, float height)
		{
			// Half sizes use integer division; with the 792-wide client, mouse x 396 maps to 0 and
			// mouse x 0 maps to -1.
			DX.Vector3 pos = new DX.Vector3(
				(float)(args.X - ClientSize.Width / 2) / (ClientSize.Width / 2),	// X = <-1.0, 1.0>
				(float)(ClientSize.Height / 2 - args.Y) / (ClientSize.Height / 2),	// Y = <-1.0, 1.0> (in reverse for some reason)
				1.0f
			);
			DX.Matrix m = mVDevice.Transform.View * mVDevice.Transform.Projection;
			m.Invert();
			DX.Vector3 eye_to_vertex = DX.Vector3.TransformCoordinate(pos, m) - cWorldCameraPosition;
			float scale_factor = (height - cWorldCameraPosition.Y) / eye_to_vertex.Y;
			DX.Vector3 world_pos = cWorldCameraPosition + scale_factor * eye_to_vertex;
			return new DX.Vector2(world_pos.X, world_pos.Z);
		}
		
		/// <summary>
		/// Returns whether a point may be a throw sample. It must lie in cThrowingArea and overlap
		/// no disk, and the path from the previous sample must not sweep through one. A rejected
		/// point leaves the samples unchanged. An accepted point is stored only when both its
		/// position and its time differ from the latest sample, which then shifts into slot 0;
		/// otherwise the method returns true without storing anything.
		/// </summary>
		private bool UpdateThrowState(DX.Vector2 position)
		{
			if (!cThrowingArea.Contains(position))
				return false;

			foreach (Disk disk in mDisks)
			{
				if (disk.Circle.TestCircleCollision(position, Disk.cRadius)
					|| (mThrowState[1].mIsValid && disk.Circle.TestSweptCircleCollision(mThrowState[1].mPosition, position - mThrowState[1].mPosition, Disk.cRadius)))
				{
					return false;
				}
			}

			float time = GetTime();
			if (mThrowState[1].mIsValid == false || (mThrowState[1].mPosition != position && mThrowState[1].mTime != time))
			{
				mThrowState[0] = mThrowState[1];
				mThrowState[1].mPosition = position;
				mThrowState[1].mTime = time;
				mThrowState[1].mIsValid = true;
			}
			return true;
		}

		private void OnMouseDown(object sender, MouseEventArgs args)
		{
			if (mCurrentTurn > 3)
			{
				// After game over any press starts a new game
				RestartGame();
			}
			else if (mRemainingDisks > 0 && !mIsPickingUp && !mIsThrowing && cPickUpArea.Contains(MouseToWorldPosition(args, 0.0f)))
			{
				// Pick up a disk from the stack and hold it above the table
				mIsPickingUp = true;
				DX.Vector2 position = MouseToWorldPosition(args, cPickupY);
				mPickUpPosition = new DX.Vector3(position.X, cPickupY, position.Y);
			}
		}

		/// <summary>
		/// While a disk is held, it follows the mouse at pickup height. The first accepted table
		/// sample switches to throwing, and that sample becomes mThrowState[1], with slot 0 still
		/// empty.
		/// </summary>
		private void OnMouseMove(object sender, MouseEventArgs args)
		{
			if (mIsPickingUp)
			{
				DX.Vector2 position = MouseToWorldPosition(args, cPickupY);
				mPickUpPosition = new DX.Vector3(position.X, cPickupY, position.Y);

				// The disk is put down once the table point under the mouse is a valid throw sample
				if (UpdateThrowState(MouseToWorldPosition(args, 0.0f)))
				{
					mIsPickingUp = false;
					mIsThrowing = true;
				}
			}
			else if (mIsThrowing)
			{
				// A rejected point keeps the earlier samples, so the drawn disk stays at the last
				// accepted point.
				UpdateThrowState(MouseToWorldPosition(args, 0.0f));
			}
		}

		/// <summary>
		/// A throw needs two valid samples. Releasing while still holding only cancels the pick-up,
		/// and the disk stays counted on the stack.
		/// </summary>
		private void OnMouseUp(object sender, MouseEventArgs args)
		{
			if (mIsPickingUp)
			{
				// When the mouse is released pick up the disk from there
				mIsPickingUp = false;
			}
			else if (mIsThrowing)
			{
				// Update the throw state one last time before checking if a throw is actually occurring
				UpdateThrowState(MouseToWorldPosition(args, 0.0f));

				// When the mouse is released throw the disk
				bool wasThrowing = mIsThrowing;
				// Both slots are cleared before the checks below, so every early return still ends
				// the throw.
				bool isValidThrow = mThrowState[0].mIsValid && mThrowState[1].mIsValid;
				mIsThrowing = false;
				mThrowState[0].mIsValid = false;
				mThrowState[1].mIsValid = false;

				if (wasThrowing && isValidThrow)
				{
					// Velocity comes only from the last two samples, not from the whole drag. For
					// example, samples 0.1 apart taken 0.02 s apart give a speed of 5 per second.
					float time = mThrowState[1].mTime - mThrowState[0].mTime;
					DX.Vector2 delta = mThrowState[1].mPosition - mThrowState[0].mPosition;

					// Check the throw, no divide by zero please
					if (delta.LengthSq() < 1e-6f || time < 1e-3f) return;
					DX.Vector2 position = mThrowState[1].mPosition;
					DX.Vector2 velocity = delta * (1.0f / time);

					// Check spawnable area
					if (!cTableArea.Contains(position)) return;

					// Check overlap
					foreach (Disk disk in mDisks)
					{
						if (disk.Circle.TestCircleCollision(position, Disk.cRadius))
						{
							return;
						}
					}

					// Ok, throw the disk
					mDisks.Add(new Disk(position, velocity));
					// Only a disk that is actually thrown is taken off the stack count.
					mRemainingDisks--;
				}
			}
		}

		/// <summary>
		/// Restart the game in turn 1
		/// </summary>
		private void RestartGame()
		{
			mCurrentTurn = 1;
			mRemainingDisks = 30;
			mFoulDisks = 0;

			// Delete all disks
			foreach (Disk disk in mDisks)
			{
				disk.Dispose();
			}
			mDisks.Clear();
		}

		/// <summary>
		/// End the turn once all its disks are thrown and lie still: disks outside the score areas
		/// go back onto the stack, or onto the foul stack when they left the play area
		/// </summary>
		private void UpdateGameLogic()
		{
			// A turn ends only when the stack is empty, nothing is held or mid-throw, and no disk
			// is moving.
			if (mCurrentTurn > 3 || mRemainingDisks > 0 || mIsPickingUp || mIsThrowing)
				return;

			foreach (Disk disk in mDisks)
			{
				if (disk.IsMoving)
					return;
			}

			// The loop runs backwards so that RemoveAt does not shift entries not yet visited.
			// Disks inside a score area stay on the table into later turns.
			for (int i = mDisks.Count - 1; i >= 0; i--)
			{
				Disk disk = (Disk)mDisks[i];
				if (GetScoreArea(disk.Position) >= 0)
					continue;

				if (cPlayArea.Contains(disk.Position))
					mRemainingDisks++;
				else
					mFoulDisks++;
				disk.Dispose();
				mDisks.RemoveAt(i);
			}
			mCurrentTurn++;
		}

		/// <summary>
		/// Index of the first score area that holds the position, or -1
		/// </summary>
		private static int GetScoreArea(DX.Vector2 position)
		{
			// Example: x 1.860 lies in both area 0 and area 1, so the result is 0.
			return Array.FindIndex(cScoreArea, area => area.Contains(position));
		}

		/// <summary>
		/// Count the disks in the gates worth 1, 2, 3 and 4 points, and score them: each full set of
		/// one disk in every gate is 20 points, every other disk its own worth
		/// </summary>
		private void CalculateScore(out int[] diskCount, out int score)
		{
			diskCount = new int[4];
			foreach (Disk disk in mDisks)
			{
				int area = GetScoreArea(disk.Position);
				// Table x grows to the left on screen, so area 0 is the rightmost gate: areas 0, 1,
				// 2, 3 are worth 1, 4, 3, 2, and the areas beyond repeat that order.
				if (area >= 0)
					diskCount[(8 - area) % 4]++;
			}

			// Example: counts [2,1,3,1] give one full set, so the score is 20 + 1*1 + 0*2 + 2*3 +
			// 0*4 = 27.
			int sets = Math.Min(Math.Min(diskCount[0], diskCount[1]), Math.Min(diskCount[2], diskCount[3]));
			score = 20 * sets;
			for (int k = 0; k < 4; k++)
			{
				score += (diskCount[k] - sets) * (k + 1);
			}
		}

		/// <summary>
		/// Update all disks, including velocity verlet integration, collision detection and resolution
		/// </summary>
		private void UpdatePhysics(float delta_time)
		{
			// The elapsed time is split into substeps; for example, 0.035 s runs as 0.01, 0.01,
			// 0.01 and 0.005, and a zero or negative delta runs nothing. In each substep every
			// disk moves against the full disk list and all walls.
			while (delta_time > 0)
			{
				float partial_delta_time = Math.Min(delta_time, cMaxDeltaTime);

				foreach (Disk disk in mDisks)
				{
					disk.UpdatePhysics(partial_delta_time, mDisks, cCollisionData);
				}

				delta_time -= partial_delta_time;
			}
		}

		/// <summary>
		/// Update all disks that loop sound, and update listener
		/// </summary>
		private void UpdateSound()
		{
			foreach (Disk disk in mDisks)
			{
				disk.UpdateSound(mSDevice);
			}

			// Applies the deferred listener settings made in InitializeSound.
			mListener.CommitDeferredSettings();
		}

		/// <summary>
		/// Example: disk 7 sits 2 steps of 0.118 along x and 1 step of 0.047 up in y from
		/// cRemainingDisksPosition.
		/// </summary>
		private DX.Vector3 CalculateRemainingDiskPosition(int disk)
		{
			return cRemainingDisksPosition
				+ cRemainingDisksDeltaVertical * (disk % cRemainingDisksStackSize)
				+ cRemainingDisksDeltaHorizontal * (disk / cRemainingDisksStackSize);
		}
		
		/// <summary>
		/// Uses the same layout as the stack, stepping -0.118 in z within a layer and 0.047 in x
		/// per layer.
		/// </summary>
		private DX.Vector3 CalculateFoulDiskPosition(int disk)
		{
			return cFoulDisksPosition
				+ cFoulDisksDeltaVertical * (disk % cFoulDisksStackSize)
				+ cFoulDisksDeltaHorizontal * (disk / cFoulDisksStackSize);
		}
		
		/// <summary>
		/// Column c = disk / 5 adds (c + 1) / 2 right steps and c / 2 left steps in y. These cancel
		/// for even c and leave +0.048 for odd c; for example, disk 7 has c 1 and row 2.
		/// </summary>
		private DX.Vector3 CalculateScoredDiskPosition(int slot, int disk)
		{
			return cScoredDisksPosition[slot]
				+ cScoredDisksDeltaVertical * (disk % cScoredDisksStackSize)
				+ cScoredDisksDeltaHorizontalRight * ((disk / cScoredDisksStackSize + 1) / 2)
				+ cScoredDisksDeltaHorizontalLeft * (disk / cScoredDisksStackSize / 2);
		}

		/// <summary>
		/// Draw a disk and any eventual shadow
		/// </summary>
		private void DrawDisk(DX.Vector3 position)
		{
			// Calculate shadow intensity (only applies to table)
			int shadowIntensity = 200;
			// Only disks lying exactly on the table plane (y 0) are shadowed. Held or stacked-up
			// disks keep intensity 200 and get no shadow mesh.
			if (position.Y == 0)
			{
				DX.Vector2 position2D = new DX.Vector2(position.X, position.Z);
				foreach (Rectangle area in cShadowArea)
				{
					if (area.Contains(position2D))
					{
						// Brightness is 255 scaled by closeness to the area edge, floored at 0x40,
						// and the darkest of 200 and all areas wins. For example, distance 0.25
						// gives 127, and 0.5 or more gives 64.
						shadowIntensity = Math.Min(shadowIntensity, (int)Math.Max(0x40, 255 * (cShadowTransitionDistance - area.GetDistanceToEdge(position2D)) / cShadowTransitionDistance));
					}
				}
			}
			// The light is a device state shared by every draw, so it must be set before each
			// disk; OnPaint sets it back to white before the board is drawn.
			mVDevice.Lights[0].Diffuse = Color.FromArgb(255, shadowIntensity, shadowIntensity, shadowIntensity);
			mVDevice.Lights[0].Update();

			// Draw disk
			mVDevice.Transform.World = DX.Matrix.Translation(position);
			mDiskMesh.Draw();
			
			// Draw shadow
			if (position.Y == 0)
			{
				mDiskShadow.Draw();
			}
		}
		
		/// <summary>
		/// The held or throwing disk is drawn first, then the stack without that disk, then the
		/// foul stack and the table disks. The stack is hidden once the game is over.
		/// </summary>
		private void DrawDisks()
		{
			if (mIsPickingUp)
			{
				DrawDisk(mPickUpPosition);
			}
			if (mIsThrowing && mThrowState[1].mIsValid)
			{
				DrawDisk(new DX.Vector3(mThrowState[1].mPosition.X, 0f, mThrowState[1].mPosition.Y));
			}
			if (mCurrentTurn <= 3)
			{
				for (int i = 0; i < mRemainingDisks - (mIsPickingUp || mIsThrowing ? 1 : 0); i++)
				{
					DrawDisk(CalculateRemainingDiskPosition(i));
				}
			}
			for (int i = 0; i < mFoulDisks; i++)
			{
				DrawDisk(CalculateFoulDiskPosition(i));
			}
			foreach (Disk disk in mDisks)
			{
				DrawDisk(disk.Position3D);
			}
		}
		
		/// <summary>
		/// The Conditional attribute drops calls to this method in builds without DEBUG. Lighting
		/// is turned off so the yellow vertex colours show, then turned back on.
		/// </summary>
		[Conditional("DEBUG")]
		private void DrawCollision()
		{
			mVDevice.RenderState.Lighting = false;
			mVDevice.VertexFormat = DXD3D.VertexFormats.Diffuse | DXD3D.VertexFormats.Position;
			mVDevice.Transform.World = DX.Matrix.Identity;
			DXD3D.CustomVertex.PositionColored[] vertices = new DXD3D.CustomVertex.PositionColored[2]; 
			vertices[0].Color = Color.Yellow.ToArgb();
			vertices[1].Color = Color.Yellow.ToArgb();
			foreach (LineSegment2D line in cCollisionData)
			{
				vertices[0].Position = new DX.Vector3(line.mFrom.X, 0f, line.mFrom.Y);
				vertices[1].Position = new DX.Vector3(line.mTo.X, 0f, line.mTo.Y);
				mVDevice.DrawUserPrimitives(DXD3D.PrimitiveType.LineList, 1, vertices);
			}
			mVDevice.RenderState.Lighting = true;
		}

		/// <summary>
		/// Get time in seconds
		/// </summary>
		private float GetTime()
		{
			// DateTime ticks are 100 ns each, so multiplying by 1e-7 gives seconds.
			return (float)(DateTime.Now.Ticks - mStartTime) * 1e-7f;
		}

		/// <summary>
		/// Windows Form Designer generated code
		/// </summary>
		private void InitializeComponent()
		{
			//
			// MainForm
			//
			AutoScale = false;
			AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			ClientSize = new System.Drawing.Size(792, 773);
			Icon = ((System.Drawing.Icon)(new System.Resources.ResourceManager(typeof(MainForm)).GetObject("$this.Icon")));
			Name = "MainForm";
			Text = "SjoelIt";
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}
	}

	/// <summary>
	/// An axis-aligned box in the table plane, stored by its min and max corners. Contains includes
	/// the edges.
	/// </summary>
	public class Rectangle
	{
		public DX.Vector2 mMin;
		public DX.Vector2 mMax;
		
		public Rectangle(DX.Vector2 min, DX.Vector2 max)
		{
			mMin = min;
			mMax = max;
		}
		
		public Rectangle(float minx, float miny, float maxx, float maxy)
		{
			mMin.X = minx;
			mMin.Y = miny;
			mMax.X = maxx;
			mMax.Y = maxy;
		}

		public bool Contains(DX.Vector2 point)
		{
			return point.X >= mMin.X && point.X <= mMax.X && point.Y >= mMin.Y && point.Y <= mMax.Y;
		}
		
		public float GetDistanceToEdge(DX.Vector2 point)
		{
			// Outside the box one term is negative, so the result clamps to 0. Inside, it is the
			// gap to the nearest side; for example, (1,1) in (0,0)-(4,3) gives 1.
			float distance = Math.Min(Math.Min(point.X - mMin.X, mMax.X - point.X), Math.Min(point.Y - mMin.Y, mMax.Y - point.Y));
			if (distance < 0)
			{
				return 0;
			}
			return distance;
		}
	}

	public class RootFinder
	{
		/// <summary>
		/// Finds a root of a x^2 + b x + c in [0, upper_bound], preferring the smaller one; it
		/// returns false when there is no real root or neither root fits. q takes the square root
		/// with the sign of b, so q / a and c / q avoid subtracting nearly equal numbers. Example:
		/// a 1, b -3, c 2 give q 2 and roots 2 and 1, sorted to 1 and 2; an upper bound of 1.5
		/// returns 1.
		/// </summary>
		public static bool FindLowestRootInInterval(float a, float b, float c, float upper_bound, out float x)
		{
			// Solve for root
			float discriminant = b * b - 4 * a * c;
			if (discriminant < 0)
			{
				x = 0;
				return false;
			}
			
			// When b is exactly 0, the sign is taken as +1.
			float q = -0.5f * (b + (b < 0 ? -1 : 1) * (float)Math.Sqrt(discriminant));
			float x0 = q / a;
			float x1 = c / q;

			// Make sure x0 < x1
			if (x1 < x0)
			{
				float t = x1;
				x1 = x0;
				x0 = t;
			}

			// Test various conditions
			if (x0 >= 0 && x0 <= upper_bound)
			{
				x = x0;
				return true;
			}
			if (x1 >= 0 && x1 <= upper_bound)
			{
				x = x1;
				return true;
			}
			x = 0;
			return false;
		}
	}

	/// <summary>
	/// Loads an X file with its materials, textures and effects, and draws each subset with the
	/// device's current world, view and projection.
	/// </summary>
	public class StaticMesh
	{
		private DXD3D.Device mDevice;
		private DXD3D.Mesh mMesh;
		
		private struct Part
		{
			public DXD3D.Material mMaterial;
			public DXD3D.Texture mTexture;
			public DXD3D.Effect mEffect;
		}
		private Part[] mParts;

		public StaticMesh(DXD3D.Device device, string filename)
		{
			mDevice = device;

			DXD3D.EffectInstance[] effect_instances;
			DXD3D.ExtendedMaterial[] materials;
			mMesh = DXD3D.Mesh.FromFile(filename, DXD3D.MeshFlags.Managed, mDevice, out materials, out effect_instances);

			// There is one part per subset, limited to the shorter of the two arrays.
			int parts = Math.Min(materials.Length, effect_instances.Length);
			mParts = new Part[parts];
			for (int i = 0; i < parts; i++)
			{
				mParts[i].mMaterial = materials[i].Material3D;

				if (effect_instances[i].EffectFilename != null)
				{
					// Effect, texture and default-texture paths are cut to the file name, so these
					// files load from the working directory.
					mParts[i].mEffect = DXD3D.Effect.FromFile(mDevice, Path.GetFileName(effect_instances[i].EffectFilename), null, null, DXD3D.ShaderFlags.None, null);
					if (mParts[i].mEffect != null)
					{
						this.SetEffectDefaults(mParts[i].mEffect, effect_instances[i].GetDefaults());
					}
				}

				if (materials[i].TextureFilename != null)
				{
					mParts[i].mTexture = DXD3D.TextureLoader.FromFile(mDevice, Path.GetFileName(materials[i].TextureFilename));
				}
			}
		}
		
		public void Draw()
		{
			// The matrices are read at each Draw, so the caller sets Transform.World beforehand,
			// as DrawDisk does.
			DX.Matrix world_view = mDevice.Transform.World * mDevice.Transform.View;
			DX.Matrix world_view_projection = mDevice.Transform.World * mDevice.Transform.View * mDevice.Transform.Projection;

			for (int part = 0; part < mParts.Length; part++)
			{
				mDevice.Material = mParts[part].mMaterial;

				if (mParts[part].mEffect != null)
				{
					mParts[part].mEffect.SetValue("World", mDevice.Transform.World);
					mParts[part].mEffect.SetValue("View", mDevice.Transform.View);
					mParts[part].mEffect.SetValue("Projection", mDevice.Transform.Projection);
					mParts[part].mEffect.SetValue("WorldView", world_view);
					mParts[part].mEffect.SetValue("WorldViewProj", world_view_projection);

					// Each effect pass draws the subset once. Parts without an effect use the
					// device's fixed lighting with the part's texture.
					for (int passes = mParts[part].mEffect.Begin(DXD3D.FX.None), pass = 0; pass < passes; pass++)
					{
						mParts[part].mEffect.BeginPass(pass);
						mMesh.DrawSubset(part);
						mParts[part].mEffect.EndPass();
					}
					mParts[part].mEffect.End();
				}
				else
				{
					mDevice.SetTexture(0, mParts[part].mTexture);
					mMesh.DrawSubset(part);
				}
			}
		}

		/// <summary>
		/// Applies the defaults stored in the X file, but only for parameters the current technique
		/// uses. String defaults are loaded as texture files after null characters are removed.
		/// Float and dword defaults are set as arrays or as single values, and other types are
		/// ignored.
		/// </summary>
		private void SetEffectDefaults(DXD3D.Effect effect, DXD3D.EffectDefault[] defaults)
		{
			for (int i = 0; i < defaults.Length; i++)
			{
				if (effect.IsParameterUsed(defaults[i].ParameterName, effect.Technique))
				{
					switch (defaults[i].Type)
					{
					case DXD3D.EffectDefaultType.String:
						string texture_name = ((string)(defaults[i].Data)).Replace("\0", "");
						DXD3D.Texture texture = DXD3D.TextureLoader.FromFile(mDevice, Path.GetFileName(texture_name));
						effect.SetValue(defaults[i].ParameterName, texture);
						break;
					case DXD3D.EffectDefaultType.Floats:
						if (defaults[i].Data is Array)
						{
							float[] floats = (float[])defaults[i].Data;
							effect.SetValue(defaults[i].ParameterName, floats);
						}
						else
						{
							float val = (float)defaults[i].Data;
							effect.SetValue(defaults[i].ParameterName, val);
						}
						break;
					case DXD3D.EffectDefaultType.Dword:
						if (defaults[i].Data is Array)
						{
							int[] ints = (int[])defaults[i].Data;
							effect.SetValue(defaults[i].ParameterName, ints);
						}
						else
						{
							int val = (int)defaults[i].Data;
							effect.SetValue(defaults[i].ParameterName, val);
						}
						break;
					default:
						break;
					}
				}
			}
		}
	}
}
