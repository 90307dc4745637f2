/*
 * Simulates a rolling ball one time step at a time and builds the matrices and shader values used
 * to draw it. Movement holds the ball's state. Its MoveRollingBall method adds up gravity,
 * buoyancy, drag and contact friction into one force and one torque, integrates spin, velocity and
 * position, and then corrects the velocity for railing and surface hits. The nested Contact keeps
 * both this step's and the previous step's contact flags, so a first touch can be told apart from
 * resting contact. Because those previous-step flags are shifted inside Contact.UpdateContact,
 * updating contact once per step before moving keeps bounce and rubbing detection in step.
 * RollinProp supplies the ball's physical tuning and heat, IsBallLost combines the contact state
 * with a Counter countdown, and BallTorus turns spin and position into a torus mesh transform and
 * effect parameters.
 */
using System;
using Microsoft.DirectX;

namespace RollinCoaster
{
    /// <summary>
    /// holds and updates positional data (position,angle)
    /// </summary>
    public class Movement
    {
        /// <summary>
        /// Recomputed on every step as Ftot divided by mass, before speed is integrated.
        /// </summary>
        public Vector3 acceleration;
        public Vector3 speed;        // global velocity vector
        public Vector3 position;   // center of ball
        public Vector3 speed_ship;   // velocity  vector (body frame)
        /// <summary>
        /// Captured at the start of each MoveRollingBall step, before any position change.
        /// </summary>
        public Vector3 lastPosition;
        /// <summary>
        /// Stores the angles read by Yaw, Pitch and Roll, which UpdateAABB and
        /// WorldMatrixYawPitchRoll use. The rolling ball is drawn with rotationMatrix instead.
        /// </summary>
        public Vector3 heading;     // (pitch, yaw, roll)
        public Vector3 angularVel;  // angular velocity (world frame)
        public Vector3 angularAcc;  // angular acceleration (world frame)
        public float relativeForwardThrust;  // fraction of max thrust that is being used
        public Vector3 relativeRotationalThrust;   // fraction of max rotational thrust in each direction (body frame)
        public Vector3 Fdrag_ship;   // drag force (ship frame)
        public Vector3 Fthrust_ship; // thrust force (ship frame)
        public Vector3 Fdrag_world;
        public Vector3 Fthrust_world;
        /// <summary>
        /// Unit direction of the friction force, taken from the reverse-dynamics solve in
        /// MoveRollingBall.
        /// </summary>
        public Vector3 fricDir;
        public Vector3 Ftot;
        /// <summary>
        /// Vector from the ball's center to its contact point, equal to -planeNormal * radius, used
        /// as the lever arm for the friction torque.
        /// </summary>
        public Vector3 radius;
        public Vector3 Ttot;
        /// <summary>
        /// Gravity split against the current contact plane: gravPerp lies along the plane normal
        /// and gravAlong lies in the plane. Their sum is the full gravity force.
        /// </summary>
        public Vector3 gravAlong;
        public Vector3 gravPerp;        
        public Vector3 Ffric;
        public Vector3 waterLift;
        public Vector3 waterDrag;
        public Vector3 lavaLift;
        public Vector3 lavaDrag;
        /// <summary>
        /// Fraction of the ball below the water line, from 0 (dry) to 1 (fully under).
        /// </summary>
        public float waterSubFraction;
        public float lavaSubFraction;
        /// <summary>
        /// Spin orientation built up across steps. It starts at identity and is multiplied by one
        /// small rotation per step.
        /// </summary>
        public Matrix rotationMatrix;
        /// <summary>
        /// Coulomb grip limit: the friction coefficient times the normal part of gravity.
        /// </summary>
        public float FfricMax;
        public bool noSlip;
        /// <summary>
        /// Spark intensity as a float, not a count. It is reset at the start of each step and
        /// capped at 2 after a bounce.
        /// </summary>
        public float numSparks;
        public float numRailingSparks;
        public Contact contact;
        public bool isWaterSplash;
        public bool isInWater;
        public bool isSpeedBoosting;
        public int gear;
        public float totalAngle;

        /// <summary>
        /// MoveRollingBall reads only the magnitude of this vector's Y component, for buoyancy. The
        /// gravity force itself comes from rollinProp.grav.
        /// </summary>
        public static Vector3 worldGravity = new Vector3(0.0f,-55.0f,0.0f);

        /// <summary>
        /// default constructor
        /// </summary>
        public Movement()
        {
            acceleration = new Vector3();
            speed = new Vector3();
            speed_ship = new Vector3();
            position = new Vector3();
            lastPosition = new Vector3();
            heading = new Vector3();
            angularVel = new Vector3();
            angularAcc = new Vector3();
            // Starting at identity means the first WorldMatrixRollingBall call applies no spin.
            rotationMatrix = Matrix.Identity;
            relativeRotationalThrust = new Vector3();
            Fdrag_ship = new Vector3();
            Fthrust_ship = new Vector3();
            Fdrag_world = new Vector3();
            Fthrust_world = new Vector3();
            fricDir = new Vector3();
            Ftot = new Vector3();
            radius = new Vector3();
            Ttot = new Vector3();
            Ffric = new Vector3();
            // MoveRollingBall and IsBallLost read contact without checking it for null, so it is
            // created here.
            contact = new Contact();

        }

