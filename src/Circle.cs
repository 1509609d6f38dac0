/*
 * Detects and resolves collisions for sliding disks on a 2D plane and plays 3D sounds for them.
 * Circle and LineSegment2D answer two questions: whether a circle overlaps now, and at what
 * fraction of a straight move it first touches. Each swept test takes a fraction as an upper limit
 * and lowers it on a hit. Disk.UpdatePhysics runs these swept tests against all segments and other
 * disks, stops at the earliest valid contact, changes velocity and applies friction; it also sets
 * a flag that Disk.UpdateSound reads later. UpdateSound clones the static sound buffers on its
 * first call, so sCollideSound and sSlideSound must be assigned before it runs.
 */
using System;
using System.Collections;
using System.Diagnostics;
using Microsoft.DirectX;

namespace SjoelIt
{
	// ============================================================================

	public class Circle
	{
		Vector2				mCenter;
		float							mRadius;

		// ------------------------------------------------------------------------

		public Circle( Vector2 center, float radius )
		{
			this.mCenter = center;
			this.mRadius = radius;
		}

		/// <summary>
		/// The test is strict, so touching circles do not count. Example: this circle at (2,2) with
		/// radius 0.5 and another at (0,2) with radius 1 give toCenter (2,0) and position (1,2);
		/// LengthSq 4 is not below 2.25, so the result is false.
		/// </summary>
		public bool		TestCircleCollision( Vector2 center, float radius, out Vector2 position )
		{
			// Contact point: from the other center, one radius toward this circle's center.
			Vector2		toCenter = mCenter - center;
			position = center + toCenter * (radius / toCenter.Length());
			return toCenter.LengthSq() < (mRadius + radius) * (mRadius + radius);
		}

		public bool		TestCircleCollision( Vector2 center, float radius )
		{
			Vector2		position;
			return TestCircleCollision( center, radius, out position );
		}

		public bool		TestCircleCollision( Circle circle, out Vector2 position )
		{
			return TestCircleCollision( circle.mCenter, circle.mRadius, out position );
		}

		public bool		TestCircleCollision( Circle circle )
		{
			Vector2		position;
			return TestCircleCollision( circle, out position );
		}

		public bool		TestSweptCircleCollision( Vector2 begin, Vector2 delta, float radius, ref float fraction, out Vector2 position )
		{
			// If the circle already overlaps at the start of the move, the contact happens at
			// fraction 0 and no root is solved.
			if( TestCircleCollision( begin, radius, out position ) )
			{
				fraction = 0.0f;
				return true;
			}

			float newFraction;
			
			// Points on the path are begin + t·delta, and contact is where |A + t·delta|² =
			// (R+r)². Expanding this gives the coefficients a, b and c below.
			Vector2 A = begin - mCenter;

			float a = delta.LengthSq();
			float b = 2*Vector2.Dot( A, delta );
			float c = A.LengthSq() - (mRadius + radius) * (mRadius + radius);

			// The current fraction is passed as the limit. Only on success does the returned root
			// replace it, so a caller keeps its earlier, nearer hit otherwise.
			if( !RootFinder.FindLowestRootInInterval( a, b, c, fraction, out newFraction ) )
			{
				return false;
			}

			fraction = newFraction;

			Vector2		proposedCircleCenter = begin + newFraction * delta;
			Vector2		toCenter = mCenter - proposedCircleCenter;
			// The contact point uses the same construction as the static test, but from the center
			// at the moment of impact.
			position = proposedCircleCenter + toCenter * (radius / toCenter.Length());

			return true;
		}

		public bool TestSweptCircleCollision( Vector2 begin, Vector2 delta, float radius )
		{
			// A fraction of 1 lets the test consider the whole of delta.
			float			fraction = 1.0f;
			Vector2	position;
			return TestSweptCircleCollision( begin, delta, radius, ref fraction, out position );
		}

		[ Conditional( "DEBUG" ) ]
		public static void Test()
		{
			Circle		c = new Circle( new Vector2( 2.0f, 2.0f ), 0.5f );	
		}
	}

	// ============================================================================

