/*
 * A square tile showing an entity's icon with a gold count label at the bottom. Amount and
 * capacity are summed through Update, and the label changes only when UpdateText runs, so callers
 * add counts first and refresh the text afterwards.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.HudInfo;
using STVisual.Utility;
namespace Sweet_Transit.UIPresets.Warehouse;
public class GoodsUI
{
	private ControlCollection main_collection;

	private Label label_count;

	public EntityWithIcon Entity { get; private set; }

	public int Amount { get; private set; }

	public int Capacity { get; private set; }

	public IControl Main_control => main_collection;

	public GoodsUI(GoodsEntity entity, int amount, int capacity)
	{
		Entity = entity;
		GetMainControl();
		GetIcon(28f, 0.75f);
		GetLabel();
		Update(amount, capacity);
	}

	/// <summary>
	/// Same as the goods constructor, except the icon sits at the top at zoom 0.7 instead of 28
	/// pixels down at 0.75.
	/// </summary>
	public GoodsUI(PeopleEntity entity, int amount, int capacity)
	{
		Entity = entity;
		GetMainControl();
		GetIcon(0f, 0.7f);
		GetLabel();
		Update(amount, capacity);
	}

	public void Invalidate()
	{
		Amount = 0;
		Capacity = 0;
	}

	public void UpdateFull(int amount, int capacity)
	{
		Invalidate();
		Update(amount, capacity);
		UpdateText();
	}

	/// <summary>
	/// Adds to the totals rather than replacing them, so several sources can share one tile;
	/// Update(5, 10) then Update(3, 0) gives Amount 8 and Capacity 10.
	/// </summary>
	public void Update(int amount, int capacity)
	{
		Amount += amount;
		Capacity += capacity;
	}

	public void UpdateText()
	{
		// Amounts above this bound show only the infinity sign, with no capacity.
		if (Amount > 268435456)
		{
			label_count.Text = "∞";
			return;
		}
		// Negative amounts display as 0.
		string amount = (Amount <= 0) ? "0" : HudInfoUI.GetAmount(Amount);
		// With a capacity the label reads amount, a slash, then capacity; without one it shows the
		// amount alone.
		if (Capacity > 0)
		{
			label_count.Text = $"{amount}/{HudInfoUI.GetAmount(Capacity)}";
		}
		else
		{
			label_count.Text = amount ?? "";
		}
	}

	public void AddControl(IControl control)
	{
		main_collection.Transfer(control);
	}

	private void GetMainControl()
	{
		main_collection = new ControlCollection(new ContentRectangle(0f, 0f, 128f, 128f, 1f));
		main_collection.mouse_pass = false;
		main_collection.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));
	}

	private void GetIcon(float offset, float zoom)
	{
		Image icon = new Image(Entity.Icon);
		icon.Location_local = new Vector2(0f, offset);
		icon.horizontal_alignment = HorizontalAlignment.Center;
		icon.Zoom_local = zoom;
		main_collection.Transfer(icon);
	}

	private void GetLabel()
	{
		label_count = LabelPresets.GetDefaultCenter("");
		label_count.vertical_alignment = VerticalAlignment.Bottom;
		label_count.Color = LabelPresets.Color_gold;
		label_count.Margin_local = new FloatSpace(8f);
		main_collection.Transfer(label_count);
	}
}