        /// <summary>
        /// yaw accessor
        /// </summary>
        public float Yaw
        {
            get
            {
                // Yaw is heading.Y, pitch is heading.X and roll is heading.Z, matching the (pitch,
                // yaw, roll) layout of heading.
                return heading.Y;
            }
            set
            {
                heading.Y = value;
            }
        }

        /// <summary>
        /// pitch accessor
        /// </summary>
        public float Pitch
        {
            get
            {
                return heading.X;
            }
            set
            {
                heading.X = value;
            }
        }

        /// <summary>
        /// roll accessor
        /// </summary>
        public float Roll
        {
            get
            {
                return heading.Z;
            }
            set
            {   
                heading.Z = value;
            }
        }


        /// <summary>
        /// updates the world matrix with current position and angle
        /// [D3DXMatrixRotationYawPitchRoll]
        /// </summary>
        /// <returns>the updated world matrix</returns>
        public Matrix WorldMatrixYawPitchRoll()
        {
           // With DirectX row vectors, the mesh is rotated about its own origin first and then
           // moved to position.
           Matrix meshMatrix = Matrix.RotationYawPitchRoll(Yaw, Pitch, Roll) * Matrix.Translation(position);		    
            return meshMatrix;
        }

        public Matrix WorldMatrixRollingBall(float scaleFactor)
        {
           // Scale, then spin, then translate. Scaling after the translation would scale the
           // position as well.
           Matrix meshMatrix = Matrix.Scaling(scaleFactor,scaleFactor,scaleFactor)*rotationMatrix * Matrix.Translation(position);
            return meshMatrix;
        }

        /// <summary>
        /// Passes the object-space box, heading angles and position to TransformBox on the
        /// world-space box.
        /// </summary>
        public void UpdateAABB(  float graphicsNormalizationFactor, AxisAlignedBoundingBox AABB, AxisAlignedBoundingBox AABBobjectSpace)
        {            
            AABB.TransformBox( AABBobjectSpace, heading, position);        
        }


        /// <summary>
        /// Wraps yaw into [0, 2π) and pitch and roll into [-π, π). Each bound is corrected by only
        /// one turn per call, so a heading must drift by less than a turn between calls. For
        /// example, a yaw of 7.0 becomes about 0.717.
        /// </summary>
        public void CheckHeading()
        {
            // update the heading
            if (Yaw >= 2.0f * FMath.PI) Yaw -= FMath.PI * 2.0f;
            if (Yaw < 0.0f) Yaw += FMath.PI * 2.0f;
            if (Pitch >= FMath.PI) Pitch -= FMath.PI * 2.0f;
            if (Pitch < -FMath.PI) Pitch += FMath.PI * 2.0f;
            if (Roll >= FMath.PI) Roll -= FMath.PI * 2.0f;
            if (Roll < -FMath.PI) Roll += FMath.PI * 2.0f;
        }

        /// <summary>
        /// Returns true when the ball overheats, or when the losing countdown kept in counter falls
        /// below zero while losing is active. This method only sets the countdown; it never
        /// decrements it.
        /// </summary>
        public bool IsBallLost(Coaster.CoasterRideData ride, RollinProp rollinProp, GroundMap groundMap, Counter counter)
        {
            // During a zoom-out event, loss checks are skipped entirely and counter is left
            // untouched.
            if (counter.isZoomOutEvent) return false;

            // Overheating loses the ball at once. The heat is reset so the next call does not fire
            // again.
            if (rollinProp.heatValue>0.999f)
            {
                rollinProp.heatValue = 0.0f;
                return true;
            }

            // Start phases clear the losing state on every call, but the checks below can set it
            // again within the same call.
            if (counter.isStartCountdown | counter.isStartInfo)
            {
                counter.isLosingBall = false;
                counter.losingCountdown = 5.0f;
            }

            // Going the wrong way starts a countdown of 10 instead of 5. The !isLosingBall guard
            // stops it from restarting on every call.
            if (ride.isOnCoaster & ride.isWrongDirection & !counter.isLosingBall)
            {
                counter.isLosingBall = true;
                counter.losingCountdown = 10.0f;
            }

            // Leaving the coaster starts a countdown of 5. If losing is already active with more
            // left (for example, 8 remaining from the wrong-way case), the countdown is cut to
            // 4.999, so falling off never leaves more than 5.
            if (contact.isOnGround | !ride.isOnCoaster)
            {
                if (!counter.isLosingBall)
                {
                    counter.isLosingBall = true;
                    counter.losingCountdown = 5.0f;
                }
                else if (counter.losingCountdown > 5.0f) counter.losingCountdown = 4.999f;
            }

            // A return to the coaster surface in the right direction cancels losing. The countdown
            // is not reset here; it is set again whenever losing restarts.
            if (contact.isOnCoaster & !ride.isWrongDirection)
            {
                counter.isLosingBall = false;
            }

            // The non-short-circuit & and | operators used in this method evaluate both sides,
            // which here only read fields.
            if (counter.losingCountdown < 0.0f & counter.isLosingBall)
            {
                counter.isLosingBall = false;
                
                return true;
            }
            else return false;
        }


