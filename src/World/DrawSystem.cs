/*
 * Draws the game world once per frame and composes it into a caller-supplied render target.
 * PrepareDraw splits the visible tile area into horizontal strips and queues one sprite-collecting
 * task per strip, each with its own per-layer collection. It then merges each layer across strips
 * into final_layer and transfers the result into the shared batch system. Draw consumes the layers
 * in a fixed order: water, ground, transitions, then objects into the entity target, then optional
 * shadows and clouds, and finally the output. Each layer waits on a reference that Clear locks and
 * the matching merge task releases, so PrepareDraw must run before Draw and DrawUI. After drawing,
 * sound samples and color-state counts are combined from the per-strip collections, the sound part
 * on a background task when more than one thread is in use.
 */
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.GameData;
using Sweet_Transit.Helper;
using Sweet_Transit.Threading;
using STMG.Drawing;
using STVisual.Utility;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.World.Build;

namespace Sweet_Transit.World
{
	/// <summary>
	/// batch_system, camera and output are set by PrepareDraw and used by every later draw call, so
	/// none of the drawing methods work before the first PrepareDraw.
	/// </summary>
	public class DrawSystem
	{
		/// <summary>
		/// Extra tiles added to the computed screen width in GetScreenTileSize, so tiles at the
		/// side edges are still enumerated.
		/// </summary>
		public const int border_x = 2;
		public const int border_y = 3;
		/// <summary>
		/// One sprite collection per strip task, indexed like the strips; strip 0 also collects the
		/// selection.
		/// </summary>
		DrawSpriteCollectionLayers[] thread_layers;
		/// <summary>
		/// Receives the merge of all thread_layers, layer by layer, before transfer into
		/// batch_system.
		/// </summary>
		DrawSpriteCollectionLayers final_layer;

		/// <summary>
		/// One reference per DrawLayers value. Clear sets each lock to 1 and the merge task
		/// decrements it after its transfer, so Draw(int) spins until that layer is ready.
		/// </summary>
		DrawBatchAddReference[] merge_thread_references;
		/// <summary>
		/// Same lock protocol as merge_thread_references, but for mask_batch layer 0 (ground
		/// transitions) and layer 1 (top transitions).
		/// </summary>
		DrawBatchAddReference merge_thread_transitions_reference;
		DrawBatchAddReference merge_thread_transitions_top_reference;

		/// <summary>
		/// Used for full-screen composition quads; its effect is set before each use.
		/// </summary>
		DrawBatchLayer<VertexPositionColorTexture, DrawTexture> local_batch;
		DrawBatchSystem<VertexPositionColor2Texture, DrawMultiTexture> mask_batch;
		/// <summary>
		/// Draw(int) fills this buffer from batch layers; it is flushed in groups so several layers
		/// go out in one pass.
		/// </summary>
		DrawBuffer<VertexPositionColorTexture, DrawTexture> draw_buffer;

		/// <summary>
		/// Main scene target; layer_shadow exists only while NeedDrawEffects is true, and
		/// layer_water holds the water info texture read by the water shader.
		/// </summary>
		DrawTexture layer_entities;
		DrawTexture layer_shadow;
		DrawTexture layer_water;

		/// <summary>
		/// Null until PrepareRenderTargets has created the targets once.
		/// </summary>
		public DrawTexture Render_target => layer_entities;

		public DrawSystem()
		{
			// Number of draw layers; the code addresses layers 0 to 24 by index.
			int layer_count = Enum.GetNames(typeof(DrawLayers)).Length;

			merge_thread_references = new DrawBatchAddReference[layer_count];
			for (int i = 0; i < merge_thread_references.Length; i++)
			{
				merge_thread_references[i] = new DrawBatchAddReference();
			}

			merge_thread_transitions_reference = new DrawBatchAddReference();
			merge_thread_transitions_top_reference = new DrawBatchAddReference();

			// One strip when a single thread is used, otherwise twice the thread count, e.g. 4
			// threads give 8 strips.
			thread_layers = new DrawSpriteCollectionLayers[ThreadWorker.Threads_in_use == 1 ? 1 : ThreadWorker.Threads_in_use * 2];
			for (int i = 0; i < thread_layers.Length; i++)
			{
				thread_layers[i] = new DrawSpriteCollectionLayers(layer_count);
			}
			final_layer = new DrawSpriteCollectionLayers(layer_count);

			local_batch = new DrawBatchLayer<VertexPositionColorTexture, DrawTexture>();
			mask_batch = new DrawBatchSystem<VertexPositionColor2Texture, DrawMultiTexture>(2);
			draw_buffer = new DrawBuffer<VertexPositionColorTexture, DrawTexture>();

			sound_list = new DrawSoundList();
			// Sized by the color state lists; UpdateStateColors refills them each frame with sums
			// over all strips.
			state_samples = new int[Main.data.Color_states.Count];
			state_samples_stack = new int[Main.data.Color_states_stack.Count];
		}

