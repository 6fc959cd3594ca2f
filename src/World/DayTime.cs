/*
 * Holds the world's day-cycle entity and its current Weather, and turns them into per-frame
 * values: cloud drift, darkness, ambience volumes and blended sky colours. Update advances the
 * weather and picks a new target when the weather asks for one. UpdateDarkness and UpdateSounds
 * are separate calls. GetData and SetData write and read the entity, cloud position and weather in
 * the same order. The parameterless constructor leaves Entity and Weather null, so SetData must
 * run before anything else.
 */
using STMG.Drawing;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.MainMenu;
using Microsoft.Xna.Framework;

namespace Sweet_Transit.World
{
    public class DayTime
    {
        public DayTimeEntity Entity { get; private set; }

        public Vector2 Clouds_position { get; private set; }

        public Weather Weather { get; private set; }

        public DrawTexture Clouds => Entity.Clouds.Entity.Sprite.Texture;
        public DrawTexture Water => Entity.Water.Entity.Sprite.Texture;
        public DrawTexture Water_caustics => Entity.Water_caustics.Entity.Sprite.Texture;

        public float Darkness { get; private set; }

        public float Clouds_scale => Entity.Clouds_scale;
        public float Clouds_speed => Entity.Clouds_speed;
        public float Water_scale => Entity.Water_scale;
        public float Water_caustics_scale => Entity.Water_caustics_scale;

        public Vector3 Water_color => Entity.Water_color;
        public Vector3 Water_deep_color => Entity.Water_deep_color;
        public Vector3 Water_shore_color => Entity.Water_shore_color;
        public Vector3 Water_reflection_color => Entity.Water_reflection_color;

        public bool World_sounds { get; private set; }

        public DayTime()
        {

        }

        public DayTime(DayTimeEntity entity)
        {
            Entity = entity;

            // A fresh world starts in the entity's first weather.
            Weather = new(entity.Weather[0]);
        }

        public void Update(WorldTime time)
        {
            Weather.Update(time);

            // Clouds drift along the weather's direction, scaled by frame speed and wind speed.
            // The position keeps accumulating and is never wrapped.
            Clouds_position += Weather.Clouds_vector * time.Frame_speed * (float)Weather.Wind_speed;

            if (Weather.Needs_change)
            {
                GetNextWeather();
            }
        }

        public void UpdateSounds()
        {
            // World_sounds is true only while zoomed in past Ambience_min_zoom.
            World_sounds = Main.World.camera.Zoom > Entity.Ambience_min_zoom;

            UpdateTileSounds();
            UpdateWindSounds();
        }

        private void UpdateTileSounds()
        {
            float volume = 1;
            // Ambience volume is silenced outside play or while the main menu is open. Below the
            // max zoom it is scaled linearly. For example, with min 1, max 3 and zoom 2, the
            // volume is (2 - 1) / (3 - 1) = 0.5, which build mode halves to 0.25.
            if (Main.World.state != GameWorld.State.Play || MainMenu.Opened)
            {
                volume = 0;
            }
            else if (Main.World.camera.Zoom < Entity.Ambience_max_zoom)
            {
                volume *= (Main.World.camera.Zoom - Entity.Ambience_min_zoom) / (Entity.Ambience_max_zoom - Entity.Ambience_min_zoom);
            }
            if (Main.World.DrawBuildMode())
            {
                volume *= 0.5f;
            }

            // No ambience is played while draw_sytem is null.
            Main.World.draw_sytem?.sound_list.PlayAmbience(volume, (AmbienceSoundEntity)Entity.Ambience_river, (AmbienceSoundEntity)Entity.Ambience_ocean);
        }

        private void UpdateWindSounds()
        {
            // Wind is stopped below the map zoom threshold, at or beyond Ambience_wind_max_zoom,
            // outside play, or while the menu is open.
            if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold || Main.World.camera.Zoom >= Entity.Ambience_wind_max_zoom || Main.World.state != GameWorld.State.Play || MainMenu.Opened)
            {
                Entity.Ambience_wind.Entity.Stop();
                return;
            }

            float volume = Entity.Ambience_wind.Entity.Volume;
            // Wind fades out linearly from full volume at Ambience_wind_min_zoom to zero at the
            // max. For example, with min 2, max 4 and zoom 3, the volume is multiplied by 1 - 0.5
            // = 0.5.
            if (Main.World.camera.Zoom > Entity.Ambience_wind_min_zoom)
            {
                volume *= 1 - (Main.World.camera.Zoom - Entity.Ambience_wind_min_zoom) / (Entity.Ambience_wind_max_zoom - Entity.Ambience_wind_min_zoom);
            }
            if (Main.World.DrawBuildMode())
            {
                volume *= 0.5f;
            }

            Entity.Ambience_wind.Entity.Play(volume);
        }

        public void UpdateDarkness(WorldTime time)
        {
            // The weather's darkness is added on top of the time-of-day darkness, not blended with
            // it.
            Darkness = Entity.GetDarkness(time.Time_of_day) + (float)Weather.Darkness;
        }

        private void GetNextWeather()
        {
            // Every weather other than the current target that the target lists as a next weather
            // draws a random value times its Chance, and the highest draw wins. If no candidate
            // qualifies, or none draws above 0, index stays 0 and the entity's first weather
            // becomes the target.
            int index = 0;
            float max_value = 0;

            for (int i = 0; i < Entity.Weather.Length; i++)
            {
                if (Entity.Weather[i] == Weather.Target)
                {
                    continue;
                }

                if (Weather.Target.IsInNextList(Entity.Weather[i].Name))
                {
                    float value = Main.World.random.NextFloat() * Entity.Weather[i].Chance;

                    if (value > max_value)
                    {
                        max_value = value;
                        index = i;
                    }
                }
            }

            Weather.SetTarget(Entity.Weather[index]);
        }

        public Color GetDayColor(float time_value) => Entity.GetDayColor(time_value);
        public Color GetShadowsColor(float time_value) => Entity.GetShadowsColor(time_value);
        public Color GetAtmoshpereColor(float time_value, float zoom)
        {
            // The weather colour's alpha is recomputed for half the zoom. The result is then mixed
            // with the day atmosphere by the weather's Atmosphere_color_override factor.
            Color atmosphere = Entity.GetAtmoshpereColor(time_value, zoom);
            Color weather = (Color)Weather.Atmosphere_color;
            weather.A = DayTimeEntity.GetAtmosphereAlpha(weather.A, zoom / 2);
            return ColorUtility.Lerp(atmosphere, weather, (float)Weather.Atmosphere_color_override);
        }
        public Color GetCloudsColor(float time_value) => ColorUtility.Lerp(Entity.GetCloudsColor(time_value), (Color)Weather.Clouds_color, (float)Weather.Clouds_color_override);
        public int GetShadowDirection(float time_value) => Entity.GetShadowDirection(time_value);

        internal void GetData(SavingHeader header, SavingStream stream)
        {
            stream += header.AddEntity(Entity);

            stream += Clouds_position.X;
            stream += Clouds_position.Y;

            Weather.GetData(header, stream);
        }

        internal void SetData(SavingHeader header, ReadingStream stream, WorldTime time)
        {
            // Reads in the order GetData wrote: entity id, cloud X, cloud Y, then the weather.
            Entity = header.GetEntity<DayTimeEntity>((int)stream);
            Clouds_position = new((float)stream, (float)stream);
            Weather = new();
            Weather.SetData(header, stream, Entity.Weather);

            // Darkness starts from the time of day alone. The weather term is added by the next
            // UpdateDarkness.
            Darkness = Entity.GetDarkness(time.real_time_of_day);
        }
    }
}
