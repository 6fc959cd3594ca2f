/*
 * Fills one field of a target layer with generated noise. The cells are split into chunks that run
 * as parallel tasks, and the result is optionally clamped once all chunks are done. Size, power,
 * result offset and result factor can be tunable properties whose callbacks rewrite the fields
 * read at generation time. Only the Perlin type is handled, and other types leave the layer
 * unchanged.
 */
using Microsoft.Xna.Framework;
using STVisual.DefReader;
using STVisual.Threading;
using STVisual.Utility;
using Sweet_Transit.GameData.DefReader;
using Sweet_Transit.GameData;
using Sweet_Transit.Helper;
using Sweet_Transit.Threading;
using Sweet_Transit.World;

namespace Sweet_Transit.Entity.AdvancedTerrain
{
    public partial class TerrainActionNoise : ITerrainAction
    {
        private enum Destination
        {
            Height = 0,
            Richness = 1
        };

        /// <summary>
        /// Chunk size in cells: a 1024 by 1024 layer has 1,048,576 cells, which gives 20 full
        /// chunks and one chunk of 48,576.
        /// </summary>
        private const int Items_per_thread = 50000;

        private string target;
        private Destination destination;

        private NoiseType noise_type;
        private uint seed_offset;
        private Vector2 position_offset;
        private float size;
        private float power;
        private float result_offset;
        private float result_factor;
        private bool clamp;

        public TerrainActionNoise(DefValueArray definition, Data data, GrowArray<CustomPropertyGroup> properties)
        {
            target = definition.GetString("target", "").Trim();
            destination = (Destination)definition.GetEnum("destination", Destination.Height, typeof(Destination));

            this.noise_type = (NoiseType)definition.GetEnum("type", NoiseType.Perlin, typeof(NoiseType));
            this.seed_offset = definition.GetUInt("seed_offset", 0);
            this.position_offset = DefValueUtility.GetVector2(definition, "position_offset", Vector2.Zero);
            size = CustomProperty.Get(definition, "size", 1, properties, (float value) => size = value);
            power = CustomProperty.Get(definition, "power", 1, properties, (float value) => power = value);
            result_offset = CustomProperty.Get(definition, "result_offset", 0, properties, (float value) => result_offset = value);
            result_factor = CustomProperty.Get(definition, "result_factor", 1, properties, (float value) => result_factor = value);
            clamp = definition.GetBool("clamp", false);
        }

        public void OnLoadEnd(Data data)
        {

        }

        public void Invoke(GenerationSettings settings)
        {
            TerrainData data = settings.GetData(target);

            switch (noise_type)
            {
                case NoiseType.Perlin:
                    PerlinNoise(settings, data);
                    break;
            }
        }

        private void PerlinNoise(GenerationSettings settings, TerrainData data)
        {
            int length = data.Width * data.Height;

            GrowArray<ActionReference> action_references = new GrowArray<ActionReference>(length / Items_per_thread + 1);
            for (int i = 0; i < length; i += Items_per_thread)
            {
                int end = i + Items_per_thread;
                if (end > length) end = length;
                // The loop variable is copied because a for loop shares one i across iterations,
                // so lambdas capturing i directly would all see its final value.
                int start = i;
                action_references.Add(ThreadWorker.Tasks.Add(() => PerlinNoise(settings, data, start, end)));
            }
            // Clamp runs only after Flush has invoked and completed the reference of every chunk.
            Flush(action_references);

            if (clamp)
                Clamp(data);
        }

        internal static void Flush(GrowArray<ActionReference> action_references)
        {
            // Run is called once, then every reference is invoked. Only after all invokes is each
            // reference completed, with ErrorHandler.CheckForCrash as the handler.
            ThreadWorker.Run();
            for (int i = 0; i < action_references.Count; i++)
                action_references[i].Invoke();
            for (int i = 0; i < action_references.Count; i++)
                action_references[i].Complete(ErrorHandler.CheckForCrash);
        }
    }
}
