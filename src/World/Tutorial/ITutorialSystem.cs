/*
 * Tutorial system contract: an Enabled flag with Enable and Disable, Prepare, Update, and saving
 * and loading through a header and stream.
 */
using STMG.Utility;

namespace Sweet_Transit.World.Tutorial
{
    public interface ITutorialSystem
    {
        bool Enabled { get; }

        void Update();

        void Disable();
        void Enable();

        void Prepare();

        void GetData(SavingHeader header, SavingStream stream);
        void SetData(SavingHeader header, ReadingStream stream);
    }
}