	public class Disk : IDisposable
	{
		// --------------------------------
		// Physical properties

		public static readonly float cRadius = 0.026f;
		private static readonly float cStaticFrictionVelocity 		= 0.02f;
		private static readonly float cStaticFriction				= 0.5f;
		private static readonly float cDynamicFriction				= 0.016f;
		private static readonly float cCollisionEpsilon				= 0.5f;

		// --------------------------------
		// Sound-related stuff

		public static Microsoft.DirectX.DirectSound.SecondaryBuffer	sCollideSound;
		public static Microsoft.DirectX.DirectSound.SecondaryBuffer	sSlideSound;

		// --------------------------------

		public Vector2			Position
		{
			get { return mPosition; }
		}

		public Vector3			Position3D
		{
			// Maps the plane's (X,Y) to 3D as (X, height, Y), so the plane's Y becomes the 3D Z
			// axis.
			get { return new Vector3( mPosition.X, mPositionY, mPosition.Y ); }
		}

		public Vector3			Velocity3D
		{
			get
			{
				if( !IsMoving )
				{
					return new Vector3( 0.0f, 0.0f, 0.0f );
				}
				else
				{
					return new Vector3( mVelocity.X, 0.0f, mVelocity.Y );
				}
			}
		}

		public Circle			Circle
		{
			get { return new Circle( mPosition, Disk.cRadius ); }
		}

		public bool				IsMoving
		{
			// Speeds at or below 0.001 count as stopped. A disk with mIsMovable false never counts
			// as moving.
			get { return mIsMovable && mVelocity.LengthSq() > 0.001f * 0.001f; }
		}

		private bool			mIsMovable				= true;
		private float			mPositionY				= 0.0f;

		Vector2				mPosition;
		Vector2				mVelocity;
		private bool					mNeedCollisionSound		= false;

		private Microsoft.DirectX.DirectSound.SecondaryBuffer mSlideSound;
		private Microsoft.DirectX.DirectSound.Buffer3D		 mSlideSound3D;

		private Microsoft.DirectX.DirectSound.SecondaryBuffer mCollideSound;
		private Microsoft.DirectX.DirectSound.Buffer3D		 mCollideSound3D;

		public Disk( Vector2 position, Vector2 velocity )
		{
			this.mPosition = position;
			this.mVelocity = velocity;
		}

		~Disk()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// UpdateSound creates all four buffers together, so checking one of them covers all
			// four.
			if( mCollideSound != null )
			{
				mCollideSound.Dispose();
				mCollideSound = null;

				mCollideSound3D.Dispose();
				mCollideSound3D = null;

				mSlideSound.Dispose();
				mSlideSound = null;

				mSlideSound3D.Dispose();
				mSlideSound3D = null;
			}
		}

