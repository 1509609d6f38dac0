/*
 * Drives the game form through reflection: each test builds a MainForm with its nonpublic
 * constructor, reads and writes its private fields, and invokes its private handlers and
 * game-logic methods directly, so no message loop or real input is needed. Mouse events are made
 * by projecting a point on the table through the view and projection the form set on its device,
 * letting a test name table coordinates instead of pixels. Test parallelization is turned off for
 * the assembly, since every test shares the process's working folder.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.DirectX;
using SjoelIt;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SjoelIt.Tests
{
	public class GameTests : IDisposable
	{
		/// <summary>
		/// DeclaredOnly limits lookups to members MainForm declares itself, so "OnPaint" or
		/// "OnMouseDown" finds MainForm's own method and not a member inherited from Form.
		/// </summary>
		private const BindingFlags cAll = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
		private readonly MainForm mForm;

		public GameTests()
		{
			// The form loads its meshes and sounds from the working folder, as Main does.
			Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
			// The true argument lets Activator use a constructor that is not public.
			mForm = (MainForm)Activator.CreateInstance(typeof(MainForm), true);
		}

		public void Dispose() { mForm.Dispose(); }

		/// <summary>
		/// GetField gives null for a name MainForm does not declare, so a misspelt or renamed field
		/// fails here with a NullReferenceException.
		/// </summary>
		private T Get<T>(string field) { return (T)typeof(MainForm).GetField(field, cAll).GetValue(mForm); }
		private void Set(string field, object value) { typeof(MainForm).GetField(field, cAll).SetValue(mForm, value); }
		/// <summary>
		/// An exception thrown inside the invoked method reaches the test wrapped in a
		/// TargetInvocationException.
		/// </summary>
		private object Call(string method, params object[] args) { return typeof(MainForm).GetMethod(method, cAll).Invoke(mForm, args); }

		private ArrayList Disks { get { return Get<ArrayList>("mDisks"); } }

		private Disk AddDisk(float x, float y, float vx = 0, float vy = 0)
		{
			Disk disk = new Disk(new Vector2(x, y), new Vector2(vx, vy));
			Disks.Add(disk);
			return disk;
		}

		/// <summary>The mouse event over table point (x, y), through the camera the form set up.</summary>
		private MouseEventArgs Mouse(float x, float y)
		{
			Microsoft.DirectX.Direct3D.Device device = Get<Microsoft.DirectX.Direct3D.Device>("mVDevice");
			// The table's (x, y) is the 3D point (x, 0, y), and the world transform is left out;
			// the result is in clip space, from -1 to 1 on each axis.
			Vector3 p = Vector3.TransformCoordinate(new Vector3(x, 0, y), device.Transform.View * device.Transform.Projection);
			int halfWidth = mForm.ClientSize.Width / 2, halfHeight = mForm.ClientSize.Height / 2;
			// Clip space becomes pixels with y flipped: p.X = 0 gives halfWidth, and p.Y = 1 gives
			// row 0 at the top of the client area.
			return new MouseEventArgs(MouseButtons.Left, 1, (int)Math.Round(halfWidth + p.X * halfWidth), (int)Math.Round(halfHeight - p.Y * halfHeight), 0);
		}

		/// <summary>
		/// The handler is called with a null sender and the made-up event.
		/// </summary>
		private void Mouse(string handler, float x, float y) { Call(handler, null, Mouse(x, y)); }

		[Fact]
		public void StartsAtTurnOneWithAFullStackAndPaints()
		{
			using (Graphics g = mForm.CreateGraphics())
			{
				Call("OnPaint", new PaintEventArgs(g, mForm.ClientRectangle));
			}
			Assert.Equal(1, Get<int>("mCurrentTurn"));
			Assert.Equal(30, Get<int>("mRemainingDisks"));
			Assert.Empty(Disks);
		}

		[Fact]
		public void DiskIsPickedUpCarriedAndThrownTheWayTheMouseWent()
		{
			Mouse("OnMouseDown", 1.2f, 2.6f);
			Assert.True(Get<bool>("mIsPickingUp"));
			Mouse("OnMouseMove", 2.5f, 1.8f);
			Assert.True(Get<bool>("mIsThrowing"));
			Thread.Sleep(50);
			Mouse("OnMouseMove", 2.5f, 1.2f);
			Mouse("OnMouseUp", 2.5f, 1.2f);

			Disk disk = Assert.IsType<Disk>(Assert.Single(Disks));
			Assert.Equal(29, Get<int>("mRemainingDisks"));
			// The last move went from y = 1.8 to 1.2 at the same x, so the table y fell; this
			// shows as a negative Z velocity with almost no X.
			Assert.True(disk.Velocity3D.Z < 0 && Math.Abs(disk.Velocity3D.X) < 0.1f * Math.Abs(disk.Velocity3D.Z));
			// The third argument compares to one decimal place only.
			Assert.Equal(1.2f, disk.Position.Y, 1);
		}

		[Fact]
		public void PressBesideTheStackOrReleaseBeforeTheThrowingAreaThrowsNothing()
		{
			Mouse("OnMouseDown", 3.0f, 2.6f);
			Assert.False(Get<bool>("mIsPickingUp"));

			Mouse("OnMouseDown", 1.2f, 2.6f);
			Mouse("OnMouseMove", 1.0f, 2.9f);
			Mouse("OnMouseUp", 1.0f, 2.9f);
			Assert.False(Get<bool>("mIsPickingUp") || Get<bool>("mIsThrowing"));
			Assert.Equal(30, Get<int>("mRemainingDisks"));
			Assert.Empty(Disks);
		}

		[Fact]
		public void PressAfterGameOverStartsANewGame()
		{
			Set("mCurrentTurn", 4);
			Set("mRemainingDisks", 0);
			AddDisk(2.0f, 1.0f);
			Mouse("OnMouseDown", 3.0f, 1.0f);
			Assert.Equal(1, Get<int>("mCurrentTurn"));
			Assert.Equal(30, Get<int>("mRemainingDisks"));
			Assert.Empty(Disks);
		}

		[Theory]
		// One disk in each of areas 0 to 3, and one more in area 3: one full set
		[InlineData(new[] { 1.4f, 2.3f, 3.2f, 4.2f, 4.3f }, new[] { 1, 2, 1, 1 }, 22)]
		// Areas 1, 4, 5 and 6, worth 4, 1, 4 and 3: no full set
		[InlineData(new[] { 2.3f, 5.1f, 6.0f, 6.8f }, new[] { 1, 0, 1, 2 }, 12)]
		// On the line between areas 0 and 1: the first counts
		[InlineData(new[] { 1.860f }, new[] { 1, 0, 0, 0 }, 1)]
		public void ScoreCountsFullSetsAsTwentyAndEveryOtherDiskByItsGate(float[] xs, int[] counts, int expected)
		{
			foreach (float x in xs)
				AddDisk(x, 1.0f);
			object[] args = new object[2];
			// CalculateScore fills its two out parameters, and reflection writes them back into
			// args, which is why args starts with two empty slots.
			Call("CalculateScore", args);
			Assert.Equal(counts, args[0]);
			Assert.Equal(expected, args[1]);
		}

		[Fact]
		public void TurnEndsReturningUnscoredDisksToTheStackOrTheFoulStack()
		{
			Set("mRemainingDisks", 0);
			AddDisk(2.0f, 1.0f);	// in a score area
			AddDisk(0.8f, 1.0f);	// on the board, in no score area
			AddDisk(0.3f, 1.0f);	// outside the play area
			Call("UpdateGameLogic");

			Assert.Equal(2, Get<int>("mCurrentTurn"));
			// Of the two unscored disks, the one on the board goes back to the stack and the one
			// outside the play area goes to the foul stack.
			Assert.Equal(1, Get<int>("mRemainingDisks"));
			Assert.Equal(1, Get<int>("mFoulDisks"));
			Assert.Equal(2.0f, Assert.IsType<Disk>(Assert.Single(Disks)).Position.X);
		}

		[Fact]
		public void NoTurnEndsWhileDisksRemainOneIsHeldOrOneMoves()
		{
			// With 30 disks still in the stack, this call must not end the turn; each later call
			// removes one other reason in turn.
			Call("UpdateGameLogic");
			Set("mRemainingDisks", 0);
			Set("mIsPickingUp", true);
			Call("UpdateGameLogic");
			Set("mIsPickingUp", false);
			Set("mIsThrowing", true);
			Call("UpdateGameLogic");
			Set("mIsThrowing", false);
			AddDisk(3.0f, 1.0f, 0.5f, 0.0f);
			Call("UpdateGameLogic");
			Assert.Equal(1, Get<int>("mCurrentTurn"));
		}

		[Fact]
		public void ThreeTurnsEndInGameOver()
		{
			Set("mRemainingDisks", 0);
			for (int i = 0; i < 4; i++)
				Call("UpdateGameLogic");
			Assert.Equal(4, Get<int>("mCurrentTurn"));
		}
	}
}
