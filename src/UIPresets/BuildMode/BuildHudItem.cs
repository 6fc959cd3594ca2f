/*
 * One build-mode HUD button: a square ControlCollection holding an icon, a trim and a hidden
 * highlight that animates on hover and press. Each frame its OnUpdate handler recomputes Locked
 * from world unlock thresholds, or for the Selection type checks the current selection, and sets
 * enabled, which tints the icon and gates hover and press. Pressing an enabled button writes its
 * list type into BuildHud.List_type and opens BuildListUI. Resting the mouse on it shows a
 * localized tooltip for its category.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.Helper;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.UIPresets.BuildMode;

public class BuildHudItem
{
	public const int Margin = 8;

	private const int Bounds = 128;

	public ControlCollection Main_control { get; private set; }

	/// <summary>
	/// Starts true and, because UpdateEnabled only recomputes it while still locked, never returns
	/// to true once cleared.
	/// </summary>
	public bool Locked { get; private set; }

	private BuildHud.ListType list_type;

	private STMG.UI.Control.Image icon;

	private bool enabled = true;

	/// <summary>
	/// Uses the warehouse info trim scaled 4/3 of the icon zoom; with zoom 0.6 the trim is drawn at
	/// 0.8.
	/// </summary>
	public BuildHudItem(STMG.UI.ISpriteUI icon, float zoom, BuildHud.ListType list_type)
	{
		Locked = true;
		this.list_type = list_type;
		GetMainControl(zoom);
		GetIcon(icon, GraphicsCollection.Warehouse_info_trim, zoom, 4f / 3f);
		// enabled starts true, so this call passes the change check and tints the icon gray; it
		// must follow GetIcon because the icon is used here.
		SetEnabled(value: false);
	}

	public BuildHudItem(STMG.UI.ISpriteUI icon, STMG.UI.ISpriteUI trim, float zoom, BuildHud.ListType list_type)
	{
		Locked = true;
		this.list_type = list_type;
		GetMainControl(zoom);
		GetIcon(icon, trim, zoom);
		SetEnabled(value: false);
	}

	/// <summary>
	/// Grays the icon regardless of state; MapExit restores the tint that matches enabled.
	/// </summary>
	public void MapEnter()
	{
		icon.Color = Color.Gray;
	}

	public void MapExit()
	{
		if (enabled)
		{
			icon.Color = Color.White;
		}
		else
		{
			icon.Color = Color.Gray;
		}
	}

	/// <summary>
	/// The color is only written on an actual change of state.
	/// </summary>
	public void SetEnabled(bool value)
	{
		if (enabled != value)
		{
			enabled = value;
			if (value)
			{
				icon.Color = Color.White;
			}
			else
			{
				icon.Color = Color.Gray;
			}
		}
	}

	private void GetMainControl(float zoom)
	{
		// The square side is 128 times zoom, so zoom 0.75 gives a 96 by 96 button with an 8 pixel
		// margin. mouse_pass is false so the button, not the panel beneath, receives mouse events.
		Main_control = new ControlCollection(new ContentRectangle(0f, 0f, 128f * zoom, 128f * zoom, 1f));
		Main_control.mouse_pass = false;
		Main_control.horizontal_alignment = HorizontalAlignment.Right;
		Main_control.vertical_alignment = VerticalAlignment.Bottom;
		Main_control.Margin_local = new FloatSpace(8f);
		if (list_type == BuildHud.ListType.Selection)
		{
			Main_control.OnUpdate += UpdateEnabledSelected;
		}
		else
		{
			Main_control.OnUpdate += UpdateEnabled;
		}
		Main_control.OnMouseStillTime += GetTooltip;
	}

	/// <summary>
	/// Layers are added in order icon, trim, highlight. The highlight starts at zoom 0 and opacity
	/// 0; entering grows it to the icon zoom, pressing shrinks it to 0.85 times that over 0.1
	/// seconds, and releasing restores it.
	/// </summary>
	private void GetIcon(STMG.UI.ISpriteUI icon, STMG.UI.ISpriteUI trim, float zoom, float trim_zoom = 1f)
	{
		this.icon = new STMG.UI.Control.Image(icon);
		this.icon.horizontal_alignment = HorizontalAlignment.Center;
		this.icon.vertical_alignment = VerticalAlignment.Center;
		this.icon.Zoom_local = zoom;
		Main_control.Transfer(this.icon);
		STMG.UI.Control.Image image = new STMG.UI.Control.Image(trim);
		image.horizontal_alignment = HorizontalAlignment.Center;
		image.vertical_alignment = VerticalAlignment.Center;
		image.Zoom_local = trim_zoom * zoom;
		Main_control.Transfer(image);
		STMG.UI.Control.Image _selection = new STMG.UI.Control.Image(GraphicsCollection.Icon_trim_select);
		_selection.horizontal_alignment = HorizontalAlignment.Center;
		_selection.vertical_alignment = VerticalAlignment.Center;
		_selection.Zoom_local = 0f;
		_selection.Opacity = 0f;
		Main_control.Transfer(_selection);
		Main_control.OnMouseEnter += delegate
		{
			if (enabled)
			{
				Animation animation = AnimationPresets.Opacity(1f, 0.2f);
				animation.Add(AnimationPresets.Zoom(zoom, 0.2f));
				_selection.SetAnimation(animation);
				Main.pointer.Set(PointerControl.PointerType.Hand);
				GameData.Defaults.sound_button_enter.PlayUI();
			}
		};
		// Hiding the highlight and resetting the pointer happen even for a disabled button, so a
		// button disabled while hovered still clears.
		Main_control.OnMouseLeave += delegate
		{
			Animation animation = AnimationPresets.Opacity(0f, 0.2f);
			animation.Add(AnimationPresets.Zoom(0f, 0.2f));
			_selection.SetAnimation(animation);
			Main.pointer.Set(PointerControl.PointerType.Default);
		};
		Main_control.OnMouseRelease += delegate
		{
			if (enabled)
			{
				Animation animation = AnimationPresets.Opacity(1f, 0.2f);
				animation.Add(AnimationPresets.Zoom(zoom, 0.2f));
				_selection.SetAnimation(animation);
			}
		};
		Main_control.OnMousePress += delegate
		{
			if (enabled)
			{
				Animation animation = AnimationPresets.Opacity(1f, 0.1f);
				animation.Add(AnimationPresets.Zoom(zoom * 0.85f, 0.1f));
				_selection.SetAnimation(animation);
				GameData.Defaults.sound_button_press.PlayUI();
				// List_type is set before opening so the list shows this category; the argument to
				// Open is true only when the list was closed.
				BuildHud.List_type = list_type;
				BuildListUI.Open(!BuildListUI.Opened);
			}
		};
	}

	private void UpdateEnabled()
	{
		// A category unlocks as soon as any one of its threshold items is unlocked; edit mode
		// enables the button even while locked.
		if (list_type == BuildHud.ListType.Logistics && Locked)
		{
			Locked = IsLocked(Main.World.threshold.Rails) && IsLocked(Main.World.threshold.Rail_bridges) && IsLocked(Main.World.threshold.Rail_signals) && IsLocked(Main.World.threshold.Stations);
		}
		else if (list_type == BuildHud.ListType.Infrastructure && Locked)
		{
			Locked = IsLocked(Main.World.threshold.Warehouses) && IsLocked(Main.World.threshold.City_halls) && IsLocked(Main.World.threshold.Factories);
		}
		else if (list_type == BuildHud.ListType.Environment && Locked)
		{
			Locked = IsLocked(Main.World.threshold.Trees) && IsLocked(Main.World.threshold.Deco);
		}
		SetEnabled(!Locked || Main.World.edit_mode);
	}

	/// <summary>
	/// Returns true when no item is unlocked, including for an empty array.
	/// </summary>
	private bool IsLocked(ThresholdUnlock[] items)
	{
		for (int i = 0; i < items.Length; i++)
		{
			if (items[i].Unlocked)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Otherwise the button shows the icon of the selected user's cost entity and becomes enabled.
	/// </summary>
	private void UpdateEnabledSelected()
	{
		if (Main.World.selected.User_parent == null || Main.World.selected.User_parent is World.User.Train || Main.World.selected.User_parent is World.User.DepositUser || Main.World.selected.User_parent is World.User.TrainDepotUser)
		{
			SetEnabled(value: false);
			return;
		}
		icon.Graphics = Main.World.selected.User_parent.Cost_entity.Icon;
		SetEnabled(value: true);
	}

	/// <summary>
	/// Infrastructure reads the "industries" keys and Selection the "expansion" keys; a disabled
	/// Selection button adds a hint about selecting. For None the preset stays null and no tooltip
	/// is attached.
	/// </summary>
	private void GetTooltip()
	{
		TooltipPreset tooltipPreset = null;
		switch (list_type)
		{
		case BuildHud.ListType.Environment:
			tooltipPreset = TooltipPreset.GetAdvanced(Main.data.Localization.GetBuildMode("environment"));
			tooltipPreset.AddDescription(Main.data.Localization.GetBuildMode("environment_info"));
			break;
		case BuildHud.ListType.Infrastructure:
			tooltipPreset = TooltipPreset.GetAdvanced(Main.data.Localization.GetBuildMode("industries"));
			tooltipPreset.AddDescription(Main.data.Localization.GetBuildMode("industries_info"));
			break;
		case BuildHud.ListType.Logistics:
			tooltipPreset = TooltipPreset.GetAdvanced(Main.data.Localization.GetBuildMode("logistics"));
			tooltipPreset.AddDescription(Main.data.Localization.GetBuildMode("logistics_info"));
			break;
		case BuildHud.ListType.Selection:
			tooltipPreset = TooltipPreset.GetAdvanced(Main.data.Localization.GetBuildMode("expansion"));
			tooltipPreset.AddDescription(Main.data.Localization.GetBuildMode("expansion_info"));
			if (!enabled)
			{
				tooltipPreset.AddDescription(Main.data.Localization.GetBuildMode("expansion_select"));
			}
			break;
		}
		tooltipPreset?.AddToControlLeft(Main_control);
	}
}
