using Microsoft.Xna.Framework.Graphics;

namespace STMG.Drawing
{
	/// <summary>
	/// Layers and actions queued in order, drawn by Draw.
	/// </summary>
	public class DrawBuffer<T1, T2> where T1 : struct, IVertexType where T2 : DrawTexture
	{
		private readonly List<object> entries = new List<object>();

		internal void Add(DrawBatchLayer<T1, T2> layer)
		{
			if (layer.Batches_count > 0)
				entries.Add(layer);
		}

		/// <summary>
		/// Runs action between the layers queued before and after it (a blend state change).
		/// </summary>
		public void InsertAction(Action action)
		{
			entries.Add(action);
		}

		public void Draw()
		{
			foreach (var entry in entries)
			{
				if (entry is Action action)
					action();
				else
					((DrawBatchLayer<T1, T2>)entry).Draw();
			}
		}

		public void Clear()
		{
			entries.Clear();
		}
	}
}
