/*
 * A frame-by-frame editor for coaster tracks. UpdateEditor reads keyboard and mouse state,
 * switches the edit mode from the number keys, steers an editor camera and calls the handler for
 * the active mode. It then handles save and load, and last recomputes geometry when the cursor
 * moved or isCalcCoaster was set. The current* fields mirror the selected segment: UpdateCurrent
 * copies them out of the coaster, the placement handlers change them, and MoveSegment writes them
 * back. Most key handlers keep a bool per key so an action fires once per press rather than every
 * frame. Adding, deleting, generating and loading rebuild the segment and railing arrays and end
 * in InitEditor, which selects the last segment.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using Device = Microsoft.DirectX.Direct3D.Device;

namespace RollinCoaster
{

	/// <summary>
	/// An instance keeps selection, copy buffers, key latches and camera offsets between frames;
	/// isEditorMode and isDisplayText are static and so shared by all instances.
	/// </summary>
	public class CoasterEditor // to create an object of type "Editor"
	{

		/// <summary>
		/// Set to true on every UpdateEditor call; this class only ever sets it to true.
		/// </summary>
		public static bool isEditorMode; // is editor mode active
		/// <summary>
		/// Three slots, allocated in InitEditor and filled by Ctrl+C in texture mode; Ctrl+V copies
		/// them back into one segment or all of them.
		/// </summary>
		public string[] texFilenamesCopy; // store texture filenames of a copied segment
		/// <summary>
		/// Index 0 is the right railing and 1 the left, as in EditRailing. Slot 0 stays null until
		/// a copy is made, and that null blocks Ctrl+V.
		/// </summary>
		public string[] texRailingFilenames; // store railing texture filenames of a copied segment
		public float texScaleXCopy; // store length scaling factor of a copied segment
		public float texScaleZCopy; // store width scaling factor of a copied segment
		public bool isFitTexCopy; // store if fit-texture is active of a copied segment
		public bool isTranspTexCopy; // store if transparency is active of a copied segment
		/// <summary>
		/// Copied with the other texture settings; a paste writes it to the target segments
		/// unchanged.
		/// </summary>
		public int texMtrlTypeCopy; // store surface material type of a copied segment

		/// <summary>
		/// Changed by F1, F2 and F3 in MoveCamera; UpdateEditor picks the camera routine from it.
		/// </summary>
		public CoasterEditor.ViewMode viewMode = CoasterEditor.ViewMode.along; // current view mode
		/// <summary>
		/// Changed by the number keys in CheckMode; UpdateEditor dispatches on it each frame.
		/// </summary>
		public CoasterEditor.EditorMode editorMode = CoasterEditor.EditorMode.Placement; // current edit mode

		public Vector3 currentPos; // current segment (selected) center position
		/// <summary>
		/// Index into coaster.segments; SelectSegment clamps it to 0..nSegments-1, and several
		/// handlers act only when it is the last index.
		/// </summary>
		public int currentSegment; // number of current segment (selected) along coaster
		/// <summary>
		/// Length of the step from basePos to currentPos; PlaceSegment keeps it at 2 or more.
		/// </summary>
		public float currentDist; // distance from previous segment (to next segment)
		public float currentYaw; // yaw-angle of current segment (selected)
		/// <summary>
		/// Horizontal direction of the vector from the previous segment to the selected one.
		/// ApplyYawPitchDist uses it to place currentPos; currentYaw is the separate angle stored
		/// on the segment itself.
		/// </summary>
		public float currentEditorYaw; // yaw-angle in editorMode
		public float currentRoll; // roll-angle of current segment (selected)
		/// <summary>
		/// Elevation of the same vector, from its height difference against its horizontal length;
		/// zero for segment 0.
		/// </summary>
		public float currentPitch; // pitch-angle of current segment (selected)
		public float currentRadAngle; // radAngle of current segment (selected)
		public float currentRad; // radius of current segment (selected)
		/// <summary>
		/// Index of the profile point edited in ProfileEdit mode; SelectPoint wraps it within
		/// 0..nX-1.
		/// </summary>
		public int currentProfileI;

		/// <summary>
		/// Anchor for placement: the previous segment's position, or segment 0's own position when
		/// segment 0 is selected.
		/// </summary>
		public Vector3 basePos; // position where cursor is located at

		/// <summary>
		/// Set by the mode handlers each frame; together with isCalcCoaster it triggers the
		/// geometry update at the end of UpdateEditor.
		/// </summary>
		public bool isCursorMoved; // has the mouse cursor been moved
		public bool isSegmentAdded; // is a segment added during editing
		public bool isSavePressed; // is Save-buttion pressed
		public bool isLoadPressed; // is Load-button pressed
		/// <summary>
		/// One latch shared by every mode key in CheckMode.
		/// </summary>
		public bool isModePressed; // is Select-, Placement- or Profile-mode button pressed
		public bool isUpDownPressed; // is up/down up/down
		public bool isRightRailingPressed; // is "place right railing" button pressed
		public bool isLeftRailingPressed; // is "place left railing" button pressed
		public bool isSegmentDeleted; // is the last segment deleted
		/// <summary>
		/// Latch for F7, shared by CheckForSmoothCoaster and CheckForGenerateRandom.
		/// </summary>
		public bool isGenerateRandomPressed;
		public bool zKeyPressed;
		public bool xKeyPressed;
		public bool sKeyPressed;
		public bool nKeyPressed;
		public bool cKeyPressed;
		public bool gKeyPressed;
		/// <summary>
		/// isRightPressed and isLeftPressed latch the M and N keys that step the profile point in
		/// SelectPoint.
		/// </summary>
		public bool isRightPressed;
		public bool isLeftPressed;
		/// <summary>
		/// Latches G in select mode and NumPad0 in texture mode.
		/// </summary>
		public bool isFitPressed;
		public bool isMtrlPressed;
		public bool isTranspPressed;

		/// <summary>
		/// The five camera values are user offsets on top of the computed view; MoveCamera changes
		/// them at fixed rates and ResetEditorCamera zeroes them.
		/// </summary>
		public float cameraDist; // camera position distance from object
		public float cameraAbove; // camera position above object
		public float cameraRight; // camera position right from object
		public float cameraPitch; // camera pitch
		public float cameraYaw; // camera yaw

		/// <summary>
		/// Which of the four ice boundaries EditIceProfile moves; it is clamped to 0..3 and indexes
		/// icePointDesc.
		/// </summary>
		public int currentIcePoint;
		/// <summary>
		/// Starts true so the first UpdateEditor call recomputes geometry.
		/// </summary>
		public bool isCalcCoaster = true;
		/// <summary>
		/// Labels in the same order as the cases of the switch in EditIceProfile: 0 right ice, 1
		/// right metal, 2 left metal, 3 left ice.
		/// </summary>
		public string[] icePointDesc = new string[] { "Right Ice", "Right Metal", "Left Metal", "Left Ice" };

		/// <summary>
		/// Profile copy buffer; CopyProfile allocates it once, sized by the nX of the first segment
		/// copied.
		/// </summary>
		public float[] xCopy = null;
		public float[] yCopy = null;



		/// <summary>
		/// F12 clears it, and LeftShift+F12 sets it.
		/// </summary>
		public static bool isDisplayText = true; // shall the text overview be written on screen


		// Constructor
		public CoasterEditor( Coaster coaster )
		{
			// All setup is in InitEditor, so a loaded or generated coaster can be attached later
			// through the same path.
			InitEditor( coaster );
		}




		/// <summary>
		/// Allocates the texture copy arrays only when they are null, so copied values survive
		/// later loads. It then selects the coaster's last segment and refreshes the cached values
		/// from it.
		/// </summary>
		public void InitEditor( Coaster coaster )
		{
			if ( texFilenamesCopy == null ) texFilenamesCopy = new string[3];
			if ( texRailingFilenames == null ) texRailingFilenames = new string[2];

			// With 5 segments this selects index 4; it needs nSegments of at least 1.
			currentSegment = coaster.nSegments - 1;
			UpdateCurrent( coaster );

			isDisplayText = true;
		}




		/// <summary>
		/// Copies the selected segment's pose into the editor fields. Segment 0 has no predecessor,
		/// so distance, editor yaw and pitch are zero and basePos is its own position. Other
		/// segments take basePos from the previous segment and derive distance, yaw and pitch from
		/// the vector between the two.
		/// </summary>
		public void UpdateCurrent( Coaster coaster )
		{
			if ( currentSegment == 0 )
			{
				currentDist = 0;
				currentYaw = coaster.segments[0].yawAngle;
				currentEditorYaw = 0;
				currentRoll = coaster.segments[0].rollAngle;
				currentPitch = 0;
				basePos = coaster.segments[0].pos;
				currentPos = coaster.segments[0].pos;
				currentRad = coaster.segments[currentSegment].rad;
				currentRadAngle = coaster.segments[currentSegment].radAngle;
			}
			else
			{
				// For example, a previous segment at (0,0,0) and a current one at (3,0,4) give a
				// diff whose length sets currentDist to 5.
				Vector3 diff = coaster.segments[currentSegment].pos - coaster.segments[currentSegment - 1].pos;
				currentDist = diff.Length();
				currentYaw = coaster.segments[currentSegment].yawAngle;
				currentRoll = coaster.segments[currentSegment].rollAngle;
				CalcEditorYawPitch( coaster );
				basePos = coaster.segments[currentSegment - 1].pos;
				currentRad = coaster.segments[currentSegment].rad;
				currentRadAngle = coaster.segments[currentSegment].radAngle;
				currentPos = coaster.segments[currentSegment].pos;
			}

			// Asks the end of UpdateEditor to rebuild geometry from the values just loaded.
			isCalcCoaster = true;
		}



		/// <summary>
		/// coaster is passed by ref because random generation and loading replace the caller's
		/// instance; the old one's buffers are disposed before the swap. The order is mode, camera,
		/// railings, mode handler, save/load, and last the geometry update, so the update sees
		/// every edit made this frame.
		/// </summary>
		public void UpdateEditor( ref Coaster coaster, KeyboardState state, MouseKeyboardHandler mouse, Camera camera, Device device, Counter counter, GroundMap groundMap )
		{
			isEditorMode = true;
			// The mode is switched first, so the handler below already runs in the new mode this
			// frame.
			CheckMode( state );

			// update editor camera
			if ( viewMode == ViewMode.along )
			{
				// MoveCamera runs in all three views; it also handles F1 to F3, so viewMode can
				// change here for the next frame.
				MoveCamera( state, counter.dt );
				FlyCameraAlong( camera, coaster, counter.dt );
			}
			else if ( viewMode == ViewMode.top )
			{
				MoveCamera( state, counter.dt );
				FlyCameraTop( camera, coaster, counter.dt );
			}
			else if ( viewMode == ViewMode.free )
			{
				MoveCamera( state, counter.dt );
				camera.MoveCamera( counter.dt, state );
			}

			// Railing toggles work in every edit mode.
			EditRailing( state, coaster, device );

			// edit coaster
			if ( editorMode == EditorMode.Select )
			{
				// Select mode only moves the selection and toggles the starting-point flag; it
				// changes no positions.
				SelectSegment( state,mouse, coaster );
				CheckForStartingPointAdd( state, coaster );
			}
			else if ( editorMode == EditorMode.Placement )
			{
				// PlaceSegment edits the current* fields first. Add and delete act only while the
				// last segment is selected. SelectSegment runs after them, and if the selection
				// changes it reloads the fields from the new segment, so MoveSegment writes to
				// whichever segment is selected by then.
				PlaceSegment( mouse, coaster );
				CheckForAddSegment( state, coaster, device );
				CheckForDeleteSegment( state, coaster );
				SelectSegment(state, mouse, coaster);
			}
			else if ( editorMode == EditorMode.MoveCoaster )
			{
				// The whole coaster moves, so the update at the end takes the MoveAllSegments
				// path.
				PlaceCoaster( mouse, coaster );
			}
			else if ( editorMode == EditorMode.Profile )
			{
				// Profile edits can set isCalcCoaster, and in this mode the update at the end then
				// runs MoveAllSegments.
				EditProfile( mouse, state, coaster );
				CheckForAddSegment( state, coaster, device );
				SelectSegment( state, mouse, coaster );
			}
			else if ( editorMode == EditorMode.Icemapping )
			{
				EditIceProfile( mouse, state, coaster );
				CheckForAddSegment( state, coaster, device );
			}
			else if ( editorMode == EditorMode.GenerateRandom )
			{
				EditRandomParameters( state, mouse );
				// The result is non-null only on the frame F7 is first pressed.
				Coaster tempCoaster = CheckForGenerateRandom( state, mouse , device, groundMap );
				if ( tempCoaster != null )
				{
					// The old file name is carried over so the next save dialog offers the same
					// name.
					string tempString = coaster.filename;
					coaster.DisposeAllVertexBuffer();
					coaster = tempCoaster;
					coaster.filename = tempString;
				}
				SelectSegment( state, mouse, coaster );
			}
			else if( editorMode == EditorMode.SmoothCoaster )
			{
				// Rebuilds the existing coaster in place rather than replacing it.
				CheckForSmoothCoaster( ref coaster, state, mouse, device );
				SelectSegment( state, mouse, coaster );
			}
			else if ( editorMode == EditorMode.ProfileEdit )
			{
				// The point is selected before it is moved, so a drag acts on the point chosen
				// this frame.
				SelectPoint( mouse, state, coaster );
				MovePoint( mouse, state, coaster );
			}
			else if ( editorMode == EditorMode.TextureEdit )
			{
				SelectSegment( state, mouse, coaster );
				CheckForTextureEdit( state, coaster, counter, device );
			}


			// save & load file
			CheckForSaveCoaster( state, coaster );
			// A loaded coaster replaces the current one after its predecessor's buffers are freed.
			Coaster loadCoaster = CheckForLoadCoaster( state, device );
			if ( loadCoaster != null )
			{
				coaster.DisposeAllVertexBuffer();
				coaster = loadCoaster;
			}

			if ( GameSetup.DEBUG ) 
			{
			}

			// update coaster, if changes encountered
			if ( (isCursorMoved | isCalcCoaster ) )
			{
				// The whole-coaster path runs in MoveCoaster mode, or in Profile mode when
				// isCalcCoaster is set; otherwise only the selected segment and nearby railings
				// are rebuilt. The single & and | evaluate both sides, which gives the same truth
				// value here.
				if ( editorMode == EditorMode.MoveCoaster | ( editorMode == EditorMode.Profile & isCalcCoaster ) ) MoveAllSegments( coaster );
				else MoveSegment( coaster, device, counter );
			}
		}






		/// <summary>
		/// Toggles isAStartingPoint on the selected segment once per G press; it does nothing for
		/// the last segment.
		/// </summary>
		public void CheckForStartingPointAdd( KeyboardState state, Coaster coaster )
		{
			if ( state == null ) return;
			if ( coaster.segments[ currentSegment ].isLastSegment ) return;

			// Each flag flips once per press because isFitPressed stays true until G is released.
			if ( state[ Key.G ] )
			{
				if ( !isFitPressed )
				{
					isFitPressed = true;
					coaster.segments[ currentSegment ].isAStartingPoint = !coaster.segments[ currentSegment ].isAStartingPoint;
				}
			}
			else isFitPressed = false;
		}





		public void CheckForTextureEdit( KeyboardState state, Coaster coaster, Counter counter, Device device )
		{
			if ( state == null ) return;
			// The last segment has no railing row, and this early return keeps the railingsT reads
			// below in range.
			if ( coaster.segments[currentSegment].isLastSegment ) return;

			if ( state[ Key.G ] )
			{
				if ( !isTranspPressed )
				{
					isTranspPressed = true;
					coaster.segments[ currentSegment ].isTransparent = !coaster.segments[ currentSegment ].isTransparent;
				}
			}
			else isTranspPressed = false;

			// Fit-texture changes the geometry's texture mapping, so unlike the transparency
			// toggle it sets isCalcCoaster.
			if ( state[ Key.NumPad0 ] )
			{
				if ( !isFitPressed )
				{
					isFitPressed = true;
					coaster.segments[ currentSegment ].isFitTexture = !coaster.segments[ currentSegment ].isFitTexture;
					isCalcCoaster = true;
				}
			}
			else isFitPressed = false;

			if ( state[ Key.K ] )
			{
				if ( !isMtrlPressed )
				{
					isMtrlPressed = true;
					// Only the lower bound is enforced, at 0 in the L branch below.
					coaster.segments[ currentSegment ].surfaceMaterialType++;
				}
			}
			else if ( state[ Key.L ] )
			{
				if ( !isMtrlPressed )
				{
					isMtrlPressed = true;
					coaster.segments[ currentSegment ].surfaceMaterialType--;
					if ( coaster.segments[ currentSegment ].surfaceMaterialType < 0 ) coaster.segments[ currentSegment ].surfaceMaterialType = 0;
				}
			}
			else isMtrlPressed = false;

			// There is no latch here; the copy repeats on every frame the keys are held, each time
			// giving the same result.
			if ( state[ Key.C ] & state[ Key.LeftControl ] )
			{
				coaster.segments[ currentSegment ].textureFilenames.CopyTo( texFilenamesCopy, 0 );
				texScaleXCopy = coaster.segments[ currentSegment ].textureScaleArgX;
				texScaleZCopy = coaster.segments[ currentSegment ].textureScaleArgZ;
				isFitTexCopy = coaster.segments[ currentSegment ].isFitTexture;
				isTranspTexCopy = coaster.segments[ currentSegment ].isTransparent;
				texMtrlTypeCopy = coaster.segments[ currentSegment ].surfaceMaterialType;
				// A fresh array per copy. A side without a railing gets a default file name, so
				// slot 0 is non-null after any copy and Ctrl+V is enabled.
				texRailingFilenames = new string[ 2 ];
				if ( coaster.railingsT[ currentSegment, 0 ] != null ) texRailingFilenames[ 0 ] = coaster.railingsT[ currentSegment, 0 ].textureFilename;
				else texRailingFilenames[0] = "coaster/railingyellowblack2.png";
				if ( coaster.railingsT[ currentSegment, 1 ] != null ) texRailingFilenames[ 1 ] = coaster.railingsT[ currentSegment, 1 ].textureFilename;
				else texRailingFilenames[1] = "coaster/railingyellowblack2.png";
			}

			// Nothing is pasted before a segment was copied.
			if ( state[ Key.V ] & state[ Key.LeftControl ] & texRailingFilenames[ 0 ] != null )
			{
				if ( state[ Key.LeftShift ] )// paste on all segments
				{
					// The loop stops before the last segment, matching the nSegments-1 rows of
					// railingsT, so railingsT[i, j] stays in range.
					for ( int i = 0; i < coaster.nSegments - 1; i++ )
					{
						// CopyTo writes into the segment's existing array, which needs room for
						// three entries.
						texFilenamesCopy.CopyTo( coaster.segments[ i ].textureFilenames, 0 );
						coaster.segments[ i ].textureScaleArgX = texScaleXCopy;
						coaster.segments[ i ].textureScaleArgZ = texScaleZCopy;
						coaster.segments[ i ].isFitTexture = isFitTexCopy;
						coaster.segments[ i ].isTransparent = isTranspTexCopy;
						coaster.segments[ i ].LoadTexture( device, true );
						coaster.segments[ i ].surfaceMaterialType = texMtrlTypeCopy;
						for ( int j = 0; j <= 1; j++ )
						{
							// Pasting only retextures railings that already exist; it does not
							// create any.
							if ( coaster.railingsT[ i, j ] != null & texRailingFilenames[ j ] != null )
							{
								coaster.railingsT[ i, j ].textureFilename = texRailingFilenames[ j ];
								coaster.railingsT[ i, j ].LoadTexture( device, true );
							}
						}
					}
				}
				else// paste on current segment
				{
					// Same assignments as the Shift branch, applied to the selected segment only.
					texFilenamesCopy.CopyTo( coaster.segments[ currentSegment ].textureFilenames, 0 );
					coaster.segments[ currentSegment ].textureScaleArgX = texScaleXCopy;
					coaster.segments[ currentSegment ].textureScaleArgZ = texScaleZCopy;
					coaster.segments[ currentSegment ].isFitTexture = isFitTexCopy;
					coaster.segments[ currentSegment ].isTransparent = isTranspTexCopy;
					coaster.segments[ currentSegment ].surfaceMaterialType = texMtrlTypeCopy;
					for ( int j = 0; j <= 1; j++ )
					{
						if ( coaster.railingsT[ currentSegment, j ] != null & texRailingFilenames[ j ] != null )
						{
							coaster.railingsT[ currentSegment, j ].textureFilename = texRailingFilenames[ j ];
							coaster.railingsT[ currentSegment, j ].LoadTexture( device, true );
						}
					}
					coaster.segments[ currentSegment ].LoadTexture( device, true );
				}
				isCalcCoaster = true;
			}

			// editor textures scaling
			if ( state[ Key.H ] & !state[ Key.LeftShift ] & !state[ Key.RightShift ] )
			{
				// Grows at 2 units per second: holding H for 0.5 s adds 1.0. Shift+H shrinks it
				// instead.
				coaster.segments[currentSegment].textureScaleArgX += counter.dt * 2; // scale longitudinal to segment length
				isCalcCoaster = true;
			}
			if ( state[ Key.H ] & ( state[ Key.LeftShift ] | state[ Key.RightShift ] ) )
			{
				coaster.segments[ currentSegment ].textureScaleArgX -= counter.dt * 2; // scale longitudinal to segment length
				// The shrink stops at 0.1, so the scale stays positive.
				if ( coaster.segments[ currentSegment ].textureScaleArgX < 0.1f ) coaster.segments[ currentSegment ].textureScaleArgX = 0.1f;
				isCalcCoaster = true;
			}
			if ( state[ Key.J ] & !state[ Key.LeftShift ] & !state[ Key.RightShift ] )
			{
				// J works like H but on the scale across the segment width.
				coaster.segments[currentSegment].textureScaleArgZ += counter.dt * 2; // scale across segment width
				isCalcCoaster = true;
			}
			if ( state[ Key.J ] & ( state[ Key.LeftShift ] | state[ Key.RightShift ] ) )
			{
				coaster.segments[ currentSegment ].textureScaleArgZ -= counter.dt * 2; // scale across segment width
				if ( coaster.segments[ currentSegment ].textureScaleArgZ < 0.1f ) coaster.segments[ currentSegment ].textureScaleArgZ = 0.1f;
				isCalcCoaster = true;
			}

			// select textures
			if ( state[ Key.T ] )
			{
				if ( !isLoadPressed )
				{
					isLoadPressed = true;
					// The dialog opens in the coaster texture folder, and only OK with a non-empty
					// name changes the segment.
					OpenFileDialog openFileDialog1 = new OpenFileDialog();
					openFileDialog1.Title = "Select texture to use for coaster standard-surface";
					openFileDialog1.CheckFileExists = true;
					openFileDialog1.AddExtension = true;
					openFileDialog1.InitialDirectory = GameSetup.executablePath + @"\" + GameSetup.texturePath + @"\coaster\";
					openFileDialog1.Multiselect = false;
					DialogResult result = openFileDialog1.ShowDialog();
					if ( result == DialogResult.OK && openFileDialog1.FileName != null && openFileDialog1.FileName != "" )
					{
						// The folder part is dropped and "coaster/" is prefixed: a pick of
						// C:\tex\coaster\rail.png is stored as coaster/rail.png, which is relative
						// to the texture folder.
						string[] stringArray = openFileDialog1.FileName.Split( '\\', '/' );
						string filename = stringArray[ stringArray.Length - 1 ];
						// T sets slot 0, the standard surface, and reloads that segment's
						// textures.
						coaster.segments[ currentSegment ].textureFilenames[0] = "coaster/" + filename;
						coaster.segments[ currentSegment ].LoadTexture( device, true );
					}
				}
			}
			else
			{
				isLoadPressed = false;
			}


			// Y does the same as T for slot 1.
			if ( state[ Key.Y ] )
			{
				if ( !isLoadPressed )
				{
					isLoadPressed = true;
					OpenFileDialog openFileDialog1 = new OpenFileDialog();
					openFileDialog1.Title = "Select texture to use for coaster surface gloss map";
					openFileDialog1.CheckFileExists = true;
					openFileDialog1.AddExtension = true;
					openFileDialog1.InitialDirectory = GameSetup.executablePath + @"\" + GameSetup.texturePath + @"\coaster\";
					openFileDialog1.Multiselect = false;
					DialogResult result = openFileDialog1.ShowDialog();
					if ( result == DialogResult.OK && openFileDialog1.FileName != null && openFileDialog1.FileName != "" )
					{
						string[] stringArray = openFileDialog1.FileName.Split( '\\', '/' );
						string filename = stringArray[ stringArray.Length - 1 ];
						coaster.segments[ currentSegment ].textureFilenames[1] = "coaster/" + filename;
						coaster.segments[ currentSegment ].LoadTexture( device, true );
					}
				}
			}
			else
			{
				isLoadPressed = false;
			}


			// U does the same for slot 2.
			if ( state[ Key.U ] )
			{
				if ( !isLoadPressed )
				{
					isLoadPressed = true;
					OpenFileDialog openFileDialog1 = new OpenFileDialog();
					openFileDialog1.Title = "Select texture to use for coaster surface gloss map";
					openFileDialog1.CheckFileExists = true;
					openFileDialog1.AddExtension = true;
					openFileDialog1.InitialDirectory = GameSetup.executablePath + @"\" + GameSetup.texturePath + @"\coaster\";
					openFileDialog1.Multiselect = false;
					DialogResult result = openFileDialog1.ShowDialog();
					if ( result == DialogResult.OK && openFileDialog1.FileName != null && openFileDialog1.FileName != "" )
					{
						string[] stringArray = openFileDialog1.FileName.Split( '\\', '/' );
						string filename = stringArray[ stringArray.Length - 1 ];
						coaster.segments[ currentSegment ].textureFilenames[2] = "coaster/" + filename;
						coaster.segments[ currentSegment ].LoadTexture( device, true );
					}
				}
			}
			else
			{
				isLoadPressed = false;
			}



			if ( state[ Key.O ] )
			{
				if ( !isLoadPressed )
				{
					// A railing can be retextured only if it exists; with no right railing the key
					// does nothing.
					if ( coaster.railingsT[ currentSegment, 0 ] != null ) // no right railing on last segment
					{
						isLoadPressed = true;
						OpenFileDialog openFileDialog1 = new OpenFileDialog();
						openFileDialog1.Title = "Select texture to use for RIGHT railing";
						openFileDialog1.CheckFileExists = true;
						openFileDialog1.AddExtension = true;
						openFileDialog1.InitialDirectory = GameSetup.executablePath + @"\" + GameSetup.texturePath +  @"\coaster\";
						openFileDialog1.Multiselect = false;
						DialogResult result = openFileDialog1.ShowDialog();
						if ( result == DialogResult.OK && openFileDialog1.FileName != null && openFileDialog1.FileName != "" )
						{
							string[] stringArray = openFileDialog1.FileName.Split( '\\', '/' );
							string filename = stringArray[ stringArray.Length - 1 ];
							coaster.railingsT[ currentSegment, 0 ].textureFilename = "coaster/" + filename;
							coaster.railingsT[ currentSegment, 0 ].LoadTexture( device, true );
						}
					}
				}
			}
			else
			{
				isLoadPressed = false;
			}



			if ( state[ Key.I ] )
			{
				if ( !isLoadPressed )
				{
					if ( coaster.railingsT[ currentSegment, 1 ] != null ) // no left railing on last segment
					{
						isLoadPressed = true;
						OpenFileDialog openFileDialog1 = new OpenFileDialog();
						openFileDialog1.Title = "Select texture to use for LEFT railing";
						openFileDialog1.CheckFileExists = true;
						openFileDialog1.AddExtension = true;
						openFileDialog1.InitialDirectory = GameSetup.executablePath + @"\" + GameSetup.texturePath + @"\coaster\";
						openFileDialog1.Multiselect = false;
						DialogResult result = openFileDialog1.ShowDialog();
						if ( result == DialogResult.OK && openFileDialog1.FileName != null && openFileDialog1.FileName != "" )
						{
							string[] stringArray = openFileDialog1.FileName.Split( '\\', '/' );
							string filename = stringArray[ stringArray.Length - 1 ];
							coaster.railingsT[ currentSegment, 1 ].textureFilename = "coaster/" + filename;
							coaster.railingsT[ currentSegment, 1 ].LoadTexture( device, true );
						}
					}
				}
			}
			else
			{
				isLoadPressed = false;
			}
		}




		/// <summary>
		/// Copies the selected segment's x and y profile points into xCopy and yCopy.
		/// </summary>
		public void CopyProfile( Coaster coaster )
		{
			int len = coaster.segments[ currentSegment ].nX;
			// The buffers are sized only once, by the first copied segment's nX, and reused for
			// later copies.
			if ( xCopy == null )
			{
				xCopy = new float[len];
				yCopy = new float[len];
			}

			for ( int i = 0; i < len; i++ )
			{
				xCopy[i] = coaster.segments[ currentSegment ].x[i];
				yCopy[i] = coaster.segments[ currentSegment ].y[i];
			}
		}




		/// <summary>
		/// Writes the copied points into the selected segment and switches it to explicit points.
		/// </summary>
		public void PasteProfile( Coaster coaster )
		{
			// Nothing happens before the first copy.
			if ( xCopy == null ) return;
			// Marks the cursor as moved so the segment is rebuilt with the pasted points.
			isCursorMoved = true;
			// With isCurvedProfile false, the points pasted here are used instead of a profile
			// computed from rad and radAngle.
			coaster.segments[ currentSegment ].isCurvedProfile = false;

			int len = coaster.segments[ currentSegment ].nX;
			for ( int i = 0; i < len; i++ )
			{
				coaster.segments[ currentSegment ].x[i] = xCopy[i];
				coaster.segments[ currentSegment ].y[i] = yCopy[i];
			}
		}




		/// <summary>
		/// ProfileEdit handler. Space returns the segment to a computed curved profile, C copies
		/// and V pastes the profile (every frame the key is held), and a mouse drag moves the
		/// selected point.
		/// </summary>
		public void MovePoint( MouseKeyboardHandler mouse, KeyboardState state, Coaster coaster )
		{
			if ( state != null )
			{
				if ( state[ Key.Space ] )
				{
					coaster.segments[ currentSegment ].isCurvedProfile = true; // calculate profile at next "MoveSegment"
					isCalcCoaster = true;
				}
				if ( state[ Key.C ] ) // copy
				{
					CopyProfile( coaster );
				}
				if ( state[ Key.V ] ) // paste
				{
					PasteProfile( coaster );
					isCalcCoaster = true;
				}
			}

			// & binds tighter than |, so this reads as (no movement) or (no button). The cursor
			// counts as moved only when the mouse moves with a button held.
			if ( mouse.dx == 0 & mouse.dy == 0 | ( !mouse.buttons[ 0 ] & !mouse.buttons[ 1 ] ) )
			{
				isCursorMoved = false;
			}
			else
			{
				isCursorMoved = true;
				// The left button gives fine steps and the right one coarse: with the right
				// button, dx of 10 lowers x by 1.0.
				float dtmouse = 0.01f;
				if ( mouse.buttons[1] ) dtmouse = 0.1f;

				if ( mouse.buttons[ 0 ] | mouse.buttons[ 1 ] )
				{
					// Both axes are subtracted, so dragging right or down lowers x or y.
					coaster.segments[ currentSegment ].x[ currentProfileI ] -= mouse.dx * dtmouse;
					coaster.segments[ currentSegment ].y[ currentProfileI ] -= mouse.dy * dtmouse;
				}
				// A dragged point stays as placed; the computed curved profile is turned off.
				coaster.segments[ currentSegment ].isCurvedProfile = false; // use the edited profile points
			}
		}




		/// <summary>
		/// Chooses the profile point to edit. M steps forward and N back, once per press, and the
		/// wheel steps on every frame dz is non-zero, wrapping at both ends.
		/// </summary>
		public void SelectPoint( MouseKeyboardHandler mouse, KeyboardState state, Coaster coaster )
		{
			int len = coaster.segments[ currentSegment ].nX;
			if ( state != null )
			{
				if ( state[ Key.M ] )
				{
					if ( !isRightPressed )
					{
						isRightPressed = true;
						currentProfileI++;
						// With 8 points, stepping forward from index 7 wraps to 0; stepping back
						// from 0 wraps to 7.
						if ( currentProfileI >= len ) currentProfileI = 0;
					}
				}
				else isRightPressed = false;

				if ( state[ Key.N ] )
				{
					if ( !isLeftPressed )
					{
						isLeftPressed = true;
						currentProfileI--;
						if ( currentProfileI < 0 ) currentProfileI = len - 1;
					}
				}
				else isLeftPressed = false;
			}

			// A negative wheel delta steps back and a positive one forward.
			if ( mouse.dz < 0 )
			{
				currentProfileI--;
				if ( currentProfileI < 0 ) currentProfileI = len - 1;
			}
			if ( mouse.dz > 0 )
			{
				currentProfileI++;
				if ( currentProfileI >= len ) currentProfileI = 0;
			}
		}


		/// <summary>
		/// Tunes the smoothing settings in RandomCoasterData and rebuilds the current coaster in
		/// place on F7. X, Z and N raise smoothFactor, maxNz and minNz; with Shift they lower them.
		/// </summary>
		public void CheckForSmoothCoaster( ref Coaster coaster, KeyboardState state, MouseKeyboardHandler mouse, Device device )
		{
			if ( state == null ) return;

			// smoothening of coaster height (curve fitting)
			if ( state[ Key.X ] ) // smoothFactor + , smoothFactor - +shift
			{
				// Steps of 0.1 once per press; the Shift branch keeps the factor at 0.1 or more.
				if ( !xKeyPressed )
				{
					xKeyPressed = true;
					if ( !( state[ Key.LeftShift ] | state[ Key.RightShift ] ) )
					{
						RandomCoasterData.smoothFactor += 0.1f;
					}
					else
					{
						RandomCoasterData.smoothFactor -= 0.1f;
						if ( RandomCoasterData.smoothFactor < 0.1f ) RandomCoasterData.smoothFactor = 0.1f;
					}
				}
			}
			else
			{
				xKeyPressed = false;
			}

			if ( state[ Key.Z ] ) // maxNz + , maxNz - +shift
			{
				// Steps of 10; the lower bound is 1.
				if ( !zKeyPressed )
				{
					zKeyPressed = true;
					if ( !( state[ Key.LeftShift ] | state[ Key.RightShift ] ) )
					{
						RandomCoasterData.maxNz += 10;
					}
					else
					{
						RandomCoasterData.maxNz -= 10;
						if ( RandomCoasterData.maxNz < 1 ) RandomCoasterData.maxNz = 1;
					}
				}
			}
			else
			{
				zKeyPressed = false;
			}

			if ( state[ Key.N ] ) // minNz + , minNz - +shift
			{
				// minNz is at least 2 and is copied to coaster.nZ at once, so the next rebuild
				// uses it.
				if ( !nKeyPressed )
				{
					nKeyPressed = true;
					if ( !( state[ Key.LeftShift ] | state[ Key.RightShift ] ) )
					{
						RandomCoasterData.minNz++;
						coaster.nZ = RandomCoasterData.minNz;
					}
					else
					{
						RandomCoasterData.minNz--;
						if ( RandomCoasterData.minNz < 2 ) RandomCoasterData.minNz = 2;
						coaster.nZ = RandomCoasterData.minNz;
					}
				}
			}
			else
			{
				nKeyPressed = false;
			}


			// generate
			if ( state[ Key.F7 ] )
			{
				// The rebuild runs once per F7 press: buffers are freed, segments recalculated
				// with true, railings recalculated, and new buffers created and filled.
				if ( !isGenerateRandomPressed )
				{
					isGenerateRandomPressed = true;
					coaster.DisposeAllVertexBuffer();
					coaster.CalcSegments( true );
					coaster.ReCalcRailings( device );
					coaster.CreateVertexBuffers( device );
					coaster.FillSegmentsVertexBuffers( true );
				}
			}
			else
			{
				isGenerateRandomPressed = false;
			}
		}



		/// <summary>
		/// Edits the settings that CheckForGenerateRandom uses, each once per key press. Z and X
		/// change nZ and nX, N the segment count, S the start position, C the center-point flag and
		/// G the follow-ground flag; Shift reverses the numeric steps.
		/// </summary>
		public void EditRandomParameters( KeyboardState state, MouseKeyboardHandler mouse )
		{
			if ( state == null ) return;

			// nZ is at least 1.
			if ( state[ Key.Z ] ) // numZ + , numZ - +shift
			{
				if ( !zKeyPressed )
				{
					zKeyPressed = true;
					if ( !( state[ Key.LeftShift ] | state[ Key.RightShift ] ) )
					{
						RandomCoasterData.nZ++;
					}
					else
					{
						RandomCoasterData.nZ--;
						if ( RandomCoasterData.nZ < 1 ) RandomCoasterData.nZ = 1;
					}
				}
			}
			else
			{
				zKeyPressed = false;
			}

			// nX is at least 10.
			if ( state[ Key.X ] ) // numX + , numX - +shift
			{
				if ( !xKeyPressed )
				{
					xKeyPressed = true;
					if ( !( state[ Key.LeftShift ] | state[ Key.RightShift ] ) )
					{
						RandomCoasterData.nX++;
					}
					else
					{
						RandomCoasterData.nX--;
						if ( RandomCoasterData.nX < 10 ) RandomCoasterData.nX = 10;
					}
				}
			}
			else
			{
				xKeyPressed = false;
			}

			// S also moves the camera in MoveCamera, which runs in this mode too.
			if ( state[ Key.S ] ) // startposition Cursor , Center +shift
			{
				if ( !sKeyPressed )
				{
					sKeyPressed = true;
					if ( state[ Key.LeftShift ] | state[ Key.RightShift ] )
					{
						// The world's center: a worldXSize of 1000 gives an X of 500, and the same
						// applies to height and Z.
						RandomCoasterData.startPosition = new Vector3( GameSetup.worldXSize / 2.0f, GameSetup.worldHeight / 2.0f, GameSetup.worldZSize / 2.0f );
					}
					else
					{
						// Without Shift the start is the selected segment's position.
						RandomCoasterData.startPosition = currentPos;
					}
				}
			}
			else
			{
				sKeyPressed = false;
			}

			// The segment count is at least 3, the same minimum DeleteSegment keeps.
			if ( state[ Key.N ] ) // numSegments + , numSegments - +shift
			{
				if ( !nKeyPressed )
				{
					nKeyPressed = true;
					if ( !( state[ Key.LeftShift ] | state[ Key.RightShift ] ) )
					{
						RandomCoasterData.nSegments++;
					}
					else
					{
						RandomCoasterData.nSegments--;
						if ( RandomCoasterData.nSegments < 3 ) RandomCoasterData.nSegments = 3;
					}
				}
			}
			else
			{
				nKeyPressed = false;
			}

			// C and G flip their flags once per press.
			if ( state[ Key.C ] ) // use center point on/off
			{
				if ( !cKeyPressed )
				{
					cKeyPressed = true;
					RandomCoasterData.isUseCenterPoint = !RandomCoasterData.isUseCenterPoint;
				}
			}
			else
			{
				cKeyPressed = false;
			}

			if ( state[ Key.G ] ) // follow ground
			{
				if ( !gKeyPressed )
				{
					gKeyPressed = true;
					RandomCoasterData.isFollowGround = !RandomCoasterData.isFollowGround;
				}
			}
			else
			{
				gKeyPressed = false;
			}
		}



		/// <summary>
		/// Returns a new, fully built coaster on the first frame of an F7 press and null otherwise;
		/// the caller disposes the old coaster and swaps in the new one.
		/// </summary>
		public Coaster CheckForGenerateRandom( KeyboardState state, MouseKeyboardHandler mouse, Device dev, GroundMap groundMap )
		{
			Coaster coaster = null;

			if ( state == null ) return coaster;

			// get Random Values for current GroundMap and create unrailed coaster
			if ( state[ Key.F7 ] )
			{
				// The generator reads the ground map, then the segments, railings, textures,
				// buffers and effect are set up before InitEditor selects the new coaster's last
				// segment.
				if ( !isGenerateRandomPressed )
				{
					isGenerateRandomPressed = true;
					coaster = new Coaster();
					coaster.GenerateRandomCoaster( groundMap );
					coaster.CalcSegments( true );
					coaster.CalcRandomRailings();
					coaster.LoadTextures( dev );
					coaster.CreateVertexBuffers( dev );
					coaster.FillSegmentsVertexBuffers( true );
					coaster.CreateSegmentEffect( dev );
					InitEditor( coaster );
					isCalcCoaster = true;
				}
			}
			else
			{
				isGenerateRandomPressed = false;
			}

			return coaster;
		}




		/// <summary>
		/// Deletes the last segment once per Delete press, only while that last segment is
		/// selected.
		/// </summary>
		public void CheckForDeleteSegment( KeyboardState state, Coaster coaster )
		{
			if ( currentSegment < coaster.nSegments - 1 ) return;
			if ( state == null ) return;

			if ( state[ Key.Delete ] )
			{
				if ( !isSegmentDeleted )
				{
					DeleteSegment( coaster );
					isSegmentDeleted = true;
					isCalcCoaster = true;
				}
			}
			else
			{
				isSegmentDeleted = false;
			}
		}




		/// <summary>
		/// A coaster never drops below 3 segments; AddSegment reads back to index nSegments-3. The
		/// railing array keeps nSegments-1 rows because the last segment carries no railing. The
		/// removed segment's buffers and those of the removed railing row are released.
		/// </summary>
		public void DeleteSegment( Coaster coaster )
		{
			// Below this size nothing is removed.
			if ( coaster.nSegments <= 3 ) return;

			// After the decrement, nSegments indexes the segment being removed. With 5 segments:
			// segment 4 is disposed along with railing row 3, leaving 4 segments and 3 railing
			// rows.
			coaster.nSegments--;
			coaster.segments[ coaster.nSegments ].DisposeAllVertexBuffers();
			if ( coaster.railingsT[ coaster.nSegments - 1, 0 ] != null ) coaster.railingsT[ coaster.nSegments - 1, 0 ].DisposeVertexBuffer();
			if ( coaster.railingsT[ coaster.nSegments - 1, 1 ] != null ) coaster.railingsT[ coaster.nSegments - 1, 1 ].DisposeVertexBuffer();
			// The arrays are rebuilt at the new length and keep the same segment and railing
			// objects.
			Coaster.CoasterSegment[] newSegments = new Coaster.CoasterSegment[ coaster.nSegments ];
			for ( int i = 0; i < coaster.nSegments; i++ )
			{
				newSegments[ i ] = coaster.segments[ i ];
			}
			// The new tail segment is flagged as last.
			newSegments[ coaster.nSegments - 1 ].isLastSegment = true;

			Coaster.CoasterRailing[ , ] newRailings = new Coaster.CoasterRailing[ coaster.nSegments - 1, 2 ];
			for ( int j = 0; j <= 1; j++ )
			{
				for ( int i = 0; i < coaster.nSegments - 1; i++ )
				{
					newRailings[ i, j ] = coaster.railingsT[ i, j ];
				}
			}
			coaster.railingsT = newRailings;

			// Re-selects the new last segment and refreshes the cached fields.
			InitEditor( coaster );
			isCalcCoaster = true;
		}




		/// <summary>
		/// Moves the four ice/metal boundaries of a segment with horizontal mouse drags. The wheel
		/// picks the boundary, clamped to 0..3 with no wrap. The left button edits the selected
		/// segment and the right button the previous one. Space resets the segment, and Ctrl+Space
		/// resets every segment.
		/// </summary>
		public void EditIceProfile( MouseKeyboardHandler mouse, KeyboardState state, Coaster coaster )
		{
			// select iceProfile to edit
			if ( mouse.dz > 0 )
			{
				// Unlike SelectPoint, the wheel stops at the ends instead of wrapping.
				currentIcePoint++;
				if ( currentIcePoint > 3 ) currentIcePoint = 3;
			}
			if ( mouse.dz < 0 )
			{
				currentIcePoint--;
				if ( currentIcePoint < 0 ) currentIcePoint = 0;
			}

			bool buttonPressed = false;
			Coaster.CoasterSegment seg = null;
			seg = coaster.segments[ currentSegment ];

			if ( mouse.buttons[0] ) buttonPressed = true;
			// The right button edits the previous segment instead; the first segment has none.
			if ( mouse.buttons[1] && currentSegment > 0 ) // cursor buttons right
			{
				// The right button overrides the left one, so with both held the previous segment
				// is edited.
				buttonPressed = true;
				seg = coaster.segments[ currentSegment - 1 ];
			}

			// reset all segments
			if ( state != null )
			{
				// The reset values are A0 = A1 = 0 and B0 = B1 = 1.
				if ( state[ Key.Space ] & state[ Key.LeftControl ] )
				{
					for ( int i = 0; i < coaster.nSegments; i++ )
					{
						seg = coaster.segments[ i ];
						seg.mixingA0 = 0.0f;
						seg.mixingA1 = 0.0f;
						seg.mixingB0 = 1f;
						seg.mixingB1 = 1f;
					}
					isCalcCoaster = true;
				}
			}

			// reset current segment
			if ( state != null )
			{
				// Space alone resets only seg, which is the segment chosen by the mouse buttons
				// above.
				if ( state[ Key.Space ] )
				{
					seg.mixingA0 = 0.0f;
					seg.mixingA1 = 0.0f;
					seg.mixingB0 = 1f;
					seg.mixingB1 = 1f;
					isCalcCoaster = true;
				}
			}



			// adjust iceprofile
			if ( buttonPressed )
			{
				// Dragging left raises the value: a dx of -50 gives f = 0.1.
				float f = -( float ) mouse.dx * 0.002f;

				// Each case clamps its value or pushes a neighbour so that 0 ≤ A0 ≤ A1 ≤ B0 ≤ B1 ≤
				// 1 still holds if it held before. For example, with A0 = 0.2, A1 = 0.3 and f =
				// 0.2, A0 becomes 0.4 and A1 is pushed to 0.4.
				switch ( currentIcePoint )
				{
				case 0: // ice right
					seg.mixingA0 += f;
					if ( seg.mixingA0 > seg.mixingB0 ) seg.mixingA0 = seg.mixingB0;
					if ( seg.mixingA0 < 0.0f ) seg.mixingA0 = 0.0f;
					if ( seg.mixingA0 > seg.mixingA1 ) seg.mixingA1 = seg.mixingA0;
					break;
				case 1: // metal right
					seg.mixingA1 += f;
					if ( seg.mixingA1 < 0.0f ) seg.mixingA1 = 0.0f;
					// Moving A1 below A0 pulls A0 down with it.
					if ( seg.mixingA1 < seg.mixingA0 ) seg.mixingA0 = seg.mixingA1;
					if ( seg.mixingA1 > seg.mixingB0 ) seg.mixingA1 = seg.mixingB0;
					break;
				case 2: // metal left
					seg.mixingB0 += f;
					if ( seg.mixingB0 > 1.0f ) seg.mixingB0 = 1.0f;
					if ( seg.mixingB0 < seg.mixingA1 ) seg.mixingB0 = seg.mixingA1;
					if ( seg.mixingB0 > seg.mixingB1 ) seg.mixingB1 = seg.mixingB0;
					break;
				case 3: // ice left
					seg.mixingB1 += f;
					if ( seg.mixingB1 < seg.mixingA1 ) seg.mixingB1 = seg.mixingA1;
					// Moving B1 below B0 pulls B0 down with it.
					if ( seg.mixingB1 < seg.mixingB0 ) seg.mixingB0 = seg.mixingB1;
					if ( seg.mixingB1 > 1.0f ) seg.mixingB1 = 1.0f;
					break;
				default:
					// The wheel handling above keeps the index within 0..3, so this case is
					// reached only if other code sets currentIcePoint outside that range.
					System.Windows.Forms.MessageBox.Show( "Error in EditIceProfile: incorrect currentIcePoint!" );
					break;
				}

				isCalcCoaster = true;
			}
		}



		// resets position and orientation of editor-camera
		public void ResetEditorCamera()
		{
			// Zero offsets give the base view of whichever camera routine is active.
			cameraDist = 0;
			cameraAbove = 0;
			cameraRight = 0;
			cameraPitch = 0;
			cameraYaw = 0;
		}




		/// <summary>
		/// Changes the camera offsets at fixed rates per second: holding W for 0.1 s lowers
		/// cameraDist by 5. Space resets the offsets, including in modes where Space also edits. F1
		/// and F2 switch the view and reset the offsets; F3 switches to free view and keeps them.
		/// </summary>
		public void MoveCamera( KeyboardState state, float dt )
		{
			if ( state == null ) return;

			if ( state[ Key.W ] ) cameraDist -= 50.0f * dt;
			if ( state[ Key.S ] ) cameraDist += 50.0f * dt;

			if ( state[ Key.F ] ) cameraAbove -= 40.0f * dt;
			if ( state[ Key.R ] ) cameraAbove += 40.0f * dt;

			if ( state[ Key.D ] ) cameraRight += 40.0f * dt;
			if ( state[ Key.A ] ) cameraRight -= 40.0f * dt;

			if ( state[ Key.UpArrow ] ) cameraPitch += 1.0f * dt;
			if ( state[ Key.DownArrow ] ) cameraPitch -= 1.0f * dt;
			if ( state[ Key.RightArrow ] ) cameraYaw += 1.0f * dt;
			if ( state[ Key.LeftArrow ] ) cameraYaw -= 1.0f * dt;

			// Space is checked every frame, so holding it keeps the offsets at zero.
			if ( state[ Key.Space ] )
			{
				ResetEditorCamera();
			}

			if ( state[ Key.F1 ] ) // view standing behind coaster
			{
				viewMode = ViewMode.along;
				ResetEditorCamera();
			}
			if ( state[ Key.F2 ] ) // view from top
			{
				viewMode = ViewMode.top;
				ResetEditorCamera();
			}
			if ( state[ Key.F3 ] ) viewMode = ViewMode.free; // free-fly camera
		}


		public void CheckMode( KeyboardState state )
		{
			if ( state == null ) return;

			// The state follows F12 and LeftShift only while F12 is held.
			if ( state[ Key.F12 ] )
			{
				if ( state[ Key.LeftShift ] ) isDisplayText = true;
				else isDisplayText = false;
			}



			// D1 selects Select, D2 Placement, D3 Profile, D4 Icemapping, D5 MoveCoaster, D6
			// GenerateRandom, D7 SmoothCoaster, D8 ProfileEdit and D9 TextureEdit.
			if ( state[ Key.D1 ] )
			{
				if ( !isModePressed )
				{
					isModePressed = true;
					editorMode = EditorMode.Select;
				}
			}
			else
			{
				isModePressed = false;
			}

			if ( state[ Key.D2 ] )
			{
				if ( !isModePressed )
				{
					isModePressed = true;
					editorMode = EditorMode.Placement;
				}
			}
			else
			{
				isModePressed = false;
			}

			if ( state[ Key.D5 ] )
			{
				if ( !isModePressed )
				{
					isModePressed = true;
					editorMode = EditorMode.MoveCoaster;
				}
			}
			else
			{
				isModePressed = false;
			}

			if ( state[ Key.D3 ] )
			{
				if ( !isModePressed )
				{
					isModePressed = true;
					editorMode = EditorMode.Profile;
				}
			}
			else
			{
				isModePressed = false;
			}

			if ( state[ Key.D4 ] )
			{
				if ( !isModePressed )
				{
					isModePressed = true;
					editorMode = EditorMode.Icemapping;
				}
			}
			else
			{
				isModePressed = false;
			}

			if ( state[ Key.D6 ] )
			{
				if ( !isModePressed )
				{
					isModePressed = true;
					editorMode = EditorMode.GenerateRandom;
				}
			}
			else
			{
				isModePressed = false;
			}

			if ( state[ Key.D7 ] )
			{
				if ( !isModePressed )
				{
					isModePressed = true;
					editorMode = EditorMode.SmoothCoaster;
				}
			}
			else
			{
				isModePressed = false;
			}

			if ( state[ Key.D8 ] )
			{
				if ( !isModePressed )
				{
					isModePressed = true;
					editorMode = EditorMode.ProfileEdit;
				}
			}
			else
			{
				isModePressed = false;
			}

			if ( state[ Key.D9 ] )
			{
				if ( !isModePressed )
				{
					isModePressed = true;
					editorMode = EditorMode.TextureEdit;
				}
			}
			else
			{
				isModePressed = false;
			}
		}




		/// <summary>
		/// Profile mode. A left drag changes the profile radius and a right drag its angle, and
		/// both mark the segment to be computed as a curved profile. LeftShift flips isup once per
		/// press, and Ctrl+Space copies the selected segment's radius and angle to every segment.
		/// </summary>
		public void EditProfile( MouseKeyboardHandler mouse, KeyboardState state, Coaster coaster )
		{
			// Mouse movement alone counts as a move here, even with no button held.
			if ( mouse.dx == 0 & mouse.dy == 0 ) isCursorMoved = false;
			else isCursorMoved = true;


			// adjust profile radius and rotation angle
			if ( mouse.buttons[ 0 ] ) // left button
			{
				coaster.segments[ currentSegment ].isCurvedProfile = true; // calculate profile at next "MoveSegment"
				// A dx of 20 adds 2 to rad; the lower bound is 1.
				coaster.segments[ currentSegment ].rad += mouse.dx * 0.1f;
				if ( coaster.segments[ currentSegment ].rad < 1.0f ) coaster.segments[ currentSegment ].rad = 1f;
				currentRad = coaster.segments[ currentSegment ].rad;
			}
			else if ( mouse.buttons[ 1 ] ) // right button
			{
				coaster.segments[ currentSegment ].isCurvedProfile = true; // calculate profile at next "MoveSegment"
				// A dx of 20 adds 0.1 to radAngle; the lower bound is 0.
				coaster.segments[ currentSegment ].radAngle += mouse.dx * 0.005f;
				if ( coaster.segments[ currentSegment ].radAngle < 0 ) coaster.segments[ currentSegment ].radAngle = 0.0f;
				currentRadAngle = coaster.segments[ currentSegment ].radAngle;
			}


			if ( state != null )
			{
				// flip up-/downhill
				if ( state[ Key.LeftShift ] )
				{
					// Sets isCursorMoved so the flipped direction is rebuilt this frame.
					if ( !isUpDownPressed )
					{
						isUpDownPressed = true;
						coaster.segments[ currentSegment ].isup = !coaster.segments[ currentSegment ].isup; // change direction of uphill-downhill
						isCursorMoved = true;
					}
				}
				else isUpDownPressed= false;


				// apply rad and radAngle to entire coaster
				if ( state[ Key.LeftControl ] & state[ Key.Space ] )
				{
					// isCalcCoaster makes UpdateEditor take the MoveAllSegments path, since every
					// segment changed.
					currentRad = coaster.segments[ currentSegment ].rad;
					currentRadAngle = coaster.segments[ currentSegment ].radAngle;
					for ( int i = 0; i < coaster.nSegments; i++ )
					{
						coaster.segments[ i ].rad = currentRad;
						coaster.segments[ i ].isCurvedProfile = true;
						coaster.segments[ i ].radAngle = currentRadAngle;
					}
					isCursorMoved = true;
					isCalcCoaster = true;
				}
			}
		}




		/// <summary>
		/// Toggles a railing on the selected segment: NumPad2 the left one (index 1), NumPad1 the
		/// right one (index 0), each once per press. A missing railing is created with its texture,
		/// effect and buffer; an existing one has its buffer freed and is removed.
		/// </summary>
		public void EditRailing( KeyboardState state, Coaster coaster, Device device )
		{
			if ( state == null ) return;

			// left railing
			if ( state[ Key.NumPad2 ] )
			{
				if ( !isLeftRailingPressed )
				{
					isLeftRailingPressed = true;
					// railingsT has nSegments-1 rows, so the last segment has no slot.
					if ( currentSegment < coaster.nSegments - 1 )// no railing at last segment
					{
						if ( coaster.railingsT[ currentSegment, 1 ] == null ) // create left railing
						{
							coaster.railingsT[ currentSegment, 1 ] = new Coaster.CoasterRailing( coaster.segments[ currentSegment ], 1 );
							coaster.railingsT[ currentSegment, 1 ].LoadTexture( device );
							coaster.railingsT[ currentSegment, 1 ].CreateEffect( device );
							coaster.railingsT[ currentSegment, 1 ].CreateVertexBuffer( device );
						}
						else // delete left railing
						{
							coaster.railingsT[ currentSegment, 1 ].DisposeVertexBuffer();
							coaster.railingsT[ currentSegment, 1] = null;
						}
						isCalcCoaster = true;
					}
				}
			}
			else isLeftRailingPressed = false;

			// right railing
			if ( state[ Key.NumPad1 ] )
			{
				if ( !isRightRailingPressed )
				{
					isRightRailingPressed = true;
					if ( currentSegment < coaster.nSegments - 1 ) // no railing at last segment
					{
						if ( coaster.railingsT[ currentSegment, 0 ] == null ) // create right railing
						{
							coaster.railingsT[ currentSegment, 0 ] = new Coaster.CoasterRailing( coaster.segments[ currentSegment ], 0 );
							coaster.railingsT[ currentSegment, 0 ].LoadTexture( device );
							coaster.railingsT[ currentSegment, 0 ].CreateEffect( device );
							coaster.railingsT[ currentSegment, 0 ].CreateVertexBuffer( device );
						}
						else // delete right railing
						{
							coaster.railingsT[ currentSegment, 0 ].DisposeVertexBuffer();
							coaster.railingsT[ currentSegment, 0] = null;
						}
						isCalcCoaster = true;
					}
				}
			}
			else isRightRailingPressed = false;
		}
		
		
		

		/// <summary>
		/// Moves the whole coaster by mouse when dx or dy is non-zero. The left button moves it up
		/// and down; with no button it slides horizontally; the right button rotates it about the
		/// vertical axis through segment 0. The middle button makes the steps ten times larger, 0.2
		/// becoming 2.0.
		/// </summary>
		public void PlaceCoaster( MouseKeyboardHandler mouse, Coaster coaster )
		{
			if ( mouse.dx == 0 & mouse.dy == 0 )
			{
				isCursorMoved = false;
			}
			else
			{
				isCursorMoved = true;
				Vector3 dp = new Vector3();
				float rot = 0.0f;
				float dtmouse = 0.2f;
				if ( mouse.buttons[2] ) dtmouse = 2.0f; // coarse mouse movement

				// A positive dy moves the coaster up.
				if ( mouse.buttons[ 0 ] ) // above
				{
					dp.Y = mouse.dy * dtmouse;
				}
				else if ( !mouse.buttons[ 1 ] ) // direction perpendicular to forward-direction
				{
					dp.X = -( float ) mouse.dx * dtmouse;
					dp.Z = mouse.dy * dtmouse;
				}

				// A dx of 1 gives rot = 0.02, or 0.2 with the middle button.
				if ( mouse.buttons[ 1 ] ) // rotating coaster
				{
					rot = mouse.dx * dtmouse * 0.1f;
				}

				// apply changes to coaster
				coaster.segments[ 0 ].pos += dp;
				// yawAngle is wrapped into 0..2π only for segments after the first.
				coaster.segments[ 0 ].yawAngle -= rot; // right, left
				for ( int i = 1; i < coaster.nSegments; i++ )
				{
					// Segments are translated only when there is no rotation; with rot non-zero
					// they are rotated instead.
					if ( rot == 0.0f ) coaster.segments[ i ].pos += dp;
					else
					{
						coaster.segments[ i ].yawAngle -= rot; // right, left
						if ( coaster.segments[ i ].yawAngle < 0 ) coaster.segments[ i ].yawAngle += FMath.PI * 2.0f;
						if ( coaster.segments[ i ].yawAngle > FMath.PI * 2.0f ) coaster.segments[ i ].yawAngle -= FMath.PI * 2.0f;

						// The offset from segment 0 is rotated by adding rot to its horizontal
						// angle and rebuilding it at the same horizontal distance.
						Vector3 tempVec = coaster.segments[ i ].pos - coaster.segments[ 0 ].pos;
						float worldRad = FMath.AtanFull( tempVec.X, tempVec.Z ) + rot;
						float dist = new Vector3( tempVec.X, 0, tempVec.Z ).Length();
						Vector3 moveHor = dist * new Vector3( FMath.Cos( worldRad ), 0, FMath.Sin( worldRad ) );
						// The height is kept, so the rotation is purely about the vertical axis.
						float oldY = coaster.segments[ i ].pos.Y;
						coaster.segments[ i ].pos = moveHor + coaster.segments[ 0 ].pos;
						coaster.segments[ i ].pos.Y = oldY;
					}
				}
				// Reloads the cached fields; it also sets isCalcCoaster, so the whole coaster is
				// rebuilt.
				UpdateCurrent( coaster );
			}
		}





		/// <summary>
		/// Placement mode. Segment 0 is moved directly: horizontally with no button, vertically
		/// with the left button, roll with the right and yaw with the middle. Any other segment is
		/// placed relative to basePos from editor yaw, pitch and distance by ApplyYawPitchDist,
		/// which keeps it tied to the previous point.
		/// </summary>
		public void PlaceSegment( MouseKeyboardHandler mouse, Coaster coaster )
		{
			if ( mouse.dx == 0 & mouse.dy == 0 ) isCursorMoved = false;
			else isCursorMoved = true;
			int lastSegmentNum = currentSegment - 1;

			// lastSegmentNum is reset because segment 0 has no predecessor.
			if ( currentSegment == 0 ) // start segment
			{
				lastSegmentNum = 0;

				// move cursor with buttons
				if ( mouse.buttons[ 0 ] ) // up and down
				{
					// The cursor moves by 0.02 per mouse count.
					currentPos.Y -= mouse.dy * 0.02f;
				}
				else
				{
					if ( !mouse.buttons[ 1 ] & !mouse.buttons[ 2 ] ) // left-right und forward-backward
					{
						currentPos.X += mouse.dx * 0.02f;
						currentPos.Z += mouse.dy * 0.02f;
					}
				}

				// rotate with buttons
				if ( mouse.buttons[ 1 ] ) // rotate roll-angle
				{
					currentRoll += mouse.dx * 0.002f;
				}
				if ( mouse.buttons[ 2 ] ) // rotate yaw-angle
				{
					currentYaw += mouse.dy * 0.002f;
				}
			}
			else // all segments placed except the start segment
			{
				int iSurf = ( coaster.segments[ lastSegmentNum ].nSurf / 2 - 1 );
				int jZ = ( coaster.segments[ lastSegmentNum ].nZ - 1 );
				Vector3 forward = coaster.segments[ lastSegmentNum ].forward[ iSurf, jZ ];
				forward.Normalize();

				// change angles
				float yAngleFactor = 0.0002f;
				// The mouse buttons choose among roll, pitch, direction and distance; with no
				// button, dx turns the segment and dy changes the distance.
				if ( mouse.buttons[ 1 ] ) // roll angle
				{
					// 0.01 degree per count in radians: a dx of 100 adds about 0.01745.
					currentRoll += mouse.dx * 0.01f * FMath.PI/180.0f;
				}
				else if ( !mouse.buttons[ 2 ] ) // yaw angle left-right
				{
					// The segment's stored yaw and the placement direction move by the same amount
					// in opposite signs.
					currentYaw += mouse.dx * yAngleFactor;
					currentEditorYaw -= mouse.dx * yAngleFactor;
				}

				// The middle button turns only the stored yaw, so the segment rotates without its
				// point moving.
				if ( mouse.buttons[ 2 ] ) // yaw angle left-right
				{
					currentYaw += mouse.dx * yAngleFactor;
				}
				// The left button tilts the step; only without it, and without the middle button,
				// does dy change the distance.
				if ( mouse.buttons[ 0 ] ) // pitch angle up-down
				{
					currentPitch -= mouse.dy * yAngleFactor;
				}
				else if ( !mouse.buttons[ 2 ] ) // dist forward-backward
				{
					// Pushing the mouse forward (negative dy) lengthens the step by 0.04 per
					// count.
					currentDist -= mouse.dy * 0.04f;
					if ( currentDist < 2 ) currentDist = 2; // minimum segment distance
				}

				// Turns the edited angles and distance into currentPos.
				ApplyYawPitchDist();
			}
		}

		/// <summary>
		/// Needs currentSegment ≥ 1. It derives the editor yaw from the horizontal X/Z difference
		/// to the previous segment, and the pitch from the height difference against the horizontal
		/// distance; ApplyYawPitchDist builds the offset back from these.
		/// </summary>
		public void CalcEditorYawPitch( Coaster coaster )
		{

			//horizontal changes to yaw angle
			float y = coaster.segments[ currentSegment ].pos.Z - coaster.segments[ currentSegment - 1 ].pos.Z;
			float x = coaster.segments[ currentSegment ].pos.X - coaster.segments[ currentSegment - 1 ].pos.X;
			currentEditorYaw = FMath.AtanFull( x, y );

			//vertical pitch angle
			y = ( coaster.segments[ currentSegment ].pos.Y - coaster.segments[ currentSegment - 1 ].pos.Y );
			// The horizontal length of the step, so the pitch ignores direction in X/Z.
			x = FMath.Sqrt( FMath.Sq( coaster.segments[ currentSegment ].pos.X - coaster.segments[ currentSegment - 1 ].pos.X )
				+ FMath.Sq( coaster.segments[ currentSegment ].pos.Z - coaster.segments[ currentSegment - 1 ].pos.Z ) );
			currentPitch = FMath.AtanFull( x, y );
		}


		/// <summary>
		/// Converts editor yaw, pitch and distance into a position: the direction is (cos yaw·cos
		/// pitch, sin pitch, sin yaw·cos pitch), scaled by currentDist from basePos.
		/// </summary>
		public void ApplyYawPitchDist()
		{
			// position
			Vector3 vecRot = new Vector3( FMath.Cos( currentEditorYaw ) * FMath.Cos( currentPitch ), FMath.Sin( currentPitch ),
						FMath.Sin( currentEditorYaw ) * FMath.Cos( currentPitch ) );
			// The direction is already of unit length for any angles; normalizing only evens out
			// float error.
			vecRot.Normalize();
			Vector3 newVec = currentDist * vecRot;
			// With yaw 0, pitch 0 and a distance of 10, the point lands at basePos + (10, 0, 0).
			currentPos = basePos + newVec;
		}



		// recalculate coaster render-geometry after positional changes of whole coaster
		public void MoveAllSegments( Coaster coaster )
		{
			// The flag is cleared first, so a change made during the rebuild asks for another one.
			isCalcCoaster = false;
			for ( int i = 0; i < coaster.nSegments; i++ )
			{
				// Every segment is recomputed before the coaster-wide pass, so that pass sees the
				// new geometry.
				coaster.segments[ i ].CalcSegment();
			}
			coaster.CalcSegments( false );

			// Every existing railing is recomputed against its segment's new geometry before the
			// buffers are refilled.
			for ( int j = 0; j <= 1; j++ )
			{
				for ( int i = 0; i < coaster.nSegments - 1; i++ )
				{
					if ( coaster.railingsT[ i, j ] != null )
					{
						coaster.railingsT[ i, j ].CalcRailing( coaster.segments[ i ], j );
					}
				}
			}
			coaster.FillSegmentsVertexBuffers( true );

		}


		/// <summary>
		/// Writes the edited pose into the selected segment and rebuilds it, then the coaster-wide
		/// pass runs and the railings near the selection are recomputed.
		/// </summary>
		public void MoveSegment( Coaster coaster, Device device, Counter counter ) // recalculate coaster render-geometry after positional changes at current segment
		{
			isCalcCoaster = false;
			// One wrap step is enough for a small change: 6.5 becomes about 0.217.
			if ( currentYaw > FMath.PI * 2.0f ) currentYaw -= FMath.PI * 2.0f;
			if ( currentYaw < 0 ) currentYaw += FMath.PI * 2.0f;
			// The segment takes the cached pose here; the cached fields are the source of truth
			// while editing.
			coaster.segments[ currentSegment ].pos = currentPos;
			coaster.segments[ currentSegment ].yawAngle = currentYaw;
			coaster.segments[ currentSegment ].rollAngle = currentRoll;
			coaster.segments[ currentSegment ].CalcSegment();
			coaster.CalcSegments( false );

			// The railings from four segments before the selection to one after it: with
			// currentSegment 10 and 20 segments, rows 6 to 11. The upper bound of nSegments-1
			// matches the number of railing rows.
			for ( int i = Math.Max( 0, currentSegment - 4 ); i < Math.Min( coaster.nSegments - 1, currentSegment + 2 ); i++ ) // recalculate railings for segments affected by edited segment
			{
				for ( int j = 0; j <= 1; j++ )
				{
					if ( coaster.railingsT[ i, j ] != null )
					{
						coaster.railingsT[ i, j ].CalcRailing( coaster.segments[ i ], j );
					}
				}
			}
			coaster.FillSegmentsVertexBuffers( true );
		}



		/// <summary>
		/// Appends one segment after the last. The new segment takes the old last one's profile,
		/// ice values and position, with the cached yaw and roll. Effects come from segment 0, and
		/// textures from the segment before the old last. The railings of that row are continued,
		/// buffers rebuilt, and the selection moved to the new last segment with its point placed
		/// by ApplyYawPitchDist.
		/// </summary>
		public void AddSegment( Coaster coaster, Device dev )
		{
			// Needs at least 2 segments before the increment so the index nSegments-3 below is
			// valid; DeleteSegment keeps 3 or more.
			coaster.nSegments++;


			// transfer data to coaster
			Coaster.CoasterSegment[] newSegments = new Coaster.CoasterSegment[ coaster.nSegments ];
			for ( int i = 0; i < coaster.nSegments - 1; i++ )
			{
				newSegments[ i ] = coaster.segments[ i ];
				// Only the new segment keeps isLastSegment set.
				newSegments[ i ].isLastSegment = false;
			}
			Coaster.CoasterSegment seg = coaster.segments[ coaster.nSegments - 2 ];
			// The new segment starts at the old last segment's position; the next MoveSegment
			// moves it to currentPos.
			newSegments[ coaster.nSegments - 1 ] = new Coaster.CoasterSegment( coaster.nX, coaster.nZ, currentYaw, currentRoll, seg.rad, seg.radAngle, seg.isup, seg.mixingA0, seg.mixingA1,
				seg.mixingB0, seg.mixingB1, seg.pos, seg.num + 1, "segment nbr " + coaster.nSegments.ToString() );
			newSegments[ coaster.nSegments - 1 ].isLastSegment = true;
			// The effects are shared by reference with segment 0, not copied.
			newSegments[ coaster.nSegments - 1 ].effect = newSegments[ 0 ].effect;
			newSegments[ coaster.nSegments - 1 ].effectStart = newSegments[ 0 ].effectStart;
			newSegments[ coaster.nSegments - 2 ].effectFilename = newSegments[ 0 ].effectFilename;
			newSegments[ coaster.nSegments - 2 ].effect = newSegments[ 0 ].effect;
            newSegments[ coaster.nSegments - 2 ].effectStart = newSegments[ 0 ].effectStart;

			// The texture objects are shared with segment nSegments-3; the constructor's textures
			// array must already exist here.
			newSegments[ coaster.nSegments - 1 ].textures[ 0 ] = newSegments[ coaster.nSegments - 3 ].textures[ 0 ];
			newSegments[ coaster.nSegments - 1 ].textures[ 1 ] = newSegments[ coaster.nSegments - 3 ].textures[ 1 ];
			newSegments[ coaster.nSegments - 1 ].textures[ 2 ] = newSegments[ coaster.nSegments - 3 ].textures[ 2 ];

			// The former last segment gets new arrays, filled with the textures, file names,
			// scales and materials of segment nSegments-3.
			newSegments[ coaster.nSegments - 2 ].textures = new Texture[ 3 ];
			newSegments[ coaster.nSegments - 2 ].textures[ 0 ] = newSegments[ coaster.nSegments - 3 ].textures[ 0 ];
			newSegments[ coaster.nSegments - 2 ].textures[ 1 ] = newSegments[ coaster.nSegments - 3 ].textures[ 1 ];
			newSegments[ coaster.nSegments - 2 ].textures[ 2 ] = newSegments[ coaster.nSegments - 3 ].textures[ 2 ];
			newSegments[ coaster.nSegments - 2 ].textureFilenames = new string[ 3 ];
			newSegments[ coaster.nSegments - 2 ].textureFilenames[ 0 ] = newSegments[ coaster.nSegments - 3 ].textureFilenames[ 0 ];
			newSegments[ coaster.nSegments - 2 ].textureFilenames[ 1 ] = newSegments[ coaster.nSegments - 3 ].textureFilenames[ 1 ];
			newSegments[ coaster.nSegments - 2 ].textureFilenames[ 2 ] = newSegments[ coaster.nSegments - 3 ].textureFilenames[ 2 ];
			newSegments[ coaster.nSegments - 2 ].isFitTexture = newSegments[ coaster.nSegments - 3 ].isFitTexture;
			newSegments[ coaster.nSegments - 2 ].surfaceMaterialType = newSegments[ coaster.nSegments - 3 ].surfaceMaterialType;
            newSegments[ coaster.nSegments - 2 ].textureScaleArgX = newSegments[ coaster.nSegments - 3 ].textureScaleArgX;
			newSegments[ coaster.nSegments - 2 ].textureScaleArgZ = newSegments[ coaster.nSegments - 3 ].textureScaleArgZ;
			newSegments[ coaster.nSegments - 2 ].material = newSegments[ coaster.nSegments - 3 ].material;
			newSegments[ coaster.nSegments - 2 ].materialIce = newSegments[ coaster.nSegments - 3 ].materialIce;


			// The new segment array is in place before CalcSegments and the railing constructors
			// below read it.
			coaster.segments = newSegments;
			coaster.CalcSegments( false );


			// railings
			Coaster.CoasterRailing[ , ] newRailings = new Coaster.CoasterRailing[ coaster.nSegments - 1, 2 ];
			for ( int j = 0; j <= 1; j++ )
			{
				for ( int i = 0; i < coaster.nSegments - 2; i++ )
				{
					newRailings[ i, j ] = coaster.railingsT[ i, j ];
				}
			}
			// The new row continues each railing of row nSegments-3 (right, then left), with its
			// texture and effect, and has none where that row has none.
			for ( int j = 0; j <= 1; j++ )
			{
				// With 5 segments now, row 2 is copied into the new row 3 for each side that has a
				// railing.
				if ( newRailings[ coaster.nSegments - 3, j ] != null )
				{
					newRailings[ coaster.nSegments - 2, j ] = new Coaster.CoasterRailing( coaster.segments[ coaster.nSegments - 2 ], j );
					newRailings[ coaster.nSegments - 2, j ].texture = newRailings[ coaster.nSegments - 3, j ].texture;
					newRailings[ coaster.nSegments - 2, j ].textureFilename = newRailings[ coaster.nSegments - 3, j ].textureFilename;
					newRailings[ coaster.nSegments - 2, j ].effect = newRailings[ coaster.nSegments - 3, j ].effect;
					newRailings[ coaster.nSegments - 2, j ].effectFilename = newRailings[ coaster.nSegments - 3, j ].effectFilename;
					newRailings[ coaster.nSegments - 2, j ].CreateVertexBuffer( dev );
				}
			}

			coaster.railingsT = newRailings;


			// vertex-buffers
			coaster.CreateVertexBuffers( dev );
			// Buffers are created for the grown coaster and filled with the current geometry.
			coaster.FillSegmentsVertexBuffers( true );


			// compute next segment for editing
			currentSegment = coaster.nSegments - 1;
			// The old last segment becomes the anchor for placing the new point.
			basePos = coaster.segments[ currentSegment - 1 ].pos;
			// Repeats the previous turn: yaws of 1.0 and 1.2 give a yawStep of 0.2, so the new
			// segment continues the curve by the same amount.
			float yawStep = coaster.segments[ currentSegment - 1 ].yawAngle - coaster.segments[ currentSegment - 2 ].yawAngle;
			currentYaw += yawStep;
			if ( currentYaw > FMath.PI * 2.0f ) currentYaw -= FMath.PI * 2.0f;
			if ( currentYaw < 0 ) currentYaw += FMath.PI * 2.0f;
			// The editor yaw moves the opposite way, matching the opposite signs used in
			// PlaceSegment.
			currentEditorYaw -= yawStep;
			if ( currentEditorYaw > FMath.PI * 2.0f ) currentEditorYaw -= FMath.PI * 2.0f;
			if ( currentEditorYaw < 0 ) currentEditorYaw += FMath.PI * 2.0f;
			// Puts the new point at currentDist from the old last segment, along the continued
			// curve.
			ApplyYawPitchDist();

			// The new segment is written and rebuilt on this frame's geometry update.
			isCalcCoaster = true;
		}





		/// <summary>
		/// Places the camera behind the start of the segment before the selection (or segment 0)
		/// and looks along the track. It uses that segment's middle surface column: with nSurf 8,
		/// iSurf is 3.
		/// </summary>
		public void FlyCameraAlong( Camera camera, Coaster coaster, float dt )
		{
			// creates "along" view
			// camera looking over coaster-segment from end to start, position computed with up- and forward-vectors and user-defined position angles

			int sn = currentSegment - 1; // last segment
			if ( sn < 0 ) sn = 0; // start fails
			// The base offset is 10 units above and 40 behind; cameraAbove, cameraDist and
			// cameraRight add to it along the segment's own up, forward and right vectors.
			int iSurf = ( coaster.segments[ sn ].nSurf / 2 - 1 );

			// camera position
			Vector3 newPos = coaster.segments[ sn ].vertPos[ iSurf, 0 ] + ( cameraAbove + 10 ) * coaster.segments[ sn ].up[ iSurf, 0 ] - ( cameraDist + 40 ) * coaster.segments[ sn ].forward[ iSurf, 0 ]
				+ cameraRight * coaster.segments[ sn ].right[ iSurf, 0 ];

			// camera orientation
			Vector3 fw1 = coaster.segments[ sn ].forward[ iSurf, 0 ];
			Vector3 right1 = coaster.segments[ sn ].right[ iSurf, 0 ];
			Vector3 up1 = Vector3.Cross( fw1, right1 );
			// Yaw turns forward and right about the local up axis, and pitch then turns them about
			// the right axis.
			Matrix mat1 = Matrix.RotationAxis( up1, cameraYaw );
			Matrix mat2 = Matrix.RotationAxis( right1, cameraPitch );
			fw1 = Vector3.TransformCoordinate( fw1, mat1 * mat2 );
			right1 = Vector3.TransformCoordinate( right1, mat1 * mat2 );

			// Fly moves the camera toward the target pose at the given speed rather than jumping
			// to it.
			camera.Fly( newPos, fw1, right1, 2.0f, dt ); // controlling real camera speed
			camera.BuildView();
		}




		/// <summary>
		/// Places the camera high above the selected segment, looking straight down.
		/// </summary>
		public void FlyCameraTop( Camera camera, Coaster coaster, float dt )
		{
			// createse "top" view
			// camera pointing straight down, computed by up- and right-vectors and user-defined position angles

			int sn = currentSegment;
			// Only the segment's X and Z are used; the height comes from the fog settings.
			float rx = coaster.segments[ sn ].pos.X;
			float rz = coaster.segments[ sn ].pos.Z;

			// camera position
			Vector3 newPos = new Vector3( rx - cameraRight * 10, GameSetup.fogStart + GameSetup.fogRange / 3f - cameraAbove * 10, rz + cameraDist * 10 );

			// camera orientation
			Vector3 fw1 = -FMath.Up(); // pointing straight down
			// The offsets count ten times as much here, and the height is fogStart + fogRange / 3
			// minus the offset: with fogStart 100 and fogRange 300, that is 200.
			Vector3 right1 = -FMath.Right();
			Vector3 up1 = Vector3.Cross( fw1, right1 );
			// Yaw spins the view about the downward axis and pitch tilts it.
			Matrix mat1 = Matrix.RotationAxis( fw1, cameraYaw );
			Matrix mat2 = Matrix.RotationAxis( up1, cameraPitch );
			fw1 = Vector3.TransformCoordinate( fw1, mat1 * mat2 );
			right1 = Vector3.TransformCoordinate( right1, mat1 * mat2 );

			camera.Fly( newPos, fw1, right1, 2.0f, dt ); // controlling camera speed
			camera.BuildView();
		}




		public void CheckForAddSegment( KeyboardState state, Coaster coaster, Device dev )
		{
			// Segments can be added only at the end, so nothing happens unless the last segment is
			// selected.
			if ( currentSegment < coaster.nSegments - 1 ) return;
			if ( state == null ) return;
			
			// The latch limits this to one new segment per Return press.
			if ( state[ Key.Return ] )
			{
				if ( !isSegmentAdded )
				{
					AddSegment( coaster, dev );
					isSegmentAdded = true;
					isCalcCoaster = true;
				}
			}
			else
			{
				isSegmentAdded = false;
			}
		}




		// saves coaster to file
		public void CheckForSaveCoaster( KeyboardState state, Coaster coaster )
		{
			// F5 opens a save dialog once per press, prefilled with the coaster's current file
			// name; the file is written only on OK with a non-empty name.
			if ( state == null ) return;

			if ( state[ Key.F5 ] )
			{
				if ( !isSavePressed )
				{
					isSavePressed = true;
					// The dialog starts in the coaster folder under GameSetup.executablePath and
					// asks before overwriting.
					SaveFileDialog saveFileDialog1 = new SaveFileDialog();
					saveFileDialog1.AddExtension = true;
					saveFileDialog1.CheckPathExists = true;
					saveFileDialog1.DefaultExt = "coaster";
					saveFileDialog1.Filter = @"Rolling Coaster coaster-file | *.coaster";
					saveFileDialog1.InitialDirectory = GameSetup.executablePath + @"\" + GameSetup.coasterPath;
					saveFileDialog1.OverwritePrompt = true;
					saveFileDialog1.FileName = coaster.filename;
					DialogResult result = saveFileDialog1.ShowDialog();
					if ( result == DialogResult.OK && saveFileDialog1.FileName != null && saveFileDialog1.FileName != "" ) coaster.SaveToFile( saveFileDialog1.FileName );
				}
			}
			else
			{
				isSavePressed = false;
			}
		}



		public Coaster CheckForLoadCoaster( KeyboardState state, Device dev )
		{
			// Without keyboard state there is no load and null is returned.
			if ( state == null ) return null;
			
			Coaster newCoaster = null;

			// F6 shares isLoadPressed with the texture dialog keys of TextureEdit mode.
			if ( state[ Key.F6 ] )
			{
				if ( !isLoadPressed )
				{
					isLoadPressed = true;
					OpenFileDialog openFileDialog1 = new OpenFileDialog();
					openFileDialog1.CheckFileExists = true;
					openFileDialog1.AddExtension = true;
					openFileDialog1.DefaultExt = "coaster";
					openFileDialog1.Filter = @"Rolling Coaster coaster-file | *.coaster";
					// This dialog starts under Application.StartupPath, while saving uses
					// GameSetup.executablePath.
					openFileDialog1.InitialDirectory = Application.StartupPath + @"\" + GameSetup.coasterPath;
					openFileDialog1.Multiselect = false;
					DialogResult result = openFileDialog1.ShowDialog();
					if ( result == DialogResult.OK && openFileDialog1.FileName != null && openFileDialog1.FileName != "" )
					{
						// The loaded coaster is fully built, with textures, buffers and effect,
						// before InitEditor selects its last segment.
						newCoaster = new Coaster();
						newCoaster.LoadFromFile( openFileDialog1.FileName );
						newCoaster.LoadTextures( dev );
						newCoaster.CreateVertexBuffers( dev );
						newCoaster.FillSegmentsVertexBuffers( true );
						newCoaster.CreateSegmentEffect( dev );
						InitEditor( newCoaster );
						isCalcCoaster = true;
					}
				}
			}
			else
			{
				isLoadPressed = false;
			}


			return newCoaster;
		}




		/// <summary>
		/// Home jumps to the first segment and End to the last; the wheel steps one segment on
		/// every frame it turns. The cached fields are reloaded only when one of these inputs was
		/// used.
		/// </summary>
		public void SelectSegment( KeyboardState state, MouseKeyboardHandler mouse, Coaster coaster )
		{
			bool cs = false;
			if ( state != null )
			{
				if ( state[ Key.Home ] )
				{
					currentSegment = 0;
					cs = true;
				}
				if ( state[ Key.End ] )
				{
					currentSegment = coaster.nSegments - 1;
					cs = true;
				}
			}
			if ( mouse.dz < 0 )
			{
				cs = true;
				currentSegment--;
			}
			if ( mouse.dz > 0 )
			{
				cs = true;
				currentSegment++;
			}
			// With 5 segments, stepping past index 4 stays at 4, and stepping below 0 stays at 0.
			if ( currentSegment > coaster.nSegments - 1 ) currentSegment = coaster.nSegments - 1;
			if ( currentSegment < 0 ) currentSegment = 0;

			if ( cs )
			{
				UpdateCurrent( coaster );
			}
		}



		// different view modes
		public enum ViewMode : int
		{
			// "along" view
			// camera looking over coaster-segment from end to start, position computed with up- and forward-vectors and user-defined position angles
			along = 0,

			// "top" view
			// camera pointing straight down, computed by up- and right-vectors and user defined position angles
			top = 1,

			// fly-modus
			// camera driven as usual (W, A, S, D and arrow-keys)
			free = 2
		}


		//different editor modes
		public enum EditorMode : int
		{
			// segment selection mode
			// segment-cursor moved with right mouse-button, confirmed by left mouse-button which also mark the important profile point of this segment
			Select = 0,


			// placement mode
			// point of neighbour segment is marked, new segement-point(unifinished editable) with help lines to neighbours is displayed
			// new placement of segment-point can be done by pressing mouse-buttons and thus positioning the segment as desired
			Placement = 1,


			// profile mode
			// current segment is marked (triangle placed at segment), radius and radius-angle of segment-profile can be set
			Profile = 2,

			//ice editor
			Icemapping = 3,

			/// <summary>
			/// Selected by D5; PlaceCoaster moves and rotates the whole coaster.
			/// </summary>
			MoveCoaster = 4,

			/// <summary>
			/// Selected by D6; generates a new coaster from RandomCoasterData on F7.
			/// </summary>
			GenerateRandom = 5,

			/// <summary>
			/// Selected by D7; edits the smoothing settings and rebuilds the current coaster on F7.
			/// </summary>
			SmoothCoaster = 6,

			/// <summary>
			/// Selected by D8; moves single profile points of the selected segment.
			/// </summary>
			ProfileEdit = 7,

            /// <summary>
            /// Selected by D9; edits the textures, materials and railing textures of the selected
            /// segment.
            /// </summary>
            TextureEdit = 8
		}
	}
}