		/// <summary>
		/// Per channel the result is max(source, destination), so overlapping water sprites drawn
		/// into layer_water keep the strongest value instead of adding up.
		/// </summary>
		public static readonly BlendState Max_blend_state = new BlendState()
		{
			ColorSourceBlend = Blend.One,
			ColorDestinationBlend = Blend.One,
			ColorBlendFunction = BlendFunction.Max
		};

		/// <summary>
		/// Defaults for the water shader. The static constructor overwrites them from the shader,
		/// and PrepareWaterShaders pushes them back every frame, so changing a field changes the
		/// next frame.
		/// </summary>
		public static float water_movement_speed = 0.002F;
		public static float water_movement_distance = 0.016F;
		public static float water_secondary_movement_distance = 0.0022F;

		public static float water_fmb_scale_factor = 2.9F;
		public static float water_hightlights = 0.57F;
		public static float water_darks = 0.5F;
		public static float water_caustics_ratio = 0.7F;
		public static float water_caustics = 0.51F;

		public static float water_base_noise = 0.1F;
		public static float water_foam_min = 0.1F;
		public static float water_foam_max = 0.9F;

		public static float water_reflection_distortion = 1.5F;
		public static float water_reflection_min = 0.24F;
		public static float water_reflection_max = 0.45F;

		/// <summary>
		/// The first four values are always read from the shader; the rest only with the full water
		/// shader. A parameter the shader lacks yields 0 and replaces the default above.
		/// </summary>
		static DrawSystem()
		{
			water_fmb_scale_factor = GetValueSingle(GameShaders.shader_water.Parameters["FbmScaleFactor"]);
			water_hightlights = GetValueSingle(GameShaders.shader_water.Parameters["Highlights"]);
			water_darks = GetValueSingle(GameShaders.shader_water.Parameters["Darks"]);
			water_base_noise = GetValueSingle(GameShaders.shader_water.Parameters["BaseNoise"]);

			// Without the full water shader the remaining fields keep their defaults.
			if (!GameShaders.Water_shader_full)
			{
				return;
			}

			water_movement_speed = GetValueSingle(GameShaders.shader_water.Parameters["MovementSpeed"]);
			water_movement_distance = GetValueSingle(GameShaders.shader_water.Parameters["MovementDistance"]);
			water_secondary_movement_distance = GetValueSingle(GameShaders.shader_water.Parameters["SecondaryMovementDistance"]);

			water_caustics_ratio = GetValueSingle(GameShaders.shader_water.Parameters["CausticsRatio"]);
			water_caustics = GetValueSingle(GameShaders.shader_water.Parameters["Caustics"]);
			water_foam_min = GetValueSingle(GameShaders.shader_water.Parameters["FoamMin"]);
			water_foam_max = GetValueSingle(GameShaders.shader_water.Parameters["FoamMax"]);

			water_reflection_distortion = GetValueSingle(GameShaders.shader_water.Parameters["RefDist"]);
			water_reflection_min = GetValueSingle(GameShaders.shader_water.Parameters["RefMin"]);
			water_reflection_max = GetValueSingle(GameShaders.shader_water.Parameters["RefMax"]);
		}

		/// <summary>
		/// A missing parameter reads as 0 instead of throwing.
		/// </summary>
		static float GetValueSingle(EffectParameter parameter)
		{
			return parameter == null ? 0 : parameter.GetValueSingle();
		}

		/// <summary>
		/// Rebuilt from the per-strip sound lists by CombineSamples after each Draw.
		/// </summary>
		public DrawSoundList sound_list;
		public int[] state_samples;
		public int[] state_samples_stack;
		/// <summary>
		/// Background CombineSamples task started by Draw; it is completed before thread_layers are
		/// cleared or combined again.
		/// </summary>
		private STVisual.Threading.ActionReference sound_merge_action;

		private DrawBatchSystem<VertexPositionColorTexture, DrawTexture> batch_system;
		private Camera camera;
		private RenderTarget2D output;

		public void PrepareDraw(DrawBatchSystem<VertexPositionColorTexture, DrawTexture> batch_system, Camera camera, int width, int height, RenderTarget2D output)
		{
			// The pending merge reads the per-strip sound lists, so it must finish before Clear
			// resets those collections.
			if (sound_merge_action != null && !sound_merge_action.Finished)
			{
				sound_merge_action.Complete(ErrorHandler.CheckForCrash);
			}
			Clear();
			this.batch_system = batch_system;
			this.camera = camera;
			this.output = output;
			// Must precede the tile work, because GetScreenTileSize reads the size of
			// layer_entities.
			PrepareRenderTargets(width, height);
			batch_system.UpdateMatrix(width, height);
			ChunkDrawHelper.CalculatePositions(camera);
			// Returns after the strip tasks ran and the merge tasks were queued or run.
			PrepareDraw();
		}

