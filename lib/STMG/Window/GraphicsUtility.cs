using System.Runtime.InteropServices;

namespace STMG.Utility {
	public static class GraphicsUtility {
		[DllImport("libc", EntryPoint = "setenv")]
		static extern int SetEnv(string name, string value, int overwrite);

		// Asks for the discrete GPU on machines with two. Windows: loading the NVIDIA API library
		// makes its driver pick the NVIDIA GPU. Linux: Mesa's DRI_PRIME=1 picks the second GPU; it
		// has to be in the native environment before the GL context is made, and is left alone when
		// the user set it or there is only one GPU.
		public static void TryForceHighPerformanceGpu() {
			try {
				if(OperatingSystem.IsWindows()) {
					NativeLibrary.TryLoad(Environment.Is64BitProcess ? "nvapi64.dll" : "nvapi.dll", out _);
				} else if(OperatingSystem.IsLinux()) {
					if(Environment.GetEnvironmentVariable("DRI_PRIME") != null) return;
					if(!Directory.Exists("/sys/class/drm")) return;
					int gpus = Directory.GetDirectories("/sys/class/drm", "card*").Count(card => !Path.GetFileName(card).Contains('-'));
					if(gpus < 2) return;
					SetEnv("DRI_PRIME", "1", 0);
				}
			} catch(Exception) {
				// No native environment to change: the default GPU is used.
			}
		}
	}
}
