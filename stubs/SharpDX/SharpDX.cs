// A stand-in for the SharpDX types the game names (Direct3D 11 device, DXGI format, feature level, exception).
// On DesktopGL there is no Direct3D: the device answers from MonoGame's GL device.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework.Graphics;

namespace SharpDX {
    public class SharpDXException : Exception {
        public SharpDXException() { }
        public SharpDXException(string message) : base(message) { }
    }
}

namespace SharpDX.DXGI {
    // DXGI's numbering.
    public enum Format {
        B5G6R5_UNorm = 85,
    }
}

namespace SharpDX.Direct3D {
    public enum FeatureLevel {
        Level_9_1 = 0x9100,
        Level_9_2 = 0x9200,
        Level_9_3 = 0x9300,
        Level_10_0 = 0xa000,
        Level_10_1 = 0xa100,
    }
}

namespace SharpDX.Direct3D11 {
    [Flags]
    public enum FormatSupport {
        None = 0,
        Texture2D = 0x20,
    }

    public class Device {
        static readonly ConditionalWeakTable<GraphicsDevice, Device> devices = new();
        readonly GraphicsDevice graphics_device;

        Device(GraphicsDevice graphics_device) {
            this.graphics_device = graphics_device;
        }

        internal static Device Of(GraphicsDevice graphics_device) => devices.GetValue(graphics_device, d => new Device(d));

        // Reach is Direct3D's 9_1 set; HiDef gets 10_0 (8192 textures) when the GL context can make textures that
        // large, stepping down to 9_3 (4096) or 9_1 when it reports less. With no GL context on this thread the
        // profile alone answers.
        public Direct3D.FeatureLevel FeatureLevel {
            get {
                if (graphics_device.GraphicsProfile == GraphicsProfile.Reach)
                    return Direct3D.FeatureLevel.Level_9_1;
                int size = Gl.MaxTextureSize();
                if (size == 0 || size >= 8192)
                    return Direct3D.FeatureLevel.Level_10_0;
                return size >= 4096 ? Direct3D.FeatureLevel.Level_9_3 : Direct3D.FeatureLevel.Level_9_1;
            }
        }

        // MonoGame's GL device makes 2D textures of SurfaceFormat.Bgr565 (GL_UNSIGNED_SHORT_5_6_5) on desktop GL.
        public FormatSupport CheckFormatSupport(DXGI.Format format) => format switch {
            DXGI.Format.B5G6R5_UNorm => FormatSupport.Texture2D,
            _ => FormatSupport.None,
        };
    }
}

namespace SharpDX.Windows {
    // The game imports this namespace but uses nothing of it.
    static class NamespaceMarker { }
}

namespace SharpDX.Win32 {
    // The game imports this namespace but uses nothing of it.
    static class NamespaceMarker { }
}
