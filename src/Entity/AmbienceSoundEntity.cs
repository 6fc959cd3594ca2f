
/*
 * Sets the volume of one ambience channel, scaled by the master and ambience settings; Stop mutes
 * it by setting the volume to zero.
 */
namespace Sweet_Transit.Entity
{
    public class AmbienceSoundEntity : SoundEntity
    {
        public int id;
        public void Play()
        {
            Main.sound_system.Ambience.SetVolume(id, Volume * Main.settings.volume * Main.settings.ambience);
        }
        public void Play(float volume)
        {
            Main.sound_system.Ambience.SetVolume(id, volume * Main.settings.volume * Main.settings.ambience);
        }
        public void Stop()
        {
            Main.sound_system.Ambience.SetVolume(id, 0);
        }
    }
}