        /// <summary>
        /// moves the ball rolling according to the controls
        /// </summary>
        /// <param name="dt">time delta</param>
        public void MoveRollingBall(Coaster.CoasterRideData ride, RollinProp rollinProp, float dt, Vector3 controllerRotation, bool breakIt, Counter counter)
        {
            // Steps with dt outside (1e-13, 1] are skipped completely, so not even lastPosition
            // changes.
            if (dt < 0.000000000000100f) return;
            if (dt > 1f) return;

            // Runs this step at one fifth of the elapsed time.
            if(breakIt)
            {
                dt = dt / 5.0f;
            }
            lastPosition = position;            

            numSparks = 0.0f;
            // Blends the metal and snow coefficients by ride.mixing. For example, with overall 1,
            // metal 0.5, snow 0.1 and mixing 0.25, the result is 0.75*0.5 + 0.25*0.1 = 0.4.
            float overalFricCoef = rollinProp.overalFricCoef*((1.0f - ride.mixing)*rollinProp.metalFricCoef + ride.mixing*rollinProp.snowFricCoef);
            Vector3 gravForce = rollinProp.mass * rollinProp.grav;

            // When the ground is nearer than the coaster and touching, the ground plane replaces
            // the main contact plane. All surface math below then uses the ground normal.
            if (contact.distToGround < ride.distToCoaster & contact.isOnGround)
            {
                contact.SwitchToGround();
            }

            //bouyancy
            waterLift.X = 0f;
            waterLift.Z = 0f;
            waterSubFraction = 0f;
            // The submerged fraction rises linearly across the ball's diameter. With water at 0, a
            // radius of 1 and the center at y = 0.5, it is (0 - (0.5 - 1)) / 2 = 0.25.
            if (position.Y < GameSetup.waterHeight - rollinProp.radius)
                waterSubFraction = 1f;
            else if (position.Y < GameSetup.waterHeight + rollinProp.radius)
                waterSubFraction = (GameSetup.waterHeight - (position.Y - rollinProp.radius)) / (rollinProp.radius * 2f);
            else
                waterSubFraction = 0f;

            // Lift is the fraction times 3r²|g|. With r = 1 and worldGravity.Y = -55, full
            // submersion gives 165.
            waterLift.Y = waterSubFraction * (3f * FMath.Sq(rollinProp.radius) * Math.Abs(worldGravity.Y));

            // Quadratic drag directed against the velocity, scaled by how deep the ball is.
            if (waterSubFraction > 0f)
                waterDrag = -0.01f * waterSubFraction * speed.Length() * speed;
            else
            {
                waterDrag.X = 0f;
                waterDrag.Y = 0f;
                waterDrag.Z = 0f;
            }

            //lava
            if (ride.distToLava < -rollinProp.radius)
                lavaSubFraction = 1f;
            else if (ride.distToLava < rollinProp.radius)
                lavaSubFraction = -(ride.distToLava - rollinProp.radius) / (2f * rollinProp.radius);
            else
                lavaSubFraction = 0f;

            // lavaSubFraction uses the signed lava distance in the same way: -r or less means
            // fully inside, and r or more means outside. For example, with r = 1 and a distance of
            // 0, the fraction is 0.5. Lava drag uses 0.6, sixty times the water coefficient.
            if (lavaSubFraction > 0f)
                lavaDrag = -0.6f * lavaSubFraction * speed.Length() * speed;
            else
            {
                lavaDrag.X = 0f;
                lavaDrag.Y = 0f;
                lavaDrag.Z = 0f;
            }
            lavaLift.X = 0f;
            lavaLift.Z = 0f;
            lavaLift.Y = lavaSubFraction * (3f * FMath.Sq(rollinProp.radius) * Math.Abs(worldGravity.Y));



            // While the start countdown or info is showing, no forces act; only controller spin is
            // added and speed is kept. Clearing wasOnSurface makes the later IsBounce check treat
            // any current surface contact as a fresh landing.
            if (counter.isStartCountdown | counter.isStartInfo)
            {
                Ffric.X = 0f;
                Ffric.Y = 0f;
                Ffric.Z = 0f;
                Ftot = Ffric;
                Ttot.X = 0f;
                Ttot.Y = 0f;
                Ttot.Z = 0f;
                angularAcc = Ttot;
                angularVel = angularVel + controllerRotation * dt * rollinProp.controllerAcc;
                numSparks = 0f;
                contact.wasOnSurface = false;
            }

            else if(rollinProp.isStopAllMovement)
            {
                Ffric.X  = 0f;
                Ffric.Y = 0f;
                Ffric.Z = 0f;
                Ftot = Ffric;
                Ttot.X = 0f;
                Ttot.Y = 0f;
                Ttot.Z = 0f;
                angularAcc = Ttot;
                angularVel = angularVel + controllerRotation * dt * rollinProp.controllerAcc;
                // set all movement to zero
                Ftot = new Vector3();
                speed = new Vector3();
                numSparks = 0f;
                contact.wasOnSurface = false;
            }
                        
                        
            // total external force
           
          else  if (contact.isOnSurface)
            {
                // For a flat plane with normal (0,1,0) and gravity (0,-55m,0), gravPerp equals the
                // full force and gravAlong is zero.
                gravPerp = Vector3.Dot(contact.planeNormal, gravForce) * contact.planeNormal;
                gravAlong = gravForce - gravPerp;

                radius = -contact.planeNormal * rollinProp.radius;
                // Moment of inertia factor * m * r². The default factor of 0.4 is the solid-sphere
                // value.
                float I = rollinProp.momentOfInertiaFactor * rollinProp.mass * rollinProp.radius * rollinProp.radius;
                Vector3 angularVelPerp = contact.ProjectOnPlane(angularVel);

                // Velocity of the contact point caused by spin. Adding the in-plane center speed
                // gives the slip that friction opposes.
                Vector3 surfaceSpeedAtRadius = Vector3.Cross(angularVel, radius);
                Vector3 surfaceSpeedAtRadiusPara = contact.ProjectOnPlane(surfaceSpeedAtRadius);
                Vector3 speedPara = contact.ProjectOnPlane(speed);

                fricDir = -1f * (speedPara + surfaceSpeedAtRadiusPara);
                fricDir = contact.ProjectOnPlane(fricDir);
                fricDir.Normalize();
                // Uses only the normal part of gravity as the load. Other normal forces do not add
                // grip.
                FfricMax = overalFricCoef * gravPerp.Length();
                // reverse dynamics
                float m = rollinProp.mass;
                float r2 = FMath.Sq(rollinProp.radius);
                Vector3 w = angularVelPerp;
                Vector3 vsP = speedPara;
                Vector3 f = new Vector3();
                // Solves for the friction needed to reach rolling without slip by the end of the
                // step. M is the spin rolling would require at the predicted speed, -(1/r²) radius
                // × (vsP + dt/m gravAlong), minus the current in-plane spin w. Dividing by h turns
                // that spin change into a force, because h sums the inverse inertia and the
                // inverse mass felt at the contact. The magnitude is then clamped to FfricMax:
                // below the limit the ball grips, and at the limit it slides.
                float h = dt * (1f / I + 1f / (r2 * m));
                Vector3 M = -((1f / r2) * Vector3.Cross(radius, vsP + dt / m * gravAlong) + w + f * dt);
                Vector3 Fs = (1f / h) * M;
                float fsM = Fs.Length() / rollinProp.radius;
                fricDir = Vector3.Cross(Fs, radius);
                fricDir.Normalize();
                Ffric = System.Math.Min(fsM, FfricMax) * fricDir;

                // Equals 1 when the ball slides at the grip limit. The speed term doubles it at an
                // in-plane speed of 200.
                numSparks = Ffric.Length() / FfricMax;
                numSparks = numSparks + numSparks * speedPara.Length() / 200f;


                //compute results
                Ftot = Ffric + gravAlong + waterLift + waterDrag + lavaDrag + lavaLift;
                // The torque about the center comes only from friction, because gravity and the
                // fluid forces act through the center.
                Ttot = Vector3.Cross(radius, Ffric);

                angularAcc = (1f / I) * Ttot;
                // Controller input adds spin directly, scaled by controllerAcc, on top of the
                // torque result.
                angularVel = angularVel + angularAcc * dt + controllerRotation * dt * rollinProp.controllerAcc;
                // Spin about the surface normal decays by 40π per second without crossing zero.
                // For example, with dt = 0.01 up to about 1.257 rad/s is removed; if R is 0.5,
                // only 0.5 is removed and the sign is kept.
                if (!GameSetup.isUseRealisticPhysics)
                {
                    // slow down spinning
                    float R = Vector3.Dot(angularVel, contact.planeNormal);
                    float slowDown = 40f * FMath.PI * dt;
                    slowDown = Math.Min(slowDown, Math.Abs(R));
                    slowDown = Math.Sign(R) * slowDown;

                    angularVel -= slowDown * contact.planeNormal;
                }
            }
            else
            {
                Ffric.X = 0f;
                Ffric.Y = 0f;
                Ffric.Z = 0f;

                // Airborne: full gravity acts, with no friction and no torque. Lava drag is left
                // out of this sum.
                Ftot = Ffric + gravForce + waterLift + waterDrag + lavaLift;
                // Inside lava, the net force is cut to a fifth and ten times the lava drag is
                // added, so speed drops fast.
                if(lavaDrag.Length()>0.00001f)
                {
                // make sure we loose alot of speed
                Ftot = 0.2f * Ftot + 10.0f*lavaDrag;
                }
                Ttot.X = 0f;
                Ttot.Y = 0f;
                Ttot.Z = 0f;
                angularAcc = Ttot;
                angularVel = angularVel + controllerRotation * dt * rollinProp.controllerAcc;
                numSparks = 0f;
                contact.wasOnSurface = false;
            }
            // Rotates about the spin axis by half of |angularVel|·dt. Multiplying on the right
            // applies the step after the accumulated orientation.
            rotationMatrix = rotationMatrix * Matrix.RotationAxis(angularVel, angularVel.Length() * dt * 0.5f);


            // center of mass speed
            acceleration = Ftot * (1f / rollinProp.mass);
            // Velocity is updated before position. The position update at the end uses this speed
            // after the contact corrections below.
            speed = speed + acceleration * dt;

            numRailingSparks = 0.0f;

            // rails
            if (contact.isOnContactPoint)
            {
                // Splits speed into a part along the railing, a part along planeNormal2, and the
                // remaining slide, so that each part can be treated separately.
                Vector3 alongSpeed = Vector3.Dot(speed,  ride.railingAlongDir)*ride.railingAlongDir;
                Vector3 planeSpeed = speed - alongSpeed;
                Vector3 upDownSpeed = Vector3.Dot(planeSpeed, contact.planeNormal2)*contact.planeNormal2;
                Vector3 slideSpeed = planeSpeed - upDownSpeed;
                numRailingSparks = alongSpeed.Length() / 40.0f;
                // On first touch, the along-railing speed is scaled by railingBreak and the normal
                // speed is reversed and scaled by railingCOR. Sparks are boosted by
                // 1/(5·counter.dt) to give one burst.
                if (!contact.wasOnContactPoint)
                {
                    numRailingSparks = numRailingSparks / counter.dt /5.0f;
                    alongSpeed = rollinProp.railingBreak * alongSpeed;
                    upDownSpeed = -1.0f * rollinProp.railingCOR * upDownSpeed;

                    contact.isFFBounce = true;
                    contact.isSRailingBounce = true;
                    // Normalized bounce strength, clamped to 1. A normal speed of 0.02 * maxSpeed
                    // gives 0.6.
                    contact.sRailingBounce = upDownSpeed.Length() / rollinProp.maxSpeed * 30.0f;
                    if (contact.sRailingBounce > 1.0f) contact.sRailingBounce = 1.0f;
                }
                else
                {
                    contact.isSRubbing = true;
                    contact.sRubbing = alongSpeed.Length() / rollinProp.maxSpeed;
                    // While rubbing, along-railing speed loses railingBreakRubbing·dt per step.
                    // With 2 and dt = 0.01, that is a 2% loss.
                    alongSpeed = alongSpeed * (1.0f - rollinProp.railingBreakRubbing * dt);
                    if (Vector3.Dot(upDownSpeed, contact.planeNormal2) > 0.0f)
                    {
                        // Drops the part of the normal speed that points along pointNormal.
                        upDownSpeed = upDownSpeed - Vector3.Dot(upDownSpeed, contact.pointNormal) * contact.pointNormal;
                    }
                    contact.isFFRubbing = true;
                }
                speed = alongSpeed + upDownSpeed + slideSpeed;
                // Pushes the ball out along pointNormal by its overlap, radius minus
                // distToRailing, plus 1% extra.
                position = position + contact.pointNormal * (rollinProp.radius - ride.distToRailing) * 1.010f;
            }

            if (contact.isOnSurface2)
            {
                // Same handling as the contact-point case, but for the second plane. While resting
                // there, outward normal speed is removed completely, and the push-out goes along
                // -planeNormal2.
                Vector3 alongSpeed = Vector3.Dot(speed, ride.railingAlongDir) * ride.railingAlongDir;
                Vector3 planeSpeed = speed - alongSpeed;
                Vector3 upDownSpeed = Vector3.Dot(planeSpeed, contact.planeNormal2) * contact.planeNormal2;
                Vector3 slideSpeed = planeSpeed - upDownSpeed;
                numRailingSparks = alongSpeed.Length() / 40.0f;

                if (!contact.wasOnSurface2)
                {
                    numRailingSparks = numRailingSparks / counter.dt / 5.0f;
                    alongSpeed = rollinProp.railingBreak * alongSpeed;
                    upDownSpeed = -1.0f * rollinProp.railingCOR * upDownSpeed;

                    contact.isFFBounce = true;
                    contact.isSRailingBounce = true;
                    contact.sRailingBounce = upDownSpeed.Length() / rollinProp.maxSpeed*30.0f;
                    if (contact.sRailingBounce > 1.0f) contact.sRailingBounce = 1.0f;
                }
                else
                {
                    contact.isSRubbing = true;
                    contact.sRubbing = alongSpeed.Length() / rollinProp.maxSpeed;
                    alongSpeed = alongSpeed * (1.0f - rollinProp.railingBreakRubbing * dt);
                    if (Vector3.Dot(upDownSpeed, contact.planeNormal2) > 0.0f)
                    {
                        upDownSpeed = new Vector3();
                    }
                    contact.isFFRubbing = true;
                }
                speed = alongSpeed + upDownSpeed + slideSpeed;
                position = position - contact.planeNormal2 * (rollinProp.radius - ride.distToRailing) * 1.010f;
            }

            // ground bouncing
            if (contact.IsBounce())
            {
                // The rebound speed is the normal speed magnitude times the COR; groundCOR is used
                // on ground.
                float ddSpeed = Math.Abs(rollinProp.cor * Vector3.Dot(speed, contact.planeNormal));
                if (contact.isOnGround) ddSpeed = Math.Abs(rollinProp.groundCOR * Vector3.Dot(speed, contact.planeNormal));

                // Bounces only when |ddSpeed·grav.Y·0.2| exceeds the radius. With grav.Y = -55 and
                // radius 1, ddSpeed must be above about 0.091.
                if (Math.Abs(ddSpeed * rollinProp.grav.Y * 0.2f) > rollinProp.radius)
                {
                    // Keeps the in-plane speed and sets the normal speed to +ddSpeed along
                    // planeNormal, whatever the incoming sign.
                    speed = contact.ProjectOnPlane(speed) + ddSpeed * contact.planeNormal;
                    numSparks = numSparks + ddSpeed / rollinProp.maxSpeed;
                    if (numSparks > 2.0f) numSparks = 2.0f;
                    contact.isFFBounce = true;
                    contact.isSBounce = true;
                    contact.sBounce = Vector3.Dot(speed, contact.planeNormal) / rollinProp.maxSpeed *30.0f;
                    if (contact.sBounce > 1.0f) contact.sBounce = 1.0f;
                    // A rebound above 40% of maxSpeed is marked as hard.
                    if (ddSpeed > rollinProp.maxSpeed * 0.4f) contact.isFFBounceHard = true;
                }
                else
                {
                    // A rebound too small to count settles the ball. Marking it as already resting
                    // lets the projection below remove the normal speed.
                    contact.wasOnSurface = true;
                }

            }

            // make sure we don't hover a little bit over the surface
            if (contact.isOnSurface & contact.wasOnSurface)
            {
                // Removing the normal speed while resting keeps integration from lifting the ball
                // off the plane.
                speed = contact.ProjectOnPlane(speed);
            }

            position += speed * dt;
        }

