// The few SDL2 calls the WinForms replacements use; SDL2 is the library MonoGame DesktopGL already runs on.
using System.Runtime.InteropServices;

namespace System.Windows.Forms {
    static class Sdl {
        const string LIB = "libSDL2-2.0.so.0";
        const uint INIT_VIDEO = 0x20;

        public struct Rect {
            public int x, y, w, h;
        }

        [DllImport(LIB)] static extern uint SDL_WasInit(uint flags);
        [DllImport(LIB)] public static extern int SDL_SetClipboardText([MarshalAs(UnmanagedType.LPUTF8Str)] string text);
        [DllImport(LIB)] public static extern IntPtr SDL_GetClipboardText();
        [DllImport(LIB)] public static extern int SDL_HasClipboardText();
        [DllImport(LIB)] public static extern void SDL_free(IntPtr memory);
        [DllImport(LIB)] static extern IntPtr SDL_GL_GetCurrentWindow();
        [DllImport(LIB)] static extern IntPtr SDL_GetKeyboardFocus();
        [DllImport(LIB)] static extern IntPtr SDL_GetMouseFocus();
        [DllImport(LIB)] public static extern void SDL_GetWindowPosition(IntPtr window, out int x, out int y);
        [DllImport(LIB)] public static extern void SDL_WarpMouseInWindow(IntPtr window, int x, int y);
        [DllImport(LIB)] public static extern uint SDL_GetGlobalMouseState(out int x, out int y);
        [DllImport(LIB)] public static extern int SDL_SetWindowMouseRect(IntPtr window, ref Rect rect);
        [DllImport(LIB, EntryPoint = "SDL_SetWindowMouseRect")] public static extern int SDL_ClearWindowMouseRect(IntPtr window, IntPtr rect);

        // True once SDL's video part runs (the game window exists); the library missing counts as not running.
        public static bool Video {
            get {
                try {
                    return (SDL_WasInit(INIT_VIDEO) & INIT_VIDEO) != 0;
                } catch (DllNotFoundException) {
                    return false;
                } catch (EntryPointNotFoundException) {
                    return false;
                }
            }
        }

        // The game's window: the one its GL context draws to, else the focused one.
        public static IntPtr Window {
            get {
                if (!Video)
                    return IntPtr.Zero;
                IntPtr window = SDL_GL_GetCurrentWindow();
                if (window == IntPtr.Zero)
                    window = SDL_GetKeyboardFocus();
                if (window == IntPtr.Zero)
                    window = SDL_GetMouseFocus();
                return window;
            }
        }
    }
}
