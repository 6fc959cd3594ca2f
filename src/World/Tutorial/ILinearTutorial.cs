/*
 * Linear tutorial contract: Update, Finished to check completion, and Close.
 */
namespace Sweet_Transit.World.Tutorial
{
    public interface ILinearTutorial
    {
        void Close();
        void Update();
        bool Finished();
    }
}
