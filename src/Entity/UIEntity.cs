/*
 * Defines a UI entity type whose Load, after the base load, reads one directional sprite on the UI
 * layer from the definition's Graphics child.
 */
using STVisual.DefReader;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;

namespace Sweet_Transit.Entity
{
    public class UIEntity : EntityBase
    {
        public CustomGraphics.SpriteDirectional sprite;

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);
            sprite = CustomGraphics.SpriteDirectional.Get(CustomGraphics.SpriteLayer.UI, definition.GetChild("Graphics"), data);
        }
    }
}
