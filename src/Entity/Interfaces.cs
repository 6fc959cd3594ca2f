/*
 * Two single-method contracts, one for things that unlock goods and one for things that unlock
 * people.
 */
namespace Sweet_Transit.Entity
{
    public interface IUnlockGoods
    {
        void UnlockGoods();
    }

    public interface IUnlockPeople
    {
        void UnlockPeople();
    }
}
