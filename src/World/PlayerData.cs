/*
 * Tracks a named player's money and an income counter that collects every change until ResetIncome
 * clears it. Both change under a lock on the instance. GetData and SetData save and load name,
 * money and income in that order.
 */
using STMG.Utility;

namespace Sweet_Transit.World
{
    public class PlayerData
    {
        /// <summary>
        /// current money amount for player (or society)
        /// </summary>
        public int Money { get; private set; }

        /// <summary>
        /// change from last detach
        /// </summary>
        public int Income { get; private set; }

        /// <summary>
        /// name of the player
        /// </summary>
        public string Name { get; private set; }

        public PlayerData(string name) => Name = name;

        public void IncrementMoney(int value)
        {
            lock (this)
            {
                // With money 100 and income 0, IncrementMoney(-30) leaves money at 70 and income
                // at -30.
                Money += value;
                Income += value;
            }
        }

        public void ResetIncome()
        {
            lock (this)
                Income = 0;
        }

        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += Name;
            stream += Money;
            stream += Income;
        }

        public void SetData(SavingHeader header, ReadingStream stream)
        {
            Name = (string)stream;
            Money = (int)stream;
            Income = (int)stream;
        }
    }
}
