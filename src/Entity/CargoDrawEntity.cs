/*
 * Chooses a cargo sprite by a fill fraction. Load reads each child of Graphics as one stage: the
 * child's name gives the fraction where the stage begins, and the child holds a Base and a Pitch
 * sprite. CheckIntegrity rejects bad fractions. The two lookup methods return the stage just
 * before the first one whose start exceeds the given value.
 */
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using STVisual.DefReader;
using STVisual.Utility;
using System.Linq;

namespace Sweet_Transit.Entity
{
    public class CargoDrawEntity : EntityBase
    {
        private SpriteEntity[] sprites;
        private SpriteEntity[] sprites_pitch;
        private float[] percent;

        public override void Load(DefValueArray definition, GameData.Data data)
        {
            base.Load(definition, data);
            definition = definition.GetChild("Graphics");

            sprites = new SpriteEntity[definition.Children.Count];
            sprites_pitch = new SpriteEntity[definition.Children.Count];
            percent = new float[definition.Children.Count];

            for (int i = 0; i < definition.Children.Count; i++)
            {
                percent[i] = EquationParser.GetFloat(definition.Children[i].Name);

                sprites[i] = SpriteEntity.Get(definition.Children[i].GetChild("Base"), data, CustomGraphics.SpriteLayer.Entity, CustomGraphics.SpriteLayer.Shape);
                sprites_pitch[i] = SpriteEntity.Get(definition.Children[i].GetChild("Pitch"), data, CustomGraphics.SpriteLayer.Entity, CustomGraphics.SpriteLayer.Shape);
            }
        }

        public override void CheckIntegrity()
        {
            base.CheckIntegrity();

            // Starting at -1 lets the first entry pass the duplicate test; only neighbouring
            // entries are compared.
            float last = -1;

            if (percent[0] != 0)
                throw new LoadingException(this, "Cargo graphics percentage needs to start from zero.");

            for (int i = 0; i < sprites.Length; i++)
            {
                // Each stage start must lie within 0 to 1, and the first must be exactly 0, so
                // every value at or above zero has a stage.
                if (percent[i] < 0 || percent[i] > 1)
                    throw new LoadingException(this, $"Cargo graphics percentage ({percent[i]}) is invalid.");
                if(last == percent[i])
                    throw new LoadingException(this, $"Cargo graphics percentage ({percent[i]}) cannot have duplicates.");
                last = percent[i];

                // Only the Base sprites are checked here; Pitch sprites are not.
                if (sprites[i] == null)
                    throw new LoadingException(this, "Cargo graphics needs to have sprites.");
            }
        }

        /// <summary>
        /// With starts 0, 0.5 and 1, a value of 0.3 stops at index 1 and returns stage 0, and 0.7
        /// returns stage 1. A value of 1 or more runs past the loop and returns the last stage.
        /// </summary>
        public SpriteEntity GetByPercentage(float value)
        {
            for (int i = 1; i < sprites.Length; i++)
                if (percent[i] > value)
                    return sprites[i - 1];

            return sprites[sprites.Length - 1];
        }

        /// <summary>
        /// Same selection as GetByPercentage, applied to the Pitch sprites.
        /// </summary>
        public SpriteEntity GetPitchByPercentage(float value)
        {
            for (int i = 1; i < sprites_pitch.Length; i++)
                if (percent[i] > value)
                    return sprites_pitch[i - 1];

            return sprites_pitch[sprites_pitch.Length - 1];
        }
    }
}
