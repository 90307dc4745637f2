/*
 * Builds, places, draws and applies the collectible stars and power-ups that sit on a coaster
 * track. Static creators roll a random kind for each object, tint its material, set its size and
 * call PutOnCoaster so it rests above a surface vertex. Each frame UpdateEffect spins the object
 * and feeds the shader, and CheckForPickup tests it against the ball's path over the last step. On
 * a hit, PickUp marks it dead, uses PickOp to apply its operation to a ball or lava value clamped
 * to fargMin and fargMax, and posts a message. SetVertexBuffer lets many instances share one base
 * object's geometry.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Drawing;
using System.Windows.Forms;


namespace RollinCoaster
{
    /// <summary>
    /// A single collectible, either a star or a power-up, which changes one game value when the
    /// ball touches it.
    /// </summary>
    public class PowerUp : GenericSceneObject
    {
        /// <summary>
        /// Text shown in the pick-up message; "*" marks stars and the plain energy objects.
        /// </summary>
        public string
            name;
        /// <summary>
        /// isAlive turns false in PickUp, and after that CheckForPickup always returns false;
        /// isOnCoaster is set by PutOnCoaster.
        /// </summary>
        public bool
            isOnCoaster,
            isAlive;
        /// <summary>
        /// World position, used both for drawing and for hit tests.
        /// </summary>
        public Vector3
            position;
        /// <summary>
        /// Scale factor: it feeds the draw scale, the height above the track and the hit radius of
        /// size times 5.
        /// </summary>
        public float
            size;
        /// <summary>
        /// Segment number and the surface grid column and row that PutOnCoaster placed the object
        /// on.
        /// </summary>
        public int
            segmentNum,
            ix,
            iz;
        public float
            distToSurface;
        /// <summary>
        /// The kind of value a pick-up changes; PickUp chooses its target field by this.
        /// </summary>
        public enum MainType
        {
            speedUp,
            JumpJet,
            Energy,
            size,
            Eruption,
            bounce,
            acc,
            speed,
            jump,
            angspeed,
            time,
            fric,
            Star,
            nothing
        };
        public MainType
            mainType;
        public int
            basePowerUpTextureIndex,
            basePowerUpVertexBufferIndex;

        /// <summary>
        /// Operand for the operation, and the range that the int and float PickOp overloads clamp
        /// their result to.
        /// </summary>
        public float
            farg,
            fargMax,
            fargMin;
        /// <summary>
        /// How farg is combined with the current value in PickOp.
        /// </summary>
        public enum OpType
        {
            add,
            mult,
            set
        };
        public OpType opType;

        /// <summary>
        /// Sets the kind, operation and clamp range, and gives defaults for size, life, resources
        /// and material; callers usually overwrite the material colours and size afterwards.
        /// </summary>
        public PowerUp(MainType type, OpType op, float farg, float fargMin, float fargMax)
        {
            this.mainType = type;
            this.opType = op;
            this.farg = farg;
            this.fargMax = fargMax;
            this.fargMin = fargMin;

            size = 0.3f;
            isAlive = true;
            position = new Vector3();

            effectFilename = "poweruptech.fx";
            textureFilename = "powerups/defaultpowerup.png";
            graphicsDataFilename = "/graphics/star.c";
            graphicsNormalizationFactor = 0.7f;

            material.AmbientColor = new ColorValue(0.5f, 0.5f, 0.5f, 1f);
            material.DiffuseColor = new ColorValue(0.5f, 0.5f, 0.5f, 1f);
            material.AmbientColor = new ColorValue(0.5f, 0.5f, 0.5f, 1f);
            material.SpecularSharpness = 16f;


            // Position, normal and texture vertex layout; SetVertexBuffer later copies these from
            // the base object.
            vertexType = typeof(UserVertexFormats.PNTvertex);
            vertexFormat = UserVertexFormats.PNTvertex.FVF;
            elements = UserVertexFormats.PNTvertex.elements;
        } //constructor

        /// <summary>
        /// Sets every shader parameter for this object before drawing, using the camera, light,
        /// time and material.
        /// </summary>
        public override void UpdateEffect(Camera camera, LightProperties light, Counter counter)
        {
            float
                s;
            Matrix
                world,
                worldInverseTranspose;

            // Draw scale, e.g. 0.7 × 0.3 = 0.21 for a default-size object.
            s = graphicsNormalizationFactor * size;
            // Row-vector order: spin about Y first, then scale, then move to position. The angle
            // timeSecs × 0.2π makes one full turn every 10 seconds.
            world = Matrix.RotationY(counter.timeSecs * 0.2f * FMath.PI) * Matrix.Scaling(s, s, s) * Matrix.Translation(position);

            effect.SetValue("worldViewProj", world * camera.viewProj);
            effect.SetValue("world", world);
            // Normals are transformed with the inverse transpose so that scaling does not skew the
            // lighting.
            worldInverseTranspose = Matrix.Invert(Matrix.TransposeMatrix(world));
            effect.SetValue("worldInverseTranspose", worldInverseTranspose);

            effect.SetValue("eyePos", FMath.Vector3To4Pos(camera.pos));

            effect.SetValue("aLight", light.ambientNormal);
            effect.SetValue("dLight", light.diffuseNormal);
            effect.SetValue("sLight", light.specularNormal);
            effect.SetValue("lightVec", FMath.Vector3To4Vec(light.lightVec));
            effect.SetValue("fogColor", light.fogColor);
            effect.SetValue("fogStart", light.fogStart);
            effect.SetValue("fogRange", light.fogRange);

            effect.SetValue("aMaterial", material.AmbientColor);
            effect.SetValue("dMaterial", material.DiffuseColor);
            effect.SetValue("sMaterial", material.SpecularColor);
            effect.SetValue("sLightPower", material.SpecularSharpness);

            effect.SetValue("tex0", texture);

        }//method

        /// <summary>
        /// Shares the geometry and vertex layout of an already loaded base object instead of
        /// loading its own, and throws if the base has no vertex buffer. The world box is built
        /// from the current position, so this should run after the position is final.
        /// </summary>
        public void SetVertexBuffer(PowerUp basePowerUp)
        {
            if (basePowerUp.vertexBuffer == null) throw new Exception("No vertexbuffer in basePowerUp!");

            vertexBuffer = basePowerUp.vertexBuffer;
            indexBuffer = basePowerUp.indexBuffer;
            vertexType = basePowerUp.vertexType;
            vertexFormat = basePowerUp.vertexFormat;
            elements = basePowerUp.elements;
            vertexDeclaration = basePowerUp.vertexDeclaration;
            vertexCount = basePowerUp.vertexCount;
            triangleCount = basePowerUp.triangleCount;
            indicesCount = basePowerUp.indicesCount;

            // Copies the object-space box from the base object's box, then moves it to this
            // object's position without rotation.
            AABBobjectSpace = new AxisAlignedBoundingBox(basePowerUp.AABB.maxPt, basePowerUp.AABB.minPt, basePowerUp.AABB.centerPt);
            AABB = new AxisAlignedBoundingBox();
            AABB.TransformBox(AABBobjectSpace, new Vector3(0f, 0f, 0f), position);
        }//method

        /// <summary>
        /// Stores where the object sits and sets position to the surface vertex pushed out along
        /// its normal. The object's size must already be set, because the offset depends on it.
        /// </summary>
        public void PutOnCoaster(Coaster.CoasterSegment segment, int ix, int iz, float distToSurface)
        {
            segmentNum = segment.num;
            this.ix = ix;
            this.iz = iz;
            this.distToSurface = distToSurface;
            // Example: with size 0.3, normalization factor 0.7 and a distance of 0.1, the offset
            // is 0.1 + 0.3 × 0.7 × 5 = 1.15 along the normal.
            position = segment.vertPos[ix, iz] + segment.vertNorm[ix, iz] * (distToSurface + size * graphicsNormalizationFactor * 5f);

            isOnCoaster = true;
        }//method

        /// <summary>
        /// Count-up levels only get energy objects: a roll in 0–39 of 1000 (4%) gives +50 with a
        /// red highlight, and any other roll gives +5. Both are clamped to 0 and the ball type's
        /// maximum energy.
        /// </summary>
        public static PowerUp RandomPowerUpCountUpLevel(Random rand, PlayerBall currentBall)
        {
            PowerUp
                output;

            OpType
                opType = OpType.add;
            MainType
                mainType = MainType.nothing;
            float
                farg,
                fargMax = PlayerBall.energyMax[currentBall.ballType],
                fargMin = 0f;
            float
                scaleCoef = 0.6f;

            ColorValue
                ambientColor, diffuseColor, specularColor;

            int
                randInt = rand.Next(1000);
            string
                name = "*";

            opType = OpType.add;

            name = "*";
            mainType = MainType.Energy;

            farg = 5;
            fargMin = 0f;
            fargMax = PlayerBall.energyMax[currentBall.ballType];

            ambientColor = ColorValue.FromColor(Color.Goldenrod);
            diffuseColor = ColorValue.FromColor(Color.Gold);
            specularColor = ColorValue.FromColor(Color.LightYellow);

            // These assignments override the +5 defaults set just above.
            if (randInt >= 0 & randInt < 40)
            {
                name = "*";
                mainType = MainType.Energy;
                farg = 50;
                ambientColor = ColorValue.FromColor(Color.Goldenrod);
                diffuseColor = ColorValue.FromColor(Color.Gold);
                specularColor = ColorValue.FromColor(Color.Red);
                scaleCoef = 0.6f;
            }//if

            output = new PowerUp(mainType, opType, farg, fargMin, fargMax);
            output.material.AmbientColor = ambientColor;
            output.material.DiffuseColor = diffuseColor;
            output.material.SpecularColor = specularColor;
            output.size = scaleCoef;
            output.name = name;

            return output;
        }//method

        /// <summary>
        /// Count-down levels roll 0–999 and map bands to objects: 0–39 gives energy +50, 100–199
        /// (10%) gives +1 second, 300–350 inclusive (51 values) gives +5 seconds, and every other
        /// roll keeps the energy +5 default. The bands do not overlap, so at most one block runs.
        /// </summary>
        public static PowerUp RandomPowerUpCountDownLevel(Random rand, PlayerBall currentBall)
        {
            PowerUp
                output;

            OpType
                opType = OpType.add;
            MainType
                mainType;
            float
                farg,
                fargMax = PlayerBall.energyMax[currentBall.ballType],
                fargMin = 0f;
            float
                scaleCoef = 0.6f;

            ColorValue
                ambientColor, diffuseColor, specularColor;

            int
                randInt;
            string
                name = "*";

            opType = OpType.add;

            randInt = rand.Next(1000);

            name = "*";
            mainType = MainType.Energy;

            farg = 5;
            fargMin = 0f;
            fargMax = PlayerBall.energyMax[currentBall.ballType];

            ambientColor = ColorValue.FromColor(Color.Goldenrod);
            diffuseColor = ColorValue.FromColor(Color.Gold);
            specularColor = ColorValue.FromColor(Color.LightYellow);

            if (randInt >= 0 & randInt < 40)
            {
                name = "*";
                mainType = MainType.Energy;
                farg = 50;
                ambientColor = ColorValue.FromColor(Color.Goldenrod);
                diffuseColor = ColorValue.FromColor(Color.Gold);
                specularColor = ColorValue.FromColor(Color.Red);
                scaleCoef = 0.6f;
            }//if

            // For the time bands, only the kind, amount, name and colours change; the clamp range
            // and scale keep the values set above.
            if (randInt >= 100 & randInt < 200)
            {
                name = "+1 secs";
                mainType = MainType.time;
                farg = 1;
                ambientColor = ColorValue.FromColor(Color.Red);
                diffuseColor = ColorValue.FromColor(Color.Pink);
                specularColor = ColorValue.FromColor(Color.Orange);
            }//if

            if (randInt >= 300 & randInt <= 350)
            {
                name = "+5 secs";
                mainType = MainType.time;
                farg = 5;
                ambientColor = ColorValue.FromColor(Color.Blue);
                diffuseColor = ColorValue.FromColor(Color.Navy);
                specularColor = ColorValue.FromColor(Color.MediumSlateBlue);
            }//if

            output = new PowerUp(mainType, opType, farg, fargMin, fargMax);
            output.material.AmbientColor = ambientColor;
            output.material.DiffuseColor = diffuseColor;
            output.material.SpecularColor = specularColor;
            output.size = scaleCoef;
            output.name = name;

            return output;
        }//method

        /// <summary>
        /// Spreads level.nStarsTotal stars and level.nPowerUpsTotal power-ups evenly along the
        /// track rows. Each step moves forward a fixed number of rows and carries over into the
        /// next segment, while the column weaves side to side. With non-negative totals, the
        /// counters make the result hold exactly that many stars and that many power-ups.
        /// </summary>
        public static PowerUp[] CreateRandomPlacedPowerUps(Coaster coaster, Level level, PlayerBall ball, Random rand)
        {
            int
                nStarsLeft = level.nStarsTotal,
                nPowerUpsLeft = level.nPowerUpsTotal,
                nLeftTotal = level.nStarsTotal + level.nPowerUpsTotal;
            // No objects requested gives an empty array, which also avoids the divisions by zero
            // below.
            if (nLeftTotal <= 0) return new PowerUp[0];

            // Used as the chance that each step becomes a star before the remaining counts are
            // checked.
            float
                chanceOfStarRelative = level.nStarsTotal / (float)nLeftTotal;


            PowerUp[]
                output = new PowerUp[nLeftTotal];

            PowerUp.OpType
                opType = OpType.add;
            PowerUp.MainType
                mainType;

            float
                zCoefFloat = 0f;
            int
                nZ = 0;
            // Counts the rows of all segments except the last two, which are left without objects.
            for (int i = 0; i < coaster.nSegments - 2; i++) nZ += coaster.segments[i].nZ;
            // Row spacing, e.g. 300 rows for 30 objects is 10, so objects fall on running rows 10,
            // 20 and so on, up to 300.
            zCoefFloat = nZ / (float)nLeftTotal;
            // Keeps a spacing of at least one row when the counted segments have no rows.
            if (zCoefFloat <= 0f) zCoefFloat = 1f;
            
            // The first objects start in the middle column of the surface.
            int
                xAdd = coaster.segments[0].nSurf / 2;
            float
                zAddFloat = 0f;
            int
                iz,
                zAdd = 0;

            // Counts down the steps until a new random sideways direction is picked.
            int
                nPlaceAgainInIx = 2;
            float
                fArg = 0f,
                fArgMax = 0f,
                fArgMin = 0f;

            int
                segmentIndex = 0;

            float
                chance;

            ColorValue
                ambientColor,
                diffuseColor,
                specularColor;
            string
                name;
            float
                objectScaling;

            for (int i = 0; i < nLeftTotal; i++)
            {
                zAddFloat += zCoefFloat;
                iz = (int)zAddFloat;

                // Carries the running row into later segments by subtracting each segment's row
                // count. The fraction is kept, e.g. 105.5 in a 100-row segment 0 becomes row 5 of
                // segment 1.
                if (iz >= coaster.segments[segmentIndex].nZ)
                {
                    while (iz >= coaster.segments[segmentIndex].nZ)
                    {
                        // The segment index is held at nSegments − 2, so a row that goes past the
                        // end cannot read beyond the segment array.
                        if (segmentIndex > coaster.nSegments - 2) segmentIndex = coaster.nSegments - 2;
                        zAddFloat = zAddFloat - coaster.segments[segmentIndex].nZ;
                        iz = (int)zAddFloat;
                        segmentIndex++;
                    }//while
                    if (segmentIndex > coaster.nSegments - 2) segmentIndex = coaster.nSegments - 2;
                    // After the carry, a row still outside the chosen segment is reset to row 0.
                    if (iz < 0) iz = 0;
                    if (iz >= coaster.segments[segmentIndex].nZ) iz = 0;
                }//if

                // The column moves by zAdd (−1, 0 or +1) and bounces back between column 2 and
                // nSurf − 2. Since zAdd starts at 0 and the first random direction is drawn on the
                // third step, the first four objects share the middle column.
                xAdd += zAdd;
                if (xAdd < 2)
                {
                    xAdd = 2;
                    zAdd = 1;
                }//if
                if (xAdd > coaster.segments[segmentIndex].nSurf - 2)
                {
                    xAdd = coaster.segments[segmentIndex].nSurf - 2;
                    zAdd = -1;
                }//if
                nPlaceAgainInIx--;
                if (nPlaceAgainInIx < 0)
                {
                    // Keeps the new direction for 3 to 8 steps.
                    nPlaceAgainInIx = rand.Next(6) + 3;
                    zAdd = rand.Next(3) - 1;
                }//if
                



                name = "*";
                objectScaling = 0.3f;


                bool
                    isStar = false;
                // Exhausted counters override the roll: with no stars left it becomes a power-up,
                // and with no power-ups left it becomes a star.
                if (rand.NextDouble() <= chanceOfStarRelative) isStar = true;
                if (nStarsLeft <= 0) isStar = false;
                if (nPowerUpsLeft <= 0) isStar = true;

                if (isStar)
                {
                    // Stars carry 1 with no real upper clamp; PickUp only counts them.
                    mainType = MainType.Star;
                    fArg = 1f;
                    fArgMax = float.MaxValue;
                    fArgMin = 0f;
                    
                    ambientColor = ColorValue.FromColor(Color.Goldenrod);
                    diffuseColor = ColorValue.FromColor(Color.Gold);
                    specularColor = ColorValue.FromColor(Color.LightYellow);
                    
                    name = "*";

                    nStarsLeft--;
                }//if
                else
                {
                    // Weighted pick: a roll in [0, sum of the five chances) is compared with
                    // running totals. For chances 2, 1, 1, 0, 0, a roll below 2 gives energy,
                    // below 3 gives warmer and below 4 gives colder. The fourth and fifth bands,
                    // or any roll when all chances are zero, give an object of kind nothing.
                    chance = level.powerUpType1Chance + level.powerUpType2Chance + level.powerUpType3Chance +
                        level.powerUpType4Chance + level.powerUpType5Chance;
                    float
                        randChanceFloat = (float)(rand.NextDouble()) * chance;

                    if (randChanceFloat < level.powerUpType1Chance)
                    {
                        mainType = MainType.Energy;
                        // +100 energy, clamped to the ball type's maximum.
                        fArg = 100f;
                        fArgMin = 0f;
                        fArgMax = PlayerBall.energyMax[ball.ballType];
                        
                        ambientColor = ColorValue.FromColor(Color.Blue);
                        diffuseColor = ColorValue.FromColor(Color.Navy);
                        specularColor = ColorValue.FromColor(Color.MediumSlateBlue);
                        
                        name = "Energy +100";
                    }//if
                    else if (randChanceFloat < level.powerUpType1Chance + level.powerUpType2Chance)
                    {
                        mainType = MainType.Eruption;
                        // Raises the target lava fraction by 0.025, kept within 0 to 1.
                        fArg = 0.025f;
                        fArgMin = 0f;
                        fArgMax = 1f;
                        
                        ambientColor = ColorValue.FromColor(Color.OrangeRed);
                        diffuseColor = ColorValue.FromColor(Color.Orange);
                        specularColor = ColorValue.FromColor(Color.Yellow);
                        
                        name = "WARMER";
                    }//if
                    else if (randChanceFloat < level.powerUpType1Chance + level.powerUpType2Chance + level.powerUpType3Chance)
                    {
                        mainType = MainType.Eruption;
                        // Lowers the target lava fraction by 0.05, down to no less than 0.
                        fArg = -0.05f;
                        fArgMin = 0f;
                        fArgMax = 1f;
                        
                        ambientColor = ColorValue.FromColor(Color.LightBlue);
                        diffuseColor = ColorValue.FromColor(Color.Cyan);
                        specularColor = ColorValue.FromColor(Color.White);
                        
                        name = "COLDER";
                    }//if
                    else if (randChanceFloat < level.powerUpType1Chance + level.powerUpType2Chance +
                        level.powerUpType3Chance + level.powerUpType4Chance)
                    {
                        mainType = MainType.nothing;
                        fArg = -0.05f;
                        fArgMin = 0f;
                        fArgMax = 1f;
                        
                        ambientColor = ColorValue.FromColor(Color.White);
                        diffuseColor = ColorValue.FromColor(Color.White);
                        specularColor = ColorValue.FromColor(Color.White);
                        
                        name = "ERROR!";
                    }//if
                    else
                    {
                        mainType = MainType.nothing;
                        fArg = -0.05f;
                        fArgMin = 0f;
                        fArgMax = 1f;
                        
                        ambientColor = ColorValue.FromColor(Color.White);
                        diffuseColor = ColorValue.FromColor(Color.White);
                        specularColor = ColorValue.FromColor(Color.White);
                        
                        name = "ERROR!";
                    }//if
                    
                    nPowerUpsLeft--;
                }//if

                // Materials and size are set before PutOnCoaster, because the height above the
                // track uses size.
                output[i] = new PowerUp(mainType, opType, fArg, fArgMin, fArgMax);
                
                output[i].material.AmbientColor = ambientColor;
                output[i].material.DiffuseColor = diffuseColor;
                output[i].material.SpecularColor= specularColor;

                output[i].size = objectScaling;
                output[i].name = name;

                // The object is placed at the surface column xAdd and row iz, 0.1 above the
                // surface.
                output[i].PutOnCoaster(coaster.segments[segmentIndex], xAdd, iz, 0.1f);

            }//for

            return output;
        }//method

        /// <summary>
        /// Puts GameSetup.numPowerUpsInSegment objects on each segment from 1 to nSegments − 2, at
        /// evenly spaced rows, and rolls each one with the generator for the level's count mode.
        /// outputIndex fills the array in order, one slot per placed object.
        /// </summary>
        public static PowerUp[] AddRandomPowerUps(Coaster coaster, Level level, int numPerSegment, PlayerBall ball, Random rand)
        {
            PowerUp[]
                output = new PowerUp[(coaster.nSegments - 2) * numPerSegment];

            int
                xAdd = coaster.segments[0].nSurf / 2;
            int
                zAdd = 1;
            int
                nPlaceAgainInIx = 10;
            int
                outputIndex = 0;
            // Row spacing inside a segment, e.g. coaster.nZ 40 with 4 per segment puts objects on
            // rows 0, 10, 20 and 30.
            int
                start = 0,
                zRange = (int)(coaster.nZ / (float)GameSetup.numPowerUpsInSegment);



            for (int i = 1; i < coaster.nSegments - 1; i++)
            {
                for (int j = 0; j < GameSetup.numPowerUpsInSegment; j++)
                {
                    //ix
                    xAdd += zAdd;
                    // The same weaving as in CreateRandomPlacedPowerUps: bounce between columns 2
                    // and nSurf − 2.
                    if (xAdd < 2)
                    {
                        xAdd = 2;
                        zAdd = 1;
                    }//if
                    if (xAdd > coaster.segments[i].nSurf - 2)
                    {
                        xAdd = coaster.segments[i].nSurf - 2;
                        zAdd = -1;
                    }//if
                    nPlaceAgainInIx--;
                    if (nPlaceAgainInIx < 0)
                    {
                        // Keeps a new direction for 5 to 19 objects.
                        nPlaceAgainInIx = rand.Next(15) + 5;
                        zAdd = rand.Next(3) - 1;
                    }//if

                    if (level.isCountDown)
                    {
                        output[outputIndex] = RandomPowerUpCountDownLevel(rand, ball);
                    }//if
                    else
                    {
                        output[outputIndex] = RandomPowerUpCountUpLevel(rand, ball);
                    }//else


                    output[outputIndex].PutOnCoaster(coaster.segments[i], xAdd, start + (zRange * j), 0.1f);

                    outputIndex++;
                }//for
            }//for


            return output;
        }//method



        /// <summary>
        /// Tests whether the ball touched this object during the last step. It first checks a
        /// sphere around the ball's new position, then the closest approach along the straight path
        /// from ballPos0 to ballPos1. The hit distance is ballRadius + size × 5, e.g. 0.5 + 0.3 × 5
        /// = 2.0.
        /// </summary>
        public bool CheckForPickup(Vector3 ballPos0, Vector3 ballPos1, float ballRadius)
        {

            if (!isAlive) return false;

            float
                length = (position - ballPos1).Length();

            if (length < ballRadius + size * 5f) return true;


            Vector3
                curveDir;
            float
                curveDirLength;

            // Direction and length of the ball's movement this step, used for the swept test.
            curveDir = ballPos1 - ballPos0;
            curveDirLength = curveDir.Length();
            curveDir.Normalize();

            // How far along the step the object's closest point lies; the test fails if that point
            // is before the start or past the end.
            float
                distDiff = Vector3.Dot(position - ballPos0, curveDir);
            if (distDiff < 0f | distDiff > curveDirLength) { return false; }

            // Removes the along-path part, which leaves the perpendicular offset from the path to
            // the object.
            Vector3
                toClosestPointOfCurve = (position - ballPos0) - distDiff * curveDir;
            float
                toClosestPointOfCurveLength = toClosestPointOfCurve.Length();

            if (toClosestPointOfCurveLength < ballRadius + size * 5f)
            {
                return true;
            }//if
            
            return false;
        }//method

        /// <summary>
        /// Integer version: farg and both clamp bounds are cut toward zero, e.g. adding 1.7 to 2
        /// gives 3. The maximum is applied before the minimum, so the minimum wins if the bounds
        /// cross.
        /// </summary>
        int PickOp(int iarg0, float farg)
        {
            int output = 0;
            switch (opType)
            {
                case OpType.add:
                    output = iarg0 + (int)farg;
                    break;
                case OpType.mult:
                    output = iarg0 * (int)farg;
                    break;
                case OpType.set:
                    output = (int)farg;
                    break;
            }
            if (output > (int)fargMax) output = (int)fargMax;
            if (output < (int)fargMin) output = (int)fargMin;

            return output;
        }//method

        /// <summary>
        /// Float version: combines arg0 with farg by opType, then clamps to fargMax and then
        /// fargMin.
        /// </summary>
        float PickOp(float arg0, float farg)
        {
            float output = 0f;
            switch (opType)
            {
                case OpType.add:
                    output = arg0 + farg;
                    break;
                case OpType.mult:
                    output = arg0 * farg;
                    break;
                case OpType.set:
                    output = farg;
                    break;
            }
            if (output > fargMax) output = fargMax;
            if (output < fargMin) output = fargMin;

            return output;
        }//method

        /// <summary>
        /// Vector version: no clamp is applied, and set writes farg into all three components.
        /// </summary>
        Vector3 PickOp(Vector3 vec0, float farg)
        {
            Vector3 output = new Vector3();
            switch (opType)
            {
                case OpType.add:
                    output = FMath.Add(vec0, farg);
                    break;
                case OpType.mult:
                    output = vec0 * farg;
                    break;
                case OpType.set:
                    output.X = farg;
                    output.Y = farg;
                    output.Z = farg;
                    break;
            }
            return output;
        }//method



        /// <summary>
        /// Applies this object's effect and marks it as collected. The kind picks the target field,
        /// and the new value comes from PickOp with this object's operation and clamp range. Every
        /// kind, including nothing, ends with a pick-up message in the object's ambient colour.
        /// </summary>
        public void PickUp(Movement move, RollinProp rollinProp, LavaMap lava, Random random, Counter counter, Score scoreObj)
        {
            // Cleared first, so any later CheckForPickup on this object returns false.
            isAlive = false;
            switch (mainType)
            {
                case MainType.acc:
                    // Both fields take the same operation and clamp range.
                    rollinProp.controllerAcc = PickOp(rollinProp.controllerAcc, farg);
                    rollinProp.maxAngularSpeed = PickOp(rollinProp.maxAngularSpeed, farg);
                    break;
                case MainType.angspeed:
                    move.angularVel = PickOp(move.angularVel, farg);
                    break;
                case MainType.bounce:
                    rollinProp.cor = PickOp(rollinProp.cor, farg);
                    break;
                case MainType.fric:
                    rollinProp.overalFricCoef = PickOp(rollinProp.overalFricCoef, farg);
                    break;
                case MainType.jump:
                    move.speed.Y = PickOp(move.speed.Y, farg);
                    break;
                case MainType.Eruption:
                    // Sets the target fraction from the current lava fraction; the lava value
                    // itself is not changed here.
                    lava.wantedLavaFraction = PickOp(lava.lavaFraction, farg);
                    break;
                case MainType.time:
                    rollinProp.levelTime = PickOp(rollinProp.levelTime, farg);
                    break;
                case MainType.size:
                    rollinProp.radius = PickOp(rollinProp.radius, farg);
                    break;
                case MainType.speed:
                    move.speed = PickOp(move.speed, farg);
                    break;
                case MainType.speedUp:
                    rollinProp.speedUps = PickOp(rollinProp.speedUps, farg);
                    break;
                case MainType.Energy:
                    rollinProp.energy = PickOp(rollinProp.energy, farg);
                    SoundHandler.Volume(SoundHandler.SoundType.energyUp, 100f);
                    SoundHandler.PlaySound(SoundHandler.SoundType.energyUp);
                    break;
                case MainType.JumpJet:
                    rollinProp.jumpJets = PickOp(rollinProp.jumpJets, farg);
                    break;
                case MainType.nothing:
                    break;
                // Stars ignore farg and opType; they only raise the collected-star count and play
                // a sound.
                case MainType.Star:
                    scoreObj.numStarsCollected++;
                    SoundHandler.Volume(SoundHandler.SoundType.starpickUp, 100f);
                    SoundHandler.PlaySound(SoundHandler.SoundType.starpickUp);
                    break;
            }//switch
            counter.AddPickUpMessage(name, material.AmbientColor, random);
        }//method
    }//PowerUp class
}//namespace
