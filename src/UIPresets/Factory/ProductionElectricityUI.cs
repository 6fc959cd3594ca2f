/*
 * Shows a power producer's electricity as a text tile that lines up with the goods rows of a
 * production view. The constructor's flag picks the direction: output shows current over produced
 * power, and input shows provided over consumed power. The label rewrites its text on every
 * update. Place reuses the goods-row layout, and the panel starts transparent so the first Place
 * fades it in.
 */
using STMG.UI.Control;
using STMG.UI.Utility;
using STVisual.Utility;
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.World;
using Sweet_Transit.UIPresets.Warehouse;
using Sweet_Transit.World.Goods;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World.Power;

namespace Sweet_Transit.UIPresets.Factory;

public class ProductionElectricityUI
{
    public IControl Main_control => main_panel;

    private PowerProducer power;
    private Panel main_panel;

    public ProductionElectricityUI(PowerProducer settings, bool output)
    {
        power = settings;
        GetMainPanel();
        
        if (output) GetOutput();
        else GetInput();
    }

    public void Place(int i, int count)
    {
        ProductionGoodsUI.Place(i, count, main_panel);
    } 


    private void GetMainPanel()
    {
        // Uses the same 77 px height and margin as a goods row, so the tiles stack evenly with the
        // goods rows.
        main_panel = new Panel(new ContentRectangle(0, 0, 77, 77, 1), GraphicsCollection.Panel_paper);
        main_panel.Margin_local = new FloatSpace(ProductionGoodsUI.Margin);
        main_panel.horizontal_alignment = HorizontalAlignment.Stretch;
        main_panel.vertical_alignment = VerticalAlignment.Center;
        main_panel.Opacity = 0;
        main_panel.use_multi_texture = true;

        // Closing fades the tile out over 0.2 s.
        main_panel.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
    }

    private void GetOutput()
    {
        Label _label = LabelPresets.GetDefaultCenter("");
        _label.Color = LabelPresets.Color_gold;

        _label.OnUpdate += () => { _label.Text = power.Current.GetPower() + "/" + power.Production.GetPower(); };

        main_panel.TransferContent(_label);
    }

    private void GetInput()
    {
        Label _label = LabelPresets.GetDefaultCenter("");
        _label.Color = LabelPresets.Color_gold;

        _label.OnUpdate += () => { _label.Text = (power.Provided).GetPower() + "/" + power.Consumption.GetPower(); };

        main_panel.TransferContent(_label);
    }
}