        public float DistanceToPlane(Plane plane, Vector3 posObj)
        {
            // Gives a·x + b·y + c·z + d, which is the signed distance when the plane is
            // normalized.
            return plane.Dot(posObj);
        }



        /// <summary>
        /// Holds this step's and last step's state for the main surface, a second plane, a contact
        /// point and the ground. It also holds flags and strengths that MoveRollingBall sets on
        /// bounces and rubbing.
        /// </summary>
        public class Contact
        {
        public Plane plane;
        public Plane planeCoaster;
        public bool isOnSurface = false;
        public bool isOnCoaster = false;
        public bool wasOnSurface = false;
        public bool wasOnCoaster = false;

        public Plane plane2;
        public bool isOnSurface2 = false;
        public bool wasOnSurface2 = false;

        public Vector3 contactPoint;
        public bool isOnContactPoint = false;
        public bool wasOnContactPoint = false;

        public Plane planeGround;
        public float distToGround;
        public bool isOnGround = false;
        public bool wasOnGround = false;
        public bool isSGroundBounce = false;
        public bool isSGroundRubbing = false;
        public float sGroundBounce;

        public bool isFFBounce = false;
        public bool isFFBounceHard = false;
        public bool isSBounce = false;
        public float sBounce = 0.0f;

        public bool isSRailingBounce = false;
        public float sRailingBounce = 0.0f;
        public bool isSRubbing = false;
        public float sRubbing = 0.0f;
        public bool isFFRubbing = false;

      

