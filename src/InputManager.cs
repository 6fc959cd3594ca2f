using Microsoft.Xna.Framework.Input;

namespace Sweet_Transit
{
	public static class InputManager
	{
		private class VibrationTask
		{
			private float time;
			private float amount;

			public VibrationTask(float amount, float time)
			{
				this.time = time;
				this.amount = amount;
			}

			/// <summary>
			/// Re-sends the vibration every frame until the remaining time runs out. Returning
			/// false tells the caller to stop the motors.
			/// </summary>
			public bool Update()
			{
				time -= Main.ui.Frame_time;
				GamePad.SetVibration(0, amount, amount, amount, amount);
				return time > 0;
			}
		}

        public static bool Gamepad_override { get; private set; } /*Forcefully disables mouse cursor on mouse movement*/
		private static VibrationTask vibration;

		public static void Update()
		{
			if (vibration != null)
			{
				if (!vibration.Update())
				{
					vibration = null;
					// Motors keep running until zeroed explicitly, so this resets them once the
					// task ends.
					GamePad.SetVibration(0, 0, 0, 0, 0);
				}
			}
		}

		public static void SetGamePadOverride(bool value)
		{
            // The Steam Deck never takes the gamepad override, so its cursor stays available.
            if (SteamManager.Steam_deck)
                value = false;
            Gamepad_override = Main.mouse.gamepad_override = value;
        }

		private static void Vibrate(float amount, float time)
		{
			// Vibrates only when the last input came from a gamepad. A new request replaces any
			// running one instead of queuing.
			if (Main.keys.Last_game_pad)
				vibration = new VibrationTask(amount, time);
		}

		public static void VibrateInvalid()
		{
			Vibrate(0.1f, 0.15f);
		}

		public static void VibrateRemove()
		{
			Vibrate(1, 0.15f);
		}

		public static void VibrateBuild()
		{
			Vibrate(1, 0.15f);
		}
	}
}
