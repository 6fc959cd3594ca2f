using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace STMG.Drawing
{
	/// <summary>
	/// A fixed set of layers drawn in order, with the projection they share.
	/// </summary>
	public class DrawBatchSystem<T1, T2> where T1 : struct, IVertexType where T2 : DrawTexture
	{
		// The effect of layers with none, and the device they draw on.
		internal static Effect default_effect;
		internal static GraphicsDevice device;

		public DrawBatchLayer<T1, T2>[] Layers { get; private set; }

		public int metric_sprites;
		public int metric_draw_calls;

		public event Action<Matrix> OnUpdateMatrix;

		public DrawBatchSystem(int layers_count)
		{
			Layers = new DrawBatchLayer<T1, T2>[layers_count];
			for (int i = 0; i < Layers.Length; i++)
				Layers[i] = new DrawBatchLayer<T1, T2>();
		}

		public static void SetUp(Effect effect, GraphicsDevice graphics_device)
		{
			default_effect = effect;
			device = graphics_device;
			TextureData.default_device ??= graphics_device;
		}

		/// <summary>
		/// Projects pixel coordinates of a width x height target (origin top-left, y down).
		/// </summary>
		public void UpdateMatrix(int width, int height)
		{
			var matrix = Matrix.CreateOrthographicOffCenter(0, width, height, 0, 0, -1);
			DrawMatrix.matrix = matrix;
			OnUpdateMatrix?.Invoke(matrix);
		}

		public void SetDefaultShader(Effect effect)
		{
			SetDefaultShader(0, Layers.Length - 1, effect);
		}

		/// <summary>
		/// Gives layers from to to (both included) the effect.
		/// </summary>
		public void SetDefaultShader(int from, int to, Effect effect)
		{
			for (int i = from; i <= to; i++)
				Layers[i].effect = effect;
		}

		public void ClearEvents()
		{
			for (int i = 0; i < Layers.Length; i++)
				Layers[i].ClearEvents();
		}

		/// <summary>
		/// Sets the device states the layers draw with; null picks alpha blending, no depth, no
		/// culling.
		/// </summary>
		public void SetUpDraw(BlendState blend, DepthStencilState depth, SamplerState sampler, RasterizerState rasterizer = null)
		{
			device.BlendState = blend ?? BlendState.AlphaBlend;
			device.DepthStencilState = depth ?? DepthStencilState.None;
			device.RasterizerState = rasterizer ?? RasterizerState.CullNone;
			device.SamplerStates[0] = sampler ?? SamplerState.LinearClamp;
			device.SamplerStates[1] = sampler ?? SamplerState.LinearClamp;
			EffectPassUtility.Reset();
		}

		public void Draw()
		{
			for (int i = 0; i < Layers.Length; i++)
				Layers[i].Draw();
		}

		public void Draw(int layer)
		{
			Layers[layer].Draw();
		}

		public void Clear()
		{
			for (int i = 0; i < Layers.Length; i++)
				Layers[i].Clear();
		}

		public void PrepareMetrics()
		{
			for (int i = 0; i < Layers.Length; i++)
			{
				Layers[i].metric_sprites = 0;
				Layers[i].metric_draw_calls = 0;
			}
		}

		/// <summary>
		/// Sums what the layers drew since PrepareMetrics.
		/// </summary>
		public void CalculateMetrics()
		{
			metric_sprites = 0;
			metric_draw_calls = 0;
			for (int i = 0; i < Layers.Length; i++)
			{
				metric_sprites += Layers[i].metric_sprites;
				metric_draw_calls += Layers[i].metric_draw_calls;
			}
		}
	}
}
