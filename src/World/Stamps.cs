/*
 * Tracks a stamp balance that grows through Add and shrinks through Remove and Upgrade, recording
 * its total and per-call change into two value histories. Each Upgrade spends the current Cost,
 * raises it and runs the chosen StampsData action. Cost itself is not saved, so SetData rebuilds
 * it by replaying IncreaseCost once per saved upgrade.
 */
using STMG.Utility;
using STVisual.Utility;

namespace Sweet_Transit.World;

public class Stamps
{
    public int Amount { get; private set; }
    public int Cost { get; private set; }
    public StampsData[] Upgrades { get; private set; }

    private string name;
    public string Name => Main.data.Localization.GetInfoPanel(name);
    public string Info => Main.data.Localization.GetInfoPanel(name + "_info");

    private float factor;
    private int last_amount;
    private float cost_step;
    private int up_count;
    private ValueHistory<int> history;
    private ValueHistory<int> history_balance;

    public Stamps(string name, params StampsData[] upgrades)
    {
        this.name = name;
        Cost = GameData.Defaults.stamps_cost;
        cost_step = GameData.Defaults.stamps_cost_step;
        Upgrades = upgrades;
        history = new ValueHistory<int>(GoodsGraph.Sum, new int[] { 60, 60, 60 });
        history_balance = new ValueHistory<int>(GoodsGraph.Sum, new int[] { 60, 60, 60 });
    }

    public void UpdateHistory()
    {
        history.Write(Amount);
        history_balance.Write(Amount - last_amount);
        last_amount = Amount;
    }

    public void Upgrade(int id)
    {
        if (!Main.World.edit_mode)
        {
            Amount -= Cost;
            // Lowering last_amount by the same Cost keeps the spend out of the next balance entry.
            last_amount -= Cost;
        }
        IncreaseCost();
        up_count++;
        Upgrades[id].Invoke();
    }

    private void IncreaseCost()
    {
        // Rounds to nearest, then down to a multiple of 10 with a floor of 10; with Cost 250 and a
        // step of 0.25, add is 63, becomes 60, and Cost becomes 310.
        int add = (int)(Cost * cost_step + 0.5f);
        if (add < 10) add = 10;
        else if (add % 10 != 0) add = add / 10 * 10;
        Cost += add;
        // A negative Cost means the sum overflowed, so both overflow and excess clamp to the
        // limit.
        if (Cost < 0 || Cost > GameData.Defaults.stamps_cost_limit) Cost = GameData.Defaults.stamps_cost_limit;
    }

    public int GetBalancePerMinute() => GoodsGraph.Sum(history_balance.intervals[0].values);
    public int GetBalancePerHour() => GoodsGraph.Sum(history_balance.intervals[1].values);

    public void Add(int amount)
    {
        if (amount <= 0) return;
        lock (this)
        {
            Amount += amount;
            // A wrap past int.MaxValue turns negative, which is clamped back to int.MaxValue.
            if (Amount < 0) Amount = int.MaxValue;
        }
    }

    public void Add(float amount)
    {
        if (amount <= 0) return;
        lock (this)
        {
            // Fractions accumulate in factor: adding 0.4 three times gives 1.2, so Amount rises by
            // 1 and 0.2 carries over.
            factor += amount;
            int add = (int)factor;
            if (add > 0)
            {
                Amount += add;
                factor -= add;
            }
            if (Amount < 0) Amount = int.MaxValue;
        }
    }

    public void Remove(int amount)
    {
        lock (this)
        {
            // Removing more than is held empties the balance instead of going negative.
            if (amount > Amount)
            {
                Amount = 0;
                return;
            }
            Amount -= amount;
        }
    }

    public void GetData(SavingStream stream)
    {
        stream += Amount;
        stream += last_amount;
        stream += factor;
        ValueHistory.GetData(history, stream);
        ValueHistory.GetData(history_balance, stream);
        stream += up_count;
    }

    public void SetData(SavingHeader header, ReadingStream stream)
    {
        Amount = stream;
        last_amount = stream;
        factor = stream;
        ValueHistory.SetData(history, stream);
        ValueHistory.SetData(history_balance, stream);
        // Saves older than this header version lack up_count, leaving Cost at its default.
        if (header.version < new STVisual.Utility.Version(0, 3, 6)) return;
        up_count = stream;
        for (int i = 0; i < up_count; i++)
            IncreaseCost();
    }
}