		public void Draw()
		{
			batch_system.SetUpDraw(null, null, Main.settings.World_sampler);

			// Keeps the previous background combine from overlapping the one started below.
			if (sound_merge_action != null && !sound_merge_action.Finished)
			{
				sound_merge_action.Complete(ErrorHandler.CheckForCrash);
			}

			DrawAll();

			// With several threads the sound lists are combined in the background; the next
			// PrepareDraw or Draw completes it.
			if (ThreadWorker.Threads_in_use > 1)
			{
				sound_merge_action = ThreadWorker.Background_tasks.Add(CombineSamples, true);
			}
			else
			{
				CombineSamples();
			}
		}

		/// <summary>
		/// The effects path needs layer_shadow, which exists only when NeedDrawEffects is true.
		/// Build mode always takes the plain path, which also tints with white instead of the day
		/// color.
		/// </summary>
		public void ForceFinishDraw()
		{
			if (NeedDrawEffects() && !DrawBuildMode())
			{
				DrawEffects();
			}
			else
			{
				FinishDrawWithoutEffects();
			}
		}

		/// <summary>
		/// Draws the HUD layer 24 and flushes it; call it after Draw within the same frame.
		/// </summary>
		public void DrawUI()
		{
			Draw(24);
			draw_buffer.Draw();
			draw_buffer.Clear();
		}

		public void Dispose()
		{
			layer_entities?.Dispose();
			layer_shadow?.Dispose();
			layer_water?.Dispose();
		}

		/// <summary>
		/// Enumerates the whole visible area in one pass on the calling thread, then draws the
		/// selection circle at the mouse's world X/Z.
		/// </summary>
		public void DrawDebug(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
		{
			Point screen_size = GetScreenTileSize();
			DrawDebug(GetScreenStartPoint(), screen_size.X, screen_size.Y, layer);

			UserSelection.selection_circle.Draw(camera, layer, new Vector2(Main.mouse.mouse_world.X, Main.mouse.mouse_world.Z), Color.Yellow * 0.5F);
		}

		public void UpdateMaskBatch(int width, int height)
		{
			mask_batch.UpdateMatrix(width, height);
		}

		/// <summary>
		/// Besides emptying the collections, this re-locks every merge reference to 1, so the draw
		/// methods wait for this frame's merge instead of reading last frame's batches.
		/// </summary>
		private void Clear()
		{
			for (int i = 0; i < thread_layers.Length; i++)
			{
				thread_layers[i].Clear();
			}
			final_layer.Clear();

			for (int i = 0; i < merge_thread_references.Length; i++)
			{
				merge_thread_references[i].Clear();
				merge_thread_references[i].IncrementLock(1);
			}
			merge_thread_transitions_reference.Clear();
			merge_thread_transitions_reference.IncrementLock(1);

			merge_thread_transitions_top_reference.Clear();
			merge_thread_transitions_top_reference.IncrementLock(1);

			mask_batch.Clear();
		}

		//render target
		private void PrepareRenderTargets(int width, int height)
		{
			// Targets are kept when the size matches and the presence of a live shadow target
			// matches NeedDrawEffects; turning clouds on, for example, forces a rebuild.
			if (layer_entities != null)
			{
				if (layer_entities.Texture.Width == width && layer_entities.Texture.Height == height && NeedDrawEffects() == (layer_shadow != null && !layer_shadow.Texture.IsDisposed))
				{
					return;
				}
			}

			UpdateMaskBatch(width, height);

			layer_entities?.Dispose();
			layer_shadow?.Dispose();
			layer_water?.Dispose();

			// With a zero-height back buffer no targets are created; the old ones are already
			// disposed.
			if (Main.graphics.GraphicsDevice.PresentationParameters.BackBufferHeight == 0)
			{
				return;
			}

			layer_entities = new DrawTexture(new RenderTarget2D(Main.graphics.GraphicsDevice, width, height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents));
			if (NeedDrawEffects())
			{
				// Half resolution unless shadows are Off, e.g. 1920x1080 gives 960x540; with
				// clouds only and shadows Off it stays full size.
				layer_shadow = new DrawTexture(new RenderTarget2D(Main.graphics.GraphicsDevice, Main.settings.shadows == ShadowsResolution.Off ? width : width / 2, Main.settings.shadows == ShadowsResolution.Off ? height : height / 2, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents));
			}

			layer_water = new DrawTexture(new RenderTarget2D(Main.graphics.GraphicsDevice, width, height, false, Data.try_bgr565, DepthFormat.None, 0, RenderTargetUsage.PreserveContents));

		}

		//prepare draw
		private void PrepareDraw()
		{
			// Strip tasks are queued into GameWorld.action_references; CompleteActions runs before
			// merging, which reads the collections those tasks fill.
			GetThreadTiles();

			GameWorld.CompleteActions();
			MergeThreadSprites(); //prepare batches
			// Runs the shadow merge tasks (layers 0-9) that MergeThreadSprites queues last without
			// running them.
			ThreadWorker.Run(-1); //prepare batches
		}

		/// <summary>
		/// Strip height is rows / strips + 1, at least 2. With 60 rows and 8 strips it is 8, and
		/// the loop stops once 64 rows are covered. With 10 rows it is 2, so only 5 tasks are
		/// queued and the remaining collections stay empty but are still merged.
		/// </summary>
		private void GetThreadTiles()
		{
			Point screen_size = GetScreenTileSize();
			int current_height = thread_layers.Length == 0 ? screen_size.Y : screen_size.Y / thread_layers.Length + 1;
			if (current_height < 2)
			{
				current_height = 2;
			}

			Point next_start_point = GetScreenStartPoint();
			int screen_height = 0;
			for (int i = 0; i < thread_layers.Length; i++)
			{
				// Copies for the closure: the for variable and next_start_point change after the
				// task is queued.
				int _i = i;
				int _current_height = current_height;
				Point _current_start_point = next_start_point;
				GameWorld.action_references.Add(ThreadWorker.Tasks.Add(() =>
				{
					Draw(_current_start_point, screen_size.X, _current_height, thread_layers[_i], _i == 0);
				}, false));

				//next tile start point
				for (int u = 0; u < _current_height; u++)
				{
					if ((screen_height + u) % 2 == 0)
					{
						next_start_point += DrawSystemUserEnumerator.GetPointerDownA(camera);
					}
					else
					{
						next_start_point += DrawSystemUserEnumerator.GetPointerDownB(camera);
					}
				}

				screen_height += _current_height;
				if (screen_height >= screen_size.Y)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Layers 10-14 and ground transitions are dispatched and run first, then 15-24 and top
		/// transitions. Layer 24 is skipped without HUD. The shadow layers are queued only when
		/// shadows are drawn and are run by the caller.
		/// </summary>
		private void MergeThreadSprites()
		{
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(10); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(11); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(12); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(13); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadGroundTransitionSprites(); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(14); }, false);
			ThreadWorker.Run(-1); //ground transitions

			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(15); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(16); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(17); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(18); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadGroundTransitionTopSprites(); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(19); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(20); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(21); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(22); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(23); }, false);

