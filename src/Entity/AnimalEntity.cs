/*
 * Animal definition holding its walk, idle and idle-transition sprites, all read from the Graphics
 * child on the entity and shape layers, plus the animal's walking speed.
 */
using STVisual.DefReader;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity
{
    public class AnimalEntity : EntityBase
    {
        public SpriteEntity Walk { get; private set; }
        public SpriteEntity Idle { get; private set; }
        public SpriteEntity IdleTransition { get; private set; }
        public float Walk_speed { get; private set; }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);
            Walk = SpriteEntity.Get(definition.GetChild("Graphics:Walk"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Idle = SpriteEntity.Get(definition.GetChild("Graphics:Idle"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            IdleTransition = SpriteEntity.Get(definition.GetChild("Graphics:IdleTransition"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Walk_speed = definition.GetFloat("walk_speed", 0);
        }
        public override void OnLoadEnd(Data data)
        {
            base.OnLoadEnd(data);
            // A missing, zero or negative walk_speed falls back to the shared default once loading
            // ends.
            if (Walk_speed <= 0)
                Walk_speed = Defaults.walk_speed;
        }
    }
}
