/*
 * Builds a main menu panel whose two header tabs switch one scrollable area between changelog
 * entries read from changelog.txt in the game folder and the mods in Modding.Order. Get creates an
 * instance, and the constructor builds the grid, then the headers, then the content area, which
 * ends by selecting the changelog. Select clears the area, builds the chosen view and then calls
 * ValidateScroll. Each view sets _content.Size_local so that ValidateScroll can compare it with
 * the 750-pixel viewport. _selected is read on every update to enable or disable the header
 * buttons, and _ask_restart limits the restart notice to once per panel.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.GameData;
using System;
using System.IO;
using STMG.UI;

namespace Sweet_Transit.UIPresets.MainMenu;

/// <summary>
/// Main menu panel to view updated changes and mods.
/// </summary>
public partial class FeaturesUI
{
    private enum Selected
    {
        Changelog,
        Mods
    }

    public const int Height = 800;
    /// <summary>
    /// 600 pixels wide normally and 500 with the compact UI setting; the header buttons and the
    /// changelog text wrapping both derive from this value.
    /// </summary>
    public static int Width => !Main.settings.compact_ui ? 600 : 500;

    public IControl Main_control => _main_grid;

    private Grid _main_grid;
    private ScrollPresets _scroll;
    private ControlCollection _content;
    private Selected _selected;
    /// <summary>
    /// Set the first time a toggle leaves a mod's load flag different from its loaded flag, so the
    /// restart notice appears at most once per instance.
    /// </summary>
    private bool _ask_restart;

    /// <summary>
    /// The order is required: GetHeaders and GetContent place controls into _main_grid, and
    /// GetContent ends with Select, which needs _scroll and _content to exist.
    /// </summary>
    private FeaturesUI()
    {
        GetGrid();
        GetHeaders();
        GetContent();
    }

    public static IControl Get()
    {
        FeaturesUI _features = new();
        return _features.Main_control;
    }

    private void GetGrid()
    {
        // Two columns hold the header tabs. Row 0 is fixed at 50 pixels and row 1 takes the rest
        // of the 800 height.
        _main_grid = new(new ContentRectangle(0f, 0f, Width, Height), 2, 2, SizeType.Elastic)
        {
            vertical_alignment = VerticalAlignment.Middle
        };
        _main_grid.SetRow(0, SizeType.Absolute, 50f);

        Image shad = new(ContentRectangle.Stretched, GraphicsCollection.Panel_menu_shadow);
        _main_grid.Transfer(shad, 0, 0, _main_grid.Columns_count, _main_grid.Rows_count);

        // Starts fully transparent and fades to 1 over 0.2 when shown; closing fades back to 0 the
        // same way.
        _main_grid.Opacity = 0f;
        _main_grid.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
        _main_grid.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));
    }

    private void GetHeaders()
    {
        _main_grid.Transfer(GetHeaderButton(Main.data.Localization.GetMainMenu("changelog"), Selected.Changelog), 0, 0, 1, 1);
        _main_grid.Transfer(GetHeaderButton(Main.data.Localization.GetMainMenu("mods"), Selected.Mods), 1, 0, 1, 1);
    }

    private IControl GetHeaderButton(string name, Selected id)
    {
        // Each tab is a third of the width minus 24, so 176 at width 600.
        Button _button = ButtonPresets.Engraving(ContentRectangle.Stretched, name, Width / 3f - 24f);
        // Re-evaluated on every update, so only the tab of the active view is disabled; after
        // Select(Selected.Mods) the mods tab is greyed and the changelog tab is clickable.
        _button.OnUpdate += () => _button.Enabled = _selected != id;
        _button.OnButtonPress += () => Select(id);

        return _button;
    }

    private void GetContent()
    {
        ControlContainer container = new(ContentRectangle.Stretched)
        {
            Use_scissors = true
        };
        _main_grid.Transfer(container, 0, 1, _main_grid.Columns_count, 1);

        _scroll = ScrollPresets.GetBasicVertical();
        _scroll.HideScroll();
        // 750 is the 800 height minus the 50-pixel header row; ValidateScroll treats this height
        // as the visible window.
        _scroll.Main_control.Size_local = new(0f, 750f);
        container.TransferContent(_scroll.Main_control);

        _content = new(ContentRectangle.Zero)
        {
            horizontal_alignment = HorizontalAlignment.Middle
        };
        _scroll.SetContent(_content);

        Image trim = new(ContentRectangle.Stretched, GraphicsCollection.Panel_trim_full);
        // The trim spans every cell of the grid and is added after the content container.
        _main_grid.Transfer(trim, 0, 0, _main_grid.Columns_count, _main_grid.Rows_count);

        Select(Selected.Changelog);
    }

    private void ValidateScroll()
    {
        // The content height is compared with the viewport. For example, 1200 against 750 gives a
        // maximum scroll of 450 and a thumb of max(50, 750/1200*750) = 468 after truncation.
        float _size_in = _content.Size_local.Y;
        float _size_out = _scroll.Main_control.Size_local.Y;

        if (_size_out < _size_in)
        {
            _scroll.SetVerticalMaxScroll((int)(_size_in - _size_out));
            _scroll.SetVerticalScrollSize((int)Math.Max(50f, (_size_out / _size_in) * _size_out));
            _scroll.ShowScroll();

            // Clamps the current offset so the view cannot rest past the new bottom: with bounds
            // of -450, an offset of -600 becomes -450 while -100 stays.
            _size_in = Math.Max(_content.Location_local.Y, _size_out - _size_in);
            _content.SetAnimation(AnimationPresets.Location(new(0f, _size_in), 0.1f));
        }
        else
        {
            _scroll.SetVerticalMaxScroll(0);
            _scroll.HideScroll();
            _content.SetAnimation(AnimationPresets.Location(Vector2.Zero, 0.1f));
        }
    }

    private void Select(Selected id)
    {
        _selected = id;

        // The previous view is removed with its close animation before the new one is built into
        // _content.
        _content.ClearWithAnimation();

        if (_selected is Selected.Changelog)
            SelectChangelog();
        else if (_selected is Selected.Mods)
            SelectMods();

        // Runs after the view is built so the scroll range matches the new _content height.
        ValidateScroll();
    }

    #region Changelog

    private void SelectChangelog()
    {
        string path = Data.GetGameFolderPath() + Data.Sp + "changelog.txt";
        // With no changelog file nothing is added, and ValidateScroll then works with whatever
        // height _content already has.
        if (!File.Exists(path))
            return;

        DefValueArray _changelog = DefValueParser.Get(path);

        // Column 0 stretches for the version label, columns 1 to 3 are 40-pixel cells for the left
        // icon, the counter and the right icon, and row 0 is a 40-pixel header.
        Grid _grid = new(ContentRectangle.Stretched, 4, 2, SizeType.Elastic);
        _grid.SetRow(0, SizeType.Absolute, 40f);
        _grid.SetColumn(1, SizeType.Absolute, 40f);
        _grid.SetColumn(2, SizeType.Absolute, 40f);
        _grid.SetColumn(3, SizeType.Absolute, 40f);
        _content.Transfer(_grid);

        _grid.Opacity = 0f;
        _grid.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
        _grid.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));

        // The grid catches left-button drags and wheel input itself and forwards them to the
        // scroll.
        _grid.mouse_pass = false;
        _grid.button = MouseButton.Left;
        _grid.OnMouseHold += _scroll.ScrollVerticalWithMouseObject;
        _grid.OnMouseWheel += _scroll.ScrollVerticalWithWheel;

        Image shad = new(ContentRectangle.Stretched, GraphicsCollection.Panel_engraving);
        _grid.Transfer(shad, 0, 0, _grid.Columns_count, 1);

        Label _version = LabelPresets.GetDefault("v.");
        _version.vertical_alignment = VerticalAlignment.Middle;
        _version.Margin_local = new(16f);
        _version.Color = LabelPresets.Color_silver;
        _grid.Transfer(_version, 0, 0, 1, 1);

        ControlCollection _collection = new(ContentRectangle.Stretched)
        {
            Mouse_visible = false
        };
        _grid.Transfer(_collection, 0, 1, _grid.Columns_count, 1);

        // Captured by both button handlers and the counter; it indexes _changelog.Children and is
        // shown 1-based, so with five entries the counter starts at 1/5.
        int _id = 0;

        Label _label_id = LabelPresets.GetDefaultCenter($"{_id + 1}/{_changelog.Children.Count}", 18f);
        _label_id.Color = LabelPresets.Color_silver;
        _grid.Transfer(_label_id, 2, 0, 1, 1);

        Button _previous = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_right);
        // This button increments the index and is enabled only below the last entry, so with five
        // entries it is disabled at index 4.
        _previous.OnUpdate += () => _previous.Enabled = _id < _changelog.Children.Count - 1;
        _previous.OnButtonPress += () =>
        {
            ++_id;
            _label_id.Text = $"{_id + 1}/{_changelog.Children.Count}";
            PopulateChangeLog(_changelog.Children[_id], _version, _collection);
        };
        _grid.Transfer(_previous, 3, 0, 1, 1);

        Button _next = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_left);
        // This button decrements the index and is enabled only above the first entry.
        _next.OnUpdate += () => _next.Enabled = _id > 0;
        _next.OnButtonPress += () =>
        {
            --_id;
            _label_id.Text = $"{_id + 1}/{_changelog.Children.Count}";
            PopulateChangeLog(_changelog.Children[_id], _version, _collection);
        };
        _grid.Transfer(_next, 1, 0, 1, 1);

        PopulateChangeLog(_changelog.Children[_id], _version, _collection);
    }

    /// <summary>
    /// A null entry leaves the shown page as it is. Otherwise the collection is cleared and
    /// rebuilt, with rows stacked at the running _height_total.
    /// </summary>
    private void PopulateChangeLog(DefValueArray? definition, Label version, ControlCollection collection)
    {
        if (definition is null)
            return;

        collection.Clear();

        version.Text = "v." + definition.Name + "  " + definition.GetString("date");

        int _height_total = 0;
        for (int i = 0; i < definition.Children.Count; ++i)
        {
            // A section with no items is skipped entirely, including its title row.
            if (definition.Children[i].Children.Count == 0)
                continue;

            ControlContainer container = new(new(0f, _height_total, 0f, 50f, 1f))
            {
                Margin_local = new(16f, 0f),
                horizontal_alignment = HorizontalAlignment.Middle
            };
            collection.Transfer(container);
            // Each section title takes a fixed 50 pixels before its items.
            _height_total += 50;

            Label title = LabelPresets.GetDefaultBold(definition.Children[i].Name);
            title.vertical_alignment = VerticalAlignment.Middle;
            title.Color = LabelPresets.Color_silver;
            container.TransferContent(title);

            for (int j = 0; j < definition.Children[i].Children.Count; ++j)
            {
                container = new(new(0f, _height_total, 0f, 40f, 1f))
                {
                    Margin_local = new(32f, 0f),
                    horizontal_alignment = HorizontalAlignment.Middle
                };
                collection.Transfer(container);

                LongText text = LabelPresets.GetDefaultText(definition.Children[i].Children[j].Name + ".");
                text.vertical_alignment = VerticalAlignment.Middle;
                // The text wraps at Width minus 40, which is 560 pixels at normal width.
                text.Desired_width = Width - 40;
                text.Color = LabelPresets.Color_silver;
                container.TransferContent(text);
                // Each item row is its measured text height plus 16, so a line wrapped to 48
                // pixels makes a 64-pixel row.
                container.Size_local = new(0f, text.GetSizeText.Y + 16f);

                _height_total += (int)container.Size_local.Y;
            }
        }

        // For example, one section with two 36-pixel items totals 50 + 72 = 122, and the content
        // becomes 162 pixels with the 40-pixel padding.
        _content.Size_local = new(0f, _height_total + 40f);
        // Called here as well because page buttons repopulate without going through Select.
        ValidateScroll();
    }

    #endregion

    #region Mod Manager

    private void SelectMods()
    {
        Stack _stack = new(ContentRectangle.Stretched)
        {
            Margin_local = new(0f, 8f),
            Opacity = 0f
        };
        _content.Transfer(_stack);

        _stack.mouse_pass = false;
        _stack.button = MouseButton.Left;
        _stack.OnMouseHold += _scroll.ScrollVerticalWithMouseObject;
        _stack.OnMouseWheel += _scroll.ScrollVerticalWithWheel;

        _stack.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
        _stack.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));

        // Rows follow Modding.Order, and each is placed by the stack at a fixed 40-pixel height.
        for (int i = 0; i < Modding.Order.Length; ++i)
        {
            ModItem _mod = Modding.Order[i];

            Panel _panel = new(new(0f, 0f, 0f, 40f, 1f), GraphicsCollection.Panel_engraving)
            {
                horizontal_alignment = HorizontalAlignment.Middle
            };
            _stack.Transfer (_panel);

            Grid _grid = new(ContentRectangle.Stretched, 2, 1, SizeType.Elastic);
            _grid.SetColumn(0, SizeType.Relative, 1f);
            _panel.TransferContent(_grid);

            Label _label = LabelPresets.GetDefault(_mod.Translated_name);
            _label.Color = LabelPresets.Color_silver;
            _label.Margin_local = new(16f);
            _label.vertical_alignment = VerticalAlignment.Middle;
            _grid.Transfer(_label, 0, 0, 1, 1);

            Label _label_version = LabelPresets.GetDefaultCenter(_mod.Mod_version.ToString());
            _label_version.Color = LabelPresets.Color_silver;
            _label_version.Margin_local = new(16f);
            _label_version.horizontal_alignment = HorizontalAlignment.Right;
            _grid.Transfer(_label_version, 1, 0, 1, 1);

            // Checked on every update: a mod that is not loaded is drawn at half opacity, and one
            // whose load flag is off is shown in red. A loaded mod that has been switched off
            // therefore shows at full opacity but in red.
            _grid.OnUpdate += () =>
            {
                if (!_mod.loaded)
                    _grid.Opacity = 0.5f;
                else
                    _grid.Opacity = 1f;

                if (_mod.load)
                    _label.Color = _label_version.Color = LabelPresets.Color_silver;
                else
                    _label.Color = _label_version.Color = LabelPresets.Color_red;
            };

            _panel.mouse_pass = false;
            // Both pressing and hovering open the details beside the row.
            _panel.OnMousePress += () =>
            {
                GetModTooltip(_panel, _mod);
            };
            _panel.OnMouseHold += _scroll.ScrollVerticalWithMouseObject;
            _panel.OnMouseWheel += _scroll.ScrollVerticalWithWheel;
            _panel.OnMouseEnter += () =>
            {
                _label.SetAnimation(AnimationPresets.Location(new(8f, 0), 0.2f));
                _label_version.SetAnimation(AnimationPresets.Location(new(8f, 0), 0.2f));
                _panel.Graphics = GraphicsCollection.Panel_outline;
                GetModTooltip(_panel, _mod);
            };
            _panel.OnMouseLeave += () =>
            {
                _label.SetAnimation(AnimationPresets.Location(new(0f, 0f), 0.2f));
                _label_version.SetAnimation(AnimationPresets.Location(new(0f, 0f), 0.2f));
                _panel.Graphics = GraphicsCollection.Panel_engraving;
            };
        }

        // The height is 40 per mod, so 20 mods give 800 against the 750 viewport and a maximum
        // scroll of 50.
        _content.Size_local = new(0f, 40 * Modding.Order.Length);
    }

    // Details beside the mod's row: its description, the enable/disable toggle and the Workshop
    // buttons. It opens as a menu, so the pointer can move onto the buttons; a row that already
    // shows one gets no second.
    private void GetModTooltip(Panel panel, ModItem mod)
    {
        Tooltips.TooltipPreset _tooltip = Tooltips.TooltipPreset.GetAdvanced(mod.Translated_name, 300);
        _tooltip.AddDescription(mod.Description);
        _tooltip.AddControl(ToggleMod(mod));
        SteamManager.AddWorkshopInfo(_tooltip, mod);
        _tooltip.as_menu = true;
        _tooltip.AddToControlRight(panel);
    }

    private IControl ToggleMod(ModItem mod)
    {
        // The caption is chosen from the load flag when the button is built; the details are
        // rebuilt on each hover or press, so a later build shows the updated state.
        string _text = Main.data.Localization.GetGeneral(mod.load ? "disable" : "enable");
        Button _button = ButtonPresets.Engraving(ContentRectangle.Stretched, _text, 0f);
        _button.OnButtonPress += () =>
        {
            if (mod.load)
                Modding.Disable(mod);

            else
                Modding.Enable(mod);

            // A mismatch between the load and loaded flags means the change takes effect only
            // after a restart.
            if (!_ask_restart && mod.load != mod.loaded)
            {
                _ask_restart = true;

                IControl _panel_aknowledge = AknowledgeUI.Get(Main.data.Localization.GetMainMenu("mods"), Main.data.Localization.GetSettings("restart"), null, new(() => { }), null, Main.data.Localization.GetTutorial("got_it"));
                Main.ui_tooltip.Transfer(_panel_aknowledge);
            }
        };

        Label _label = (Label)_button.Content;
        // The panel is as wide as the caption text plus 32 pixels and 50 pixels tall, so the
        // toggle fits its label.
        Panel _panel = new(new(0f, 0f, _label.GetSizeText.X + 32f, 50f, 1f), GraphicsCollection.Panel_dark_grey)
        {
            use_multi_texture = true
        };
        _panel.TransferContent(_button);
        
        return _panel;
    }

    #endregion
}
