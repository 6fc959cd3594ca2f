/*
 * Route condition that compares a train's average cargo fill against a threshold. The fill is a
 * fraction, with 1 shown as 100%. The condition passes at or below the threshold when less is set,
 * and at or above it otherwise. It can be built from values, from a definition entry or from a
 * save stream, and writes itself back through Record or GetData.
 */
using Microsoft.Xna.Framework.Input;
using STMG.UI.Control;
using STVisual.DefReader;

namespace Sweet_Transit.World.TrainData;

public class CargoCondition : ITrainRouteCondition
{
    /// <summary>
    /// Threshold fraction. GetCargo also returns this value when no wagon is counted, and then
    /// Accepted passes in either direction.
    /// </summary>
    public float percent;
    public bool less;

    public bool Is_and { get; set; }
    public RouteConditionTypes Condition_type { get => RouteConditionTypes.Cargo; }

    public CargoCondition(float percent, bool less)
    {
        this.percent = percent;
        this.less = less;
    }

    public CargoCondition(SavingHeader header, STMG.Utility.ReadingStream stream)
    {
        SetData(header, stream);
    }

    public CargoCondition(DefValueArray definition)
    {
        Is_and = definition.GetBool("and", false);
        percent = definition.GetFloat("percent", default);
        less = definition.GetBool("less", default);
    }

    public bool Accepted(TrainNavigation navigation)
    {
        if (navigation.Current_node == null) return true;

        float p = GetCargo(navigation);
        // Example: percent 0.5 with less false, and two counted wagons at 0.8 and 0.4, gives p =
        // 0.6, so the condition passes.
        return less ? p <= percent : p >= percent;
    }

    public float GetCargo(TrainNavigation navigation)
    {
        if (navigation.Current_node == null) return 0;

        float fill = 0;
        int wagons_counted = 0;
        // Only wagons with capacity are asked. wagons_counted is passed by reference so that each
        // wagon call can add to the divisor.
        for (int i = 0; i < navigation.Parent.wagons.Length; i++)
        {
            if (navigation.Parent.wagons[i].Goods.Capacity > 0)
                fill += navigation.Parent.wagons[i].GetCargoPercentage(navigation.Current_node.Transfer_settings.Goods, ref wagons_counted);
        }

        return wagons_counted == 0 ? percent : fill / wagons_counted;
    }

    public string GetCargoPercent(TrainNavigation navigation)
    {
        // The cast truncates, so 0.667 shows as "66%".
        return $"{(int)(GetCargo(navigation) * 100)}%";
    }

    public bool AcceptedOptional(TrainNavigation navigation)
    {
        return Accepted(navigation);
    }

    public DefValueArray Record(int id)
    {
        DefValueArray a = new(null, 0, id.ToString());

        a.Write("type", (int)Condition_type);
        a.Write("and", Is_and);
        a.Write("percent", percent);
        a.Write("less", less);

        return a;
    }

    public void GetData(SavingHeader header, STMG.Utility.SavingStream stream)
    {
        // The type byte comes first. The fields follow in the order SetData reads them back, so
        // changing one order without the other breaks loading.
        stream += (byte)(Condition_type);
        stream += Is_and;
        stream += percent;
        stream += less;
    }

    public void SetData(SavingHeader header, STMG.Utility.ReadingStream stream)
    {
        Is_and = stream;
        percent = stream;
        less = stream;
    }
}
