using System.Runtime.InteropServices;

namespace STMG.Utility {
	public static class SystemHelp {
		// Loads a native library given relative to the game's folder (written with '\' as the
		// files do), so later imports of its name find it. True when it loaded.
		public static bool TryLoadLibrary(string path) {
			path = path.Replace('\\', Path.DirectorySeparatorChar);
			if(!Path.IsPathRooted(path)) path = Path.Combine(AppContext.BaseDirectory, path);
			return File.Exists(path) && NativeLibrary.TryLoad(path, out _);
		}
	}
}
