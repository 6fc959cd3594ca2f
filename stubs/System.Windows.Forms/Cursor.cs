// A replacement of WinForms' Cursor.Position and Cursor.Clip through SDL2: screen coordinates, as in WinForms,
// turned into the game window's own. Without a window the values are only kept.
using System.Drawing;

namespace System.Windows.Forms {
    public sealed class Cursor {
        static Point position;
        static Rectangle clip;

        Cursor() { }

        public static Point Position {
            get {
                if (Sdl.Video) {
                    Sdl.SDL_GetGlobalMouseState(out int x, out int y);
                    return new Point(x, y);
                }
                return position;
            }
            set {
                position = value;
                IntPtr window = Sdl.Window;
                if (window == IntPtr.Zero)
                    return;
                Sdl.SDL_GetWindowPosition(window, out int x, out int y);
                Sdl.SDL_WarpMouseInWindow(window, value.X - x, value.Y - y);
            }
        }

        // An empty rectangle frees the cursor; any other keeps it inside that part of the window.
        public static Rectangle Clip {
            get => clip;
            set {
                clip = value;
                IntPtr window = Sdl.Window;
                if (window == IntPtr.Zero)
                    return;
                try {
                    if (value.Width <= 0 || value.Height <= 0) {
                        Sdl.SDL_ClearWindowMouseRect(window, IntPtr.Zero);
                        return;
                    }
                    Sdl.SDL_GetWindowPosition(window, out int x, out int y);
                    var rect = new Sdl.Rect { x = value.X - x, y = value.Y - y, w = value.Width, h = value.Height };
                    Sdl.SDL_SetWindowMouseRect(window, ref rect);
                } catch (EntryPointNotFoundException) {
                    // SDL older than 2.0.18 cannot confine the cursor.
                }
            }
        }
    }
}
