/*
 * Draws an arching, dashed arrow path between two world points. It draws a fixed row of
 * half-transparent black dashes, then a smaller number of coloured arrows that slide along the
 * same arc over time. Draw places each dash on the arc and hands it to DrawArrow. DrawArrow builds
 * one arrow from two solid quads and six edge quads whose outer vertices are transparent, so the
 * edges blur out. Every quad is projected with Camera.WorldToScreen and added to the given layer
 * with the Panel_empty sprite texture.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.Threading;
using Sweet_Transit.World;
using STMG;
using STMG.Drawing;
using STVisual;
using STVisual.Utility;
using System;

namespace Sweet_Transit.CustomGraphics
{
	public static class AnimatedArrow
	{
		/// <summary>
		/// Base size of the soft border around each arrow; DrawArrow scales it by camera zoom.
		/// </summary>
		static readonly float fade = 0.1f;
		static readonly float arrow = 0.4f;

		private static SpriteDirectional Sprite =>
			Sweet_Transit.UIPresets.GraphicsCollection.Panel_empty;

		public static void Draw(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector3 start, Vector3 end, Color color, float thickness, float speed, bool jitter)
		{
			Vector3 forward = end - start;
			forward.Normalize();
			Vector3 x_vector = forward;
			Vector3 y_vector = Vector3.Cross(forward, Vector3.Up);

			// Both ends are pulled in by half a unit, so the arrows stop short of the points they
			// connect.
			start += x_vector * 0.5f;
			end -= x_vector * 0.5f;

			float length = (end - start).Length();
			float height = 2f;

			// One moving arrow per 4 units of path, with at least one; e.g. an 18-unit path gives
			// 4 arrows and 16 shadow dashes.
			int pieces = (int)(length / 4f);

			if (pieces < 1) pieces = 1;

			for (int i = 0; i < pieces * 4; i++)
			{
				float factor = (float)i / (pieces * 4);

				Vector3 tail = start + x_vector * factor * length;
				Vector3 head = tail + x_vector * 0.8f;

				// Y is replaced, not offset, by a half-sine arc that peaks at height 2 mid-path.
				// The head samples the arc about one unit further on, so each dash tilts with the
				// curve.
				tail.Y = MathF.Sin(factor * MathF.PI) * height;
				head.Y = MathF.Sin((factor + 1f / length) * MathF.PI) * height;

				DrawArrow(camera, layer, tail, head, thickness, x_vector, y_vector, Color.Black * 0.5f);
			}

			for (int i = 0; i < pieces; i++)
			{
				float time = Main.World.Real_time_total;
				// With jitter, time snaps to steps of 0.5, so the arrows jump instead of gliding.
				if (jitter) time = (int)(time * 2) / 2f;

				float factor = i + time * speed + 0.5f;
				// Wraps the position into [0, 1) along the path; e.g. pieces 3, i 1 and time ×
				// speed 2.2 give 3.7 % 3 / 3 ≈ 0.233.
				factor = factor % pieces / pieces;

				float thick = 1f;
				// Arrows fade in over the first 5 units and out over the last 5.5. E.g. on a
				// 12-unit path, factor 0.25 sits 3 units in and gets thick 0.6, which scales the
				// colour.
				if (length * factor < 5f)
				{
					thick = (length * factor) / 5f;
				}
				else if (length * factor > length - 5.5f)
				{
					thick = (length - length * factor - 0.5f) / 5f;
				}

				Vector3 tail = (end - start) * factor + start;
				Vector3 head = tail + x_vector;

				tail.Y = MathF.Sin(factor * MathF.PI) * height;
				head.Y = MathF.Sin((factor + 1f / length) * MathF.PI) * height;

				DrawArrow(camera, layer, tail, head, thickness, x_vector, y_vector, color * thick);
			}
		}

		public static void DrawArrow(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector3 start, Vector3 end, float thickness, Vector3 vector, Vector3 cross, Color color)
		{
			// The edge fade shrinks as zoom grows. The head length keeps its world size, because
			// vector is divided by zoom just below.
			float _fade = fade / camera.Zoom * 0.2f;
			float _arrow = arrow * thickness * camera.Zoom;
			vector /= camera.Zoom;

			// Halved so that cross × thickness is the half-width on each side of the centre line.
			thickness /= 2f;

			// Two solid quads form the arrow: a tip at end, barbs at end − vector × _arrow, a
			// forward-pointing notch at start + vector × _arrow, and tail corners at start ± cross
			// × thickness. This quad covers the +cross half and the next one the −cross half.
			Draw(camera, layer, end,
				end - vector * _arrow + cross * thickness,
				start + vector * _arrow,
				start + cross * thickness, color);

			Draw(camera, layer, end - vector * _arrow - cross * thickness,
				end,
				start - cross * thickness,
				start + vector * _arrow, color);

			// Each fade quad runs from one outer edge (notch, tip or long side) to a copy pushed
			// outward, blending to transparent.
			DrawFade(camera, layer, start - cross * thickness, start + vector * _arrow, start - cross * (thickness + _fade) - vector * fade, start + vector * (_arrow - fade), color);
			DrawFade(camera, layer, start + vector * _arrow, start + cross * thickness, start + vector * (_arrow - fade), start + cross * (thickness + _fade) - vector * fade, color);

			DrawFade(camera, layer, end, end - vector * _arrow + cross * thickness, end + vector * fade, end - vector * (_arrow - fade) + cross * (thickness + _fade), color);
			DrawFade(camera, layer, end - vector * _arrow - cross * thickness, end, end - vector * (_arrow - fade) - cross * (thickness + _fade), end + vector * fade, color);

			DrawFade(camera, layer, start + cross * thickness, end - vector * _arrow + cross * thickness, start + cross * (thickness + _fade) - vector * fade, end - vector * _arrow + cross * (thickness + _fade) + vector * fade, color);
			DrawFade(camera, layer, start - cross * thickness, end - vector * _arrow - cross * thickness, start - cross * (thickness + _fade) - vector * fade, end - vector * _arrow - cross * (thickness + _fade) + vector * fade, color);
		}

		/// <summary>
		/// Vertices a, b, c, d map to UV corners (X,Y), (Z,Y), (X,W), (Z,W), so a–b and c–d are
		/// opposite edges.
		/// </summary>
		private static void Draw(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
		{
			var verts = new VertexPositionColorTexture[4];
			var uv = Sprite.GetUV(4, 0);

			verts[0] = SpriteDirectional.GetVert(camera.WorldToScreen(a), color, uv.X, uv.Y);
			verts[1] = SpriteDirectional.GetVert(camera.WorldToScreen(b), color, uv.Z, uv.Y);
			verts[2] = SpriteDirectional.GetVert(camera.WorldToScreen(c), color, uv.X, uv.W);
			verts[3] = SpriteDirectional.GetVert(camera.WorldToScreen(d), color, uv.Z, uv.W);

			layer.Add(Sprite.Texture, verts);
		}

		private static void DrawFade(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
		{
			var verts = new VertexPositionColorTexture[4];
			var uv = Sprite.GetUV(4, 0);

			verts[0] = SpriteDirectional.GetVert(camera.WorldToScreen(a), color, uv.X, uv.Y);
			verts[1] = SpriteDirectional.GetVert(camera.WorldToScreen(b), color, uv.Z, uv.Y);
			// Only c and d are transparent, so the colour fades from the a–b edge out to the c–d
			// edge.
			verts[2] = SpriteDirectional.GetVert(camera.WorldToScreen(c), Color.Transparent, uv.X, uv.W);
			verts[3] = SpriteDirectional.GetVert(camera.WorldToScreen(d), Color.Transparent, uv.Z, uv.W);

			layer.Add(Sprite.Texture, verts);
		}
	}
}
