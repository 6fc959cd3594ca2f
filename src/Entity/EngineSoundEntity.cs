/*
 * A SoundEntity that adds a public integer id field.
 */
namespace Sweet_Transit.Entity;

public class EngineSoundEntity : SoundEntity
{
    public int id;

    public EngineSoundEntity() { }
}
