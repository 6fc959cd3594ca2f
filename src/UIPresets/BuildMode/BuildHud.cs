/*
 * Builds the build-mode HUD panel in the bottom-right corner with four BuildHudItem buttons, and
 * keeps the most recently constructed instance in a static field so the static members act on it.
 * Get constructs that instance and returns its panel; until then every static member either does
 * nothing or reports None or locked. List_type records which build list the player chose, and
 * Show, Reopen and Close use it to drive BuildListUI. A per-frame Update moves an open Selection
 * list to Logistics once the current selection can no longer be expanded.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using System;

namespace Sweet_Transit.UIPresets.BuildMode;

public class BuildHud
{
	public enum ListType
	{
		None,
		Logistics,
		Infrastructure,
		Environment,
		Selection
	}

	private const int Distance_selection = -6;

	private const int Distance_environment = 101;

	private const int Distance_edge = -1;

	private const int Distance_main = 129;

	private STMG.UI.Control.Panel main_panel;

	private static BuildHud main;

	private BuildHudItem selection;

	private BuildHudItem logistics;

	private BuildHudItem infrastructure;

	private BuildHudItem environment;

	private ListType list_type;

	public static bool Opened => List_type != ListType.None;

	/// <summary>
	/// Each lock flag reads true when no HUD exists; edit mode overrides a locked button.
	/// </summary>
	public static bool Infrastructure_locked => main == null || (main.infrastructure.Locked && !Main.World.edit_mode);

	public static bool Logistics_locked => main == null || (main.logistics.Locked && !Main.World.edit_mode);

	public static bool Environment_locked => main == null || (main.environment.Locked && !Main.World.edit_mode);

	public static ListType List_type
	{
		get
		{
			if (main != null)
			{
				return main.list_type;
			}
			return ListType.None;
		}
		set
		{
			if (main != null)
			{
				main.list_type = value;
			}
		}
	}

	/// <summary>
	/// Registers itself as the shared instance before building controls, so later static calls
	/// reach this panel.
	/// </summary>
	private BuildHud()
	{
		main = this;
		GetMainControl();
	}

	public static IControl Get()
	{
		return new BuildHud().main_panel;
	}

	/// <summary>
	/// Animates opacity and zoom back to 1 over 0.2 seconds and restores mouse input, then reopens
	/// the list the player last chose when build-mode HUD limitations allow.
	/// </summary>
	public static void Show()
	{
		if (main != null)
		{
			Animation animation = AnimationPresets.Opacity(1f, 0.2f);
			animation.Add(AnimationPresets.Zoom(1f, 0.2f));
			main.main_panel.SetAnimation(animation);
			main.main_panel.Mouse_visible = true;
			if (List_type != ListType.None && Main.World.Limitations.Hud_bm)
			{
				Reopen();
			}
		}
	}

	/// <summary>
	/// Closes the list on the map but keeps List_type, so a later Show can reopen the same
	/// category.
	/// </summary>
	public static void Hide()
	{
		if (main != null)
		{
			BuildListUI.CloseOnMap();
			Animation animation = AnimationPresets.Opacity(0f, 0.2f);
			animation.Add(AnimationPresets.Zoom(0f, 0.2f));
			main.main_panel.SetAnimation(animation);
			main.main_panel.Mouse_visible = false;
		}
	}

	/// <summary>
	/// An invalid Selection list is cleared to None rather than opened.
	/// </summary>
	public static void Reopen()
	{
		if (main == null || !Main.World.Limitations.Hud_bm || List_type == ListType.None)
		{
			return;
		}
		if (List_type == ListType.Selection && SelectionIsInvalid())
		{
			List_type = ListType.None;
		}
		else
		{
			BuildListUI.Open(play_sound: true);
		}
	}

	public static void OnUnlock()
	{
		BuildListUI.OnUnlock();
	}

	/// <summary>
	/// Clearing List_type first means a following Reopen or Show will not bring the list back.
	/// </summary>
	public static void Close()
	{
		List_type = ListType.None;
		BuildListUI.Close();
	}

	/// <summary>
	/// Runs only while the panel is attached and not closing; an invalid Selection list falls back
	/// to Logistics and reopens with sound.
	/// </summary>
	private void Update()
	{
		if (main_panel.Ui != null && !main_panel.Closing && Main.World.Limitations.Hud_bm && List_type == ListType.Selection && SelectionIsInvalid())
		{
			List_type = ListType.Logistics;
			BuildListUI.Open(play_sound: true);
		}
	}

	/// <summary>
	/// Selections with no user parent, or whose parent is a train, deposit or train depot, cannot
	/// be expanded; BuildHudItem.UpdateEnabledSelected uses the same four cases.
	/// </summary>
	private static bool SelectionIsInvalid()
	{
		if (Main.World.selected.User_parent == null || Main.World.selected.User_parent is World.User.Train || Main.World.selected.User_parent is World.User.DepositUser)
		{
			return true;
		}
		return Main.World.selected.User_parent is World.User.TrainDepotUser;
	}

	private void GetMainControl()
	{
		// The panel starts at opacity 0 and zoom 0 and grows in only when the HUD is allowed;
		// otherwise it stays hidden and ignores the mouse. mouse_pass lets clicks on empty panel
		// area reach the map.
		main_panel = new STMG.UI.Control.Panel(GraphicsCollection.Panel_bm);
		main_panel.mouse_pass = true;
		main_panel.use_multi_texture = true;
		main_panel.horizontal_alignment = HorizontalAlignment.Right;
		main_panel.vertical_alignment = VerticalAlignment.Bottom;
		main_panel.OnUpdate += Update;
		main_panel.Opacity = 0f;
		main_panel.Zoom_local = 0f;
		if (Main.World.Limitations.Hud_bm)
		{
			Animation animation = AnimationPresets.Opacity(1f, 0.2f);
			animation.Add(AnimationPresets.Zoom(1f, 0.2f));
			main_panel.SetAnimation(animation);
		}
		else
		{
			main_panel.Mouse_visible = false;
		}
		ControlCollection controlCollection = new ControlCollection(ContentRectangle.Stretched);
		main_panel.TransferContent(controlCollection);
		Image image = new Image(GraphicsCollection.Panel_bm_trim);
		image.horizontal_alignment = HorizontalAlignment.Right;
		image.vertical_alignment = VerticalAlignment.Bottom;
		controlCollection.Transfer(image);
		GetButtons(controlCollection);
	}

	private void GetButtons(ControlCollection collection)
	{
		// Offsets are measured from the bottom-right corner. The selection button starts with the
		// first warehouse's icon, which UpdateEnabledSelected swaps for the selected object's icon
		// while enabled.
		selection = new BuildHudItem(Main.data.Warehouses[0].Icon, GraphicsCollection.Icon_trim, 1f, ListType.Selection);
		selection.Main_control.Location_local = new Vector2(6f);
		collection.Transfer(selection.Main_control);
		environment = new BuildHudItem(GraphicsCollection.Build_environment, 0.6f, ListType.Environment);
		environment.Main_control.Location_local = new Vector2(-101f);
		collection.Transfer(environment.Main_control);
		logistics = new BuildHudItem(GraphicsCollection.Build_logistics, 0.75f, ListType.Logistics);
		logistics.Main_control.Location_local = new Vector2(-129f, 1f);
		collection.Transfer(logistics.Main_control);
		infrastructure = new BuildHudItem(GraphicsCollection.Build_industries, 0.75f, ListType.Infrastructure);
		infrastructure.Main_control.Location_local = new Vector2(1f, -129f);
		collection.Transfer(infrastructure.Main_control);
	}
}
