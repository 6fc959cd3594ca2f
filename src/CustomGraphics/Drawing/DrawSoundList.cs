/*
 * Collects sound sources seen during one drawing pass and turns them into ambience and water
 * volumes. Ocean, river and field tiles are counted, and ambience strengths are summed per id.
 * PlayAmbience then scales each sound by its share of all the sources. Clear resets the totals,
 * and Transfer moves them into another list and zeroes this one.
 */
using System;
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;

namespace Sweet_Transit.CustomGraphics.Drawing;

public struct DrawSoundAmbience
{
    public Vector2 vector;
    public int count;
    /// <summary>
    /// Turns the summed vector into an average over count, then resets count so a second call does
    /// not divide again.
    /// </summary>
    public void Normalize()
    {
        if (count > 0) vector /= count;
        count = 0;
    }
    public void Clear()
    {
        vector = Vector2.Zero;
        count = 0;
    }
}

public class DrawSoundList
{
    private int ocean;
    private int river;
    private int tiles;

    /// <summary>
    /// One slot per entry in the game's ambience data, so ids must index that list.
    /// </summary>
    private float[] ambience;

    public DrawSoundList()
    {
        ambience = new float[Main.data.Ambience.Length];
    }
    public void AddOcean()
    {
        ocean++;
    }
    public void AddRiver()
    {
        river++;
    }
    public void AddField()
    {
        tiles++;
    }
    /// <summary>
    /// Weighted by daylight: with Darkness 0.25 and strength 1, this adds 0.75.
    /// </summary>
    public void AddAmbienceDay(int id, float strength = 1)
    {
        ambience[id] += strength * (1 - Main.World.day_time.Darkness);
    }
    public void AddAmbienceNight(int id, float strength = 1)
    {
        ambience[id] += strength * Main.World.day_time.Darkness;
    }
    public void AddAmbience(int id, float strength = 1)
    {
        ambience[id] += strength;
    }
    public void PlayAmbience(float volume, AmbienceSoundEntity river_sound, AmbienceSoundEntity ocean_sound)
    {
        PlayBaseAmbience(volume);
        PlayWaterAmbience(volume, river_sound, ocean_sound);
    }
    private void PlayBaseAmbience(float volume)
    {
        float total = tiles + ocean + river;
        // Pitch follows game speed: update_speed 1 gives 0, 6 gives 0.5, and 11 or more gives 1.
        float fps = Math.Clamp((Main.World.time.update_speed - 1) * 0.1f, 0, 1);
        for (int i = 0; i < ambience.Length; ++i) total += ambience[i];
        for (int i = 0; i < ambience.Length; ++i)
        {
            // Each ambience is compared against all other sources, less a quarter per field tile.
            // For example, with 4 tiles and strengths 3 and 1, the total is 8, so the first gets
            // (3-1)/(8-3)=0.4 and the second gets 0.
            float val = (ambience[i] - (tiles * 0.25f)) / (total - ambience[i]);
            if (val > 1) val = 1;
            else if (val < 0) val = 0;
            Main.data.Ambience[i].Play(val * volume * Main.data.Ambience[i].Volume);
            Main.sound_system.Ambience[i].Instance.Pitch = fps;
        }
    }
    private void PlayWaterAmbience(float volume, AmbienceSoundEntity river_sound, AmbienceSoundEntity ocean_sound)
    {
        float total = tiles + ocean + river;
        // The total here leaves out the ambience strengths used above.
        float ocean_val = ocean / total;
        float river_val = river / total;
        // Absolute counts add a boost, so small water areas can still be heard. For example, 90
        // tiles and 10 river give 0.1 plus 0.1, or 0.2.
        river_val += river / 100f;
        ocean_val += ocean / 1000f;
        if (river_val > 1) river_val = 1;
        if (ocean_val > 1) ocean_val = 1;
        ocean_sound.Play(volume * ocean_val * ocean_sound.Volume);
        river_sound.Play(volume * river_val * river_sound.Volume);
    }
    public void Clear()
    {
        ocean = 0;
        river = 0;
        tiles = 0;
        for (int i = 0; i < ambience.Length; ++i) ambience[i] = 0;
    }
    public void Transfer(DrawSoundList to)
    {
        to.ocean += ocean;
        ocean = 0;
        to.river += river;
        river = 0;
        to.tiles += tiles;
        tiles = 0;
        for (int i = 0; i < ambience.Length; ++i)
        {
            to.ambience[i] += ambience[i];
            ambience[i] = 0;
        }
    }
}
