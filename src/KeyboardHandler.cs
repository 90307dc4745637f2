/*
 * Wraps a DirectInput keyboard in static state shared by all members. CreateKeyboardDevice builds
 * and acquires the device, and CheckKeyboard polls a snapshot into state and turns it into
 * per-action flags. Those flags use the keys array as an action-to-key map, which DefaultKeySetup
 * fills and ChangeKeyToPressed rebinds. CreateKeyboardDevice must run before CheckKeyboard or
 * CheckInputState, because both dereference keyboard without a null check. The IsAnyKeyPressed
 * overloads only read the last snapshot and never poll.
 */
using System;
using System.Windows.Forms;

using Microsoft.DirectX;
using Microsoft.DirectX.DirectInput;

namespace RollinCoaster {
	////////////////////////////////////////////////////
	/// Keyboard class - abstraction layer on directinput functions.
	/// Keyboard object needs to be corectly initialized 
	/// by CreateKeyboardDevice function call.
	////////////////////////////////////////////////////
	
	public static class KeyboardHandler {
		
		//current keyboard state
		public static KeyboardState state = null;
		/// <summary>
		/// Null until CreateKeyboardDevice runs and again after Dispose; a null here makes
		/// CheckInputState throw NullReferenceException, which its DirectXException handler does
		/// not catch.
		/// </summary>
		public static Device keyboard = null;
		/// <summary>
		/// Indexed by (int)Keys, so Acc is slot 0 and GearDown is slot 8; stays null until
		/// DefaultKeySetup runs.
		/// </summary>
		public static Microsoft.DirectX.DirectInput.Key[] keys = null;
		
		////////////////////////////////////////////////////
		/// keyboard state
		////////////////////////////////////////////////////
		
		public static bool keyReturnToStart  = false;
		public static bool keyBreak   		 = false;
		public static bool keyGearUp  		 = false;
		public static bool keyGearDown  	 = false;
		public static bool keyAccForward	 = false;
		public static bool keyAccBack  		 = false;
		public static bool keyRotateLeft  	 = false;
		public static bool keyRotateRight  	 = false;
		public static bool keyJump  		 = false;
		public static bool keySpeedup  		 = false;
		public static bool keyMagBoost 		 = false;
		public static bool keyEditorMode  	 = false;
		public static bool keyReturn  	 = false;

		public static bool keyReturnToStartWasPressed = false;
		public static bool keyBreakWasPressed   = false;
		public static bool keyGearUpWasPressed  = false;
		public static bool keyGearDownWasPressed  = false;
		public static bool keyAccForwardWasPressed = false;
		public static bool keyAccBackWasPressed  = false;
		public static bool keyRotateLeftWasPressed  = false;
		public static bool keyRotateRightWasPressed  = false;
		public static bool keyJumpWasPressed  = false;
		public static bool keySpeedupWasPressed  = false;
		public static bool keyMagBoostWasPressed  = false;
		public static bool keyEditorModeWasPressed  = false;
		public static bool keyReturnWasPressed  = false;
		////////////////////////////////////////////////////
		/// key mapping
		////////////////////////////////////////////////////
		public enum Keys {
			/// <summary>
			/// The declaration order fixes each action's slot in keys, so reordering members moves
			/// existing bindings to other actions.
			/// </summary>
			Acc,
			Break	,
			Right,		
			Left,		
			Jump,		
			Speed,		
			Time ,		
			GearUp,		
			GearDown,	
		};

		//fill in keymap with default values
		public static void DefaultKeySetup() {
			// Ten slots for nine actions, so the last slot is never set here; a new array also
			// discards any bindings made by ChangeKeyToPressed.
			keys = new Microsoft.DirectX.DirectInput.Key[ 10 ];
			keys[(int)Keys.Acc] = Microsoft.DirectX.DirectInput.Key.UpArrow; 
			keys[(int)Keys.Break] = Microsoft.DirectX.DirectInput.Key.Space;
			keys[(int)Keys.Jump] = Microsoft.DirectX.DirectInput.Key.Z;
			keys[(int)Keys.Left] = Microsoft.DirectX.DirectInput.Key.LeftArrow;
			keys[(int)Keys.Right] = Microsoft.DirectX.DirectInput.Key.RightArrow;
			keys[(int)Keys.Speed] = Microsoft.DirectX.DirectInput.Key.X;
			keys[(int)Keys.Time] = Microsoft.DirectX.DirectInput.Key.C;
			keys[(int)Keys.GearDown] = Microsoft.DirectX.DirectInput.Key.A;
			keys[(int)Keys.GearUp] = Microsoft.DirectX.DirectInput.Key.S;
		}

