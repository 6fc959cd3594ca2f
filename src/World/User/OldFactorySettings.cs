/*
 * Holds the input and output containers taken from a FactorySettings value when it is built,
 * readable but not settable from outside.
 */
using Sweet_Transit.World.Goods;

namespace Sweet_Transit.World.User
{
    public struct OldFactorySettings
    {
        /*Get_set*/
        public FactoryContainer Input { get; private set; }
        public FactoryContainer Output { get; private set; }
        public OldFactorySettings(FactorySettings settings)
        {
            this.Input = settings.Input;
            this.Output = settings.Output;
        }
    }
}