		public void UpdatePhysics( float delta_time, ArrayList all_disks, LineSegment2D[] collision )
		{
			if( !IsMoving )
			{
				// We do not have enough velocity to move
				return;
			}

			// This is the displacement for this step. The swept tests below measure fractions of
			// it.
			Vector2 velocity = this.mVelocity * delta_time;

			// Determine the fraction and contact point of the
			// nearest collision.
			Vector2		contactPoint = new Vector2( 0.0f, 0.0f );
			float		minFraction = 1.0f;
			Disk		hitByDisk = null;
			bool		hasCollision = false;

			foreach( LineSegment2D c in collision )
			{
				// Each test works on a copy of the limit, so minFraction only changes once the
				// direction check also passes.
				float		newMinFraction = minFraction;
				Vector2		position;
				// The segment overload expects a squared radius, so cRadius² is passed here.
				if( c.TestSweptCircleCollision( mPosition, velocity, Disk.cRadius * Disk.cRadius, ref newMinFraction, out position ) &&
					Vector2.Dot( mPosition + newMinFraction * velocity - position, mVelocity ) < 0.0f )
				{
					contactPoint = position;
					minFraction = newMinFraction;
					hasCollision = true;
				}
			}

			foreach( Disk d in all_disks )
			{
				if( d == this )
				{
					continue;
				}

				float		newMinFraction = minFraction;
				Vector2		position;
				// Circle's own radius is cRadius, so contact occurs at a center distance of
				// 2·cRadius.
				if ( d.Circle.TestSweptCircleCollision( mPosition, velocity, Disk.cRadius, ref newMinFraction, out position ) &&
					Vector2.Dot( mPosition + newMinFraction * velocity - position, mVelocity ) < 0.0f )
				{
					contactPoint = position;
					minFraction = newMinFraction;
					hitByDisk = d;
					hasCollision = true;
				}
			}

			if( hasCollision )
			{
				mNeedCollisionSound = true;
					
				// The disk advances only to the earliest contact. The rest of this step's motion
				// is dropped.
				mPosition += minFraction * velocity;

				if( hitByDisk == null || !hitByDisk.mIsMovable )
				{
					Vector2		hitDir = mPosition - contactPoint;
					// Splits the velocity into a part along the contact direction and a tangent
					// part, then reverses and halves the normal part. Example: velocity (1,0) with
					// hitDir (−0.026,0) gives a normal part of (1,0), a tangent part of 0 and a
					// new velocity of (−0.5,0).
					Vector2		normalVelocity = Vector2.Dot( hitDir, mVelocity ) / hitDir.LengthSq() * hitDir;
					Vector2		tangentVelocity = mVelocity - normalVelocity;
					mVelocity = tangentVelocity - cCollisionEpsilon * normalVelocity;
				}
				else
				{
					Vector2 collisionNormal = mPosition - hitByDisk.mPosition;

					// The impulse is applied only while the disks approach each other along the
					// line between their centers.
					if( Vector2.Dot( collisionNormal, mVelocity - hitByDisk.mVelocity ) < 0.0f )
					{
						collisionNormal.Normalize();

						Vector2		relativeDiskVelocity = (mVelocity - hitByDisk.mVelocity);

						// The impulse is split equally between the two disks. Example: this disk
						// moves at (−1,0), the other is at rest and the normal is (1,0). The dot
						// product is −1, so Vn = 1.5·1/2 = 0.75. This disk ends at (−0.25,0) and
						// the other at (−0.75,0), so the total of −1 is kept.
						float Vn = -(1.0f + cCollisionEpsilon ) * Vector2.Dot( relativeDiskVelocity, collisionNormal ) / 2.0f;

						mVelocity += Vn * collisionNormal;
						hitByDisk.mVelocity -= Vn * collisionNormal;
					}
					else
					{
						// The disks are not approaching, so only this disk's own normal component
						// is reversed, as for a fixed obstacle.
						Vector2		normalVelocity = Vector2.Dot( collisionNormal, mVelocity ) / collisionNormal.LengthSq() * collisionNormal;
						Vector2		tangentVelocity = mVelocity - normalVelocity;
						mVelocity = tangentVelocity - cCollisionEpsilon * normalVelocity;
					}
				}
			}
			else
			{
				mPosition += velocity;
			}
			
			// Friction is applied once per call, whatever delta_time is, and also after a
			// collision. Below 0.02 the speed halves on each call; otherwise it drops by 1.6%.
			if( mVelocity.Length() < cStaticFrictionVelocity )
			{
				mVelocity *= 1.0f - cStaticFriction;
				return;
			}

			mVelocity *= 1.0f - cDynamicFriction;
		}