		//map the first pressed key to the given action
		public static bool ChangeKeyToPressed(Keys keyToChange ) {
			// Without a snapshot nothing can be detected, so the mapping is left unchanged.
			if(state==null)
				return false;
			Microsoft.DirectX.DirectInput.Key currentKey = Microsoft.DirectX.DirectInput.Key.A;
			bool found = false;
			// Scans codes upward and keeps the lowest-numbered pressed key, so with two keys held
			// the one with the smaller DirectInput code wins; keys must already be non-null or the
			// assignment below throws.
			for(int i = 0; i < 256; i++) {
				currentKey = (Microsoft.DirectX.DirectInput.Key)i;
				if(state[currentKey] ) {
					found = true;
					break;
				}
			}
			if(found) {
				keys[(int)keyToChange] = currentKey;
				return true;
			} else 
				return false;

		}

		////////////////////////////////////////////////////
		/// functions
		////////////////////////////////////////////////////

		//convert keyboard state to keyboard variables
		public static void CheckKeyboard() {

			//check for keymap
			if(keys==null)
				DefaultKeySetup();
			

			// Polls before the flags are reset, so the flags always describe this call's snapshot;
			// if polling fails, state is null and the reset flags all stay false.
			CheckInputState();

			//reset keystrokes
			keyReturnToStart = false;
			// keyReturn is not in this reset list and is not written anywhere in this class.
			keyBreak = false;
			keyGearUp = false;
			keyGearDown = false;
			keyAccForward = false;
			keyAccBack = false;
			keyRotateLeft = false;
			keyRotateRight = false;
			keyJump = false;
			keySpeedup = false;
			keyMagBoost = false;
			keyEditorMode   = false;

			if(state!=null) {

				// The non-short-circuit & reads both keys and needs both held; this combo and
				// Shift+Return below are fixed and cannot be remapped through keys.
				if( state[ Microsoft.DirectX.DirectInput.Key.E ] & state[ Microsoft.DirectX.DirectInput.Key.RightShift ]  )
					keyEditorMode = true;
				else
					keyEditorMode = false;


				if( state[ Microsoft.DirectX.DirectInput.Key.Return ] & state[ Microsoft.DirectX.DirectInput.Key.LeftShift ]  )
					keyReturnToStart = true;
				else
					keyReturnToStart = false;

				

				// Each mapped action reads the snapshot through keys, so a binding made by
				// ChangeKeyToPressed takes effect on the next call.
				if( state[ keys[(int)Keys.Break] ] )
					keyBreak = true;
				else
					keyBreak = false;

				if( state[ keys[(int)Keys.GearUp] ] )
					keyGearUp = true;
				else
					keyGearUp = false;

				if( state[ keys[(int)Keys.GearDown] ] )
					keyGearDown = true;
				else
					keyGearDown = false;

				if( state[ keys[(int)Keys.Acc] ] )
					keyAccForward = true;
				else
					keyAccForward = false;

				// Reverse is hard-wired to DownArrow and has no slot in keys.
				if( state[ Microsoft.DirectX.DirectInput.Key.DownArrow ] )
					keyAccBack = true;
				else
					keyAccBack = false;

				if( state[ keys[(int)Keys.Left ]] ) 
					keyRotateLeft = true;
				else
					keyRotateLeft  = false;

				if( state[ keys[(int)Keys.Right ]] ) 
					keyRotateRight = true;
				else
					keyRotateRight  = false;

				if( state[ keys[(int)Keys.Jump ]] ) 
					keyJump = true;
				else
					keyJump  = false;

				if( state[ keys[(int)Keys.Speed ]] ) 
					keySpeedup = true;
				else
					keySpeedup  = false;

				// Reads C directly rather than keys[(int)Keys.Time], so rebinding Time does not
				// change this flag.
				if( state[ Microsoft.DirectX.DirectInput.Key.C ] ) 
					keyMagBoost = true;
				else
					keyMagBoost  = false;

			}
		}