        public Vector3 planeNormal;
        public Vector3 planeNormalCoaster;
        public Vector3 planeNormal2;
        public Vector3 pointNormal;
        public Vector3 planeNormalGround;


        /// <summary>
        /// Normalizes each plane so that its normal and Dot results have unit scale. Each is-flag
        /// moves into its was-flag before the new value is stored. The coaster fields copy the main
        /// surface, and wasOnCoaster takes the just-shifted previous flag. Returns this, so calls
        /// can be chained.
        /// </summary>
        public Contact UpdateContact(Plane plane, bool isOnSurface,
        Plane plane2, bool isOnSurface2,
        Vector3 contactPoint, bool isOnContactPoint,
        Plane planeGround, bool isOnGround, float distToGround, Vector3 posObj)
        {
            plane.Normalize();
            this.plane = plane;
            this.wasOnSurface = this.isOnSurface;
            this.isOnSurface = isOnSurface;
            this.planeNormal = CommonTasks.PlaneNormal(plane);
            this.planeCoaster = plane;
            this.wasOnCoaster = this.wasOnSurface;
            this.isOnCoaster = this.isOnSurface;
            this.planeNormalCoaster = this.planeNormal;

            plane2.Normalize();
            this.plane2 = plane2;
            this.wasOnSurface2 = this.isOnSurface2;
            this.isOnSurface2 = isOnSurface2;
            this.planeNormal2 = CommonTasks.PlaneNormal(plane2);

            this.contactPoint = contactPoint;
            this.wasOnContactPoint = this.isOnContactPoint;
            this.isOnContactPoint = isOnContactPoint;
            // Unit vector pointing from the contact point toward the object's center.
            this.pointNormal = posObj - contactPoint;
            this.pointNormal.Normalize();

            planeGround.Normalize();
            this.planeGround = planeGround;
            this.wasOnGround = this.isOnGround;
            this.isOnGround = isOnGround;
            this.planeNormalGround = CommonTasks.PlaneNormal(planeGround);
            this.distToGround = distToGround;
            return this;
        }

