using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace STMG.UI.Control {
	// Files dropped on the window, handed on in WinForms' drag-and-drop form: DragEnter sees the
	// files first and accepts them by setting an effect; only then DragDrop receives them.
	public partial class WindowControl {
		public event Action<object, DragEventArgs> DragEnter;
		public event Action<object, DragEventArgs> DragDrop;

		partial void InitialiseFileDrop() {
			window.FileDrop += (sender, args) => {
				if(args.Files == null || args.Files.Length == 0) return;
				Point mouse = Mouse.GetState(window).Position;
				Rectangle bounds = window.ClientBounds;
				DragEventArgs e = new DragEventArgs(new DataObject(DataFormats.FileDrop, args.Files), 0,
					bounds.X + mouse.X, bounds.Y + mouse.Y, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link, DragDropEffects.None);
				DragEnter?.Invoke(this, e);
				if(e.Effect != DragDropEffects.None) DragDrop?.Invoke(this, e);
			};
		}
	}
}
