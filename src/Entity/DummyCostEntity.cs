/*
 * Builds a combined upkeep for a whole train: the coin upkeep of every wagon is summed, and the
 * goods upkeep of all wagons is merged into one entry per goods type. For example, one wagon
 * costing 2 of some goods and another costing 3 of the same goods give a single entry of 5.
 */
using STVisual.Utility;

namespace Sweet_Transit.Entity;

public class DummyCostEntity : EntityWithCost
{
    public DummyCostEntity(World.User.Train train)
    {
        GrowArray<Entity.Goods.GoodsCost> upkeep_array = new GrowArray<Entity.Goods.GoodsCost>(8);
        Upkeep_coins_cost = 0;
        for (int i = 0; i < train.wagons.Length; i++)
        {
            WagonEntity wagon = train.wagons[i].entity;
            AddCost(wagon.Upkeep, upkeep_array);
            Upkeep_coins_cost += train.wagons[i].entity.Upkeep_coins_cost;
        }
        Upkeep = upkeep_array.ToArray();
    }

    private void AddCost(Entity.Goods.GoodsCost[] items, GrowArray<Entity.Goods.GoodsCost> target)
    {
        for (int i = 0; i < items.Length; i++)
        {
            AddCost(items[i], target);
        }
    }

    private void AddCost(Entity.Goods.GoodsCost item, GrowArray<Entity.Goods.GoodsCost> target)
    {
        // Linear search by goods: a match adds the amount to the existing entry, and otherwise a
        // new GoodsCost is appended with the item's goods and amount.
        for (int i = 0; i < target.Count; i++)
        {
            if (target[i].Goods == item.Goods)
            {
                target[i].Add(item.Amount);
                return;
            }
        }
        target.Add(new Entity.Goods.GoodsCost(item.Goods, item.Amount));
    }

    /// <summary>
    /// Is the entity free of construction cost?
    /// </summary>
    /// <returns>True/False</returns>
    public override bool IsFree()
    {
        return false;
    }

    /// <summary>
    /// Is the removal of the entity free of construction cost?
    /// </summary>
    /// <returns>True/False</returns>
    public override bool IsFreeRemove()
    {
        return false;
    }
}