		//initialize keyboard device
		public static void CreateKeyboardDevice(Control parent) {
			// Nonexclusive foreground access lets other programs read the keyboard too, and the
			// device only delivers data while the parent window has focus.
			CooperativeLevelFlags coop = CooperativeLevelFlags.NonExclusive;
			coop |= CooperativeLevelFlags.Foreground;

			// Releases any earlier device first, so calling this repeatedly replaces the device
			// rather than leaving the old one acquired.
			Dispose();
			
			keyboard = new Device(SystemGuid.Keyboard);
			keyboard.SetCooperativeLevel(parent, coop);
			// A failed first acquire is ignored because CheckInputState tries to acquire again on
			// every poll.
			try	{
				keyboard.Acquire();
			}
			catch(OtherApplicationHasPriorityException) { 
			}
			
		}


		public static void CheckInputState() {
			try
			{
				// Throws DirectXException when the device is not acquired, for example after the
				// window loses focus.
				state = keyboard.GetCurrentKeyboardState();
			}
			catch(DirectXException)
			{
				//the device isn't curretly acquired so try
				//to aquire it
				try
				{
					keyboard.Acquire();
				}
				catch (OtherApplicationHasPriorityException)
				{
					//explorer either has the device locked
					//or the app was put into the background
					//and someone is playing exclusively

					state = null;
					//give other stuff a chance to get done
					return;
				}
				// Even after a successful reacquire, this poll reports no keys; the next call
				// reads real data.
				state = null;
			}
		}
		

		public static void Dispose() {
			if (null != keyboard) {
				// Unacquire comes before Dispose, and the field is cleared so a later Dispose call
				// is harmless.
				keyboard.Unacquire();
				keyboard.Dispose();
				keyboard = null;
			}
		}






		#region detection functions
			
		//detection of any keypress in game
		public static bool IsAnyKeyPressed() {
			bool retValue = false;
			if(state!=null) {
				// Checks codes 0 to 254, one fewer than ChangeKeyToPressed, so code 255 never
				// counts here.
				for(int i = 0; i < 255; i++) {
					if( state[ (Microsoft.DirectX.DirectInput.Key)i ] ) {
						retValue = true;
						break;
					}
				}
			}
			return retValue;
		}

		//detection of any keypress in game
		public static bool IsAnyKeyPressed(out string keyString) {
			bool retValue = false;
			keyString = "";
			if(state!=null) {
				// Shift is read once and decides the case of every key name produced by the
				// default branch below.
				bool upper =state[Microsoft.DirectX.DirectInput.Key.LeftShift] | state[Microsoft.DirectX.DirectInput.Key.RightShift];

				// Without Shift the loop stops at the first pressed key; with Shift it keeps
				// going, so keyString ends as the text of the highest-coded non-Shift key. For
				// example Shift+A gives "A", A alone gives "a", and Shift alone returns true with
				// an empty string.
				for(int i = 0; i < 255; i++) {
					if( state[ (Microsoft.DirectX.DirectInput.Key)i ] ) {
						retValue = true;
						Microsoft.DirectX.DirectInput.Key now = (Microsoft.DirectX.DirectInput.Key)i;

						switch(now) {
							case Microsoft.DirectX.DirectInput.Key.D0:
								keyString = "0";
							break;
							case Microsoft.DirectX.DirectInput.Key.D1:
								keyString = "1";
							break;
							case Microsoft.DirectX.DirectInput.Key.D2:
								keyString = "2";
							break;
							case Microsoft.DirectX.DirectInput.Key.D3:
								keyString = "3";
							break;
							case Microsoft.DirectX.DirectInput.Key.D4:
								keyString = "4";
							break;
							case Microsoft.DirectX.DirectInput.Key.D5:
								keyString = "5";
							break;
							case Microsoft.DirectX.DirectInput.Key.D6:
								keyString = "6";
							break;
							case Microsoft.DirectX.DirectInput.Key.D7:
								keyString = "7";
							break;
							case Microsoft.DirectX.DirectInput.Key.D8:
								keyString = "8";
							break;
							case Microsoft.DirectX.DirectInput.Key.D9:
								keyString = "9";
							break;
							case Microsoft.DirectX.DirectInput.Key.LeftShift:
								break;
							case Microsoft.DirectX.DirectInput.Key.RightShift:
								break;
							case Microsoft.DirectX.DirectInput.Key.Space:
								keyString = " ";
							break;
							default:
							// Falls back to the enum name, so keys like Return yield "return" or
							// "Return" rather than a character.
							keyString = now.ToString();
							if(!upper)
								keyString = keyString.ToLower();
							break;
						}
						if(!(state[Microsoft.DirectX.DirectInput.Key.LeftShift] | state[Microsoft.DirectX.DirectInput.Key.RightShift]))
							break;
					}
				}
			}
			return retValue;
		}
		
		#endregion detection functions
	}

	
}