        public Vector3 ProjectOnPlane(Vector3 vec)
        {
            // Removes the component along planeNormal. After SwitchToGround, that normal is the
            // ground's.
            return FMath.ProjectOnPlane(planeNormal, vec);
        }

        public Vector3 ProjectOnPlane2(Vector3 vec)
        {
            return FMath.ProjectOnPlane(planeNormal2, vec);
        }

        public Vector3 ProjectOnGround(Vector3 vec)
        {
            return FMath.ProjectOnPlane(planeNormalGround, vec);
        }

        public bool IsBounce()
        {
            // True only on the first step of a contact.
            return this.isOnSurface & !this.wasOnSurface;
        }

        public bool IsBounceGround()
        {
            return this.isOnGround & !this.wasOnGround;
        }

        /// <summary>
        /// Copies the ground state into the main-surface fields, including wasOnGround, so bounce
        /// detection follows the ground's history. The coaster fields are left unchanged.
        /// </summary>
        public void SwitchToGround()
        {
            this.isOnSurface = this.isOnGround;
            this.plane = this.planeGround;
            this.wasOnSurface = this.wasOnGround;
            this.planeNormal = this.planeNormalGround;
        }
        }
    }

    /// <summary>
    /// Base tuning values. Mass defaults to 1, so the divisions by mass in MoveRollingBall start
    /// out defined; grav starts at zero.
    /// </summary>
    public class MovementProperties
    {
        public Vector3 speedFricCoef;		// friction coeficient of the spaceship (linear drag)
        public Vector3 rotationInertia;     // body rotational inertia principal components
        public Vector3 rudderMaxAngularVel; // maximal angular velocity (roll,pitch,yaw) rad/s
        public Vector3 rotFricCoef;         // friction coeficient (roll,pitch,yaw)
        public Vector3 maxThrust;
        public Vector3 maxRotationalThrust;
        public Vector3 grav;
        public float mass;

