/*
 * Holds a tile's spawn rule: a formula over noise values, plus a clip range. SpawnLogicFunction
 * compiles the formula text into a delegate after rewriting each noise reference as an index into
 * the array passed to Value.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Compiler;
using Sweet_Transit.Entity;
using System;

namespace Sweet_Transit.World
{
    public class TileSpawnLogic
    {
        public EntityReference<TileEntity> entity;

        public SpawnLogicFunction get;
        public float clip_min;
        public float clip_max = 1;
    }

    public class SpawnLogicFunction
    {
        private Func<float[], float> function;
        public string text;

        public SpawnLogicFunction(string text, NoiseGeneratorLogic[] noises) 
        {
            this.text = text;

            if(Main.graphics == null) //no graphics == no gpu == no game
                return;
            
            ConvertText(noises);
        }

        public float Value(float[] noises) => function(noises);

        private void ConvertText(NoiseGeneratorLogic[] noises) 
        {
            // For example, with noises[0] named height, "@noise_height * 2" becomes "noises[0] *
            // 2" before compiling.
            for (int i = 0; i < noises.Length; i++)
                text = text.Replace($"@noise_{noises[i].name}", $"noises[{i}]");
            
            function = SmartOneLiners.CreateFunction(text);
        }
    }
}
