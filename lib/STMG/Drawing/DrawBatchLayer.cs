using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace STMG.Drawing
{
	/// <summary>
	/// A run of quads with one texture, drawn with one call.
	/// </summary>
	public abstract class DrawBatch
	{
		public abstract void Draw();
	}

	/// <summary>
	/// Quads collected for one draw: each change of texture starts a new batch. Draw applies the
	/// layer's effect (or the default one given to DrawBatchSystem.SetUp) and draws the batches in
	/// the order they were added.
	/// </summary>
	public class DrawBatchLayer<T1, T2> where T1 : struct, IVertexType where T2 : DrawTexture
	{
		// Quads per batch; 4 vertices each stays inside 16-bit indices.
		internal const int max_quads = 4096;

		internal sealed class Batch : DrawBatch
		{
			public DrawBatchLayer<T1, T2> layer;
			public T2 texture;
			public T1[] vertices = new T1[64 * 4];
			public int quads;

			public void Add(in T1 lt, in T1 rt, in T1 lb, in T1 rb)
			{
				if (quads * 4 == vertices.Length)
					Array.Resize(ref vertices, vertices.Length * 2);
				int i = quads * 4;
				vertices[i] = lt;
				vertices[i + 1] = rt;
				vertices[i + 2] = lb;
				vertices[i + 3] = rb;
				quads++;
			}

			public override void Draw() => layer.DrawBatch(this);
		}

		public Effect effect;
		public event Action OnDrawEnd;
		public event Action<T2> OnNewBatch;

		private Batch[] batches = new Batch[4];
		private int batches_count;

		internal int metric_sprites;
		internal int metric_draw_calls;

		public int Batches_count => batches_count;

		public void Add(DrawSpriteSettings<T1, T2> settings)
		{
			GetBatch(settings.texture, 1).Add(settings.vert_lt, settings.vert_rt, settings.vert_lb, settings.vert_rb);
		}

		/// <summary>
		/// vertices holds whole quads, four corners each in the order left-top, right-top,
		/// left-bottom, right-bottom.
		/// </summary>
		public void Add(T2 texture, T1[] vertices)
		{
			for (int i = 0; i + 3 < vertices.Length; i += 4)
			{
				GetBatch(texture, 1).Add(vertices[i], vertices[i + 1], vertices[i + 2], vertices[i + 3]);
			}
		}

		private Batch GetBatch(T2 texture, int quads)
		{
			if (batches_count > 0)
			{
				var last = batches[batches_count - 1];
				if (ReferenceEquals(last.texture, texture) && last.quads + quads <= max_quads)
					return last;
			}

			if (batches_count == batches.Length)
				Array.Resize(ref batches, batches.Length * 2);
			var batch = batches[batches_count] ??= new Batch() { layer = this };
			batch.texture = texture;
			batch.quads = 0;
			batches_count++;
			return batch;
		}

		internal Batch GetBatchAt(int index) => batches[index];

		/// <summary>
		/// Adds the quads gathered here, in order, to collection.
		/// </summary>
		internal void TransferTo(DrawSpriteCollection<T1, T2> collection)
		{
			for (int i = 0; i < batches_count; i++)
				collection.Add(batches[i].texture, batches[i].vertices, batches[i].quads);
		}

		internal void ClearEvents()
		{
			OnDrawEnd = null;
			OnNewBatch = null;
		}

		public void Clear()
		{
			for (int i = 0; i < batches_count; i++)
				batches[i].texture = null;
			batches_count = 0;
		}

		public void Draw()
		{
			if (batches_count == 0)
				return;

			var current = effect ?? DrawBatchSystem<T1, T2>.default_effect;
			foreach (var pass in Begin(current))
			{
				EffectPassUtility.Apply(pass);
				for (int i = 0; i < batches_count; i++)
					DrawBatch(batches[i]);
			}
			OnDrawEnd?.Invoke();
		}

		/// <summary>
		/// With a buffer the layer's batches are queued there to be drawn in order with the
		/// other layers and actions it holds; without one they are drawn now.
		/// </summary>
		public void FillBufferOrDraw(DrawBuffer<T1, T2> buffer)
		{
			if (buffer == null)
				Draw();
			else
				buffer.Add(this);
		}

		internal static EffectPassCollection Begin(Effect current)
		{
			current.Parameters["MatrixTransform"]?.SetValue(DrawMatrix.matrix);
			return current.CurrentTechnique.Passes;
		}

		internal void DrawBatch(Batch batch)
		{
			if (batch.quads == 0)
				return;

			if (OnNewBatch != null)
			{
				OnNewBatch(batch.texture);
				// Parameters set by the handler reach the device only through an Apply.
				EffectPassUtility.Reapply();
			}

			var device = DrawBatchSystem<T1, T2>.device;
			batch.texture.SetTextures(device);
			device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, batch.vertices, 0, batch.quads * 4, QuadIndices.Get(batch.quads), 0, batch.quads * 2);
			metric_sprites += batch.quads;
			metric_draw_calls++;
		}
	}

	/// <summary>
	/// The projection of the last DrawBatchSystem.UpdateMatrix, set on each effect a layer draws
	/// with (its MatrixTransform parameter, if it has one).
	/// </summary>
	internal static class DrawMatrix
	{
		public static Matrix matrix = Matrix.Identity;
	}

	/// <summary>
	/// Indices of quads as two triangles each: (0,1,2) and (1,3,2).
	/// </summary>
	internal static class QuadIndices
	{
		private static short[] indices = Array.Empty<short>();

		public static short[] Get(int quads)
		{
			var current = indices;
			if (current.Length >= quads * 6)
				return current;

			int count = Math.Max(quads, DrawBatchLayer<VertexPositionColorTexture, DrawTexture>.max_quads);
			var result = new short[count * 6];
			for (int i = 0; i < count; i++)
			{
				int v = i * 4;
				result[i * 6] = (short)v;
				result[i * 6 + 1] = (short)(v + 1);
				result[i * 6 + 2] = (short)(v + 2);
				result[i * 6 + 3] = (short)(v + 1);
				result[i * 6 + 4] = (short)(v + 3);
				result[i * 6 + 5] = (short)(v + 2);
			}
			indices = result;
			return result;
		}
	}
}
