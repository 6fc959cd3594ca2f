/*
 * Holds goods amounts that are not yet stored anywhere and moves them into the world's warehouse
 * over time. AddGoods merges an amount into the entry for that goods, and Multiply scales every
 * entry. Each Update moves as much of each entry as fits into the warehouse container for that
 * goods, then drops entries that reach zero. GetData and SetData write and read the list as a
 * count followed by pairs of entity id and whole amount.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Goods;

namespace Sweet_Transit.World
{
    /// <summary>
    /// contains items that aren't placed down yet
    ///
    /// periodically sends them to a supply, if present
    /// </summary>
    public class GoodsGift
    {
        private GrowArray<BuildCostItem> goods;

        public GoodsGift()
        {
            goods = new(8);
        }

        public void Multiply(float amount)
        {
            for (int i = 0; i < goods.Count; ++i)
                goods[i].Multiply(amount);
        }

        public void AddGoods(GoodsEntity entity, int amount)
        {
            // A linear search merges the amount into an existing entry for the same goods, so
            // entries added here stay one per goods, and only an unseen entity is appended.
            for (int i = 0; i < goods.Count; ++i)
                if (goods[i].Goods == entity)
                {
                    goods[i].AddCost(amount);
                    return;
                }
            goods.Add(new BuildCostItem(entity, amount));
        }

        public void Update()
        {
            // With no warehouse the goods simply wait, and later Updates try again.
            if (goods.Count == 0 || Main.World.warehouse == null)
                return;

            // Walks backwards so RemoveAt shifts only entries that were already visited.
            for (int i = goods.Count - 1; i >= 0; --i)
                if (TryPlaceGoods(ref goods.Items[i]))
                    goods.RemoveAt(i);
        }

        private bool TryPlaceGoods(ref BuildCostItem item)
        {
            Container container = Main.World.warehouse.GetGoodsContainer(item.Goods);
            if (container == null)
                return false;

            // Places only what fits: with 30 free and 50 pending, 30 go in and 20 stay for a later
            // Update. The amount is truncated to int first.
            int amount = Min(container.Free, (int)item.Amount);
            if (amount == 0)
                return false;

            container.Fill(amount);
            item.AddCost(-amount);
            // True only when the entry is used up, which tells Update to remove it.
            return item.Amount == 0;
        }

        private int Min(int a, int b) => a < b ? a : b;

        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += goods.Count;
            for (int i = 0; i < goods.Count; ++i)
            {
                stream += header.AddEntity(goods[i].Goods);
                // The amount is saved as an int, so any fraction left by Multiply is dropped.
                stream += (int)goods[i].Amount;
            }
        }

        public void SetData(SavingHeader header, ReadingStream stream)
        {
            for (int i = (int)stream; i > 0; --i)
            {
                GoodsEntity goods = header.GetEntity<GoodsEntity>((int)stream);
                int amount = (int)stream;

                // The id and amount are read even for unknown goods, so the stream stays aligned.
                if (goods == null)
                    continue;

                this.goods.Add(new BuildCostItem(goods, amount));
            }
        }
    }
}
