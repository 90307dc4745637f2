/*
 * Runs a scripted camera fly-through with timed caption lines before play starts. InitGraphics
 * builds one text object per caption, and InitIntro fills the per-leg tables (waypoints, view
 * directions, durations, speeds) and places the camera at the first waypoint. UpdateIntro then
 * runs once per frame. It ends the intro on any input or after the last leg, advances legs by
 * elapsed time, interpolates the camera position and view, and steps the caption index. RenderText
 * fades the current caption in and out. All state is static, so InitIntro must run before
 * UpdateIntro, and InitGraphics must run before RenderText.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using Device = Microsoft.DirectX.Direct3D.Device;
namespace RollinCoaster{
	public static class Intro {
		/// <summary>
		/// UpdateIntro sets this true on each frame that keeps the intro running and false once it
		/// ends or is skipped; InitIntro does not touch it.
		/// </summary>
		public static bool isIntroMode = false;
		public static string[] textString = new string[] { "Far away on a volcano island...", "Martin Kestrel presents", "Rolling Coaster *beta*", "Enter the Laguna, the Highlands and the Crater", "Then escape before the volcano erupts!", "Now...", "it's racing time!" };
		/// <summary>
		/// Index-aligned with textString. RenderText divides each value by 200, so 26 becomes a
		/// size of 0.13.
		/// </summary>
		public static float[] textSize = new float[] { 16.0f, 12.0f, 26.0f, 14.0f, 14.0f, 14.0f, 26.0f };
		public static int leg = 0;
		public static float legTime = 0;
		public static int nlegs = 7;
		/// <summary>
		/// Index of the caption on screen. It is -1 before the first caption appears and stops at
		/// the last index.
		/// </summary>
		public static int nText = 0;
		/// <summary>
		/// Length in seconds of each caption slot, derived from the total fly-through time in
		/// InitIntro.
		/// </summary>
		public static float textDisplayTime;
		public static float textTime;
		public static TextObject[] textObject;


		/// <summary>
		/// Per-leg tables, all of length nlegs. Leg i moves from legPos[i] toward legPos[i+1].
		/// </summary>
		public static Vector3[] legPos;
		public static Vector3[] legLookAt;
		public static Vector3[] legLookVec;
		public static bool[] isUseFlyPos;
		public static float[] legSpeed;
		public static float[] timeInLeg;
		public static float[] timeToLook;
		public static void InitGraphics(Device device) {
			ColorValue stdCol = new ColorValue(1.0f, 1.0f, 1.0f);
			textObject = new TextObject[textString.Length];
			for (int i = 0; i < textString.Length; i++) {
				// Each text object is sized to its own string's length before the text is set.
				textObject[i] = TextObject.CreateTextObject(device, textString[i].Length);
				textObject[i].SetText(textString[i]);
			}
		}

		public static void InitIntro(Camera camera) {
			leg = 0;
			legTime = 0;
			nlegs = 7;
			legPos = new Vector3[nlegs];
			int n = 0;
			legPos[n++] = new Vector3(GameSetup.worldXSize * 4.0f, GameSetup.waterHeight * 6f, GameSetup.worldZSize * 4.0f);
			legPos[n++] = new Vector3(GameSetup.worldXSize * 3.0f, GameSetup.waterHeight * 6f, GameSetup.worldZSize * 3.0f);
			legPos[n++] = new Vector3(GameSetup.worldXSize * 2f, GameSetup.worldHeight * 0.5f, GameSetup.worldZSize * 2.0f);
			legPos[n++] = new Vector3(GameSetup.worldXSize * 1.2f, GameSetup.worldHeight * 1f, GameSetup.worldZSize * 1.2f);
			legPos[n++] = new Vector3(-GameSetup.worldXSize * 0.2f, GameSetup.worldHeight * 1f, GameSetup.worldZSize * 1.2f);
			legPos[n++] = new Vector3(-GameSetup.worldXSize * 0.2f, GameSetup.worldHeight * 1f, -GameSetup.worldZSize * 0.2f);
			legPos[n++] = new Vector3(GameSetup.worldXSize * 1.2f, GameSetup.worldHeight * 1f, -GameSetup.worldZSize * 0.2f);

			legLookAt = new Vector3[nlegs];
			n = 0;
			legLookAt[n++] = new Vector3(-GameSetup.worldXSize * 20, -GameSetup.worldHeight * 30, -GameSetup.worldZSize * 20.0f);
			legLookAt[n++] = new Vector3(GameSetup.worldXSize / 2f, GameSetup.waterHeight * 4.0f, GameSetup.worldZSize / 2.0f);
			legLookAt[n++] = new Vector3(GameSetup.worldXSize / 2f, 0f, GameSetup.worldZSize / 2.0f);
			legLookAt[n++] = new Vector3(GameSetup.worldXSize / 2f, 0f, GameSetup.worldZSize / 2.0f);

			legLookVec = new Vector3[nlegs];
			n = 0;
			legLookVec[n++] = new Vector3(-1f, -0.35f, -1f);
			legLookVec[n++] = new Vector3(-1f, -0.35f, -1f);
			legLookVec[n++] = new Vector3(-1f, 0f, -1f);
			legLookVec[n++] = new Vector3(-1f, -0.2f, -1f);
			legLookVec[n++] = new Vector3(1f, -0.2f, -1f);
			legLookVec[n++] = new Vector3(1f, -0.2f, 1f);
			legLookVec[n++] = new Vector3(-1f, -0.2f, 1f);
			for (int i = 0; i < legLookVec.Length; i++) {
				legLookVec[i].Normalize();
			}

			timeInLeg = new float[nlegs];
			n = 0;
			float approxSpeed = 60f;
			// The index expression runs first, so n is already incremented when the right side is
			// read. timeInLeg[k] is therefore the distance from waypoint k to waypoint k+1 divided
			// by 60, which means moving at roughly 60 units per second.
			timeInLeg[n++] = (legPos[n] - legPos[n - 1]).Length() / (approxSpeed * 1.0f);
			timeInLeg[n++] = (legPos[n] - legPos[n - 1]).Length() / (approxSpeed * 1.0f);
			timeInLeg[n++] = (legPos[n] - legPos[n - 1]).Length() / (approxSpeed * 1.0f);
			timeInLeg[n++] = (legPos[n] - legPos[n - 1]).Length() / (approxSpeed * 1.0f);
			timeInLeg[n++] = (legPos[n] - legPos[n - 1]).Length() / (approxSpeed * 1.0f);
			timeInLeg[n++] = (legPos[n] - legPos[n - 1]).Length() / (approxSpeed * 1.0f);
			// The last leg has no next waypoint, so it is just held for one second.
			timeInLeg[n++] = 1f;

			isUseFlyPos = new bool[nlegs];
			n = 0;
			isUseFlyPos[n++] = false;
			isUseFlyPos[n++] = false;
			isUseFlyPos[n++] = false;
			isUseFlyPos[n++] = true;
			isUseFlyPos[n++] = true;
			isUseFlyPos[n++] = true;
			isUseFlyPos[n++] = true;

			timeToLook = new float[nlegs];
			n = 0;
			timeToLook[n++] = 4.0f;
			timeToLook[n++] = 4.0f;
			timeToLook[n++] = 2.0f;
			// Again n is incremented first, so each of these legs uses its own duration and the
			// view blends toward the next direction over the whole leg.
			timeToLook[n++] = timeInLeg[n - 1];
			timeToLook[n++] = timeInLeg[n - 1];
			timeToLook[n++] = timeInLeg[n - 1];
			timeToLook[n++] = 1.0f;

			legSpeed = new float[nlegs];
			n = 0;
			legSpeed[n++] = 10.0f;
			legSpeed[n++] = 1f;
			legSpeed[n++] = 1f;
			legSpeed[n++] = 1f;
			legSpeed[n++] = 1f;
			legSpeed[n++] = 1f;
			legSpeed[n++] = 1f;

			camera.pos = legPos[0];
			// Only this first frame aims at a target point; every later frame uses the legLookVec
			// directions.
			Vector3 look = legLookAt[leg] - camera.pos;
			look.Normalize();
			Vector3 right;
			right = Vector3.Cross(FMath.Up(), look);
			right.Normalize();
			camera.look = look;
			camera.right = right;
			camera.up = FMath.Up();
			camera.BuildView();

			nText = -1;
			textDisplayTime = 0f;
			for (int i = 0; i < timeInLeg.Length; i++) {
				textDisplayTime += timeInLeg[i];
			}
			// Total leg time is split into one slot more than the number of captions. For example,
			// 80 s with 7 captions gives 10 s per slot.
			textDisplayTime /= (textString.Length + 1);
			// Starting halfway through a slot while nText is -1 makes the first caption appear
			// after half a slot, such as 5 s.
			textTime = textDisplayTime / 2.0f;
		}

		public static void RenderText(Device device, Counter counter, Camera camera, LightProperties light) {
			// Nothing is drawn before the first caption or past the last one.
			if (nText >= textString.Length|nText<0)
				return;
			float part1 = 0.2f;
			float multiplier = 1.3f;
			TextObject.AlphaValue = 255;
			// Scaling time by 1.3 means a caption is visible for only about 77% of its slot. With
			// a 10 s slot, 1 s in gives 1.3/2*255 ≈ 165 alpha (fading in), 7 s in gives
			// (10-9.1)/2*255 ≈ 114 (fading out), and after about 7.7 s the alpha is 0.
			if (textTime * multiplier > textDisplayTime)
				TextObject.AlphaValue = 0;
			else if (textTime * multiplier < textDisplayTime * part1)
				TextObject.AlphaValue = (int)(textTime * multiplier / (textDisplayTime*part1) * 255.0f);
			else if (textTime * multiplier > textDisplayTime * (1.0f-part1))
				TextObject.AlphaValue = (int)((textDisplayTime-textTime*multiplier) / (textDisplayTime * part1) * 255.0f);


			// The size is set before drawing, and the caption is centred on screen using the
			// object's sizeX and sizeY.
			textObject[nText].SetSize(textSize[nText] / 200.0f);
			textObject[nText].DrawText(
			(1.0f - textObject[nText].sizeX) / 2.0f,
			(1.0f - textObject[nText].sizeY) / 2.0f,
			TextObject.stdCol, textSize[nText] / 200.0f, false, camera, light, counter, device);
		}

		public static void UpdateIntro(KeyboardState state, JoystickHandler joystick, MouseKeyboardHandler mouse, Camera camera, Counter counter) {
			// During automatic performance detection, input does not cut the intro short.
			if (!GameSetup.isAutoDetectPerformance) {
				if (KeyboardHandler.IsAnyKeyPressed()) {
					isIntroMode = false;
					return;
				}
				if (mouse.IsAnyButtonPressed()) {
					isIntroMode = false;
					return;
				}
				if (joystick.IsAnyButtonPressed()) {
					isIntroMode = false;
					return;
				}
			}

			// This check covers calls made after the intro has already finished.
			if (leg >= nlegs) {
				isIntroMode = false;
				return;
			}

			isIntroMode = true;

			legTime += counter.dt;

			// handle possibility of big dt
			if (legTime > timeInLeg[leg]) {
				// Only one leg is advanced per call, and any time beyond the leg's end is dropped.
				leg++;
				legTime = 0f;
			}

			if (leg >= nlegs) {
				isIntroMode = false;
				return;
			}

			isIntroMode = true;

			Vector3 pos;
			Vector3 lookVec;
			Vector3 look;
			Vector3 right;

			pos = legPos[leg];
			lookVec = legLookVec[leg];

			if (leg < nlegs - 1) {
				// The position moves linearly from this waypoint to the next as legTime goes from
				// 0 to timeInLeg.
				pos = Vector3.Lerp(legPos[leg], legPos[leg + 1], (legTime/timeInLeg[leg]));

				// The view blends only during the final timeToLook seconds of a leg. For example,
				// with a 20 s leg and a 4 s look time, blending starts at 16 s and is halfway at
				// 18 s.
				if (legTime > timeInLeg[leg] - timeToLook[leg])
					lookVec = Vector3.Lerp(legLookVec[leg], legLookVec[leg + 1], (legTime - (timeInLeg[leg] - timeToLook[leg])) / timeToLook[leg]);
			}

			look = lookVec;
			look.Normalize();

			// The right vector comes from world up crossed with the view direction, so the camera
			// stays level.
			right = Vector3.Cross(FMath.Up(), look);
			right.Normalize();

			// Legs flagged in isUseFlyPos hand both position and direction to the camera; the
			// others only steer the view. Both use that leg's speed and this frame's dt.
			if (isUseFlyPos[leg])
				camera.Fly(pos, look, right, legSpeed[leg], counter.dt);
			else
				camera.FlyLookOnly(pos, look, right, legSpeed[leg], counter.dt);

			camera.BuildView();

			if (GameSetup.DEBUG)
				counter.AddMoreStats("INTRO MODE ON: leg " + leg.ToString() + " position " + CommonTasks.VecToStr(pos, "N0") + " timefrac " + (legTime / timeInLeg[leg]).ToString("N2"));

			textTime += counter.dt;
			// Captions advance once per slot. The last caption stays selected while its alpha
			// falls to 0.
			if (textTime > textDisplayTime & nText < textString.Length - 1) {
				nText++;
				textTime = 0;
			}
		}
	}
}
