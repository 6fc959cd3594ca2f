/*
 * Contract for exchanging passengers with a PersonLinkContainer under a train's navigation. The
 * calls receive, provide or swap an amount, and each returns a bool.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.World.TrainData;

namespace Sweet_Transit.World.People
{
    public interface IPeopleTransfer
    {
        bool Receive(TrainNavigation navigation, PersonLinkContainer from, int amount);
        bool Provide(TrainNavigation navigation, PersonLinkContainer to, int amount);
        /// <summary>
        /// The byte[] overloads add a types argument to the same receive, provide and swap calls.
        /// </summary>
        bool Receive(TrainNavigation navigation, PersonLinkContainer from, int amount, byte[] types);
        bool Provide(TrainNavigation navigation, PersonLinkContainer to, int amount, byte[] types);

        bool Swap(TrainNavigation navigation, PersonLinkContainer with, int amount);
        bool Swap(TrainNavigation navigation, PersonLinkContainer with, int amount, byte[] types);
    }
}
