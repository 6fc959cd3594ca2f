/*
 * Stores the HUD slot for one goods type as a byte, where byte.MaxValue means no slot and Created
 * is false. Hide clears both the slot and Visible, while Show sets Visible only.
 */
using Sweet_Transit.Entity;

namespace Sweet_Transit.UIPresets.HudInfo
{
  public class GoodsVisualData
  {
    public GoodsEntity Goods { get; private set; }
    public byte Position { get; private set; }
    public bool Visible { get; private set; }

    public bool Created => Position != byte.MaxValue;

    public GoodsVisualData(GoodsEntity goods)
    {
      Goods = goods;
      Invalidate();
      Visible = true;
    }

    public void SetPosition(int position)
    {
      // A slot of 255 would read as not created.
      Position = (byte)position;
      Visible = true;
    }

    public void Show()
    {
      Visible = true;
    }

    public void Hide()
    {
      Invalidate();
      Visible = false;
    }

    public void Invalidate()
    {
      Position = byte.MaxValue;
    }
  }
}
