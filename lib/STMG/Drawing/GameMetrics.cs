using System.Runtime.InteropServices;
using Microsoft.Xna.Framework.Graphics;

namespace STMG.Engine
{
	public static unsafe class GameMetrics
	{
		private const int GL_GPU_MEMORY_INFO_DEDICATED_VIDMEM_NVX = 0x9047;
		private const int GL_GPU_MEMORY_INFO_CURRENT_AVAILABLE_VIDMEM_NVX = 0x9049;

		private static bool looked_up;
		private static delegate* unmanaged<int, int*, void> gl_get_integer;
		private static delegate* unmanaged<int> gl_get_error;

		/// <summary>
		/// Bytes of video memory in use, as the GL driver reports it (dedicated minus available,
		/// GL_NVX_gpu_memory_info); 0 where the driver does not tell. Call it on the drawing
		/// thread, where the device's GL context is current.
		/// </summary>
		public static long GetVram(GraphicsDevice device)
		{
			LookUp();
			if (gl_get_integer == null || gl_get_error == null)
				return 0;

			while (gl_get_error() != 0) { }
			int total = 0, available = 0;
			gl_get_integer(GL_GPU_MEMORY_INFO_DEDICATED_VIDMEM_NVX, &total);
			gl_get_integer(GL_GPU_MEMORY_INFO_CURRENT_AVAILABLE_VIDMEM_NVX, &available);
			// An unknown name leaves GL_INVALID_ENUM behind: the driver lacks the extension.
			if (gl_get_error() != 0)
				return 0;
			return Math.Max(0L, total - available) * 1024L;
		}

		// GL functions come through SDL, which made the context MonoGame draws with.
		private static void LookUp()
		{
			if (looked_up)
				return;
			looked_up = true;

			string[] names = OperatingSystem.IsWindows() ? new[] { "SDL2.dll" }
				: OperatingSystem.IsMacOS() ? new[] { "libSDL2-2.0.0.dylib", "libSDL2.dylib" }
				: new[] { "libSDL2-2.0.so.0", "libSDL2.so" };
			foreach (var name in names)
			{
				if (!NativeLibrary.TryLoad(name, out IntPtr sdl) || !NativeLibrary.TryGetExport(sdl, "SDL_GL_GetProcAddress", out IntPtr address))
					continue;
				var get_proc = (delegate* unmanaged<byte*, IntPtr>)address;
				fixed (byte* get_integer = "glGetIntegerv\0"u8, get_error = "glGetError\0"u8)
				{
					gl_get_integer = (delegate* unmanaged<int, int*, void>)get_proc(get_integer);
					gl_get_error = (delegate* unmanaged<int>)get_proc(get_error);
				}
				return;
			}
		}
	}
}