			if (!Main.World.no_hud)
			{
				ThreadWorker.Tasks.Add(() => { MergeThreadSprites(24); }, false);
			}
			ThreadWorker.Run(-1);

			// Same condition under which DrawEffects calls DrawShadows, since DrawEffects is
			// skipped in build mode.
			if (!Main.settings.Draw_shadows || !GameSettings.Shadows_loaded || DrawBuildMode())
			{
				return;
			}

			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(0); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(1); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(2); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(3); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(4); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(5); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(6); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(7); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(8); }, false);
			ThreadWorker.Tasks.Add(() => { MergeThreadSprites(9); }, false);
		}

		/// <summary>
		/// The monitor on the layer's reference serializes merges of the same layer.
		/// </summary>
		private void MergeThreadSprites(int layer)
		{
			Monitor.Enter(merge_thread_references[layer]);

			GrowArray<int> bridge_ranges = new GrowArray<int>(8);
			for (int i = 0; i < thread_layers.Length; i++)
			{
				// Layers 8 and 23 were sorted per strip in DrawBase, so they are merge-sorted to
				// keep order. The counts before and after each bridge-bearing strip's merge are
				// recorded as [start, end) pairs.
				if (layer == 23 || layer == 8)
				{
					int previous_count = final_layer.layers[layer].MergeSort(thread_layers[i].layers[layer]);
					if (thread_layers[i].has_bridge)
					{
						// A new pair starts unless this strip continues the last one. E.g. strip 0
						// with a bridge gives [0,5]; strip 1 with a bridge and previous count 5
						// extends it to [0,9]; a later bridge strip with previous count 12 adds
						// [12,15].
						if (bridge_ranges.Count == 0 || bridge_ranges.Last < previous_count)
						{
							bridge_ranges.Add(previous_count);
							bridge_ranges.Add(final_layer.layers[layer].Count);
						}
						else
						{
							bridge_ranges[bridge_ranges.Count - 1] = final_layer.layers[layer].Count;
						}
					}
				}
				else
				{
					final_layer.layers[layer].Merge(thread_layers[i].layers[layer]);
				}
			}

			if (bridge_ranges.Count > 0)
			{
				if (layer == 23 || layer == 8)
				{
					// Re-sorts only the recorded bridge ranges with the camera zoom; without
					// bridges the merge-sorted order is kept.
					DrawFlagSorter.Sort(final_layer.layers[layer], camera.Zoom, bridge_ranges);
				}
			}

			final_layer.layers[layer].Transfer(batch_system.Layers[layer], merge_thread_references[layer], ThreadWorker.Workers);
			// Releases the lock Clear took, letting Draw(layer) proceed once Loaded is reported.
			merge_thread_references[layer].IncrementLock(-1);

			Monitor.Exit(merge_thread_references[layer]);
		}

		/// <summary>
		/// Same merge-and-release pattern for ground transitions into mask_batch layer 0; top
		/// transitions use layer 1 below.
		/// </summary>
		private void MergeThreadGroundTransitionSprites()
		{
			for (int i = 0; i < thread_layers.Length; i++)
			{
				final_layer.ground_transitions.Merge(thread_layers[i].ground_transitions);
			}
			final_layer.ground_transitions.Transfer(mask_batch.Layers[0], merge_thread_transitions_reference, ThreadWorker.Workers);
			merge_thread_transitions_reference.IncrementLock(-1);
		}

		private void MergeThreadGroundTransitionTopSprites()
		{
			for (int i = 0; i < thread_layers.Length; i++)
			{
				final_layer.ground_transitions_top.Merge(thread_layers[i].ground_transitions_top);
			}
			final_layer.ground_transitions_top.Transfer(mask_batch.Layers[1], merge_thread_transitions_top_reference, ThreadWorker.Workers);
			merge_thread_transitions_top_reference.IncrementLock(-1);
		}

		private bool CompareTag(Texture2D texture, SpriteLayer tag)
		{
			return texture.Tag != null && texture.Tag is SpriteLayer && (SpriteLayer)texture.Tag == tag;
		}

		/// <summary>
		/// &amp;&amp; binds before ||: shadows enabled and loaded, or clouds on.
		/// </summary>
		private bool NeedDrawEffects()
		{
			return Main.settings.Draw_shadows && GameSettings.Shadows_loaded || Main.settings.clouds;
		}

		/// <summary>
		/// Empties the combined list and transfers each strip's samples into it, strip by strip.
		/// </summary>
		private void CombineSamples()
		{
			sound_list.Clear();
			for (int i = 0; i < thread_layers.Length; i++)
			{
				thread_layers[i].sound_list.Transfer(sound_list);
			}
		}

		/// <summary>
		/// Each counter is the sum over all strips. E.g. counts 3, 0 and 2 from three strips give
		/// 5; the menus then override the result with the menu state.
		/// </summary>
		private void UpdateStateColors()
		{
			for (int i = 0; i < state_samples.Length; i++)
			{
				state_samples[i] = 0;
				for (int j = 0; j < thread_layers.Length; j++)
				{
					state_samples[i] += thread_layers[j].state_samples[i];
				}
			}

			for (int i = 0; i < state_samples_stack.Length; i++)
			{
				state_samples_stack[i] = 0;
				for (int j = 0; j < thread_layers.Length; j++)
				{
					state_samples_stack[i] += thread_layers[j].state_samples_stack[i];
				}
			}

			//for better visuals while on opened main menu
			if (UIPresets.MainMenu.MainMenu.Opened || UIPresets.MainMenu.InGameMainMenu.Opened)
			{
				ColorController.SetMenuState();
			}
			else
			{
				ColorController.SetGameState(state_samples, state_samples_stack);
			}
		}

		/// <summary>
		/// Water and base layers go into layer_entities first, then ForceFinishDraw composes it
		/// into output; color states update after that.
		/// </summary>
		private void DrawAll()
		{
			draw_buffer.Clear();
			DrawWater();
			DrawBase();
			ForceFinishDraw();

			UpdateStateColors();
		}

		/// <summary>
		/// While waiting, the calling thread runs queued tasks itself and checks for worker
		/// crashes, so the wait cannot starve the merge it needs.
		/// </summary>
		private void Draw(int layer)
		{
			while (!merge_thread_references[layer].Loaded)
			{
				ErrorHandler.CheckForCrash();
				ThreadWorker.Tasks.PerformAction();
			}

			batch_system.Layers[layer].FillBufferOrDraw(draw_buffer);
		}

		/// <summary>
		/// Mask layer 0 is drawn only when it has batches; the default shader pass is reapplied
		/// afterwards for the layers drawn next.
		/// </summary>
		private void DrawGroundTransitions()
		{
			while (!merge_thread_transitions_reference.Loaded)
			{
				ErrorHandler.CheckForCrash();
				ThreadWorker.Tasks.PerformAction();
			}

			if (mask_batch.Layers[0].Batches_count > 0)
			{
				mask_batch.Draw(0);
			}

			EffectPassUtility.ApplyIfNew(GameShaders.shader_default.CurrentTechnique.Passes[0]);
		}

		private void DrawGroundTransitionsTop()
		{
			while (!merge_thread_transitions_top_reference.Loaded)
			{
				ErrorHandler.CheckForCrash();
				ThreadWorker.Tasks.PerformAction();
			}

			if (mask_batch.Layers[1].Batches_count > 0)
			{
				mask_batch.Draw(1);
			}

			EffectPassUtility.ApplyIfNew(GameShaders.shader_default.CurrentTechnique.Passes[0]);
		}

		private void FinishDrawWithoutEffects()
		{
			Main.graphics.GraphicsDevice.SetRenderTarget(output);
			local_batch.effect = GameShaders.shader_lerp;
			// The lerp shader draws layer_entities to output, tinted by the day color except in
			// build mode.
			DrawBatchHelper.Add(local_batch, layer_entities, GetScreen(output), DrawBuildMode() ? Color.White : Main.World.day_time.GetDayColor(Main.World.time.Time_of_day));
			local_batch.Draw();
			local_batch.Clear();
		}

		private void DrawWaterMask(float opacity)
		{
			Main.graphics.GraphicsDevice.SetRenderTarget(output);
			local_batch.effect = GameShaders.shader_default;
			DrawBatchHelper.Add(local_batch, layer_water, GetScreen(output), Color.White * opacity);
			local_batch.Draw();
			local_batch.Clear();
		}

		private void DrawShapeLayer(float opacity)
		{
			Main.graphics.GraphicsDevice.SetRenderTarget(output);
			local_batch.effect = GameShaders.shader_default;
			DrawBatchHelper.Add(local_batch, layer_shadow, GetScreen(output), Color.White * opacity);
			local_batch.Draw();
			local_batch.Clear();
		}

		//draw
		private void DrawWater()
		{
			PrepareWaterShaders();

			if (!GameShaders.Water_shader_full)
			{
				Main.graphics.GraphicsDevice.SetRenderTarget(layer_entities.Render_target);
				Main.graphics.GraphicsDevice.Clear(Main.settings.dark_mode ? Color.Black : Color.White);

				Draw(11);
				draw_buffer.Draw();
				draw_buffer.Clear();
				return;
			}

			Main.graphics.GraphicsDevice.SetRenderTarget(layer_water.Render_target);
			Main.graphics.GraphicsDevice.Clear(Color.Black);
			Main.graphics.GraphicsDevice.BlendState = Max_blend_state;

			Draw(10);
			draw_buffer.Draw();
			draw_buffer.Clear();

			Main.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;

			Main.graphics.GraphicsDevice.SetRenderTarget(layer_entities.Render_target);
			Main.graphics.GraphicsDevice.Clear(Main.settings.dark_mode ? Color.Black : Color.White);

			GameShaders.shader_water.Parameters["InfoTexture"]?.SetValue(layer_water.Texture);
			GameShaders.shader_water.Parameters["CausticsTexture"]?.SetValue(Main.World.day_time.Water_caustics.Texture);
			GameShaders.shader_water.Parameters["SpriteTexture"]?.SetValue(Main.World.day_time.Water.Texture);

			// Layer 11 batches are drawn directly with the water pass applied, not through
			// draw_buffer, which would apply its own effect.
			EffectPassUtility.ApplyIfNew(GameShaders.shader_water.CurrentTechnique.Passes[0]);

			// Draws batches as soon as the transfer makes them available. Finished is checked
			// again after draining, so no extra task is run once the layer is complete.
			while (!merge_thread_references[11].Finished)
			{
				while (merge_thread_references[11].Available)
				{
					merge_thread_references[11].Get().Draw();
				}
				if (merge_thread_references[11].Finished)
				{
					break;
				}

				ThreadWorker.Tasks.PerformAction();
			}
		}

		private void PrepareWaterShaders()
		{
			GameShaders.shader_water.Parameters["Scale"]?.SetValue(Main.World.day_time.Water_scale);
			GameShaders.shader_water.Parameters["FbmScaleFactor"]?.SetValue(water_fmb_scale_factor);
			GameShaders.shader_water.Parameters["Highlights"]?.SetValue(water_hightlights);
			GameShaders.shader_water.Parameters["Darks"]?.SetValue(water_darks);
			GameShaders.shader_water.Parameters["BaseNoise"]?.SetValue(water_base_noise);

			// Converts pixel positions to UV, e.g. width 1920 gives about 0.00052 per pixel.
			GameShaders.shader_water.Parameters["PositionUvScale"]?.SetValue(new Vector2(1F / layer_water.Texture.Width, 1F / layer_water.Texture.Height));

			if (!GameShaders.Water_shader_full)
			{
				return;
			}

			GameShaders.shader_water.Parameters["ScaleCaustics"]?.SetValue(Main.World.day_time.Water_caustics_scale);

			// Total world time scaled by 20 drives the water animation.
			GameShaders.shader_water.Parameters["Time"]?.SetValue((float)Main.World.Time_total * 20F);
			GameShaders.shader_water.Parameters["MovementSpeed"]?.SetValue(water_movement_speed);
			GameShaders.shader_water.Parameters["MovementDistance"]?.SetValue(water_movement_distance);
			GameShaders.shader_water.Parameters["SecondaryMovementDistance"]?.SetValue(water_secondary_movement_distance);

			GameShaders.shader_water.Parameters["CausticsRatio"]?.SetValue(water_caustics_ratio);
			GameShaders.shader_water.Parameters["Caustics"]?.SetValue(water_caustics);
			GameShaders.shader_water.Parameters["FoamMin"]?.SetValue(water_foam_min);
			GameShaders.shader_water.Parameters["FoamMax"]?.SetValue(water_foam_max);

			GameShaders.shader_water.Parameters["RefDist"]?.SetValue(water_reflection_distortion);
			GameShaders.shader_water.Parameters["RefMin"]?.SetValue(water_reflection_min);
			GameShaders.shader_water.Parameters["RefMax"]?.SetValue(water_reflection_max);
			if (DrawBuildMode())
			{
				GameShaders.shader_water.Parameters["ColorReflection"]?.SetValue(BuildData.Color_world_water_reflection);
			}
			else
			{
				GameShaders.shader_water.Parameters["ColorReflection"]?.SetValue(Main.World.day_time.Water_reflection_color);
			}
		}

		/// <summary>
		/// The buffer is flushed before each transition pass, so transitions land between layers 13
		/// and 14 and between 18 and 19 instead of after all sprites.
		/// </summary>
		private void DrawBase()
		{
			Draw(12);
			Draw(13);
			draw_buffer.Draw();
			draw_buffer.Clear();

			DrawGroundTransitions();

			Draw(14);
			Draw(15);
			Draw(16);
			Draw(17);
			Draw(18);
			draw_buffer.Draw();
			draw_buffer.Clear();

			DrawGroundTransitionsTop();

			Draw(19);
			Draw(20);
			Draw(21);
			Draw(22);
			Draw(23);
			draw_buffer.Draw();
			draw_buffer.Clear();

			GameShaders.MakeAlphaBlend();
		}

		/// <summary>
		/// layer_shadow is cleared to the day color and shadows are drawn over it. Composition then
		/// targets output: clouds combine entities and shadow, otherwise the shadow shader is
		/// applied to the entity target.
		/// </summary>
		private void DrawEffects()
		{
			Main.graphics.GraphicsDevice.SetRenderTarget(layer_shadow.Render_target);
			Main.graphics.GraphicsDevice.Clear(Main.World.day_time.GetDayColor(Main.World.time.Time_of_day));

			GameShaders.shader_shadow.Parameters["ShadowTexture"]?.SetValue(layer_shadow.Render_target);
			GameShaders.shader_clouds.Parameters["EntitiesTexture"]?.SetValue(layer_entities.Texture);
			GameShaders.shader_clouds.Parameters["ShadowTexture"]?.SetValue(layer_shadow.Texture);
			GameShaders.shader_clouds.Parameters["Time"]?.SetValue((float)(Main.World.Time_total * Main.World.day_time.Clouds_speed));
			GameShaders.shader_clouds.Parameters["Overcast"]?.SetValue(Main.World.day_time.Weather.Clouds_coverage);

			if (Main.settings.Draw_shadows && GameSettings.Shadows_loaded)
			{
				DrawShadows();
			}

			Main.graphics.GraphicsDevice.SetRenderTarget(output);
			if (Main.settings.clouds)
			{
				DrawClouds();
			}
			else
			{
				ApplyEffects();
			}
		}

		private void DrawShadows()
		{
			Draw(0);
			Draw(1);
			Draw(2);
			Draw(3);
			Draw(4);
			Draw(5);

			// Inserted actions run when the buffer is flushed, so layer 6 alone is drawn
			// additively and alpha blending resumes for layer 7.
			draw_buffer.InsertAction(GameShaders.MakeAdditive);

			Draw(6);
			draw_buffer.InsertAction(GameShaders.MakeAlphaBlend);

			Draw(7);
			Draw(8);
			Draw(9);

			draw_buffer.Draw();
			draw_buffer.Clear();

			// Reuses layer 8's batch layer after its contents were flushed above.
			DrawCursorLight(8);
			GameShaders.MakeAlphaBlend();
		}

		private void DrawCursorLight(int layer)
		{
			// Only drawn while darkness is above 0; its opacity equals Darkness, e.g. 0.3 gives 30
			// percent white.
			if (Main.World.day_time.Darkness <= 0)
			{
				return;
			}

			batch_system.Layers[layer].Clear();
			Defaults.cursor_light.Sprite.Draw(batch_system.Layers[layer], 0, 0, camera.WorldToScreen(Main.mouse.mouse_world_raw), Color.White * Main.World.day_time.Darkness, camera.Zoom, 0);
			batch_system.Layers[layer].Draw();
		}

		private void DrawClouds()
		{
			// Full-screen quad over the entity target. Vertex colors mark the corners (red set on
			// the right, green at the bottom), and texture coordinates come from world positions
			// so the clouds stay fixed to the ground.
			VertexPositionColorTexture[] buffer = new VertexPositionColorTexture[4];
			buffer[0] = GetCloudsVertex(new Vector3(0, 0, 0), new Color(0, 0, 0));
			buffer[1] = GetCloudsVertex(new Vector3(layer_entities.Texture.Width, 0, 0), new Color(255, 0, 0));
			buffer[2] = GetCloudsVertex(new Vector3(0, layer_entities.Texture.Height, 0), new Color(0, 255, 0));
			buffer[3] = GetCloudsVertex(new Vector3(layer_entities.Texture.Width, layer_entities.Texture.Height, 0), new Color(255, 255, 0));

			local_batch.effect = GameShaders.shader_clouds;
			local_batch.Add(Main.World.day_time.Clouds, buffer);
			local_batch.Draw();
			local_batch.Clear();
			local_batch.effect = null;
		}

		private VertexPositionColorTexture GetCloudsVertex(Vector3 position, Color color)
		{
			Vector3 world_pos = camera.ScreenToWorld(new Vector2(position.X, position.Y), 0);
			// World X/Z divided by the cloud scale and shifted by the cloud position; e.g. X 100,
			// Z 40 with scale 50 and zero offset gives (2, 0.8).
			Vector2 tex_coord = new Vector2(world_pos.X, world_pos.Z) / Main.World.day_time.Clouds_scale;
			tex_coord += Main.World.day_time.Clouds_position;
			return new VertexPositionColorTexture(position, color, tex_coord);
		}

		private void ApplyEffects()
		{
			local_batch.effect = GameShaders.shader_shadow;
			DrawBatchHelper.Add(local_batch, layer_entities, GetScreen(output), Color.White);
			local_batch.Draw();
			local_batch.Clear();
			local_batch.effect = null;
		}

		/// <summary>
		/// Runs on a worker per strip. The selection is added only by strip 0, so it is collected
		/// once.
		/// </summary>
		private void Draw(Point start, int width, int height, DrawSpriteCollectionLayers collection, bool draw_selection)
		{
			if (DrawBuildMode())
			{
				DrawBuildMode(start, width, height, collection);
				return;
			}

			if (draw_selection)
			{
				Main.World.selected.User?.Get_user.DrawSelection(camera, collection);
			}

			DrawBase(start, width, height, collection);
		}

		private void DrawBase(Point start, int width, int height, DrawSpriteCollectionLayers collection)
		{
			// The do-while handles Current before the first MoveNext, and null entries are
			// skipped.
			DrawSystemUserEnumerator enumerator = new DrawSystemUserEnumerator(camera, start, width, height);
			do
			{
				enumerator.Current?.Draw(camera, collection);
			}
			while (enumerator.MoveNext());

			// Layers 8 and 23 are sorted per strip because MergeThreadSprites merge-sorts them.
			collection[8].Sort();
			collection[23].Sort();
		}

		private void DrawBuildMode(Point start, int width, int height, DrawSpriteCollectionLayers collection)
		{
			DrawSystemUserEnumerator enumerator = new DrawSystemUserEnumerator(camera, start, width, height);
			do
			{
				enumerator.Current?.DrawBuildMode(camera, collection, Main.World.build_data.Build_id);
			}
			while (enumerator.MoveNext());

			collection[8].Sort();
			collection[23].Sort();
		}

		private void DrawUI(Point start, int width, int height, DrawSpriteCollectionLayers collection)
		{
			DrawSystemUserEnumerator enumerator = new DrawSystemUserEnumerator(camera, start, width, height);
			do
			{
				enumerator.Current?.DrawUI(camera, collection[24]);
			}
			while (enumerator.MoveNext());
		}

		private void DrawDebug(Point start, int width, int height, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
		{
			DrawSystemUserEnumerator enumerator = new DrawSystemUserEnumerator(camera, start, width, height);
			do
			{
				enumerator.Current?.DrawDebug(camera, layer);
			}
			while (enumerator.MoveNext());
		}

		/// <summary>
		/// Rounds the world point under the screen's top-left corner, then offsets it by a vector
		/// rotated 90 degrees per camera rotation: (-1,5), (5,1), (1,-5), (-5,-1). Any other
		/// rotation adds nothing.
		/// </summary>
		private Point GetScreenStartPoint()
		{
			Vector3 screen_start = camera.ScreenToWorld(Vector2.Zero, 0);
			Point next_start_point = new Point((int)(screen_start.X + 0.5F), (int)(screen_start.Z + 0.5F));
			switch (camera.Rotation)
			{
				case 0:
					next_start_point.X += -1;
					next_start_point.Y += 5;
					break;
				case 1:
					next_start_point.X += 5;
					next_start_point.Y += 1;
					break;
				case 2:
					next_start_point.X += 1;
					next_start_point.Y += -5;
					break;
				case 3:
					next_start_point.X += -5;
					next_start_point.Y += -1;
					break;
			}
			return next_start_point;
		}

		/// <summary>
		/// Width is the top-edge world distance / 1.414 plus border_x + 4; height is the left-edge
		/// distance * 1.414 plus 12. E.g. 42.4 and 20 give 36 by 40 tiles.
		/// </summary>
		private Point GetScreenTileSize()
		{ //(width + height) / 2 * scale + border
			Vector3 screen_left_point = camera.ScreenToWorld(Vector2.Zero, 0);
			Vector3 screen_right_point = camera.ScreenToWorld(new Vector2(layer_entities.Texture.Width, 0), 0);
			Vector3 screen_bottom_point = camera.ScreenToWorld(new Vector2(0, layer_entities.Texture.Height), 0);

			return new Point((int)(Vector3.Distance(screen_left_point, screen_right_point) / 1.414) + border_x + 4, (int)(Vector3.Distance(screen_left_point, screen_bottom_point) * 1.414) + 12);
		}

		public static Vector4 GetScreen(RenderTarget2D target)
		{
			return new Vector4(0, 0, target.Width, target.Height);
		}

		private bool DrawBuildMode()
		{
			// Build mode drawing applies only to the world's own camera, not other cameras using
			// this system.
			return Main.World.DrawBuildMode() && camera == Main.World.camera;
		}

	}
}
