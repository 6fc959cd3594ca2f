/*
 * Holds read-only settings for a particle emitter, taken from a definition: sprite, counts, life,
 * spawn position and movement with their variation, damping, wind, fades, scale and colour ranges.
 * The constructor is private, so instances come only from Load and LoadArray. Both return null
 * when the definition is absent or particles are turned off in settings, so callers must handle a
 * null result.
 */
using STVisual.DefReader;
using Microsoft.Xna.Framework;
using DefReader = Sweet_Transit.GameData.DefReader;

namespace Sweet_Transit.Entity;

public class DynamicParticleEntity
{
    public readonly CustomGraphics.SpriteEntity sprite;
    public readonly int count;
    public readonly ushort spawn_count;
    public readonly float life;
    public readonly float max_emission_time;

    public readonly Vector3 position;
    public readonly Vector3 variation_position;
    public readonly Vector3 move_vector;
    public readonly Vector3 variation_vector;
    public readonly float damping;
    public readonly float wind_strength;
    public readonly float fade_in;
    public readonly float fade_out;
    public readonly float scale_start;
    public readonly float scale_end;
    public readonly Color color_start;
    public readonly Color color_end;

    private DynamicParticleEntity(DefValueArray definition, GameData.Data data)
    {
        sprite = CustomGraphics.SpriteEntity.Get(definition.GetChild("Graphics"), data, CustomGraphics.SpriteLayer.Entity, CustomGraphics.SpriteLayer.Shape);
        count = definition.GetInt("count", 1);
        spawn_count = (ushort)definition.GetInt("spawn_count", 1);
        life = definition.GetFloat("life", 1);
        // Float division, because life is a float: with life 2, count 10 and spawn_count 1,
        // max_emission_time is 0.2.
        max_emission_time = (life / count) * spawn_count;

        position = DefReader.DefValueUtility.GetVector3(definition, "position", Vector3.Zero);
        variation_position = DefReader.DefValueUtility.GetVector3(definition, "variation_position", Vector3.Zero);
        move_vector = DefReader.DefValueUtility.GetVector3(definition, "move_vector", Vector3.Up);
        variation_vector = DefReader.DefValueUtility.GetVector3(definition, "variation_vector", Vector3.Zero);
        damping = definition.GetFloat("damping", 0.25f);
        wind_strength = definition.GetFloat("wind_strength", 100);
        // The fades are stored as life minus the configured value; with life 1 and the defaults,
        // fade_in is 1 and fade_out is 0.
        fade_in = life - definition.GetFloat("fade_in", 0);
        fade_out = life - definition.GetFloat("fade_out", 1);

        scale_start = definition.GetFloat("scale_start", 1);
        scale_end = definition.GetFloat("scale_end", 1);
        color_start = DefReader.DefValueUtility.GetColor(definition, "color_start", Color.White);
        color_end = DefReader.DefValueUtility.GetColor(definition, "color_end", Color.White);
    }

    public static DynamicParticleEntity Load(DefValueArray definition, GameData.Data data)
    {
        // Returns null, not an empty emitter, when the block is missing or the particles setting
        // is off.
        if (definition != null && Main.settings.particles)
        {
            return new DynamicParticleEntity(definition, data);
        }
        return null;
    }

    public static DynamicParticleEntity[] LoadArray(DefValueArray definition, GameData.Data data)
    {
        if (definition == null || Main.settings.particles == false)
        {
            return null;
        }
        DynamicParticleEntity[] list = new DynamicParticleEntity[definition.Children.Count];
        for (int i = 0; i < list.Length; i++)
        {
            list[i] = new DynamicParticleEntity(definition.Children[i], data);
        }
        return list;
    }
}