        public MovementProperties()
        {
            speedFricCoef = new Vector3();
            maxThrust = new Vector3();
            maxRotationalThrust = new Vector3();
            rotationInertia = new Vector3();
            rotFricCoef = new Vector3();
            grav = new Vector3();
            mass = 1.0f;
        }
    }

    public class RollinProp : MovementProperties
    {

        /// <summary>
        /// Heat level in [0, 1]. IsBallLost loses the ball above 0.999, and GetHeatColor tints the
        /// ball by this value.
        /// </summary>
        public float heatValue = 0.0f;
        public bool isStopAllMovement = false;
        public bool isForceBreakToZero = false;
        public bool isTimeAwarded = false;
        public float timeSecsEnergyWasUsed = 0;
        public float radius;
        public float metalFricCoef;
        public float snowFricCoef;
        public float overalFricCoef;
        public float momentOfInertiaFactor;
        public float cor;
        public float railingCOR;
        public float groundCOR;
        public float railingBreak;
        public float railingBreakRubbing;
        public float controllerAcc;
        public float controllerRotationSpeed;
        public float controllerNudge;
        public float numSparksPerSec;
        public float numRailingSparksPerSec;
        public float maxSpeed;
        public float maxAngularSpeed;

        public float levelTime = 0f;
        public float levelTimeTotal = 0f;

        public float energy = 0.0f;

        public int speedUps = 0;
        public bool isInfiniteSpeedUps = false;
        public bool isAllowSpeedUps = false;

        public int magneticBoosters = 0;
        public bool isInfiniteMagneticBoosters = false;
        public bool isAllowMagneticBoosters = false;

        public int jumpJets = 0;
        public bool isInifiniteJumps = false;
        public bool isAllowJumps = false;

        /// <summary>
        /// Defaults give the solid-sphere inertia and a fully elastic bounce (cor 1). snowFricCoef
        /// stays 0, so raising ride.mixing lowers grip toward zero unless it is set.
        /// </summary>
        public RollinProp()
        {
            this.metalFricCoef = 1f;
            this.overalFricCoef = 1f;
            this.momentOfInertiaFactor = 0.4f;
            this.cor = 1f;
            this.levelTime = 0f;
            this.levelTimeTotal = 0f;
        }



        /// <summary>
        /// Clamps heatValue in place, then brings red to full at 0.4, green at 0.8 and blue halfway
        /// to full at 0.8. Heat 0.2 gives (0.5, 0.25, 0.125), and heat 1 gives (1, 1, 0.625).
        /// </summary>
        public Microsoft.DirectX.Direct3D.ColorValue GetHeatColor()
        {
            if (heatValue < 0f) heatValue = 0f;
            if (heatValue > 1f) heatValue = 1f;
            float r = Math.Min(1.0f,heatValue/0.4f);
            float g = Math.Min(1.0f,heatValue/0.8f);
            float b = Math.Min(1.0f,heatValue/1.6f);
            return new Microsoft.DirectX.Direct3D.ColorValue(r, g, b);
        } 
    }

