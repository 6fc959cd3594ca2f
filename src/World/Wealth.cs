/*
 * Keeps the player's coin balance, a capacity that caps earned income, and a lifetime earnings
 * total, plus histories of coins, balance change and travel tax. Add and TaxTravel respect the
 * capacity, while Gift ignores it and Remove floors at zero; all of these lock on the instance.
 * UpdateHistory must be called periodically: it samples the values and resets the travel
 * accumulator, and the Get methods sum the first or second interval of those histories. GetData
 * and SetData handle the same fields in the same order.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Utility;
using Sweet_Transit.Helper;
using Sweet_Transit.UIPresets;



namespace Sweet_Transit.World
{
    public class Wealth
    {
        public int Coins { get; private set; }

        /// <summary>
        /// The total coins using in the game
        /// </summary>
        public long Made_total { get; private set; }

        /// <summary>
        /// The amount of coins can be used
        /// </summary>
        public int Capacity { get; private set; }




        public Wealth(int coins = 0)
        {
            Coins = coins;
            Made_total = 0;
            history_coins = new(GoodsGraph.Sum, 60, 60, 60);
            history_balance = new(GoodsGraph.Sum, 60, 60, 60);
            history_travel_tax = new(GoodsGraph.Sum, 60, 60, 60);
        }




        readonly STVisual.Utility.ValueHistory<int> history_coins;
        readonly STVisual.Utility.ValueHistory<int> history_balance;
        readonly STVisual.Utility.ValueHistory<int> history_travel_tax;
        int last_coins;
        int travel;
        /// <summary>
        /// Each call records the current coins, the change since the previous call, and the travel
        /// tax summed since the previous call. It then resets the travel counter and remembers
        /// coins for the next change. Example: coins of 500 last time and 620 now write 120 to the
        /// balance history.
        /// </summary>
        public void UpdateHistory()
        {
            history_coins.Write(Coins);
            history_balance.Write(Coins - last_coins);
            history_travel_tax.Write(travel);
            travel = 0;
            last_coins = Coins;
        }

        public int GetTravelBalance()
        {
            return GoodsGraph.Sum(history_travel_tax.intervals[0].values);
        }
        public int GetBalancePerMinute()
        {
            return GoodsGraph.Sum(history_balance.intervals[0].values);
        }
        public int GetBalancePerHour()
        {
            return GoodsGraph.Sum(history_balance.intervals[1].values);
        }

        /// <summary>
        /// Add coins without a cap
        /// </summary>
        public void Gift(int amount)
        {
            lock (this)
            {
                Coins += amount;
                Validate();
            }
        }

        /// <summary>
        /// Add to wealth capacity
        /// </summary>
        public void AddCap(int amount)
        {
            lock (this)
            {
                // Any result below zero, such as an overflow past int.MaxValue, is replaced by
                // int.MaxValue.
                Capacity += amount;
                if (Capacity < 0)
                    Capacity = int.MaxValue;
            }
        }

        /// <summary>
        /// Substract from wealth capacity
        /// </summary>
        public void RemoveCap(int amount)
        {
            lock (this)
                Capacity -= amount;
        }

        /// <summary>
        /// Add coins
        /// </summary>
        public int Add(int amount)
        {
            lock (this)
            {
                // Only the room left below Capacity is added and returned: with Capacity 1000 and
                // Coins 950, Add(100) adds and returns 50. When Coins already reach or exceed
                // Capacity, it returns 0.
                amount = Min(amount, Capacity - Coins);
                if (amount <= 0)
                    return 0;

                Coins += amount;
                Made_total += amount;
                Validate();

                return amount;
            }
        }

        public void TaxTravel(int amount)
        {
            lock (this)
            {
                // The full amount counts toward the travel history even when the capacity lets
                // none of it reach Coins.
                travel += amount;
                amount = Min(amount, Capacity - Coins);
                if (amount <= 0)
                    return;

                Coins += amount;
                Made_total += amount;
                Validate();
            }
        }

        /// <summary>
        /// Saturates values that overflowed to negative: Coins and travel become int.MaxValue, and
        /// Made_total is clamped to 4611686018427387903.
        /// </summary>
        private void Validate()
        {
            if (travel < 0)
                travel = int.MaxValue;
            if (Coins < 0)
                Coins = int.MaxValue;
            if (Made_total < 0 || Made_total > 4611686018427387903)
                Made_total = 4611686018427387903;
        }

        /// <summary>
        /// Substract coins
        /// </summary>
        public void Remove(int amount)
        {
            lock (this)
            {
                Coins -= amount;

                // Removing more than is held leaves zero rather than a debt.
                if (Coins < 0)
                    Coins = 0;
            }
        }
        private int Min(int a, int b)
        {
            if (a < b)
                return a;
            return b;
        }




        /// <summary>
        /// Capacity and the travel accumulator are not saved.
        /// </summary>
        public void GetData(SavingStream stream)
        {
            stream += Coins;
            stream += Made_total;
            stream += last_coins;
            ValueHistory.GetData(history_coins, stream);
            ValueHistory.GetData(history_balance, stream);
            ValueHistory.GetData(history_travel_tax, stream);
        }
        public void SetData(SavingHeader header, ReadingStream stream)
        {
            Coins = (int)stream;
            Made_total = (long)stream;
            last_coins = (int)stream;
            ValueHistory.SetData(history_coins, stream);
            ValueHistory.SetData(history_balance, stream);

            // Older saves whose header version is not above the one checked here lack the travel
            // tax history, so it stays as constructed.
            if (header.version > new STVisual.Utility.Version(0, 1, 16))
                ValueHistory.SetData(history_travel_tax, stream);
        }
    }
}
