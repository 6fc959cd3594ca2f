// The few SDL2 calls MonoGame's GameWindow does not expose (minimum window size, display DPI).
// SDL2 is already loaded by MonoGame; this opens the same library by name and takes the exports.
using System.Runtime.InteropServices;

namespace STMG.UI.Control {
	internal static unsafe class Sdl {
		static readonly IntPtr library = Load();
		static readonly delegate* unmanaged[Cdecl]<IntPtr, int, int, void> set_window_minimum_size =
			(delegate* unmanaged[Cdecl]<IntPtr, int, int, void>)Export("SDL_SetWindowMinimumSize");
		static readonly delegate* unmanaged[Cdecl]<IntPtr, int> get_window_display_index =
			(delegate* unmanaged[Cdecl]<IntPtr, int>)Export("SDL_GetWindowDisplayIndex");
		static readonly delegate* unmanaged[Cdecl]<int, float*, float*, float*, int> get_display_dpi =
			(delegate* unmanaged[Cdecl]<int, float*, float*, float*, int>)Export("SDL_GetDisplayDPI");

		static IntPtr Load() {
			string[] names = { "libSDL2-2.0.so.0", "SDL2.dll", "libSDL2-2.0.0.dylib", "libSDL2.so" };
			foreach(string name in names) {
				if(NativeLibrary.TryLoad(name, typeof(Sdl).Assembly, null, out IntPtr handle)) return handle;
			}
			return IntPtr.Zero;
		}

		static IntPtr Export(string name) {
			if(library == IntPtr.Zero) return IntPtr.Zero;
			return NativeLibrary.TryGetExport(library, name, out IntPtr address) ? address : IntPtr.Zero;
		}

		public static void SetWindowMinimumSize(IntPtr window, int width, int height) {
			if(set_window_minimum_size == null || window == IntPtr.Zero) return;
			set_window_minimum_size(window, width, height);
		}

		// Horizontal dots per inch of the display holding the window; 0 when SDL cannot tell.
		public static float GetWindowDpi(IntPtr window) {
			if(get_display_dpi == null || get_window_display_index == null || window == IntPtr.Zero) return 0;
			int display = get_window_display_index(window);
			if(display < 0) return 0;
			float diagonal, horizontal, vertical;
			if(get_display_dpi(display, &diagonal, &horizontal, &vertical) != 0) return 0;
			return horizontal;
		}
	}
}