		public void UpdateSound( Microsoft.DirectX.DirectSound.Device device )
		{
			// On the first call, the shared static buffers are cloned for this device. Deferred
			// mode holds 3D parameter changes until the listener commits its deferred settings.
			if( mCollideSound == null )
			{
				mCollideSound = sCollideSound.Clone( device );
				mCollideSound3D = new Microsoft.DirectX.DirectSound.Buffer3D( mCollideSound );
				mCollideSound3D.Deferred = true;

				mSlideSound = sSlideSound.Clone( device );
				mSlideSound3D = new Microsoft.DirectX.DirectSound.Buffer3D( mSlideSound );
				mSlideSound3D.Deferred = true;

			}

			// The collision flag stays set until an update with a speed above 0.05 plays it.
			if( mNeedCollisionSound && this.mVelocity.LengthSq() > 0.05f * 0.05f )
			{
				mCollideSound3D.Position = this.Position3D;
				mCollideSound3D.Velocity = this.Velocity3D;
				// The volume is in hundredths of a decibel. Speeds of 1 or more give −500; a speed
				// of 0.5 gives about −1581; a speed of 0.05 gives about −4457.
				mCollideSound.Volume = (int)(-500.0*Math.Pow( 10.0, Math.Max( 0.0f, 1.0f - mVelocity.Length() ) ));

				mCollideSound.Play( 0, Microsoft.DirectX.DirectSound.BufferPlayFlags.Default );
				mNeedCollisionSound = false;
			}

			if( this.mVelocity.LengthSq() > 0.03f * 0.03f )
			{
				mSlideSound3D.Position = this.Position3D;
				mSlideSound3D.Velocity = this.Velocity3D;
				mSlideSound.Volume = (int)(-500.0*Math.Pow( 10.0, Math.Max( 0.0f, 1.0f - mVelocity.Length() ) ));

				// The looping slide sound is started only when it is not already playing, so
				// repeated calls keep one loop running.
				if( !mSlideSound.Status.Playing )
				{ 
					mSlideSound.Play( 0, Microsoft.DirectX.DirectSound.BufferPlayFlags.Looping );
				}
			}
			else
			{
				// The slide sound stops once the speed falls to 0.03 or below.
				mSlideSound.Stop();
			}
		}

		// ------------------------------------------------------------------------ 
		// ------------------------------------------------------------------------

