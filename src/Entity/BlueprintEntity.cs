/*
 * Holds a blueprint definition made of its code text, a collection name and a visibility flag. The
 * cost is derived by loading the code into a BlueprintMode, and GetCost then replaces Code with
 * the text the mode produces.
 */
using STVisual.DefReader;
using System.Text;

namespace Sweet_Transit.Entity
{
    public class BlueprintEntity : EntityWithCost
    {
        public string Code { get; private set; }
        public string Collection { get; private set; }

        public override void Load(DefValueArray definition, GameData.Data data)
        {
            base.Load(definition, data);
            Code = definition.GetString("code", "");
            Collection = definition.GetString("collection", "mods");
            Visible = definition.GetBool("visible", false); //This is exception.
        }

        /// <summary>
        /// Blueprints are never free to place or remove, whatever First_is_free says for other
        /// entity types.
        /// </summary>
        public override bool IsFree() { return false; }
        public override bool IsFreeRemove() { return false; }

        public void GetCost()
        {
            Sweet_Transit.World.Build.BlueprintMode mode = new World.Build.BlueprintMode(new World.Build.BuildData());
            mode.LoadWithOverride(Code);
            mode.SetCost(this);
            Code = mode.GetCode();
        }
    }
}
