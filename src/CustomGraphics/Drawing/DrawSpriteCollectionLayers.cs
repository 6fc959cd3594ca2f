using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.Entity;
using STMG.Drawing;

namespace Sweet_Transit.CustomGraphics.Drawing;

/// <summary>
/// Per-frame draw state: one sprite collection per DrawLayers value, the ground transition batches, the
/// sound counts and the sampled color-state counters.
/// </summary>
public class DrawSpriteCollectionLayers
{
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture>[] layers;
    public DrawSpriteCollection<VertexPositionColor2Texture, DrawMultiTexture> ground_transitions;
    public DrawSpriteCollection<VertexPositionColor2Texture, DrawMultiTexture> ground_transitions_top;
    public DrawSoundList sound_list;

    public bool has_bridge;

    public int[] state_samples;
    public int[] state_samples_stack;
    public int state_water_id;
    public int state_water_bm_id;

    public DrawSpriteCollectionLayers(int layers_count)
    {
        layers = new DrawSpriteCollection<VertexPositionColorTexture, DrawTexture>[layers_count];
        for (int i = 0; i < layers.Length; ++i)
            layers[i] = new DrawSpriteCollection<VertexPositionColorTexture, DrawTexture>();
        ground_transitions = new();
        ground_transitions_top = new();
        sound_list = new();
        // One counter per entry in the color state lists. The sizes are fixed at construction.
        state_samples = new int[Main.data.Color_states.Count];
        state_samples_stack = new int[Main.data.Color_states_stack.Count];
    }

    /// <summary>
    /// Indexed by DrawLayers cast to int. The layer count passed to the constructor must cover every
    /// DrawLayers value in use.
    /// </summary>
    public DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> this[int layer] => layers[layer];

    /// <summary>
    /// Called once per frame before drawing. It also refreshes the water state IDs from the current
    /// day-time entity.
    /// </summary>
    public void Clear()
    {
        for (int i = 0; i < layers.Length; ++i) layers[i].Clear();
        for (int i = 0; i < state_samples.Length; ++i) state_samples[i] = 0;
        for (int i = 0; i < state_samples_stack.Length; ++i) state_samples_stack[i] = 0;

        ground_transitions.Clear();
        ground_transitions_top.Clear();
        sound_list.Clear();
        has_bridge = false;
        state_water_id = Main.World.day_time.Entity.State_water.Id;
        state_water_bm_id = Main.World.day_time.Entity.State_water_bm.Id;
    }
}
