/*
 * Holds the scene's fog, haze and light colors and recomputes them from the sun's pitch and yaw.
 * SetMenu, SetLevel and their underwater variants pick fog start and range (and, except SetLevel,
 * haze values) from preset fields and set isUnderWater. They then copy fog and light values into
 * GameSetup through SetSetup. SetLightProperties derives the sun direction vectors, the light, fog
 * and haze colors and the night factors from the pitch, and damps them when isUnderWater is set.
 * It then writes ambient, diffuse, specular and fog color back to GameSetup. Set the mode before
 * SetLightProperties runs, because the underwater flag changes its output and, above water, it
 * overwrites hazeHeight and hazeDensity.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;

namespace RollinCoaster
{
    /// <summary>
    /// Class to store fog and light properties, and to manage their changes
    /// by time of the day.
    /// </summary>
    public class LightProperties
    {
        /// <summary>
        /// Latch for full night, set the first time the night branch finds diffuse red and specular
        /// red both at or below zero. trueNightDeg keeps the pitch at that moment, and the overhead
        /// fill light ramps in from it.
        /// </summary>
        private bool isUpLightVecSet = false;
        private float trueNightDeg;

        /// <summary>
        /// Set by SetLightProperties to -(pitchDeg-8)/20, limited to 0..0.8. It is 0 at 8 degrees
        /// and above and reaches the 0.8 cap at -8 degrees, where -(-16)/20 = 0.8.
        /// </summary>
        public float addLightFactor;		// sunset, brighten the trees
		public Vector3 grayScaleFactors;

		/// <summary>
		/// 0 while the sun is at or above -1 degree, rising linearly to 1 at -16 degrees.
		/// </summary>
		public float nightTimeFrac;
		public float sunBrightness;
		/// <summary>
		/// Tint (dRed, dGreen, dBlue) stored at the end of SetLightProperties. It is the zero
		/// vector until the first call. The next call starts its specular from it, and AdjustForSun
		/// multiplies by it.
		/// </summary>
		public Vector3 sunColorMod;

		// Haze is the weather
		public float hazeHeight;
		public float hazeHeightLevel;
		public float hazeHeightMenu;

		public float hazeHeightLevelUnderwater;
		public float hazeHeightMenuUnderwater;

		public float hazeDensity;
		public float hazeDensityLevel;
		public float hazeDensityMenu;
		
		public float hazeDensityLevelUnderwater;
		public float hazeDensityMenuUnderwater;

    	public ColorValue hazeColor;
		public ColorValue hazeColorNormal;
		public ColorValue hazeColorUnderwater;
		
		public bool isUnderWater = false;

		public ColorValue ambientUnderwater;
		public ColorValue diffuseUnderwater;
		public ColorValue specularUnderwater;

		public ColorValue ambient;
		public ColorValue diffuse;
		public ColorValue specular;

		public ColorValue ambientNormal;
		public ColorValue diffuseNormal;
		public ColorValue specularNormal;

		public Vector3 lightVec;
        public Vector3 sunVec;
        public Vector3 sunLightVec;

        public float sunPitchAngle;
        public float sunYawAngle;

        public ColorValue fogColor;
        public ColorValue fogColorNormal;
        public ColorValue fogColorUnderwater;
        public float fogStart;
        public float fogRange;
        public float fogStartMenu;
        public float fogRangeMenu;

        public float fogStartMenuUnderwater;
        public float fogRangeMenuUnderwater;

        public float fogStartLevel;
        public float fogRangeLevel;

        public float fogStartLevelUnderwater;
        public float fogRangeLevelUnderwater;

        /// <summary>
        /// Fills the preset tables and starts in menu mode. ambient, diffuse, specular and fogColor
        /// have not been computed yet, so SetSetup pushes their default values until
        /// SetLightProperties runs.
        /// </summary>
        public LightProperties()
        {
            fogStartMenu = 100.0f;
            fogRangeMenu = 900;
            fogStartMenuUnderwater = 0.0f;
            fogRangeMenuUnderwater = 100.0f;
            fogStartLevel = 2000;
            fogRangeLevel = 10000;
            fogStartLevelUnderwater = 0;
            fogRangeLevelUnderwater = 500;

            hazeDensityMenu = 0.007f;
            hazeHeightMenu = 5;
            hazeDensityLevel = 0.0001f;
            hazeHeightLevel = 1200;
            hazeDensityLevelUnderwater = 0.01f;
            hazeHeightLevelUnderwater = 100;
            hazeDensityMenuUnderwater = 0.01f;
            hazeHeightMenuUnderwater = 5;

            fogColorNormal = new ColorValue(127, 151, 189);
            fogColorUnderwater = new ColorValue(82, 98, 127);
            hazeColorNormal = new ColorValue(220, 231, 251);
            hazeColorUnderwater = new ColorValue(0, 0, 20);

			ambientNormal = new ColorValue(0.4f, 0.4f, 0.4f);
            diffuseNormal = new ColorValue(0.8f, 0.8f, 0.8f);
            specularNormal = new ColorValue(1.0f, 0.95f, 0.9f);

			ambientUnderwater = new ColorValue(0.0f, 0.2f, 0.4f);
            diffuseUnderwater = new ColorValue(0.4f, 0.5f, 0.8f);
            specularUnderwater = new ColorValue(0.4f, 0.5f, 0.8f);

			grayScaleFactors = new Vector3();

            SetMenu(1.0f);
        }

		/// <summary>
		/// Copies the current fog start, range and color and the three light colors into
		/// GameSetup's static fields. Changes to the fog fields here are not seen there until this
		/// runs again.
		/// </summary>
		public void SetSetup() {
			GameSetup.fogStart = fogStart;
            GameSetup.fogRange = fogRange;
            GameSetup.fogColor = fogColor;
			GameSetup.lightAmbient = ambient;
			GameSetup.lightDiffuse = diffuse;
			GameSetup.lightSpecular = specular;
		}

        /// <summary>
        /// Scales the level presets: a fogFactor of 0.5 gives fogStart 1000 and fogRange 5000.
        /// </summary>
        public void SetLevel(float fogFactor)
        {
			isUnderWater = false;
			fogStart = fogStartLevel * fogFactor;
            fogRange = fogRangeLevel * fogFactor;
			SetSetup();
        }

        public void SetMenu(float fogFactor)
        {
            isUnderWater = false;
            fogStart = fogStartMenu * fogFactor;
            fogRange = fogRangeMenu * fogFactor;
			hazeDensity = hazeDensityMenu;
			hazeHeight = hazeHeightMenu;
			SetSetup();
        }

        /// <summary>
        /// The underwater setters use fixed presets with no fog factor.
        /// </summary>
        public void SetMenuUnderwater()
        {
			isUnderWater = true;
            fogStart = fogStartMenuUnderwater;
            fogRange = fogRangeMenuUnderwater;
			hazeDensity = hazeDensityMenuUnderwater;
			hazeHeight = hazeHeightMenuUnderwater;
			SetSetup();
        }

        public void SetLevelUnderwater()
        {
            isUnderWater = true;
            fogStart = fogStartLevelUnderwater;
            fogRange = fogRangeLevelUnderwater;
			hazeDensity = hazeDensityLevelUnderwater;
            hazeHeight = hazeHeightLevelUnderwater;
			SetSetup();
        }


		/// <summary>
		/// Blends each channel between its original value and the value tinted by sunColorMod,
		/// keeping alpha. For example, Red 0.5, sunColorMod.X 0.8 and fraction 0.5 give 0.5*0.5*0.8
		/// + 0.5*0.5 = 0.45. A fraction of 0 returns the color unchanged.
		/// </summary>
		public ColorValue AdjustForSun(ColorValue colv, float fraction)
		{
			ColorValue ncolv = new ColorValue(colv.Red, colv.Green, colv.Blue, colv.Alpha);
			ncolv.Red = fraction * colv.Red * sunColorMod.X + (1-fraction) * colv.Red;
			ncolv.Green = fraction * colv.Green * sunColorMod.Y + (1-fraction) * colv.Green;
			ncolv.Blue = fraction * colv.Blue * sunColorMod.Z + (1-fraction) * colv.Blue;
			return ncolv;
		}

		/// <summary>
		/// Set the lighting parameters from a pitch angle and magnitude
        /// from the Sun class.
        /// 
		/// The color changes from purple at dawn, to blue in late evening, thru purple at
		/// dawn and finishing with orange at noon.
		/// 
		/// Bright lighting has effect of strong sun+blue light adjustments.
        /// </summary>
        /// <param name="pitch"></param>
        /// <param name="yaw"></param>
        public void SetLightProperties(float pitch, float yaw)
        {
            sunPitchAngle = pitch;
			sunYawAngle = yaw;

			// Pitch comes in radians; every threshold below is in degrees.
			float pitchDeg = pitch * 180 / FMath.PI;

			// fraction of a day till night
			float dayPercentRed = ( pitchDeg ) / 20f;

			float dayPercentGreen = dayPercentRed;
			float dayPercentBlue = ( 1 - dayPercentRed);

			// A clamped copy feeds the diffuse, ambient, fog and haze ramps so that a high sun
			// cannot push them past their daytime values.
			float decreasedDayPercentBlue = Math.Min(1, Math.Max(0, dayPercentBlue));

			// Sun tint. At 0 degrees it is (0.8, 0.66, 0.2), a warm horizon; at 20 degrees it is
			// about (1, 0.99, 1).
			float dRed = dayPercentRed * .2f + .8f;
			float dGreen = dayPercentGreen * .33f + .66f;
			float dBlue = dayPercentRed * .8f + .2f;

			// Below -5 degrees the added term is negative, so red and green drop while blue rises.
			// At -15 degrees the base (0.65, 0.41, -0.4) becomes (-0.1, -0.24, 0.05), which clamps
			// to (0, 0, 0.05).
			if( pitchDeg < -5){
				dRed += (pitchDeg + 5)/20 * 1.5f;
				dGreen += (pitchDeg + 5)/20 * 1.3f;
				dBlue -= (pitchDeg + 5)/20 * 0.9f;
			}

			dRed = Math.Max(Math.Min(dRed, 1), 0);
			dGreen = Math.Max(Math.Min(dGreen, 1), 0);
			dBlue = Math.Max(Math.Min(dBlue, 1), 0);


			//cannot let sun get to -90, so shift Pitch up by 10 degrees
			float tmpPitch = sunPitchAngle;
			// Remaps pitches below 10 degrees for the light direction only: frac = (deg+10)/20,
			// floored at 0, and tmpPitch = frac*10 degrees. A sun at 0 degrees lights from 5
			// degrees, and at -10 degrees or lower from 0, so sunLightVec never points below the
			// horizon. The mapping meets the true pitch at 10 degrees.
			if( sunPitchAngle * 180 / FMath.PI < 10 ){
				float frac = Math.Max( 0, (sunPitchAngle * 180 / FMath.PI + 10)/20);
				tmpPitch = frac * 10 * FMath.PI/180;
			}

			// Unit direction toward the sun with Y up, built from the true pitch. sunLightVec
			// below uses the remapped pitch.
			sunVec = new Vector3(	FMath.Cos( sunPitchAngle ) * FMath.Cos(sunYawAngle),
									FMath.Sin( sunPitchAngle ),
									FMath.Cos( sunPitchAngle ) * FMath.Sin(sunYawAngle));
			sunLightVec = new Vector3(	FMath.Cos( tmpPitch ) * FMath.Cos(sunYawAngle),
										FMath.Sin( tmpPitch ),
										FMath.Cos( tmpPitch ) * FMath.Sin(sunYawAngle));
			// lightVec may later be replaced by straight up, at full night or underwater.
			lightVec = new Vector3(	sunLightVec.X, sunLightVec.Y, sunLightVec.Z );

	        // sunColorMod is rewritten only at the end of this method, so specular starts from the
	        // previous call's tint.
	        float specR = sunColorMod.X;
    	    float specG = sunColorMod.Y;
        	float specB = sunColorMod.Z;

			float dividePoint = -2; // degrees where specular component begins to taper off	
			// Below -2 degrees the specular tapers per 20 degrees by 1.0 red, 1.8 green and 0.2
			// blue. At -12 degrees that subtracts (0.5, 0.9, 0.1).
			if( pitchDeg < dividePoint){
				specR += (pitchDeg - dividePoint)/20 * 1.0f;
				specG += (pitchDeg - dividePoint)/20 * 1.8f;
				specB += (pitchDeg - dividePoint)/20 * 0.2f;
			}

			specR = Math.Max(Math.Min(specR, 1), 0);
			specG = Math.Max(Math.Min(specG, 1), 0);
			specB = Math.Max(Math.Min(specB, 1), 0);

			//-----------------

			float diffR;
			// The diffuse ramps below run from (1.2, 1, 1) with the sun at 20 degrees or higher,
			// where red clamps to 1, to (0.7, 0.3, 0) at the horizon and below.
			float diffG;
			float diffB;

			// minimum diffuse for day time
			diffR = -.5f * decreasedDayPercentBlue + 1.2f; 
			diffG = -.7f * decreasedDayPercentBlue + 1.0f; 
			diffB = -1.0f * decreasedDayPercentBlue + 1.0f; 

			// Below -10 degrees red and green fall a further 1.5 per 10 degrees while blue stays.
			// At -20 degrees red is 0.7-1.5, which clamps to 0.
			dividePoint = -10; 
			if( pitchDeg < dividePoint){
				diffR += (pitchDeg - dividePoint)/10 * 1.5f;
				diffG += (pitchDeg - dividePoint)/10 * 1.5f;
			}

			diffR = Math.Max(Math.Min(diffR, 1), 0);
			diffG = Math.Max(Math.Min(diffG, 1), 0);
			diffB = Math.Max(Math.Min(diffB, 1), 0);

			//======

			float ambiR;
			// Ambient ramps from 0.4 with a high sun to 0.1 at the horizon and below, equally in
			// all channels.
			float ambiG;
			float ambiB;

			//minimum ambient at night
			ambiR = -.3f * decreasedDayPercentBlue + .4f;
			ambiG = -.3f * decreasedDayPercentBlue + .4f;
			ambiB = -.3f * decreasedDayPercentBlue + .4f;

			ambiR = Math.Max(Math.Min(ambiR, 1), 0);
			ambiG = Math.Max(Math.Min(ambiG, 1), 0);
			// Blue has a floor of 0.1 where the other channels have 0.
			ambiB = Math.Max(Math.Min(ambiB, 1), .1f);

			//======
			// fog color properties for terrain color

			float fogR = -.5f * decreasedDayPercentBlue + .7f; // minimum diffuse for day time
			// With fogR above, the fog color runs from (0.7, 0.8, 1.0) with a high sun to (0.2,
			// 0.1, 0.2) at the horizon.
			float fogG = -.7f * decreasedDayPercentBlue + .8f; // minimum diffuse for day time
			float fogB = -.8f * decreasedDayPercentBlue + 1.0f; // minimum diffuse for day time

            dividePoint = -10;
            if (pitchDeg < dividePoint)
            {
				// Night darkening of the fog, with blue falling slower (0.9 per 10 degrees) than
				// red and green.
				fogR += (pitchDeg - dividePoint)/10 * 1.5f;
				fogG += (pitchDeg - dividePoint)/10 * 1.5f;
				fogB += (pitchDeg - dividePoint)/10 * 0.9f;
			}

			// The upper bounds cap the daytime fog at (0.7, 0.8, 0.9), so blue never reaches the
			// ramp's 1.0.
			fogR = Math.Max(Math.Min(fogR, .7f), 0);
			fogG = Math.Max(Math.Min(fogG, .8f), 0);
			fogB = Math.Max(Math.Min(fogB, .9f), 0);

			//======
			// fog color properties for haze color

			float hazeRR = -.35f *  decreasedDayPercentBlue + .75f;
			// With hazeRR and hazeRB, this runs from (0.75, 0.75, 0.7) with a high sun to (0.4,
			// 0.33, 0.1) at the horizon. Because its input is clamped to 0..1, these stay within
			// 0.1..0.75 and are written out at the end without clamping.
			float hazeRG = -.42f * decreasedDayPercentBlue + .75f;
			float hazeRB = -.6f *  decreasedDayPercentBlue + .7f;

			fogR = Math.Max(Math.Min(fogR, 1), 0);
			fogG = Math.Max(Math.Min(fogG, 1), 0);
			fogB = Math.Max(Math.Min(fogB, 1), 0);

			// lights come on at dusk at night
			addLightFactor = Math.Min(.8f, Math.Max(0, -(pitchDeg-8)/20));


			// at night
			if( pitchDeg < -1 ){
				// For example, -8.5 degrees gives (8.5-1)/15 = 0.5.
				nightTimeFrac = Math.Min(1, Math.Max(0, (-pitchDeg-1)/15));

				// Full night. The light points straight up, and a diffuse fill of up to 0.2 ramps
				// in over the 2 degrees below trueNightDeg, with the same amount taken from
				// ambient. If the sun climbs back above trueNightDeg while still dark, frac clamps
				// to 0.
				if( diffR <= 0 && specR <= 0){

					if(isUpLightVecSet == false){
						isUpLightVecSet = true;
						trueNightDeg = pitchDeg;
					}

					float frac = (trueNightDeg - pitchDeg)/2;
					frac = Math.Max(Math.Min(frac,1),0);
					lightVec = FMath.Up();

					// only raise the ambient light a bit
					diffR = frac * .2f;
					diffG = frac * .2f;
					diffB = frac * .2f;

					ambiR -= diffR;
					ambiG -= diffG;
					ambiB -= diffB;
				}
				else{
					// Clearing the latch makes the next nightfall record a new trueNightDeg.
					isUpLightVecSet = false;
				}

				// Night desaturation weights, reaching (0.8, 0.7, 0.6) at full night and zeroed
				// during the day.
				grayScaleFactors.X = nightTimeFrac * .8f;
				grayScaleFactors.Y = nightTimeFrac * .7f;
				grayScaleFactors.Z = nightTimeFrac * .6f;

				// Adds up to 0.25 ambient at full night, on top of the 0.1 floor from the ramp.
				ambiR += nightTimeFrac * .25f;
				ambiG += nightTimeFrac * .25f;
				ambiB += nightTimeFrac * .25f;
				
			}
			else{
				nightTimeFrac = 0;
				grayScaleFactors.X = 0;
				grayScaleFactors.Y = 0;
				grayScaleFactors.Z = 0;
			}


			// adjustments for when player is underwater
			if( isUnderWater == true ){
				// Underwater, red is removed from ambient, diffuse, fog and haze, and specular is
				// switched off. The sun tint becomes a fixed blue, the light points straight up,
				// and addLightFactor gains 0.5, capped at 0.8. With a high sun that gives 0.5.
				ambiR = .0f * ambiR;
				ambiG = .3f * ambiG;
				ambiB = .4f * ambiB;

				diffR = 0f * diffR;
				diffG = .3f * diffG;
				diffB = .7f * diffB;
				

				specR = 0f;
				specG = 0f;
				specB = 0f;

				grayScaleFactors.X = grayScaleFactors.X*1;
				grayScaleFactors.Y = grayScaleFactors.Y*.9f;
				grayScaleFactors.Z = grayScaleFactors.Z*.7f;

				// A fixed tint, so sunBrightness underwater is sqrt(0.04+0.09), about 0.36.
				dRed = 0.2f;
				dGreen = 0.3f;
				dBlue = 0.5f;

				fogR = 0f * fogR;
				fogG = 0.3f * fogG;
				fogB = 0.5f * fogB;

				hazeRR = 0f * hazeRR;
				hazeRG = 0.3f * hazeRG;
				hazeRB = 0.5f * hazeRB;

				lightVec = FMath.Up();

				addLightFactor = Math.Min(.8f, Math.Max(0, -(pitchDeg-8)/20) + .5f);
			}

			// Final clamps, because the night and underwater steps can push values outside 0..1.
			diffuse.Red = Math.Max(Math.Min(diffR, 1), 0);
			diffuse.Green = Math.Max(Math.Min(diffG, 1), 0);
			diffuse.Blue = Math.Max(Math.Min(diffB, 1), 0);

			ambient.Red = Math.Max(Math.Min(ambiR, 1), 0);
			ambient.Green = Math.Max(Math.Min(ambiG, 1), 0);
			ambient.Blue = Math.Max(Math.Min(ambiB, 1), 0);

			specular.Red = Math.Max(Math.Min(specR, 1), 0);
			specular.Green = Math.Max(Math.Min(specG, 1), 0);
			specular.Blue = Math.Max(Math.Min(specB, 1), 0);

			fogColor.Red = Math.Max(Math.Min(fogR, 1), 0);
			fogColor.Green = Math.Max(Math.Min(fogG, 1), 0);
			fogColor.Blue = Math.Max(Math.Min(fogB, 1), 0);

			
			hazeColor.Red = hazeRR;
			hazeColor.Green = hazeRG;
			hazeColor.Blue = hazeRB;

			// Stored for the next call's specular and for AdjustForSun.
			sunColorMod = new Vector3(dRed, dGreen, dBlue);

			// Uses red and green only: at 20 degrees, sqrt(1 + 0.98) is about 1.41.
			sunBrightness = FMath.Sqrt(dRed*dRed + dGreen*dGreen);
			// Above water, the haze follows the pitch and replaces the mode presets. At 0 degrees
			// or below it is height 100 and density 0.0035. At 17.5 degrees frac is 0.5, giving
			// height 200 and density (1+0.25*34)*0.0001 = 0.00095. From 35 degrees it stays at 300
			// and 0.0001, and both ends join continuously.
			if( isUnderWater == false ){
				hazeHeight = 100f;
				hazeDensity = .0035f;
				if(pitchDeg > 0 && pitchDeg < 35)
				{
					float frac = pitchDeg/35;
					hazeHeight = 100.0f + 200 * frac;
					hazeDensity = (1 + FMath.Pow( (1-frac), 2) * 34) * .0001f;
				}
				if(pitchDeg >= 35)
				{
					hazeHeight = 300.0f;
					hazeDensity = .0001f;
				}
			}

			sunVec.Normalize();
			sunLightVec.Normalize();
			lightVec.Normalize();
			// Fog start and range are not pushed here; only SetSetup copies them.
			GameSetup.lightAmbient = ambient;
			GameSetup.lightDiffuse = diffuse;
			GameSetup.lightSpecular = specular;
			GameSetup.fogColor = fogColor;

        }

        public void MoveFog(float dt, KeyboardState state)
        {
            float startSpeed = 100f;
            float rangeSpeed = 100f;

            if (state != null)
            {
                if (state[Key.O])
                {
                    fogStart += dt * startSpeed;
                }

                if (state[Key.L])
                {
                    fogStart -= dt * startSpeed;
                    if (fogStart < 0)
                    {
                        fogStart = 0;
                    }
                }
                if (state[Key.I])
                {
                    fogRange += dt * rangeSpeed;
                }

                if (state[Key.K])
                {
                    fogRange -= dt * rangeSpeed;
                    if (fogRange < 0)
                    {
                        fogRange = 0;
                    }
                }
            }

        }




    }
}
