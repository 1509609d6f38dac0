/*
 * Checks disk physics and the collision shapes on their own: each test builds disks directly,
 * steps UpdatePhysics against the walls taken by reflection from the form's static collision data,
 * and compares positions and velocities with hand-worked values. Expected speeds of the disk being
 * updated include one update's friction factor.
 */
using System.Collections;
using System.Reflection;
using Microsoft.DirectX;
using SjoelIt;
using Xunit;

namespace SjoelIt.Tests
{
	public class PhysicsTests
	{
		// The friction every update takes from a disk faster than the static friction speed.
		private const float cFriction = 1.0f - 0.016f;

		/// <summary>
		/// Reads the form's private static wall table, so a rename of that field makes every test
		/// here fail when the class loads.
		/// </summary>
		private static readonly LineSegment2D[] cWalls = (LineSegment2D[])typeof(MainForm)
			.GetField("cCollisionData", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

		[Fact]
		public void DiskBouncesOffAWallAtHalfItsNormalSpeedAndKeepsItsSpeedAlongIt()
		{
			// Driven into the wall at y = 3.070
			Disk disk = new Disk(new Vector2(3.0f, 3.0f), new Vector2(0.5f, 1.0f));
			disk.UpdatePhysics(0.1f, new ArrayList { disk }, cWalls);

			// Position.Y is table y and Velocity3D.Z its speed: the normal part 1.0 is reversed
			// and halved to -0.5, the 0.5 along the wall is kept, and both are then multiplied by
			// the friction factor.
			Assert.Equal(3.070f - Disk.cRadius, disk.Position.Y, 4);
			Assert.Equal(0.5f * cFriction, disk.Velocity3D.X, 4);
			Assert.Equal(-0.5f * cFriction, disk.Velocity3D.Z, 4);
		}

		[Fact]
		public void MovingDiskHitsAStillOneHeadOn()
		{
			Disk mover = new Disk(new Vector2(3.0f, 1.0f), new Vector2(1.0f, 0.0f));
			Disk still = new Disk(new Vector2(3.1f, 1.0f), new Vector2(0.0f, 0.0f));
			mover.UpdatePhysics(0.1f, new ArrayList { mover, still }, cWalls);

			// The mover stops touching at two radii from the still disk; of its speed 1.0, 0.25
			// stays and 0.75 passes on, so the total is kept, and only the mover's own update
			// applies friction.
			Assert.Equal(3.1f - 2 * Disk.cRadius, mover.Position.X, 4);
			Assert.Equal(0.25f * cFriction, mover.Velocity3D.X, 4);
			Assert.Equal(0.75f, still.Velocity3D.X, 4);
			Assert.Equal(0.0f, still.Velocity3D.Z, 4);
		}

		[Fact]
		public void SlowDiskComesToRest()
		{
			Disk disk = new Disk(new Vector2(3.0f, 1.0f), new Vector2(0.01f, 0.0f));
			// Ten steps of 0.01 seconds start from a speed of 0.01, slow enough that the disk must
			// stop within them.
			for (int i = 0; i < 10; i++)
				disk.UpdatePhysics(0.01f, new ArrayList { disk }, cWalls);
			Assert.False(disk.IsMoving);
		}

		[Fact]
		public void SegmentOverlapFindsTheNearestPointAtEitherEndOrBetween()
		{
			LineSegment2D segment = new LineSegment2D(2.0f, 1.0f, 4.0f, 1.0f);
			float radiusSq = Disk.cRadius * Disk.cRadius;
			Vector2 position;

			// Centres above the middle of the segment or just past either end touch it; the
			// nearest point is the centre's projection, clamped to the end points.
			Assert.True(segment.TestCircleCollision(new Vector2(3.0f, 1.02f), radiusSq, out position));
			Assert.Equal(new Vector2(3.0f, 1.0f), position);
			Assert.True(segment.TestCircleCollision(new Vector2(1.99f, 1.01f), radiusSq, out position));
			Assert.Equal(new Vector2(2.0f, 1.0f), position);
			Assert.True(segment.TestCircleCollision(new Vector2(4.01f, 0.99f), radiusSq, out position));
			Assert.Equal(new Vector2(4.0f, 1.0f), position);
			Assert.False(segment.TestCircleCollision(new Vector2(3.0f, 1.1f), radiusSq, out position));
		}

		[Fact]
		public void CircleOverlapGivesTheContactPointOrMisses()
		{
			Circle circle = new Circle(new Vector2(2.0f, 2.0f), 0.5f);
			Vector2 position;

			// At x = 2.9 the tested centre is 0.9 from the circle's centre and overlaps it; at 3.1
			// it is 1.1 away and misses.
			Assert.True(circle.TestCircleCollision(new Vector2(2.9f, 2.0f), 0.5f, out position));
			Assert.Equal(2.4f, position.X, 4);
			Assert.Equal(2.0f, position.Y, 4);
			Assert.False(circle.TestCircleCollision(new Vector2(3.1f, 2.0f), 0.5f, out position));
		}
	}
}
