// A stand-in for GraphicsDevice.Handle and GraphicsDevice.Flush() of MonoGame's DirectX flavour, which DesktopGL
// lacks: Handle is the Direct3D 11 device stand-in of this device, Flush is glFlush.
namespace Microsoft.Xna.Framework.Graphics {
    public static class GraphicsDeviceExtensions {
        extension(GraphicsDevice device) {
            public object Handle => SharpDX.Direct3D11.Device.Of(device);

            // GL commands only queue on the thread whose context is current; on any other thread there is nothing to send.
            public void Flush() => SharpDX.Gl.Flush();
        }
    }
}
