// The two GL calls the SharpDX stand-in makes, reached through SDL2 as MonoGame DesktopGL does.
using System.Runtime.InteropServices;

namespace SharpDX {
    static unsafe class Gl {
        const string LIB = "libSDL2-2.0.so.0";
        const int GL_MAX_TEXTURE_SIZE = 0x0D33;

        [DllImport(LIB)] static extern IntPtr SDL_GL_GetCurrentContext();
        [DllImport(LIB)] static extern IntPtr SDL_GL_GetProcAddress([MarshalAs(UnmanagedType.LPUTF8Str)] string proc);

        // The named GL function when this thread has a current context, else zero.
        static IntPtr Function(string name) {
            try {
                return SDL_GL_GetCurrentContext() == IntPtr.Zero ? IntPtr.Zero : SDL_GL_GetProcAddress(name);
            } catch (DllNotFoundException) {
                return IntPtr.Zero;
            }
        }

        // Zero when unknown.
        public static int MaxTextureSize() {
            IntPtr function = Function("glGetIntegerv");
            if (function == IntPtr.Zero)
                return 0;
            int value = 0;
            ((delegate* unmanaged<int, int*, void>)function)(GL_MAX_TEXTURE_SIZE, &value);
            return value;
        }

        public static void Flush() {
            IntPtr function = Function("glFlush");
            if (function != IntPtr.Zero)
                ((delegate* unmanaged<void>)function)();
        }
    }
}