    public class BallTorus : GenericSceneObject
    {
        /// <summary>
        /// The last usable spin-derived direction, reused when the spin is too slow to give one. It
        /// starts at FMath.Right().
        /// </summary>
        Vector3 oldZ;
        public BallTorus()
            : base()
        {
            this.effectFilename = @"balltorustech.fx";
            // The two texture slots match tex0 and texGloss in UpdateEffect.
            this.textureFilenames = new string[2];
            this.textures = new Microsoft.DirectX.Direct3D.Texture[2];
            this.textureFilenames[0] = @"ball/torus1.jpg";
            this.textureFilenames[1] = @"ball/torusgloss.png";
            this.graphicsDataFilename = @"/graphics/torussharp.c";
            this.graphicsNormalizationFactor = 0.2f;
            this.vertexType = typeof(UserVertexFormats.PNTvertex);
            this.vertexFormat = UserVertexFormats.PNTvertex.FVF;
            this.elements = UserVertexFormats.PNTvertex.elements;

            this.material = new Microsoft.DirectX.Direct3D.Material();
            Microsoft.DirectX.Direct3D.ColorValue col = new Microsoft.DirectX.Direct3D.ColorValue(1.0f, 1.0f, 1.0f, 1.0f);
            material.AmbientColor = col;
            material.DiffuseColor = col;
            material.SpecularColor = col;
            material.SpecularSharpness = 32f;
            oldZ = FMath.Right();
        }

        public void UpdateEffect(Coaster.CoasterRideData ride, RollinProp rollinProp, Movement move, Camera camera, LightProperties light, Counter counter)
        {
            Vector3 forward;
            // Below 0.001, the previous direction is reused instead of normalizing a near-zero
            // vector, which keeps the mesh from snapping around.
            if (move.angularVel.Length() < 0.001f)
            {
                forward = oldZ;
            }
            else
            {
                forward = -1.0f * new Vector3(move.angularVel.X, move.angularVel.Y, move.angularVel.Z);
                forward.Normalize();
                oldZ = forward;
            }
            
            // Builds an orthonormal basis with world up as its up axis. The negated spin axis only
            // decides which way the torus faces horizontally.
            Vector3 built_in_up = FMath.Up();
            Vector3 built_in_right = Vector3.Cross(built_in_up, forward);
            built_in_right.Normalize();
            
            
            // Recomputing forward makes it horizontal and perpendicular to both right and up.
            forward = Vector3.Cross(built_in_right, built_in_up);
            forward.Normalize();
            
            // The rows hold right, up and forward, and the fourth row holds the position,
            // following the DirectX row-vector layout.
            Matrix alineUpMatrix = new Matrix();
            alineUpMatrix.M11 = built_in_right.X;
            alineUpMatrix.M12 = built_in_right.Y;
            alineUpMatrix.M13 = built_in_right.Z;

            alineUpMatrix.M21 = built_in_up.X;
            alineUpMatrix.M22 = built_in_up.Y;
            alineUpMatrix.M23 = built_in_up.Z;

            alineUpMatrix.M31 = forward.X;
            alineUpMatrix.M32 = forward.Y;
            alineUpMatrix.M33 = forward.Z;

            alineUpMatrix.M41 = move.position.X;
            alineUpMatrix.M42 = move.position.Y;
            alineUpMatrix.M43 = move.position.Z;
            alineUpMatrix.M44 = 1.0f;
            
            // Mesh units are scaled by the ball radius times the normalization factor.
            float rad = rollinProp.radius * this.graphicsNormalizationFactor;
            Matrix meshWorld = Matrix.Scaling(rad, rad, rad) * alineUpMatrix;
            effect.SetValue("worldViewProj", meshWorld * camera.viewProj);
            effect.SetValue("world", meshWorld);
            effect.SetValue("worldInverseTranspose", meshWorld);            
            effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));
            effect.SetValue("aLight", light.ambient);
            effect.SetValue("dLight", light.diffuse);
            effect.SetValue("sLight", light.specular);            
            effect.SetValue("lightVec", FMath.Vector3To4Vec(light.lightVec));
            // GetHeatColor also clamps rollinProp.heatValue into [0, 1] as a side effect.
            effect.SetValue("colorAdd", rollinProp.GetHeatColor());
            effect.SetValue("fogColor", light.fogColor);
            effect.SetValue("fogStart", light.fogStart);
            effect.SetValue("fogRange", light.fogRange);
            effect.SetValue("aMaterial", material.AmbientColor);
            effect.SetValue("dMaterial", material.DiffuseColor);
            effect.SetValue("sMaterial", material.SpecularColor);
            effect.SetValue("sLightPower", material.SpecularSharpness);
            effect.SetValue("tex0", textures[0]);
            effect.SetValue("texGloss", textures[1]);
            effect.SetValue("addLightFactor", light.addLightFactor);          
        }



    }
}
