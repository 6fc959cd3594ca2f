// A replacement of WinForms' drag-and-drop types (DragEventArgs, IDataObject, DataObject, DataFormats,
// DragDropEffects) that the game window's file drop fills in.
namespace System.Windows.Forms {
    /// <summary>
    /// Unlike WinForms, this enum has no Scroll or All value.
    /// </summary>
    [Flags]
    public enum DragDropEffects {
        None = 0,
        Copy = 1,
        Move = 2,
        Link = 4,
    }

    public static class DataFormats {
        // Data under this name is a string[] of full paths.
        public static readonly string FileDrop = "FileDrop";
    }

    public interface IDataObject {
        object GetData(string format);
        bool GetDataPresent(string format);
        void SetData(string format, object data);
    }

    public class DataObject : IDataObject {
        readonly Dictionary<string, object> data = new();

        public DataObject() { }
        public DataObject(string format, object data) {
            SetData(format, data);
        }

        public object GetData(string format) => data.TryGetValue(format, out var value) ? value : null;
        public bool GetDataPresent(string format) => data.ContainsKey(format);
        public void SetData(string format, object data) => this.data[format] = data;
    }

    public class DragEventArgs : EventArgs {
        public IDataObject Data { get; }
        public int KeyState { get; }
        public int X { get; }
        public int Y { get; }
        public DragDropEffects AllowedEffect { get; }
        public DragDropEffects Effect { get; set; }

        public DragEventArgs(IDataObject data, int keyState, int x, int y, DragDropEffects allowedEffect, DragDropEffects effect) {
            Data = data;
            KeyState = keyState;
            X = x;
            Y = y;
            AllowedEffect = allowedEffect;
            Effect = effect;
        }
    }
}
