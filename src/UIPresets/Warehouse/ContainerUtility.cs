/*
 * Extension helpers that drop goods tiles whose amount has fallen to zero, closing each one's
 * control with its animation, and refresh the label of every tile that stays. Invalidate zeroes
 * all tiles so counts can be summed again before pruning.
 */
using STVisual.Utility;
namespace Sweet_Transit.UIPresets.Warehouse;
public static class ContainerUtility
{
	public static void RemoveInvalid(this GrowArray<GoodsUI> goods)
	{
		// Walks backward so RemoveAt never shifts a tile that has not been checked yet.
		for (int i = goods.Count - 1; i >= 0; i--)
		{
			if (goods[i].Amount == 0)
			{
				goods[i].Main_control.CloseWithAnimation();
				goods.RemoveAt(i);
			}
			else
			{
				goods[i].UpdateText();
			}
		}
	}

	public static void RemoveInvalidCapacity(this GrowArray<GoodsUI> goods)
	{
		for (int i = goods.Count - 1; i >= 0; i--)
		{
			if (goods[i].Amount == 0 && goods[i].Capacity == 0)
			{
				goods[i].Main_control.CloseWithAnimation();
				goods.RemoveAt(i);
			}
			else
			{
				goods[i].UpdateText();
			}
		}
	}

	/// <summary>
	/// An array cannot shrink, so zero tiles are only closed and stay in place; the return value
	/// counts the tiles still shown.
	/// </summary>
	public static int RemoveInvalid(this GoodsUI[] goods)
	{
		int count = 0;
		for (int i = 0; i < goods.Length; i++)
		{
			if (goods[i].Amount == 0)
			{
				goods[i].Main_control.CloseWithAnimation();
				continue;
			}
			goods[i].UpdateText();
			count++;
		}
		return count;
	}

	public static void Invalidate(this GrowArray<GoodsUI> goods)
	{
		for (int i = 0; i < goods.Count; i++)
		{
			goods[i].Invalidate();
		}
	}

	public static void Invalidate(this GoodsUI[] goods)
	{
		for (int i = 0; i < goods.Length; i++)
		{
			goods[i].Invalidate();
		}
	}
}
