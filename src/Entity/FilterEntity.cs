/*
 * Adds one flag to the shader entity, read in Load, that says whether the filter applies before
 * the UI; it defaults to true.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using STVisual.DefReader;
using Microsoft.Xna.Framework.Graphics;

namespace Sweet_Transit.Entity
{
    public class FilterEntity : ShaderEntity
    {
        public bool Apply_before_ui;

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);

            Apply_before_ui = definition.GetBool("apply_before_ui", true);
        }
    }
}
