/*
 * Runs the player-controlled ball. Static tables indexed by ball type (0 to 3) hold unlock gold,
 * names, descriptions, gear counts and labels, and energy caps. SetInitialBallProperties loads the
 * chosen type's physics and textures into rollinProp. Move is the per-frame step: it snaps the
 * ball onto its contacts, builds steering axes and reads joystick, keyboard and mouse. It then
 * turns that input into jumps, gear changes, spin, speed-ups and time slow-down before handing off
 * to move.MoveRollingBall and rumble effects. Energy is shared state: DrainEnergy spends it and
 * stamps the time, ChargeEnergy refills it after a rest, and UpdateEffect pushes the current state
 * into the shader.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Material = Microsoft.DirectX.Direct3D.Material;
using Microsoft.DirectX.DirectInput;

namespace RollinCoaster
{
    /// <summary>
    /// The ballType field picks an entry in every static per-type table below. Those arrays must
    /// therefore keep four entries in the same order as the switch cases in
    /// SetInitialBallProperties.
    /// </summary>
    public class PlayerBall : RollinBall
    {
        /// <summary>
        /// Per-type flag indexed like the other tables; only the last ball type has it set.
        /// </summary>
        public static bool[] isHidden = new bool[4] { false, false, false, true};

        /// <summary>
        /// Gold required per ball type, parallel to ballTypes.
        /// </summary>
        public static int[] goldNeeded = new int[4] {0, 7, 12, 30 };
        public static string[] ballTypes = new string[4] { "Standard",
                                                           "Fastball",
                                                           "Racing",
                                                           "Alien Anti-grav"
                                                         };
        /// <summary>
        /// Each description is split into lines with newline characters.
        /// </summary>
        public static string[] ballTypeInfo = new string[4] { "The standard ball\nEasy to race",
                                                              "A faster ball\nbut more difficult to control",
                                                              "Two-geared\nExcellent for high speeds",
                                                              "Strange and difficult\nBehaves like no other\n"                                 
                                                            };
        /// <summary>
        /// Gear counts cap gear-up at ballNumGears[ballType]-1, so move.gear ranges 0..0 for the
        /// first two types, 0..1 for Racing and 0..2 for the last type.
        /// </summary>
        public static int[] ballNumGears = new int[4] { 1, 1, 2, 3 };
        /// <summary>
        /// Gear labels, padded to three columns with empty strings; a label is only reachable for
        /// gear indexes below ballNumGears of that type.
        /// </summary>
        public static string[,] ballGearNames = new string[4,3] {{ "N/A","","" },
                                                                 { "N/A","","" },
                                                                 { "Lo","Hi","" },
                                                                 { "X1","X2","X3" },
                                                                };
        /// <summary>
        /// Energy cap per type, used by resets, initial setup and the clamp in ChargeEnergy; for
        /// example Racing refills to at most 150.
        /// </summary>
        public static float[] energyMax = new float[4] {100.0f, 120.0f, 150.0f, 1000.0f };

        public static float[,,] ballGearData;
        /// <summary>
        /// SetInitialBallProperties and the energy methods read this field, so it must be set
        /// before calling them; changing it does not reapply the properties by itself.
        /// </summary>
        public int ballType;


        /// <summary>
        /// Sets the rendering inputs and material, then applies the standard type's properties; the
        /// texture arrays are only allocated in SetInitialBallProperties, not filled.
        /// </summary>
        public PlayerBall()
        {
            this.effectFilename = "rollinballtech.fx";
            this.graphicsDataFilename = "/graphics/geodesic.c";
            // This factor scales the rendered ball in UpdateEffect and the bounding box in Move,
            // so mesh coordinates map to the physical radius.
            this.graphicsNormalizationFactor = 0.2f;
            this.vertexType = typeof(UserVertexFormats.PNTvertex);
            this.vertexFormat = UserVertexFormats.PNTvertex.FVF;
            this.elements = UserVertexFormats.PNTvertex.elements;

            this.material = new Material();
            // One colour with alpha 0.95 is shared by the ambient, diffuse and specular terms.
            ColorValue v4Val = new ColorValue(1.0f,1.0f,1.0f,0.95f);
            this.material.AmbientColor = v4Val;
            this.material.DiffuseColor = v4Val;
            this.material.SpecularColor = v4Val;
            this.material.SpecularSharpness = 8.0f;

            // Type 0 is chosen before the call below, so a new ball always starts as the standard
            // type.
            this.ballType = 0;

            SetInitialBallProperties();
        }
        
        /// <summary>
        /// Resets after a lost ball: first gear, a full energy bar for the current type and zero
        /// heat; position, speed and pickup stocks are left alone.
        /// </summary>
        public void SetPropsAfterLostBall()
        {
            move.gear = 0;
            rollinProp.energy = energyMax[ballType];
            rollinProp.heatValue = 0.0f;
        }
        
        /// <summary>
        /// Loads everything that depends on ballType, and also resets level timers, heat, gear and
        /// pickup stocks; call it again whenever ballType changes.
        /// </summary>
        public void SetInitialBallProperties()
        {
            rollinProp.isForceBreakToZero = false;
            rollinProp.isStopAllMovement = false;

            // The gear data must be initialised for this type before BallGear.MaxAngularSpeed is
            // queried at the end of this method.
            BallGear.InitData(ballType);
            move.gear = 0;
            rollinProp.heatValue = 0.0f;
            rollinProp.mass = 1.0f;
            // The 0.5 radius feeds contact snapping in Move, the render scale in UpdateEffect and
            // the top-speed formula below.
            rollinProp.radius = 0.5f;
            rollinProp.grav.X = 0.0f;
            rollinProp.grav.Z = 0.0f;
            
            rollinProp.controllerNudge = 0.0f;

            rollinProp.numSparksPerSec = 50.0f;
            rollinProp.numRailingSparksPerSec = 400.0f;
                        
            rollinProp.levelTime = 0.0f;
            rollinProp.levelTimeTotal = 0.0f;

            rollinProp.isAllowSpeedUps = true;
            rollinProp.isInfiniteSpeedUps = true;
            rollinProp.isAllowMagneticBoosters = true;
            rollinProp.isInfiniteSpeedUps = true;
            rollinProp.isAllowJumps = true;
            rollinProp.isInifiniteJumps = true;

            rollinProp.energy = energyMax[ballType];
            // Starting stocks: each jump decrements jumpJets, while speedUps and magneticBoosters
            // are only set here.
            rollinProp.speedUps = 40;
            rollinProp.magneticBoosters = 0;
            rollinProp.jumpJets = 20;
            
            // Controller acceleration is the gravity magnitude times this ratio, so -55 gives 165
            // and the last type's -20 gives 60.
            float gravRatio = 3;

            // Each case allocates three texture slots, bound later as tex0, tex1 and texGloss, and
            // sets friction, gravity, restitution and railing response for that type; any other
            // value falls to the default case.
            switch( ballType )
            { 
                case 0 :   // standard
                    this.textures = new Texture[3];
                    this.textureFilenames = new string[3];
                    this.textureFilenames[0] = "ball/standard.png";
                    this.textureFilenames[1] = "ball/standard2.png";
                    this.textureFilenames[2] = "ball/standardgloss.png";
                                                            
                    rollinProp.metalFricCoef = 1.2f;
                    rollinProp.snowFricCoef = 0.3f;
                    rollinProp.grav.Y = -55.0f;
                    rollinProp.controllerAcc = Math.Abs(rollinProp.grav.Y * gravRatio );
                    rollinProp.controllerRotationSpeed = 1.8f;
                    rollinProp.cor = 0.05f;
                    rollinProp.groundCOR = 0.1f;
                    rollinProp.railingBreak = 0.5f;
                    rollinProp.railingBreakRubbing = 0.3f;
                    rollinProp.railingCOR = 0.3f;
                    rollinProp.maxAngularSpeed = 300.0f;
                    
                break;

                case 1 :   // fastball
                    this.textures = new Texture[3];
                    this.textureFilenames = new string[3];
                    this.textureFilenames[0] = "ball/fastball.jpg";
                    this.textureFilenames[1] = "ball/fastball2.png";
                    this.textureFilenames[2] = "ball/fastballgloss.png";
                                                            
                    rollinProp.metalFricCoef = 1.3f;
                    rollinProp.snowFricCoef = 0.2f;
                    rollinProp.grav.Y = -55.0f;
                    rollinProp.controllerAcc = Math.Abs(rollinProp.grav.Y * gravRatio );
                    rollinProp.controllerRotationSpeed = 2.0f;
                    rollinProp.cor = 0.4f;
                    rollinProp.groundCOR = 0.5f;
                    rollinProp.railingBreak = 1.0f;
                    rollinProp.railingBreakRubbing = 1.0f;
                    rollinProp.railingCOR = 0.4f;
                    rollinProp.maxAngularSpeed = 350.0f;
                    
                break;

                case 2 :   // race ball
                    this.textures = new Texture[3];
                    this.textureFilenames = new string[3];
                    this.textureFilenames[0] = "ball/rubberslick.png";
                    this.textureFilenames[1] = "ball/rubberslick2.png";
                    this.textureFilenames[2] = "ball/rubberslickgloss.png";
                                                            
                    rollinProp.metalFricCoef = 5.0f;
                    rollinProp.snowFricCoef = 0.1f;
                    rollinProp.grav.Y = -55.0f;
                    rollinProp.controllerAcc = Math.Abs(rollinProp.grav.Y * gravRatio);
                    rollinProp.controllerRotationSpeed = 1.2f;                
                    rollinProp.cor = 0.1f;
                    rollinProp.groundCOR = 0.1f;
                    rollinProp.railingBreak = 0.5f;
                    rollinProp.railingBreakRubbing = 0.3f;
                    rollinProp.railingCOR = 0.1f;
                    rollinProp.maxAngularSpeed = 300.0f;
                    
                break;

                case 3 :   // alien anti-grav ball
                    this.textures = new Texture[3];
                    this.textureFilenames = new string[3];
                    this.textureFilenames[0] = "ball/alien.png";
                    this.textureFilenames[1] = "ball/alien2.jpg";
                    this.textureFilenames[2] = "ball/aliengloss.jpg";
                                                            
                    rollinProp.metalFricCoef = 4.0f;
                    rollinProp.snowFricCoef = 4.0f;                
                    // This type gets much weaker gravity than the others, which also lowers its
                    // controller acceleration through gravRatio.
                    rollinProp.grav.Y = -20.0f;
                    rollinProp.controllerAcc = Math.Abs(rollinProp.grav.Y * gravRatio );
                    rollinProp.controllerRotationSpeed = 4.0f;
                    rollinProp.cor = 0.1f;
                    rollinProp.groundCOR = 0.9f;
                    rollinProp.railingBreak = 0.99f;
                    rollinProp.railingBreakRubbing = 0.05f;
                    rollinProp.railingCOR = 0.1f;
                    rollinProp.maxAngularSpeed = 600.0f;
                    
                break;

                default:   // standard
                    this.textures = new Texture[3];
                    this.textureFilenames = new string[3];
                    this.textureFilenames[0] = "ball/standard.jpg";
                    this.textureFilenames[1] = "ball/standard2.png";
                    this.textureFilenames[2] = "ball/standardgloss.png";
                                                            
                    rollinProp.metalFricCoef = 1.2f;
                    rollinProp.snowFricCoef = 0.3f;
                    rollinProp.grav.Y = -55.0f;
                    rollinProp.controllerAcc = Math.Abs(rollinProp.grav.Y * gravRatio );
                    rollinProp.controllerRotationSpeed = 1.8f;                
                    rollinProp.cor = 0.1f;
                    rollinProp.groundCOR = 0.1f;
                    rollinProp.railingBreak = 0.5f;
                    rollinProp.railingBreakRubbing = 0.3f;
                    rollinProp.railingCOR = 0.1f;
                    rollinProp.maxAngularSpeed = 300.0f;
           break;
        }
            // The angular speed limit comes from BallGear for the highest gear index of this type,
            // so index 0 for single-gear balls, 1 for Racing and 2 for the last type.
            rollinProp.maxAngularSpeed = BallGear.MaxAngularSpeed(ballNumGears[ballType]-1);
            // The top linear speed is the angular limit times the circumference 2πr. With r = 0.5
            // that is a factor of π, so an angular limit of 300 would give about 942.5.
            rollinProp.maxSpeed = rollinProp.maxAngularSpeed * rollinProp.radius * 2.0f * FMath.PI;

        }

        /// <summary>
        /// Copies the ball's current transform, lighting, fog, material, heat tint and textures
        /// into the effect each frame. It reads texture slots 0 to 2 and the textureWeight computed
        /// in Move.
        /// </summary>
        public override void UpdateEffect( Camera camera, LightProperties light, Counter counter )
        {
            // The world matrix is scaled by radius times the normalization factor (0.5 × 0.2 =
            // 0.1), so the mesh is drawn at the ball's size.
            Matrix worldMatrix = move.WorldMatrixRollingBall( rollinProp.radius * graphicsNormalizationFactor );

            this.effect.SetValue("worldViewProj", worldMatrix * camera.viewProj);
            this.effect.SetValue("world", worldMatrix);
            // Normals need the inverse transpose of the world matrix so lighting stays correct
            // under the scaling above.
            Matrix worldInverseTranspose = Matrix.Invert(Matrix.TransposeMatrix(worldMatrix));
            this.effect.SetValue("worldInverseTranspose", worldInverseTranspose);
            this.effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));

            this.effect.SetValue("aLight", light.ambient);
            this.effect.SetValue("dLight", light.diffuse);
            this.effect.SetValue("sLight", light.specular);
            this.effect.SetValue("lightVec", FMath.Vector3To4Vec(light.lightVec));
            // The heat colour is added in the shader, so the ball tints as heatValue rises and
            // shows no tint after a reset to zero.
            this.effect.SetValue("colorAdd", rollinProp.GetHeatColor());

            this.effect.SetValue("fogColor", light.fogColor);
            this.effect.SetValue("fogStart", light.fogStart);
            this.effect.SetValue("fogRange", light.fogRange);

            this.effect.SetValue("aMaterial", material.AmbientColor);
            this.effect.SetValue("dMaterial", material.DiffuseColor);
            this.effect.SetValue("sMaterial", material.SpecularColor);
            this.effect.SetValue("sLightPower", material.SpecularSharpness);

            this.effect.SetValue("tex0", this.textures[0]);
            this.effect.SetValue("tex1", this.textures[1]);
            this.effect.SetValue("texGloss", this.textures[2]);
            // textureWeight is clamped to the 0..1 range by Move and grows with spin, letting the
            // shader shift between the two surface textures.
            this.effect.SetValue("textureWeight", this.textureWeight);

            this.effect.SetValue("addLightFactor", light.addLightFactor);
        }



        /// <summary>
        /// One frame of player control and physics. The order matters: contact checks and snapping
        /// come first, then UpdateContact, then axis projection from the updated contact, then
        /// input, abilities, integration, the bounding box, render weight and rumble. Input from
        /// all three devices is summed, so several can act in the same frame.
        /// </summary>
        public void Move(float dt, JoystickHandler joystick, MouseKeyboardHandler mouse, Counter counter, Camera camera, Coaster coaster, GroundMap groundMap
                        ,LavaMap lava, bool isStopControls, Level level)
        {
            bool isForce = false;
            bool ffBounce = false;

            // When on the coaster, the ball is pushed out along the plane normal by radius minus
            // distance, so it rests exactly on the surface; a distance of 0.3 moves it 0.2
            // outward.
            CheckCoaster(coaster, counter );
            if (ride.isOnSurface)
            {
                move.position += CommonTasks.PlaneNormal(ride.coasterPlane) * (rollinProp.radius - ride.distToCoaster);
            }

            Plane groundPlane;
            float distToGround;
            // Same snapping against the ground map, done after the coaster snap, so the ground
            // correction starts from the already adjusted position.
            bool isOnGround = CheckGround(groundMap, counter, out groundPlane, out distToGround);
            if (isOnGround) move.position += CommonTasks.PlaneNormal(groundPlane) * (rollinProp.radius - distToGround);

            Plane lavaPlane;
            float distToLava;
            // Only the distance to lava is kept, stored on ride for use elsewhere.
            CheckLava(lava, level, counter, out lavaPlane, out distToLava);
            ride.distToLava = distToLava;

            // UpdateContact must see the snapped position; the plane normals it stores are read by
            // the projections just below.
            move.contact.UpdateContact(ride.coasterPlane, ride.isOnSurface,
                                       ride.railingPlane, ride.isOnRailingPlane, ride.railingPoint, ride.isOnRailingPoint,
                                       groundPlane, isOnGround, distToGround,
                                       move.position);
            bool isAccForward = false;
            bool isGearLow = false;
            move.isSpeedBoosting = false;


            Vector3 vForward = new Vector3();
            Vector3 right = new Vector3();
            Vector3 forward = new Vector3();
            Vector3 projSpeed = new Vector3();
                        
            // For rolling without slipping, the centre's velocity points along the negative of the
            // normal crossed with the angular velocity. So the spin axis, projected onto the
            // contact plane, serves as the right axis, and the negated cross product gives the
            // direction of travel.
            if (ride.isOnSurface)
            {
                // surface coords
                right = move.contact.ProjectOnPlane(move.angularVel );
                forward = -move.contact.ProjectOnPlane(Vector3.Cross(move.contact.planeNormal, move.angularVel));
            }
            else if (ride.isOnRailingPlane)
            {
                right = move.contact.ProjectOnPlane2(move.angularVel);
                forward = -move.contact.ProjectOnPlane(Vector3.Cross(move.contact.planeNormal2, move.angularVel));
            }
            else if (isOnGround)
            {
                right = move.contact.ProjectOnGround(move.angularVel );
                forward = -move.contact.ProjectOnPlane(Vector3.Cross(move.contact.planeNormalGround, move.angularVel));                    
            }
            else
            {
                right = camera.right; // -> -side
                forward = camera.look; // -> camera forward
            }

            projSpeed = move.speed;
            projSpeed.Normalize();
            forward.Normalize();
            // A spin axis shorter than 0.5 (slow or stopped ball) is replaced by camera.right, so
            // a push still has a usable direction.
            if (right.Length() < 0.5f) right = camera.right;
            right.Normalize();

            // The turning rate falls with speed: at rest it is 327/109 + 0.1 = 3.1, at speed 218
            // it is 327/327 + 0.1 = 1.1, and it tends toward 0.1 as speed grows.
            float rotFactor = (327.0f / (move.speed.Length() + 109.0f)) + 0.1f;

            // Joystick input is ignored while isStopControls is set. Button edges are tracked in
            // isActionWasPressed so that jumps and gear shifts fire once per press.
            if (GameSetup.isUseJoystick & !isStopControls)
            {
                if (joystick.isActionPressed[1])
                {
                    // The push is added along the right (spin) axis, not along forward; it is
                    // later scaled by the gear factor and passed to MoveRollingBall.
                    vForward += right;
                }
                if (joystick.isActionPressed[2])
                {
                    // Braking multiplies spin by max(1 - 100·dt, 0): at dt = 0.005 the spin halves
                    // each frame, and at dt of 0.01 or more it is zeroed at once.
                    move.angularVel *= Math.Max((1.0f - dt * 100.0f), 0.0f);
                }
                // This button requests a speed-up and marks it as joystick-driven, so the speed-up
                // rumble only plays for joystick use.
                if ( joystick.isActionPressed[6] )
                { //down 
                    isAccForward = true;
                    ffBounce = true;
                }
                if (joystick.isActionPressed[5] )
                { // jump button
                    // A jump needs a jet in stock or infinite jumps, jumps allowed, a released
                    // button since the last jump, and contact with the coaster surface.
                    if ((rollinProp.jumpJets > 0 | rollinProp.isInifiniteJumps ) & rollinProp.isAllowJumps &
                         !joystick.isActionWasPressed[5] & ride.isOnSurface)
                    {
                        // This marks the jump button as used on the frame a jump fires, so a held
                        // button jumps once. The jump adds 20 upward speed and spends one jump jet.
                        joystick.isActionWasPressed[5] = true;
                        move.speed += FMath.Up() * 20.0f;
                        move.contact.isOnSurface = false;
                        ride.isJumping = true;
                        camera.jumpingTimeDelay = 1.5f;
                        rollinProp.jumpJets--;
                    }
                }
                else
                {
                    // Releasing the button re-arms the jump for the next press.
                    joystick.isActionWasPressed[5] = false;
                }
                // Steering rotates the spin vector about the coaster's mid-up axis by
                // leftX·0.01·rotFactor·π per second. During slow-down it uses real time at 0.4
                // rate instead of game time, so steering does not slow down with the world.
                if (counter.isTimeSlowDown)
                {
                    move.angularVel = Vector3.TransformCoordinate(move.angularVel, Matrix.RotationAxis(ride.coasterMidUp, (joystick.leftX * 0.01f) * rotFactor * FMath.PI * counter.dtTrue * 0.4f));
                }
                else
                {
                    move.angularVel = Vector3.TransformCoordinate(move.angularVel, Matrix.RotationAxis(ride.coasterMidUp, (joystick.leftX * 0.01f) * rotFactor * FMath.PI * dt));
                }
                
                
                // Gear down fires once per press and stops at gear 0.
                if (joystick.isActionPressed[9])
                { // gear down
                    if (!joystick.isActionWasPressed[9])
                    {
                        joystick.isActionWasPressed[9] = true;
                        if (move.gear > 0) move.gear--;
                    }
                }
                else
                {
                    joystick.isActionWasPressed[9] = false;
                }
                // Gear up fires once per press and stops at the type's top gear, so single-gear
                // types stay at 0.
                if ( joystick.isActionPressed[8] )
                { // gear up
                    if ( !joystick.isActionWasPressed[8] )
                    {
                        joystick.isActionWasPressed[8] = true;
                        if (move.gear < ballNumGears[ballType]-1) move.gear++;
                    }
                }
                else
                {
                    joystick.isActionWasPressed[8] = false;
                }
                // This button sets isGearLow, which below requests time slow-down rather than a
                // gear change.
                if (joystick.isActionPressed[7])
                {
                    isGearLow = true;
                }
            }

            // The keyboard path needs a non-null key state and mirrors the joystick actions. Its
            // press-edge flags live on KeyboardHandler itself.
            if (GameSetup.isUseKeyboard & (KeyboardHandler.state != null) & !isStopControls)
            {
                if ( KeyboardHandler.keyAccForward )
                {
                    vForward += right;
                }
                if (KeyboardHandler.keyBreak)
                {
                    move.angularVel *= Math.Max((1.0f - dt * 100.0f), 0.0f);
                }
                if (KeyboardHandler.keySpeedup)
                {
                    isAccForward = true;
                }
                if (KeyboardHandler.keyJump)
                {
                    if ( ( rollinProp.jumpJets > 0 | rollinProp.isInifiniteJumps ) & rollinProp.isAllowJumps & 
                        !KeyboardHandler.keyJumpWasPressed & ride.isOnSurface )
                    {
                        KeyboardHandler.keyJumpWasPressed = true;
                        move.speed += FMath.Up() * 20.0f;
                        move.contact.isOnSurface = false;
                        ride.isJumping = true;
                        camera.jumpingTimeDelay = 1.5f;
                        rollinProp.jumpJets--;
                    }
                }
                else
                {
                    KeyboardHandler.keyJumpWasPressed = false;
                }
                if (KeyboardHandler.keyGearDown)
                { // gear down
                    if (!KeyboardHandler.keyGearDownWasPressed)
                    {
                        KeyboardHandler.keyGearDownWasPressed = true;
                        if (move.gear > 0) move.gear--;
                    }
                }
                else
                {
                    KeyboardHandler.keyGearDownWasPressed = false;
                }
                if (KeyboardHandler.keyGearUp)
                { // gear up
                    if (!KeyboardHandler.keyGearUpWasPressed)
                    {
                        KeyboardHandler.keyGearUpWasPressed = true;
                        if (move.gear < ballNumGears[ballType]-1) move.gear++;
                    }
                }
                else
                {
                    KeyboardHandler.keyGearUpWasPressed = false;
                }


                // Keys give full-rate turning of rotFactor·π radians per second, negative for left
                // and positive for right, with the same real-time rule during slow-down.
                if (KeyboardHandler.keyRotateLeft)
                {
                    if (counter.isTimeSlowDown)
                    {
                        move.angularVel = Vector3.TransformCoordinate(move.angularVel, Matrix.RotationAxis(ride.coasterMidUp, -rotFactor * FMath.PI * counter.dtTrue * 0.4f));
                    }
                    else
                    {
                        move.angularVel = Vector3.TransformCoordinate(move.angularVel, Matrix.RotationAxis(ride.coasterMidUp, -rotFactor * FMath.PI * dt));
                    }
                }
                if (KeyboardHandler.keyRotateRight)
                {
                    if (counter.isTimeSlowDown)
                    {
                        move.angularVel = Vector3.TransformCoordinate(move.angularVel, Matrix.RotationAxis(ride.coasterMidUp, rotFactor * FMath.PI * counter.dtTrue * 0.4f));
                    }
                    else
                    {
                        move.angularVel = Vector3.TransformCoordinate(move.angularVel, Matrix.RotationAxis(ride.coasterMidUp, rotFactor * FMath.PI * dt));
                    }
                }
                // Key slot 6 is read straight from the raw state to request slow-down.
                if (KeyboardHandler.state[KeyboardHandler.keys[6]]) isGearLow = true;
            }

            float xDiffAvg;
            // Mouse movement is divided by 10 and clamped to ±10, so an xdiff of 250 gives 10 and
            // -30 gives -3. The result is then scaled by the chosen sensitivity level.
            if ( GameSetup.isUseMouse & !isStopControls )
            {
                xDiffAvg = mouse.xdiff / 10.0f;
                xDiffAvg = Math.Min(Math.Abs(xDiffAvg),10.0f) * Math.Sign(xDiffAvg);
                // Exponential smoothing of the mouse x position at rate dt per frame.
                mouse.xf0 = mouse.xf0 * (1.0f - dt) + mouse.x * dt;

                if (counter.isTimeSlowDown)
                {
                    move.angularVel = Vector3.TransformCoordinate(move.angularVel, Matrix.RotationAxis(ride.coasterMidUp, xDiffAvg * GameSetup.mouseSensitivity[(int)GameSetup.mouseSensitivityLevel] * rotFactor * FMath.PI * counter.dtTrue * 0.4f));
                }
                else
                {
                    move.angularVel = Vector3.TransformCoordinate(move.angularVel, Matrix.RotationAxis(ride.coasterMidUp, xDiffAvg * GameSetup.mouseSensitivity[(int)GameSetup.mouseSensitivityLevel] * rotFactor * FMath.PI * dt));
                }

                // Button 0 pushes, button 5 speeds up, button 1 brakes, button 4 jumps, buttons 8
                // and 7 shift down and up, and button 6 requests slow-down.
                if ( mouse.isActionPressed[0] ) vForward += right;
                if ( mouse.isActionPressed[5] ) isAccForward = true;
                if (mouse.isActionPressed[1])
                {
                    move.angularVel *= Math.Max((1.0f - dt * 100.0f), 0.0f);
                }
                if (mouse.isActionPressed[4])
                {
                    if ( ( rollinProp.jumpJets > 0 | rollinProp.isInifiniteJumps ) & rollinProp.isAllowJumps &
                       !mouse.isActionWasPressed[4] & ride.isOnSurface )
                    {
                        mouse.isActionWasPressed[4] = true;
                        move.speed += FMath.Up() * 20.0f;
                        move.contact.isOnSurface = false;
                        ride.isJumping = true;
                        camera.jumpingTimeDelay = 1.5f;
                        rollinProp.jumpJets--;
                    }
                }
                else
                {
                    mouse.isActionWasPressed[4] = false;
                }
                if (mouse.isActionPressed[8])
                { // gear down
                    if (!mouse.isActionWasPressed[8])
                    {
                        mouse.isActionWasPressed[8] = true;
                        if (move.gear > 0) move.gear--;
                    }
                }
                else
                {
                    mouse.isActionWasPressed[8] = false;
                }
                if (mouse.isActionPressed[7])
                { // gear up
                    if (!mouse.isActionWasPressed[7])
                    {
                        mouse.isActionWasPressed[7] = true;
                        if (move.gear < ballNumGears[ballType]-1) move.gear++;
                    }
                }
                else
                {
                    mouse.isActionWasPressed[7] = false;
                }
                if (mouse.isActionPressed[6])
                {
                    isGearLow = true;
                }
            }

            // special abilities !!!
            if (!(ballType == 5))
            {
                // ball speedup
                if (isAccForward)
                {
                    // A speed-up needs the infinite-speed-up and allow flags, coaster contact and
                    // at least 0.01 energy. It adds 75·dt along forward and drains 20 energy per
                    // second of game time, so a full standard bar of 100 lasts 5 seconds.
                    if (rollinProp.isInfiniteSpeedUps &
                        rollinProp.isAllowSpeedUps &
                        ride.isOnSurface &
                        rollinProp.energy >= 0.01f )
                    {
                        move.isSpeedBoosting = true;
                        move.speed += forward * 75.0f * dt;
                        DrainEnergy(20.0f * dt, counter);
                        if ( ffBounce )
                            if ( GameSetup.isUseForceFeedback ) joystick.StartEffect( joystick.rumbleSpeedUp );
                    }
                }

                // time slow down
                if (isGearLow)
                {
                    // Slow-down drains 10 energy per real second and eases the time factor toward
                    // 0.5 at rate 0.5; from 1.0 with dtTrue = 0.1 it becomes 0.975.
                    if (rollinProp.energy >= 0.01f)
                    {
                        DrainEnergy(10.0f * counter.dtTrue, counter);
                        counter.isTimeSlowDown = true;
                        counter.timeSlowDownFactor -= (counter.timeSlowDownFactor - 0.5f) * counter.dtTrue * 0.5f;
                    }
                    else
                    {
                        // With no energy left, or with the request released, the factor eases back
                        // toward 1 six times faster; from 0.5 with dtTrue = 0.1 it becomes 0.65.
                        counter.isTimeSlowDown = false;
                        counter.timeSlowDownFactor -= (counter.timeSlowDownFactor - 1.0f) * counter.dtTrue * 3.0f;
                    }
                }
                else
                {
                    counter.isTimeSlowDown = false;
                    counter.timeSlowDownFactor -= (counter.timeSlowDownFactor - 1.0f) * counter.dtTrue * 3.0f;
                }
            }

            // unique features of alien ball
            else
            {
                if (isGearLow)
                {
                    rollinProp.grav.Y = -200;
                    DrainEnergy(10.0f * counter.dtTrue, counter );
                }
                if (ffBounce)
                {
                    rollinProp.grav.Y = -5;
                    DrainEnergy(10.0f * counter.dtTrue, counter );
                }
                if (!isGearLow & !isAccForward) rollinProp.grav.Y = -55;
            }

            // The spin magnitude is scaled (divided by π, times 0.3) before BallGear turns gear
            // and spin into a factor. That factor scales the push, so the same input pushes harder
            // or softer depending on gear and spin.
            float av = move.angularVel.Length() / FMath.PI * 0.3f;
            float gearFactor = BallGear.PerformanceFactor( move.gear,av );
            vForward = gearFactor * vForward;
            move.MoveRollingBall( ride, rollinProp, dt, vForward, isForce, counter);

            // The bounding box is refreshed only after MoveRollingBall, so it matches this frame's
            // final position.
            move.UpdateAABB(graphicsNormalizationFactor, AABB, AABBobjectSpace);

            // Spin over the maximum, clamped to 0..1: a spin of 150 against a limit of 300 gives
            // 0.5.
            this.textureWeight = move.angularVel.Length() / rollinProp.maxAngularSpeed;
            this.textureWeight = Math.Max(0.0f,Math.Min(1.0f,this.textureWeight));

            if ( GameSetup.isUseJoystick & GameSetup.isUseForceFeedback )
            {
                // Rumble thresholds are fractions of the largest friction force, gravity times
                // mass times metal friction. For the standard ball that is 55·1·1.2 = 66, giving
                // bands at 62.7, 59.4 and 56.1, and only the highest band reached plays.
                float maxFF = rollinProp.grav.Length() * rollinProp.mass * rollinProp.metalFricCoef;
                if ( move.Ffric.Length() > maxFF * 0.95f )
                {
                    joystick.StartEffect( joystick.rumbleFrictionHigh );
                }
                else if ( move.Ffric.Length() > maxFF * 0.9 )
                {
                    joystick.StartEffect(joystick.rumbleFrictionMedium);
                }
                else if (move.Ffric.Length() > maxFF * 0.85)
                {
                    joystick.StartEffect( joystick.rumbleFrictionLow );
                }

                // Contact flags are cleared only when their effect plays, so each bounce or rub
                // rumbles once; a hard bounce takes priority over a normal one.
                if ( move.contact.isFFBounceHard )
                {
                    move.contact.isFFBounceHard = false;
                    joystick.StartEffect(joystick.rumbleBounceHard);
                }
                else if (move.contact.isFFBounce)
                {
                    move.contact.isFFBounce = false;
                    joystick.StartEffect(joystick.rumbleBounce);
                }
                if ( move.contact.isFFRubbing )
                {
                    move.contact.isFFRubbing = false;
                    joystick.StartEffect( joystick.rumbleRubbing );
                }
            }
           
        }

        /// <summary>
        /// Refills energy only on the coaster surface, and only once 2 seconds have passed since
        /// energy was last spent. Over the next 2 seconds the rate ramps from 0 to full; the clamp
        /// to the type's maximum runs on every call.
        /// </summary>
        public void ChargeEnergy( Counter counter )
        {
            float restTimeToStart = 2.0f;

            if ( (counter.timeSecs > (rollinProp.timeSecsEnergyWasUsed + restTimeToStart) ) &
                ride.isOnSurface )
            {  
                float factor = (counter.timeSecs - (rollinProp.timeSecsEnergyWasUsed + restTimeToStart)) / restTimeToStart;
                if ( factor < 0.0f ) factor = 0.0f;
                if (factor > 1.0f) factor = 1.0f;

                // The rate is 0.1 × speed × ramp, capped at 20 per second: a speed of 150 at full
                // ramp gives 15 per second, and a speed of 300 hits the cap.
                float eps = 0.1f * move.speed.Length() * factor;
                if ( eps > 20.0f ) eps = 20.0f; 
                rollinProp.energy += counter.dt * eps;
            }
            if (rollinProp.energy > energyMax[ballType]) rollinProp.energy = energyMax[ballType];
        }
        /// <summary>
        /// Spending stamps the current time, which restarts ChargeEnergy's 2-second wait. Energy is
        /// floored at zero, so a large drain empties the bar without going negative.
        /// </summary>
        public void DrainEnergy( float amount, Counter counter )
        {
            rollinProp.timeSecsEnergyWasUsed = counter.timeSecs;
            rollinProp.energy -= amount;
            if ( rollinProp.energy < 0.0f ) rollinProp.energy = 0.0f;
        }
    }
}
