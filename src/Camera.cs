/*
 * Keeps a Direct3D camera as a position plus a right/up/look basis, and turns it into a view
 * matrix, a perspective projection, their product and six clip planes used to cull axis-aligned
 * boxes. The camera can be changed by free-flight keyboard controls, by placement on a coaster
 * segment, and by ball-following routines that blend the old basis toward a target each frame. It
 * can also be moved by a decaying random shake and by a three-stage level-start flight. Most
 * mutators only change pos, look, right or up. BuildView must run afterwards to re-orthogonalize
 * the basis and refresh view, viewProj and the planes, and several methods call it themselves.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;

namespace RollinCoaster
{
    /// <summary>
    /// Callers read and write the public fields directly. view, proj, viewProj and frustumPlane
    /// match the basis only after SetLens and BuildView have run following a change.
    /// </summary>
    public class Camera
    {
        /// <summary>
        /// Seconds left before an airborne ball makes the follow routines tilt the look target
        /// downward. It is counted down by dt only while the ball is off the coaster surface.
        /// </summary>
        public float jumpingTimeDelay = 0.0f;
        /// <summary>
        /// Total duration given to Quake. The remaining time is divided by it, so the shake
        /// amplitude falls linearly from full to zero.
        /// </summary>
        public float quakeLength;
        /// <summary>
        /// Remaining shake time. UpdateQuake does nothing while this is zero or below.
        /// </summary>
        public float quakeCounter;
        /// <summary>
        /// Amplitude scale for the shake, applied as 0.0001 times this value times the world size.
        /// </summary>
        public float quakeMagnitude;

        /// <summary>
        /// Set once the start countdown is seen, so the level-start flight can report done on the
        /// frame the countdown ends.
        /// </summary>
        private bool isWasStartCountdown = false;
        /// <summary>
        /// Stage of the level-start flight: 0 is the high approach, 1 the pass along the coaster,
        /// and 2 settling behind the ball.
        /// </summary>
        private int zoomInLvlStartCounter = 0;
        /// <summary>
        /// Progress from 0 to 1 between lvlStartPos0 and lvlStartPos1 within the current stage.
        /// </summary>
        private float zoomInLvlStartFraction = 0.0f;
        private Vector3 lvlStartPos0;
        private Vector3 lvlStartPos1;

        /// <summary>
        /// Blend weight from 0 to 1 toward the look-at-point view. FollowBallLookAtPointInit resets
        /// it, and each call raises it by half the true frame time, so it reaches 1 after two
        /// seconds.
        /// </summary>
        public float eventArg;

        /// <summary>
        /// Row-vector view matrix that BuildView builds from the basis and pos.
        /// </summary>
        public Matrix view;

        public Matrix proj;

        /// <summary>
        /// view times proj, recomputed by both SetLens and BuildView; the frustum planes are
        /// extracted from it.
        /// </summary>
        public Matrix viewProj;

        //basis in worldspace

        public Vector3 right;

        public Vector3 up;

        /// <summary>
        /// Look direction. Fly can leave it unnormalized until BuildView normalizes it.
        /// </summary>
        public Vector3 look;

        public Vector3 pos;

        /// <summary>
        /// Fixed world axes taken from FMath at construction. YawPitchRollTo rotates these rather
        /// than the current basis, so its angles are absolute.
        /// </summary>
        public Vector3 rightWorld;

        public Vector3 upWorld;

        public Vector3 lookWorld;

        /// <summary>
        /// Last lens parameters given to SetLens; fieldOfView is in radians.
        /// </summary>
        public float fieldOfView;

        public float aspect;

        public float nearZ;

        public float farZ;

        /// <summary>
        /// Six clip planes in world space, ordered near, far, left, right, top, bottom, normalized
        /// and with normals pointing into the frustum.
        /// </summary>
        private Plane[] frustumPlane;

        /// <summary>
        /// Camera offset from the followed object in the camera's own axes: X along right, Y along
        /// up, Z along look. A negative Z therefore places the camera behind.
        /// </summary>
        public Vector3 dist;

        /// <summary>
        /// Starts at the origin looking down +Z with a lens from GameSetup. BuildView runs before
        /// frustumPlane exists, which is why BuildView checks for null. The planes are first filled
        /// on the next BuildView call.
        /// </summary>
        public Camera()
        {
            view = new Matrix();
            proj = new Matrix();
            viewProj = new Matrix();

            right = new Vector3(1.0f, 0.0f, 0.0f);
            up = new Vector3(0.0f, 1.0f, 0.0f);
            look = new Vector3(0.0f, 0.0f, 1.0f);

            rightWorld = FMath.Right();
            upWorld = FMath.Up();
            lookWorld = FMath.Look();

            pos = new Vector3(0.0f, 0.0f, 0.0f);

            // SetLens multiplies by a view matrix that has not been built yet. BuildView on the
            // next line replaces viewProj with the real product.
            SetLens();
            BuildView();

            //setup the view frustum

            frustumPlane = new Plane[6];
            // The planes stay at their default values until a later BuildView fills them.
            for (int i = 0; i < 6; i++) frustumPlane[i] = new Plane();

            dist = new Vector3(0.0f, 0.0f, 0.0f);

            quakeCounter = 0.0f;
        }

        /// <summary>
        /// Extracts the clip planes directly from viewProj. With row vectors, a point's clip
        /// coordinates are dot products of (x, y, z, 1) with the columns of VP, and each plane is a
        /// column sum or difference. Direct3D clips z to the range 0 to w, so the near plane is the
        /// z column alone rather than w plus z.
        /// </summary>
        public void BuildWorldFrustumPlane()
        {
            Matrix VP = viewProj;

            // Each vector is one column of VP and gives the clip-space x, y, z or w of a point as
            // a dot product.
            Vector4 xAxis = new Vector4(VP.M11, VP.M21, VP.M31, VP.M41);
            Vector4 yAxis = new Vector4(VP.M12, VP.M22, VP.M32, VP.M42);
            Vector4 zAxis = new Vector4(VP.M13, VP.M23, VP.M33, VP.M43);
            Vector4 wAxis = new Vector4(VP.M14, VP.M24, VP.M34, VP.M44);

            //Near

            frustumPlane[0].A = zAxis.X;
            frustumPlane[0].B = zAxis.Y;
            frustumPlane[0].C = zAxis.Z;
            frustumPlane[0].D = zAxis.W;

            //Far

            frustumPlane[1].A = wAxis.X - zAxis.X;
            frustumPlane[1].B = wAxis.Y - zAxis.Y;
            frustumPlane[1].C = wAxis.Z - zAxis.Z;
            frustumPlane[1].D = wAxis.W - zAxis.W;

            //Left

            frustumPlane[2].A = wAxis.X + xAxis.X;
            frustumPlane[2].B = wAxis.Y + xAxis.Y;
            frustumPlane[2].C = wAxis.Z + xAxis.Z;
            frustumPlane[2].D = wAxis.W + xAxis.W;

            //Right

            frustumPlane[3].A = wAxis.X - xAxis.X;
            frustumPlane[3].B = wAxis.Y - xAxis.Y;
            frustumPlane[3].C = wAxis.Z - xAxis.Z;
            frustumPlane[3].D = wAxis.W - xAxis.W;

            //Top

            frustumPlane[4].A = wAxis.X - yAxis.X;
            frustumPlane[4].B = wAxis.Y - yAxis.Y;
            frustumPlane[4].C = wAxis.Z - yAxis.Z;
            frustumPlane[4].D = wAxis.W - yAxis.W;

            //Bottom

            frustumPlane[5].A = wAxis.X + yAxis.X;
            frustumPlane[5].B = wAxis.Y + yAxis.Y;
            frustumPlane[5].C = wAxis.Z + yAxis.Z;
            frustumPlane[5].D = wAxis.W + yAxis.W;

            //Normalize

            for (int i = 0; i < 6; i++) frustumPlane[i].Normalize();
        }


        /// <summary>
        /// Returns false as soon as the box lies wholly on the outer side of any one plane, and
        /// true otherwise. The test is conservative: a box outside near an edge or corner, but not
        /// fully behind a single plane, still counts as visible. BuildView must have run after the
        /// last camera change so the planes match.
        /// </summary>
        public bool isVisible(AxisAlignedBoundingBox AABB)
        {

            //bounding box vertex in plane normal direction

            Vector3 dPlus;
            Vector3 dMinus;

            //loop over all view frustum planes

            for (int i = 0; i < 6; i++)
            {

                //get d-plus and d-minus vertices

                if (frustumPlane[i].A >= 0.0f)
                {
                    // On each axis, dMinus gets the box coordinate that lies farthest along the
                    // plane normal and dPlus the nearest one; only dMinus is used below.
                    dPlus.X = AABB.minPt.X;
                    dMinus.X = AABB.maxPt.X;
                }
                else
                {
                    dPlus.X = AABB.maxPt.X;
                    dMinus.X = AABB.minPt.X;
                }

                if (frustumPlane[i].B >= 0.0f)
                {
                    dPlus.Y = AABB.minPt.Y;
                    dMinus.Y = AABB.maxPt.Y;
                }
                else
                {
                    dPlus.Y = AABB.maxPt.Y;
                    dMinus.Y = AABB.minPt.Y;
                }

                if (frustumPlane[i].C >= 0.0f)
                {
                    dPlus.Z = AABB.minPt.Z;
                    dMinus.Z = AABB.maxPt.Z;
                }
                else
                {
                    dPlus.Z = AABB.maxPt.Z;
                    dMinus.Z = AABB.minPt.Z;
                }

                //test if d-minus outside and bounding box not visible

                float conDPlus = frustumPlane[i].A * dMinus.X +
                                 frustumPlane[i].B * dMinus.Y +
                                 frustumPlane[i].C * dMinus.Z +
                                 frustumPlane[i].D;

                // This is the signed distance of the farthest corner. If even that corner is
                // behind the plane, every corner is. Example: a plane with normal (1,0,0) and D =
                // -5, and a box with x from 1 to 3. The corner at x = 3 gives -2, so the box is
                // rejected.
                if (conDPlus < 0.0f) return false;
            }

            //if all planes test was negative then bounding box visible

            return true;
        }

        /// <summary>
        /// Default lens: a vertical field of view of 1.0471976 radians (60 degrees), the near plane
        /// at 2, and the far plane where the GameSetup fog range ends.
        /// </summary>
        public void SetLens()
        {
            SetLens(1.0471976f, GameSetup.aspect, 2.0f, GameSetup.fogStart + GameSetup.fogRange);
        }

        /// <summary>
        /// Same lens with a far distance chosen by the caller.
        /// </summary>
        public void SetLens(float clippingDistance)
        {
            SetLens(1.0471976f, GameSetup.aspect, 2.0f, clippingDistance);
        }

        /// <summary>
        /// Stores the parameters, builds a left-handed perspective projection and refreshes
        /// viewProj. The frustum planes are not rebuilt here, so isVisible only sees the new far
        /// plane after a BuildView call.
        /// </summary>
        public void SetLens(float fieldOfView, float aspect, float nearZ, float farZ)
        {
            this.fieldOfView = fieldOfView;
            this.aspect = aspect;
            this.nearZ = nearZ;
            this.farZ = farZ;

            proj = Matrix.PerspectiveFovLH(fieldOfView, aspect, nearZ, farZ);

            viewProj = view * proj;
        }

        public void BuildView()
        {

            //keep cameras axes orthogonal to each other

            look.Normalize();

            // look is kept as is; up is rebuilt from look and right, then right from up and look.
            // Any up set by Pitch, Roll or a caller is therefore discarded, except through its
            // effect on look and right. Example: look (0,0,1) and right (1,0,0) give up (0,1,0)
            // and right stays (1,0,0).
            up = Vector3.Cross(look, right);
            up.Normalize();

            right = Vector3.Cross(up, look);
            right.Normalize();

            //build view matrix

            float x = -Vector3.Dot(pos, right);
            // Translation row: the camera position expressed in its own axes and negated, so pos
            // maps to the origin. Example: pos (0,0,-10) with the default basis gives z = 10.
            float y = -Vector3.Dot(pos, up);
            float z = -Vector3.Dot(pos, look);

            // The axes go into columns because Direct3D multiplies row vectors on the left. This
            // makes the matrix the inverse of the camera's rotation and translation.
            view.M11 = right.X;
            view.M21 = right.Y;
            view.M31 = right.Z;
            view.M41 = x;

            view.M12 = up.X;
            view.M22 = up.Y;
            view.M32 = up.Z;
            view.M42 = y;

            view.M13 = look.X;
            view.M23 = look.Y;
            view.M33 = look.Z;
            view.M43 = z;

            view.M14 = 0.0f;
            view.M24 = 0.0f;
            view.M34 = 0.0f;
            view.M44 = 1.0f;

            //update viewProj;

            viewProj = view * proj;

            // Skipped only while the constructor runs, before the plane array is created.
            if (frustumPlane != null) BuildWorldFrustumPlane();
        }

        /// <summary>
        /// Points look at the target but leaves right and up alone and does not rebuild the view.
        /// BuildView later derives the other axes from the new look and the old right.
        /// </summary>
        public void LookAt(Vector3 lookAt)
        {
            look = lookAt - pos;
            look.Normalize();
        }

        /// <summary>
        /// Turns toward the target while staying level: up becomes world up, right is perpendicular
        /// to both, and look is recomputed as the horizontal part of the target direction. Example:
        /// a normalized target direction of (0,1,1) ends as look (0,0,1). Does not call BuildView.
        /// </summary>
        public void LookAtNormalUp(Vector3 lookAt)
        {
            look = lookAt - pos;
            look.Normalize();
            up = FMath.Up();
            right = Vector3.Cross(up, look);
            right.Normalize();
            look = Vector3.Cross(right, up);
            look.Normalize();
        }

        /// <summary>
        /// Rotates look and right about the current up by dYaw radians. Only the basis changes, so
        /// BuildView must follow.
        /// </summary>
        public void Yaw(float dYaw)
        {

            //apply rotation around local up axis

            Matrix rotTrans = Matrix.RotationAxis(up, dYaw);

            look = Vector3.TransformCoordinate(look, rotTrans);
            right = Vector3.TransformCoordinate(right, rotTrans);
        }

        /// <summary>
        /// Sets an absolute orientation by rotating the stored world axes instead of adding to the
        /// current basis. Calling it twice with the same angles gives the same result.
        /// </summary>
        public void YawPitchRollTo(float yaw, float pitch, float roll)
        {
            //apply rotation around local up axis

            Matrix rotTrans = Matrix.RotationYawPitchRoll(yaw, pitch, roll);

            look = Vector3.TransformCoordinate(lookWorld, rotTrans);
            right = Vector3.TransformCoordinate(rightWorld, rotTrans);
            up = Vector3.TransformCoordinate(upWorld, rotTrans);
        }

        /// <summary>
        /// Rotates look and up about right. BuildView rebuilds up from the new look afterwards, so
        /// the pitch survives through look.
        /// </summary>
        public void Pitch(float dPitch)
        {

            //apply rotation around local right axis

            Matrix rotTrans = Matrix.RotationAxis(right, dPitch);

            look = Vector3.TransformCoordinate(look, rotTrans);
            up = Vector3.TransformCoordinate(up, rotTrans);
        }

        /// <summary>
        /// Rotates right and up about look, leaving the view direction unchanged.
        /// </summary>
        public void Roll(float dRoll)
        {
            //apply rotation around local look axis

            Matrix rotTrans = Matrix.RotationAxis(look, dRoll);

            right = Vector3.TransformCoordinate(right, rotTrans);
            up = Vector3.TransformCoordinate(up, rotTrans);
        }

        /// <summary>
        /// Translates by dMove world units along the current look axis; negative values move
        /// backwards. The view is not rebuilt.
        /// </summary>
        public void MoveLookAxis(float dMove)
        {
            pos += dMove * look;
        }

        public void MoveRightAxis(float dMove)
        {
            pos += dMove * right;
        }

        public void MoveUpAxis(float dMove)
        {
            pos += dMove * up;
        }

        /// <summary>
        /// Free-flight control: each held key applies its move or turn scaled by dt, so opposite
        /// keys held together cancel. Steps run in order along look, right and up, then yaw, pitch
        /// and roll, each using the basis left by the previous step. A null state leaves the camera
        /// and its matrices untouched.
        /// </summary>
        public void MoveCamera(float dt, KeyboardState state)
        {

            //move along look axis

            if (state != null)
            {
                // Example: a speed of 100 and dt of 0.02 move the camera 2 units along look for
                // each frame W is held.
                if (state[Key.W])
                {
                    MoveLookAxis(dt * GameSetup.speed);
                }

                if (state[Key.S])
                {
                    MoveLookAxis(-1.0f * dt * GameSetup.speed);
                }

                //move along right axis

                if (state[Key.D])
                {
                    MoveRightAxis(dt * GameSetup.speed);
                }

                if (state[Key.A])
                {
                    MoveRightAxis(-1.0f * dt * GameSetup.speed);
                }

                //move along up axis

                if (state[Key.R])
                {
                    MoveUpAxis(dt * GameSetup.speed);
                }

                if (state[Key.F])
                {
                    MoveUpAxis(-1.0f * dt * GameSetup.speed);
                }

                //yaw

                if (state[Key.RightArrow])
                {
                    Yaw(dt * GameSetup.turnSpeed);
                }

                if (state[Key.LeftArrow])
                {
                    Yaw(-1.0f * dt * GameSetup.turnSpeed);
                }

                //pitch

                if (state[Key.UpArrow])
                {
                    Pitch(dt * GameSetup.pitchSpeed);
                }

                if (state[Key.DownArrow])
                {
                    Pitch(-1.0f * dt * GameSetup.pitchSpeed);
                }

                //roll

                if (state[Key.X])
                {
                    Roll(dt * GameSetup.rollSpeed);
                }

                if (state[Key.Z])
                {
                    Roll(-1.0f * dt * GameSetup.rollSpeed);
                }

                //update the view matrix representing the cameras
                //new orientation after transformation

                BuildView();
            }
        }

        /// <summary>
        /// Sets the position and rebuilds the view at once, unlike the Move*Axis helpers.
        /// </summary>
        public void MoveTo(Vector3 pos)
        {
            this.pos = pos;
            BuildView();
        }

        /// <summary>
        /// Aligns the camera with the segment's middle surface column at index 1 along the segment.
        /// It then offsets the camera from posObj by dist in the new basis and rebuilds the view.
        /// </summary>
        public void PlaceAtSegmentStart(Coaster.CoasterSegment segment, Vector3 posObj)
        {

            //set orthogonal basis using segment forward axis

            right = segment.right[segment.nSurf / 2, 1];
            right.Normalize();

            look = segment.forward[segment.nSurf / 2, 1];
            look.Normalize();

            // Re-orthogonalizes in the same order BuildView uses, so right and look are exact
            // before pos is derived from them.
            up = Vector3.Cross(look, right);
            up.Normalize();

            right = Vector3.Cross(up, look);
            right.Normalize();

            //set the position of the camera at a given distance from the object at dist in local coords

            pos = posObj + dist.Z * look + dist.Y * up + dist.X * right;
            BuildView();
        }

        /// <summary>
        /// Restarts the blend toward the look-at point; call it before the first
        /// FollowBallLookAtPoint of a sequence.
        /// </summary>
        public void FollowBallLookAtPointInit()
        {
            eventArg = 0.0f;
        }

        /// <summary>
        /// Uses the same follow scheme as FollowPlayerBall, plus a blend weighted by eventArg. The
        /// blend turns look toward the direction from the ball to lookAtPoint and up toward world
        /// up, raises the camera and widens the lens. Reads counter.dtTrue instead of taking a dt
        /// parameter.
        /// </summary>
        public void FollowBallLookAtPoint(Vector3 lookAtPoint, PlayerBall ball, LavaMap lava, Level level, Counter counter, LightProperties light, bool isEscapeIsland)
        {
            float dt = counter.dtTrue;
            // eventArg is clamped to 1, so after two seconds of true time the view is fully the
            // look-at view.
            eventArg += dt * 0.5f;
            if (eventArg > 1.0f) eventArg = 1.0f;

            Vector3 oldUp = up;
            Vector3 oldLook = look;

            //set orthogonal basis using ball velocity axis

            float angRatio = ball.move.angularVel.Length() / ball.rollinProp.maxAngularSpeed;
            // The smoothing time shrinks as the ball spins faster: angRatio 0 gives 1.5 s, while
            // angRatio 0.5 gives 0.375, which is raised to the 0.5 floor. Above angRatio 1 the
            // square grows again. Off the surface both times are fixed at 1 s.
            float followSmoothingTimeOnSurf = 1.5f * FMath.Sq(angRatio - 1.0f);
            if (followSmoothingTimeOnSurf < 0.5f) followSmoothingTimeOnSurf = 0.5f;
            float followSmoothingTimeNotOnSurf = 0.75f * FMath.Sq(angRatio - 1.0f);
            if (followSmoothingTimeNotOnSurf < 0.3f) followSmoothingTimeNotOnSurf = 0.3f;
            if(!ball.ride.isOnSurface)
            {
                followSmoothingTimeOnSurf = 1.0f;
                followSmoothingTimeNotOnSurf = 1.0f;
            }

            // The new and old weights sum to 1, giving an exponential blend per frame. Example: dt
            // 0.02 with a 0.5 s time gives a new weight of 0.04 and an old weight of 0.96.
            float speedLookFraction = dt / followSmoothingTimeOnSurf;
            float oldLookFraction = (followSmoothingTimeOnSurf - dt) / followSmoothingTimeOnSurf;
            float speedUpFraction = dt / followSmoothingTimeNotOnSurf;
            float oldUpFraction = (followSmoothingTimeNotOnSurf - dt) / followSmoothingTimeNotOnSurf;

            Vector3 lookAtDir = lookAtPoint - ball.move.position;
            lookAtDir.Normalize();

            float angSpeedFact, dirSpeedFact;

            if (ball.ride.isOnSurface)
            {
                Vector3 unitAng = ball.move.angularVel;
                unitAng.Normalize();
                // nOrth is built perpendicular to the coaster's up vector from the spin axis.
                // Blending it with the velocity direction gives the look target.
                Vector3 nProj = FMath.ProjectOnPlane(ball.ride.coasterOrientationUp, unitAng);
                nProj.Normalize();
                Vector3 upN = ball.ride.coasterOrientationUp;
                upN.Normalize();
                Vector3 nOrth = Vector3.Cross(nProj, upN);
                nOrth.Normalize();
                Vector3 unitSpeed = ball.move.speed; unitSpeed.Normalize();
                // 0.25*(1+dot)^2 maps the alignment of nOrth and velocity from -1..1 to 0..1:
                // aligned gives 1, capped at 0.9 so velocity keeps some weight, and opposite gives
                // 0. Scaling the old weights by at least 0.2 lets the new target dominate after
                // normalization.
                angSpeedFact = 0.25f * FMath.Sq(1.0f + Vector3.Dot(nOrth, unitSpeed));
                angSpeedFact = Math.Min(angSpeedFact, 0.9f);
                Vector3 smoothUp = angSpeedFact * nOrth + (1.0f - angSpeedFact) * unitSpeed; smoothUp.Normalize();
                oldLookFraction *= Math.Max(angSpeedFact, 0.2f);
                oldUpFraction *= Math.Max(angSpeedFact, 0.2f);
                // This factor measures how close the target is to the current look and is squared
                // again, so it falls fast. Example: dot 0 gives 0.25, then 0.0625, which is
                // floored to 0.2 and cuts the old weight to a fifth. Large direction changes are
                // therefore followed quickly.
                dirSpeedFact = 0.25f * FMath.Sq(1.0f + Vector3.Dot(smoothUp, look));
                dirSpeedFact = FMath.Sq(dirSpeedFact);
                oldLookFraction *= Math.Max(dirSpeedFact, 0.2f);
                oldUpFraction *= Math.Max(dirSpeedFact, 0.2f);

                look = smoothUp * speedLookFraction + oldLook * oldLookFraction;
                look.Normalize();
                up = upN * speedUpFraction + oldUp * oldUpFraction;
                up.Normalize();

                // With eventArg 0 this is the plain follow result; with 1, look is exactly the
                // ball-to-target direction and up is world up.
                look = lookAtDir * eventArg + look * (1.0f - eventArg); look.Normalize();
                up = FMath.Up() * eventArg + up * (1.0f - eventArg); up.Normalize();

                // Rebuilds an orthonormal basis while keeping the blended look.
                right = Vector3.Cross(up, look);
                right.Normalize();

                up = Vector3.Cross(look, right);
                up.Normalize();
            }
            else
            {
                Vector3 smoothUp = ball.move.speed;
                smoothUp.Normalize();
                if (jumpingTimeDelay > 0.0f) jumpingTimeDelay -= dt;
                // Lowers the look target while the ball is in the air, once the jump delay has run
                // out and neither a start countdown nor an info screen is showing. Example: a
                // horizontal velocity of (1,0,0) becomes (1,-0.8,0), about (0.78,-0.625,0) after
                // normalizing.
                if (jumpingTimeDelay <= 0.0f & !counter.isStartCountdown & !counter.isStartInfo & !ball.move.contact.isOnGround)
                {
                    smoothUp.Y -= 0.8f;
                    smoothUp.Normalize();
                    dirSpeedFact = 0.25f * FMath.Sq(1.0f + Vector3.Dot(smoothUp, look));
                    oldLookFraction *= Math.Max(dirSpeedFact, 0.2f);
                }
                // Off the surface the up target is world up.
                Vector3 upN = FMath.Up();

                look = smoothUp * speedLookFraction + oldLook * oldLookFraction;
                look.Normalize();
                up = upN * speedUpFraction + oldUp * oldUpFraction;
                up.Normalize();

                look = lookAtDir * eventArg + look * (1.0f - eventArg); look.Normalize();
                up = FMath.Up() * eventArg + up * (1.0f - eventArg); up.Normalize();

                right = Vector3.Cross(up, look);
                right.Normalize();

                right = Vector3.Cross(up, look);
                right.Normalize();

                up = Vector3.Cross(look, right);
                up.Normalize();
            }

            //set the position of the camera at a given distance from the object at dist in local coords

            if(isEscapeIsland)
            {
                // Escape-island framing doubles the look-axis offset and multiplies the up offset
                // by 5.
                pos = ball.move.position + dist.Z * 2.0f * look + dist.Y * 5.0f * up + dist.X * right;
            }
            else
            {
                // The up offset grows with the blend, from a factor of 1 at eventArg 0 to 5.5 at
                // eventArg 1. The last term pulls the camera back along look when time is slowed:
                // timeSlowDownFactor 1 adds nothing, while 0.5 moves it 3 units back. The factor
                // must be nonzero.
                pos = ball.move.position + dist.Z * look + dist.Y * (FMath.Sqrt(eventArg) * 4.5f + 1.0f) * up + dist.X * right - look * (1.0f / FMath.Sq(counter.timeSlowDownFactor) - 1.0f);
            }
            
            //make sure that it is still above the lava

            float lavaMaxlH = Math.Max(lava.Height(level, ball.move.position.X, ball.move.position.Z),
                                       lava.Height(level, pos.X, pos.Z)
                                       );
            // Keeps the camera at least worldHeight*0.0012 above the higher of the lava heights
            // under the ball and under the camera.
            pos.Y = Math.Max(pos.Y, (lavaMaxlH + GameSetup.worldHeight * 0.0012f));

            //speed dependent field of view, blended towards the look at point view

            float minus20rad = ((-ball.move.speed.Length() / ball.rollinProp.maxSpeed * 0.05f + 0.33f) * (1.0f - eventArg) + 0.4f * eventArg) * FMath.PI * counter.timeSlowDownFactor;

            // Field of view in radians is (0.33 - 0.05*speed/maxSpeed) times PI, blended toward
            // 0.4*PI by eventArg and scaled by timeSlowDownFactor. At rest with eventArg 0 that is
            // about 1.04 rad, and at top speed about 0.88 rad, so the view narrows as the ball
            // speeds up. The far plane follows the light's fog end.
            SetLens(minus20rad, GameSetup.aspect, 2.0f, light.fogStart + light.fogRange);

            BuildView();
        }

        /// <summary>
        /// Shakes pos by a random offset on each call, with the amplitude falling linearly to zero
        /// as quakeCounter runs down. The offsets add onto the current pos, so they accumulate
        /// unless something re-places the camera every frame.
        /// </summary>
        public void UpdateQuake(Random rand, Counter counter)
        {
            if (quakeCounter <= 0.0f)
                return;

            quakeCounter -= counter.dt;
            // Example: magnitude 100, length 2 and 1 s left give q = 0.0001*100*0.5 = 0.005. x and
            // z then move by up to 0.5% of worldXSize and y by up to 2% of worldHeight.
            float q = 0.0001f * quakeMagnitude * quakeCounter / quakeLength;

            float dx = ((float)rand.NextDouble() * 2.0f - 1.0f) * GameSetup.worldXSize * q;
            float dz = ((float)rand.NextDouble() * 2.0f - 1.0f) * GameSetup.worldXSize * q;
            float dy = ((float)rand.NextDouble() * 2.0f - 1.0f) * GameSetup.worldHeight * q * 4.0f;
            pos.X += dx;
            pos.Y += dy;
            pos.Z += dz;
            BuildView();
        }

        /// <summary>
        /// Starts or restarts a shake at full amplitude. A length of zero or less leaves
        /// quakeCounter at or below zero, so UpdateQuake ignores it.
        /// </summary>
        public void Quake(float length, float magnitude)
        {
            quakeLength = length;
            quakeMagnitude = magnitude;
            quakeCounter = length;
        }

        /// <summary>
        /// Chase camera: each frame blends the previous look and up toward targets from the ball's
        /// motion and re-orthogonalizes. It then places the camera at dist in the new basis, lifts
        /// it above the lava, sets a speed-dependent lens and rebuilds the view. On the surface the
        /// look target mixes the spin-derived direction with the velocity. In the air it is the
        /// velocity, tilted down after jumpingTimeDelay runs out, with world up as the up target.
        /// </summary>
        public void FollowPlayerBall(PlayerBall ball, LavaMap lava, Level level, float dt, Counter counter, LightProperties light)
        {
            Vector3 oldUp     = up;
            Vector3 oldLook   = look;

            //set orthogonal basis using ball velocity axis

            float angRatio = ball.move.angularVel.Length() / ball.rollinProp.maxAngularSpeed;
            float followSmoothingTimeOnSurf = 1.5f * FMath.Sq(angRatio - 1.0f);
            if (followSmoothingTimeOnSurf < 0.5f) followSmoothingTimeOnSurf = 0.5f;
            float followSmoothingTimeNotOnSurf = 0.75f * FMath.Sq(angRatio - 1.0f);
            if (followSmoothingTimeNotOnSurf < 0.3f) followSmoothingTimeNotOnSurf = 0.3f;
            if (!ball.ride.isOnSurface)
            {
                followSmoothingTimeOnSurf = 1.0f;
                followSmoothingTimeNotOnSurf = 1.0f;
            }
            // dt comes from the caller here, whereas FollowBallLookAtPoint reads counter.dtTrue;
            // the weights follow the same exponential blend.
            float speedLookFraction = dt / followSmoothingTimeOnSurf;
            float oldLookFraction = (followSmoothingTimeOnSurf - dt) / followSmoothingTimeOnSurf;
            float speedUpFraction = dt / followSmoothingTimeNotOnSurf;
            float oldUpFraction = (followSmoothingTimeNotOnSurf - dt) / followSmoothingTimeNotOnSurf;

            Vector3 smoothUp;
            Vector3 upN;
            Vector3 nProj;
            Vector3 nOrth;
            Vector3 unitSpeed;
            float factor;
            if (ball.ride.isOnSurface){ 
                Vector3 unitAng = ball.move.angularVel;
                unitAng.Normalize();
                nProj = FMath.ProjectOnPlane(ball.ride.coasterOrientationUp, unitAng);
                nProj.Normalize();
                upN = ball.ride.coasterOrientationUp;
                upN.Normalize();
                nOrth = Vector3.Cross(nProj, upN);
                nOrth.Normalize();
                unitSpeed = ball.move.speed; unitSpeed.Normalize();
                factor = 0.25f * FMath.Sq(1.0f + Vector3.Dot(nOrth, unitSpeed));
                factor = Math.Min(factor, 0.9f);
                smoothUp = factor * nOrth + (1.0f - factor) * unitSpeed; smoothUp.Normalize();
                oldLookFraction *= Math.Max(factor, 0.2f);
                oldUpFraction *= Math.Max(factor, 0.2f);
                // factor is reused for the second weighting, which measures how far the target is
                // from the current look.
                factor = 0.25f * FMath.Sq(1.0f + Vector3.Dot(smoothUp, look));
                factor = FMath.Sq(factor);
                oldLookFraction *= Math.Max(factor, 0.2f);
                oldUpFraction *= Math.Max(factor, 0.2f);

                look = smoothUp * speedLookFraction + oldLook * oldLookFraction;
                look.Normalize();

                up = upN * speedUpFraction + oldUp * oldUpFraction;
                up.Normalize();

                // Computes right from up and look, then up from look and right, the same order
                // BuildView uses, so the basis used for placement below is orthonormal.
                right = Vector3.Cross(up, look);
                right.Normalize();

                up = Vector3.Cross(look, right);
                up.Normalize();
            } else {
                smoothUp = ball.move.speed;
                smoothUp.Normalize();
                if (jumpingTimeDelay > 0.0f) jumpingTimeDelay -= dt;
                if (jumpingTimeDelay <= 0.0f & !counter.isStartCountdown & !counter.isStartInfo & !ball.move.contact.isOnGround)
                {
                    smoothUp.Y -= 0.8f;
                    smoothUp.Normalize();
                    factor = 0.25f * FMath.Sq(1.0f + Vector3.Dot(smoothUp, look));
                    oldLookFraction *= Math.Max(factor, 0.2f);
                }
                upN = FMath.Up();

                look = smoothUp * speedLookFraction + oldLook * oldLookFraction;
                look.Normalize();
                up = upN * speedUpFraction + oldUp * oldUpFraction;
                up.Normalize();

                right = Vector3.Cross(up, look);
                right.Normalize();

                up = Vector3.Cross(look, right);
                up.Normalize();
            }
            
            

            //set the position of the camera at a given distance from the object at dist in local coords

            Vector3 posNew = ball.move.position +
                       dist.Z * look +
                       dist.Y * up +
                       dist.X * right - look * (1.0f / FMath.Sq(counter.timeSlowDownFactor) - 1.0f);
            
            // The position is set straight from the target with no smoothing; all smoothing comes
            // from the basis blend.
            pos = posNew;

            //make sure that it is still above the lava

            float lavaMaxlH = Math.Max(lava.Height(level, ball.move.position.X, ball.move.position.Z),
                                       lava.Height(level, pos.X, pos.Z)
                                       );
            pos.Y = Math.Max(pos.Y, (lavaMaxlH + GameSetup.worldHeight * 0.0012f));

            //speed dependent field of view

            float minus20rad = (-ball.move.speed.Length() / ball.rollinProp.maxSpeed * 0.05f + 0.33f) * FMath.PI * counter.timeSlowDownFactor;
            
            // Same lens formula as the look-at variant with eventArg held at 0.
            SetLens(minus20rad, GameSetup.aspect, 2.0f, light.fogStart + light.fogRange);
            
            BuildView();
        }

        /// <summary>
        /// Moves pos, look and right toward their targets by a fraction speed*dt of the remaining
        /// gap, an exponential approach. With speed 5 and dt 0.02, each gap shrinks by 10% per
        /// call. A gap under 0.01 for pos or 0.001 for the axes snaps to the target, and speed*dt
        /// must stay at or below 1 to avoid overshooting. look and right are not renormalized and
        /// up is untouched; BuildView renormalizes them and rebuilds up.
        /// </summary>
        public void Fly(Vector3 flyToPoint, Vector3 flyToLook, Vector3 flyToRight, float speed, float dt)
        {
            Vector3 UnitVector = flyToPoint - pos;
            float Length = UnitVector.Length();
            UnitVector.Normalize();
            // step is the gap times speed*dt, so each move is proportional to the distance left.
            float step = Length * speed * dt;
            if (Length < 0.01f)
                pos = flyToPoint;
            else
                pos += UnitVector * step;

            UnitVector = flyToLook - look;
            Length = UnitVector.Length();
            UnitVector.Normalize();
            step = Length * speed * dt;
            if (Length < 0.001f)
                look = flyToLook;
            else
                look += UnitVector * step;

            UnitVector = flyToRight - right;
            Length = UnitVector.Length();
            UnitVector.Normalize();
            step = Length * speed * dt;
            if (Length < 0.001f)
                right = flyToRight;
            else
                right += UnitVector * step;
        }

        /// <summary>
        /// Variant with separate rates for position and orientation, and a coarser 0.1 snap
        /// distance for pos.
        /// </summary>
        public void Fly(Vector3 flyToPoint, Vector3 flyToLook, Vector3 flyToRight, float speedFactorPos, float speedFactorLook, float dt)
        {
            Vector3 UnitVector = flyToPoint - pos;
            float Length = UnitVector.Length();
            UnitVector.Normalize();
            float step = Length * speedFactorPos * dt;
            if (Length < 0.1f)
                pos = flyToPoint;
            else
                pos += UnitVector * step;

            UnitVector = flyToLook - look;
            Length = UnitVector.Length();
            UnitVector.Normalize();
            step = Length * speedFactorLook * dt;
            if (Length < 0.001f)
                look = flyToLook;
            else
                look += UnitVector * step;

            UnitVector = flyToRight - right;
            Length = UnitVector.Length();
            UnitVector.Normalize();
            step = Length * speedFactorLook * dt;
            if (Length < 0.001f)
                right = flyToRight;
            else
                right += UnitVector * step;
        }

        /// <summary>
        /// Jumps pos to the target and eases only look and right.
        /// </summary>
        public void FlyLookOnly(Vector3 flyToPoint, Vector3 flyToLook, Vector3 flyToRight, float speed, float dt)
        {
            pos = flyToPoint;

            Vector3 UnitVector = flyToLook - look;
            float Length = UnitVector.Length();
            UnitVector.Normalize();
            float step = Length * speed * dt;
            if (Length < 0.001f)
                look = flyToLook;
            else
                look += UnitVector * step;

            UnitVector = flyToRight - right;
            Length = UnitVector.Length();
            UnitVector.Normalize();
            step = Length * speed * dt;
            if (Length < 0.001f)
                right = flyToRight;
            else
                right += UnitVector * step;
        }
        /// <summary>
        /// Sets the height only; the view is not rebuilt.
        /// </summary>
        public void PlaceOnGround(GroundMap groundMap, float heightOverGround)
        {
            pos.Y = groundMap.Height(pos.X, pos.Z) + heightOverGround;
        }

        public void SetDistance(Vector3 distance)
        {
            dist = distance;
        }

        /// <summary>
        /// Resets the level-start flight to stage 0; call it before the first ZoomInAtLevelStart.
        /// </summary>
        public void InitZoomInAtLevelStart()
        {
            zoomInLvlStartCounter = 0;
            zoomInLvlStartFraction = 0.0f;
            lvlStartPos0 = new Vector3();
            lvlStartPos1 = new Vector3();
            isWasStartCountdown = false;
        }

        /// <summary>
        /// Drives the level-start flight one frame at a time and returns true once it has finished.
        /// Each stage moves a target point from lvlStartPos0 to lvlStartPos1 as
        /// zoomInLvlStartFraction rises by counter.dt times the stage speed, and the camera chases
        /// that point with Fly while staying above the ground. The flight finishes when a running
        /// start countdown ends, or in stage 2 once pos, look and right match the chase-camera
        /// pose.
        /// </summary>
        public Boolean ZoomInAtLevelStart(PlayerBall ball, GroundMap groundMap, Counter counter, Coaster coaster, bool isGoDone)
        {
            Boolean isDone = false;
            float speed = 0.5f;
            if (counter.isStartCountdown) isWasStartCountdown = true;
            // The countdown path ends the flight whatever the current stage.
            if (!counter.isStartCountdown & isWasStartCountdown) isDone = true;
            // Skips to the end of stage 2 so the camera heads straight for the chase position.
            if (isGoDone)
            {
                zoomInLvlStartFraction = 1.0f;
                zoomInLvlStartCounter = 2;
            }
            

            Vector3 sideway;
            switch (zoomInLvlStartCounter)
            {
                case 0:
                    // Stage 0 starts beyond the last segment, 2000 units out along the horizontal
                    // line from the first to the last segment, at four times worldHeight. It
                    // descends to worldHeight/10 above the last segment; at speed 0.6 it lasts
                    // about 1.7 s.
                    sideway = coaster.segments[coaster.nSegments - 1].pos - coaster.segments[0].pos;
                    sideway.Y = 0.0f;
                    sideway.Normalize();
                    lvlStartPos0 = coaster.segments[coaster.nSegments - 1].pos + 2000.0f * sideway;
                    lvlStartPos0.Y = GameSetup.worldHeight * 4.0f;
                    lvlStartPos1 = coaster.segments[coaster.nSegments - 1].pos;
                    lvlStartPos1.Y += GameSetup.worldHeight / 10.0f;
                    speed = 0.6f;
                    break;
                // Stage 1 sweeps from above the last segment to 15 units above the first, taking
                // about 2.5 s.
                case 1:
                    lvlStartPos0 = coaster.segments[coaster.nSegments - 1].pos;
                    lvlStartPos0.Y += GameSetup.worldHeight / 10.0f;
                    lvlStartPos1 = coaster.segments[0].pos;
                    lvlStartPos1.Y += 15.0f;
                    speed = 0.4f;
                    break;
                // Stage 2 moves from above the first segment to the chase position behind the
                // ball, which is recomputed each frame from the current basis. It takes about 1 s.
                default:
                    lvlStartPos0 = coaster.segments[0].pos;
                    lvlStartPos0.Y += 15.0f;
                    lvlStartPos1 = ball.move.position + dist.Z * look + dist.Y * up + dist.X * right;
                    speed = 1.0f;
                    break;
            }

            Boolean isVeryBeg = false;
            // On the very first call the camera jumps to the stage start. Its orientation is also
            // set directly below, so Fly does not sweep in from the previous view.
            if (zoomInLvlStartFraction <= 0.00001f & zoomInLvlStartCounter == 0)
            {
                pos = lvlStartPos0; // initial position
                isVeryBeg = true;
            }

            Vector3 posNew = Vector3.Lerp(lvlStartPos0, lvlStartPos1, zoomInLvlStartFraction);

            // camera above the ground
            float px = posNew.X;
            float pz = posNew.Z;
            float groundMaxH = groundMap.Height(px, pz);
            // The target is kept worldHeight*0.005 above the ground before the camera chases it.
            posNew.Y = Math.Max(posNew.Y, (groundMaxH + GameSetup.worldHeight * 0.005f));

            if (zoomInLvlStartCounter <= 2)
            {
                // The fraction carries over into the next stage: 1.05 in stage 0 becomes 0.05 in
                // stage 1. In stage 2 it clamps at 1.
                zoomInLvlStartFraction += counter.dt * speed;
                if (zoomInLvlStartFraction >= 1.0f)
                {
                    if (zoomInLvlStartCounter < 2)
                    {
                        zoomInLvlStartFraction -= 1.0f;
                        zoomInLvlStartCounter++;
                    }
                    else zoomInLvlStartFraction = 1.0f;
                }
            }

            //view
            Vector3 sphereOfInfluencePos = ball.move.position + dist.Z * look + dist.Y * up + dist.X * right;
            Vector3 newLook;
            Vector3 newRight;
            // The final stage aligns with the first segment's middle surface. Earlier stages face
            // the chase position from the target point, with right kept horizontal because it is
            // crossed from world up.
            if (zoomInLvlStartCounter >= 2)
            {
                newRight = coaster.segments[0].right[coaster.segments[0].nSurf / 2, 1];
                newLook = coaster.segments[0].forward[coaster.segments[0].nSurf / 2, 1];
            }
            else
            {
                newLook = sphereOfInfluencePos - posNew;
                newRight = Vector3.Cross(FMath.Up(), newLook);
            }

            // basis along new view look and right vectors and intial up vector
            
            newLook.Normalize();

            newRight.Normalize();

            // Uses the same order of cross products as BuildView, giving an orthonormal target
            // basis.
            Vector3 newUp = Vector3.Cross(newLook, newRight);
            newUp.Normalize();

            newRight = Vector3.Cross(newUp, newLook);
            newRight.Normalize();

            
            if (isVeryBeg)
            {
                look = newLook;
                right = newRight;
                up = FMath.Up();
            }
            // A rate of 5 in the five-argument Fly closes 5*dt of each gap per frame.
            Fly(posNew, newLook, newRight, 5.0f, counter.dt);


            // check distance from the ground
            px = pos.X;
            pz = pos.Z;
            groundMaxH = groundMap.Height(px, pz);
            // Checked again because Fly moves pos in a straight line toward the target, and that
            // line can pass below the ground.
            pos.Y = Math.Max(pos.Y, (groundMaxH + GameSetup.worldHeight * 0.005f));

            BuildView(); // camera constructed

            // Records the current stage and fraction in the counter's statistics each frame.
            counter.AddMoreStats("STARTLVL; counter: " + zoomInLvlStartCounter.ToString() + ", frac: " + zoomInLvlStartFraction.ToString("N2"));

            // end condition
            if (zoomInLvlStartCounter >= 2)
            {
                // The look and right orientation errors and the position gap must all be under
                // 0.01 to finish.
                Vector3 lookDiff = newLook - look;
                Vector3 rightDiff = newRight - right;
                float lookDiffLen = lookDiff.Length();
                float rightDiffLen = rightDiff.Length();
                // The position gap is measured against sphereOfInfluencePos, which was taken
                // before this frame's Fly from the basis at that time.
                Vector3 sphereOfInfluenceVector = sphereOfInfluencePos - pos;
                float sphereOfInfluenceVectorLen = sphereOfInfluenceVector.Length();
                if (lookDiffLen < 0.01f & rightDiffLen < 0.01f & sphereOfInfluenceVectorLen < 0.01f)
                    isDone = true;
            }

            // Returns false while the flight is still running.
            return isDone;

            
        }
    }
}