		[ Conditional( "DEBUG" ) ]
		public void DebugDraw( Microsoft.DirectX.Direct3D.Device device )
		{
			// Lighting is turned off so the vertex colors show as they are, then turned back on at
			// the end.
			device.RenderState.Lighting = false;
			device.VertexFormat = Microsoft.DirectX.Direct3D.VertexFormats.Position | Microsoft.DirectX.Direct3D.VertexFormats.Diffuse;
			device.Transform.World = Matrix.Identity;

			Microsoft.DirectX.Direct3D.CustomVertex.PositionColored[]		lines = new Microsoft.DirectX.Direct3D.CustomVertex.PositionColored[ 2 ];
			
			lines[ 0 ].Position = new Vector3( mPosition.X, mPositionY + 0.02f, mPosition.Y );
			lines[ 0 ].Color = System.Drawing.Color.Green.ToArgb();

			// The line ends at position + velocity, so its length is the distance travelled in one
			// time unit at the current speed.
			lines[ 1 ].Position = new Vector3( mPosition.X + mVelocity.X, 0.02f, mPosition.Y + mVelocity.Y );
			lines[ 1 ].Color = System.Drawing.Color.Green.ToArgb();

			device.DrawUserPrimitives( Microsoft.DirectX.Direct3D.PrimitiveType.LineList, 1, lines );

			device.RenderState.Lighting = true;
		}

	}

	// ============================================================================

	public class LineSegment2D
	{
		public Vector2		mFrom;
		public Vector2		mTo;

		// ------------------------------------------------------------------------

		public LineSegment2D( Vector2 from, Vector2 to )
		{
			this.mFrom = from;
			this.mTo = to;
		}

		public LineSegment2D( float fromX, float fromY, float toX, float toY )
			: this( new Vector2( fromX, fromY ), new Vector2( toX, toY ) )
		{
		}

		public bool TestCircleCollision( Vector2 center, float radius_sq, out Vector2 position )
		{
			// Nearest point of the segment: the projection of center onto the line, clamped to
			// the ends.
			Vector2		lineDiff = mTo - mFrom;
			// Projects center onto the line and clamps the parameter to [0,1]. Example: for the
			// segment (2,1)–(4,1) and center (5,2), the parameter is 6/4 = 1.5, which clamps to 1.
			// That gives the point (4,1) at a squared distance of 2.
			float		t = Math.Max( 0.0f, Math.Min( 1.0f, Vector2.Dot( center - mFrom, lineDiff ) / lineDiff.LengthSq() ) );
			position = mFrom + t * lineDiff;
			return (center - position).LengthSq() < radius_sq;
		}

		// ------------------------------------------------------------------------

		public bool TestSweptCircleCollision( Vector2 begin, Vector2 delta, float radius_sq, ref float fraction, out Vector2 position )
		{
			// If the circle already overlaps at the start of the move, the result is fraction 0
			// with the nearest point of the segment.
			if( TestCircleCollision( begin, radius_sq, out position ) )
			{
				fraction = 0.0f;
				return true;
			}

			bool		result = false;
			float fraction2;

			// --------------------------------
			// Cylinder against 'from'-end (ie. circle collision)

			Vector2 A = mFrom - begin;

			// These coefficients are the negated form of |begin + t·delta − mFrom|² − r² = 0. The
			// roots are unchanged, and a is reused for the 'to'-end.
			float a = -delta.LengthSq();
			float b = 2*Vector2.Dot( delta, A );
			float c = radius_sq - A.LengthSq();

			// Each later test below gets the fraction left by the earlier ones, and a success
			// overwrites both fraction and position.
			if( RootFinder.FindLowestRootInInterval( a, b, c, fraction, out fraction2 ) )
			{
				result = true;
				fraction = fraction2;
				position = mFrom;
			}

			// --------------------------------
			// Cylinder against line

			Vector2		lineDiff = mTo - mFrom;
			float		deltaDotLineDiff = Vector2.Dot( lineDiff, delta );
			float		APdotLineDiff = Vector2.Dot( lineDiff, A );
			float		lineDiffLengthSq = lineDiff.LengthSq();

			// These solve squared distance to the infinite line = r², multiplied through by
			// |lineDiff|² to avoid a division. This is built on the 'from'-end coefficients plus
			// the squared projection terms.
			float a2 = lineDiffLengthSq * a + deltaDotLineDiff * deltaDotLineDiff;
			float b2 = lineDiffLengthSq * b - 2.0f * APdotLineDiff * deltaDotLineDiff;
			float c2 = lineDiffLengthSq * c + APdotLineDiff*APdotLineDiff;
			
			if( RootFinder.FindLowestRootInInterval( a2, b2, c2, fraction, out fraction2 ) )
			{
				// This is the projection of the impact center onto lineDiff, scaled by
				// |lineDiff|². A value between 0 and lineDiffLengthSq means the contact lies
				// between the segment's ends.
				float t = fraction2 * deltaDotLineDiff - APdotLineDiff;

				if( t >= 0 && t <= lineDiffLengthSq )
				{
					result = true;
					fraction = fraction2;
					// Dividing by lineDiffLengthSq turns the scaled projection back into a point
					// on the segment.
					position = mFrom + lineDiff * (t / lineDiffLengthSq );
				}
			}
			
			// --------------------------------
			// Cylinder agains 'to'-end (ie. circle collision)

			Vector2 A2 = mTo - begin;

			// The 'to'-end uses the same construction as the 'from'-end, with the same a because
			// delta has not changed.
			float b3 = 2*Vector2.Dot( delta, A2 );
			float c3 = radius_sq - A2.LengthSq();

			if( RootFinder.FindLowestRootInInterval( a, b3, c3, fraction, out fraction2 ) )
			{
				result = true;
				fraction = fraction2;
				position = mTo;
			}

			return result;
		}

		public bool TestSweptCircleCollision( Vector2 begin, Vector2 delta, float radius )
		{
			float fraction = 1.0f;
			Vector2 position;
			// Squares the radius here, because the full overload takes a squared radius.
			return TestSweptCircleCollision( begin, delta, radius * radius, ref fraction, out position );
		}

		// ------------------------------------------------------------------------
		
		[ Conditional( "DEBUG" ) ]
		public static void Test()
		{
			// Because of the Conditional attribute, calls to Test are compiled only where DEBUG is
			// defined. It only constructs a segment.
			LineSegment2D		l = new LineSegment2D( 2.0f, 1.0f, 4.0f, 1.0f );
		}

	}

}
