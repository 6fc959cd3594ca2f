/*
 * Builds a debug editor for the biome definitions in Main.data.Biomes. It has a name field with a
 * biome picker, four tile pickers with a randomness slider, and a list editor for the biome's
 * decoration spawns with richness and height sliders for each spawn. Buttons regenerate the world
 * or copy the biome as definition text. The editor tracks one selected biome in entity and one
 * selected decoration in spawn, and the biome-editing controls read or write through those two
 * fields. The tile and spawn grids are cleared and rebuilt whenever the selection changes, because
 * their labels and setters are bound when built. Edits go straight into the shared biome objects,
 * with no separate apply step.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using STMG.UI.Utility;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.AdvancedTerrain;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.World;
using M = Microsoft.Xna.Framework.MathHelper;

namespace Sweet_Transit.UIPresets.Debug;

/// <summary>
/// Callers only place Main_control; the constructor builds the whole control tree, and Select
/// switches the edited biome afterwards.
/// </summary>
public class BiomeSelector
{
    //Control Base
    private BiomeEntity entity;

    //Controls
    private ControlCollection main_control;

    private Grid tile_grid;

    private Grid spawn_grid;
    /// <summary>
    /// Decoration spawn being edited; null when the selected biome has no decorations, in which
    /// case RegenerateSpawn shows only the list header row.
    /// </summary>
    private DecoSpawn spawn;



    /// <summary>
    /// When true, Regenerate sets the selected biome as TerrainData.Item.Biome_override while the
    /// world is rebuilt.
    /// </summary>
    private bool debug_biome;

    private Panel name_panel;
    private TextBlock name;
    private Button button_dropdown;


    /// <summary>
    /// Reassigned by GetDecoDropdown on every RegenerateSpawn, so it refers to the header panel
    /// currently shown; ExpandSpawn sizes and places its dropdown from it. The local of the same
    /// name in GetSpawnOptions does not touch this field.
    /// </summary>
    private Panel spawn_panel;
    private Label spawn_name;
    private Button spawn_dropdown;

    public IControl Main_control => main_control;
    /// <summary>
    /// Order matters: main_control must exist before the panels are transferred into it, entity
    /// must be set before the tile and spawn builders read it, and the frame must be added last
    /// because UpdateSize treats the last item as the frame.
    /// </summary>
    public BiomeSelector()
    {
        //Setup Controls
        entity = Main.data.Biomes[0];

        GetMainControl();
        GetButtons();
        GetSpawnOptions();
        GetTileOptions();
        GetSelection();
        GetFrame();

        // Stacks the panels now that all of them exist; the panels have fixed heights, so this
        // runs once here.
        UpdateSize();
    }

    public void Select(BiomeEntity entity)
    {
        // entity is assigned before name.Text so that, if setting the text raises the text-change
        // handler, the duplicate check and the name write apply to the newly selected biome.
        this.entity = entity;
        name.Text = entity.name;
        // Tile dropdown labels are built from the biome's tiles at build time, so they must be
        // rebuilt for the new biome.
        RegenerateTiles();
        // Falls back to null for a biome without decorations, which leaves only the header row in
        // the spawn grid.
        SelectSpawn(entity.Decoration.Count == 0 ? null : entity.Decoration[0]);
    }

    #region Main Components

    private void GetMainControl()
    {
        // Starts at zero size; UpdateSize sets the height once all panels are in.
        main_control = new ControlCollection(ContentRectangle.Zero);
        main_control.horizontal_alignment = HorizontalAlignment.Center;
    }

    private void GetSelection()
    {
        Panel selection = new Panel(new ContentRectangle(0, 0, 0, 40), GraphicsCollection.Panel_paper);
        selection.horizontal_alignment = HorizontalAlignment.Center;
        selection.use_multi_texture = true;
        main_control.Transfer(selection);

        // Two columns: the second is fixed at 50 for the add button, the first takes the remaining
        // width.
        Grid grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Relative);
        grid.SetColumn(1, SizeType.Absolute, 50);
        selection.TransferContent(grid);


        // The engraved panel, the name text and the dropdown button all share cell 0, so the
        // button sits over the right end of the name field.
        name_panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_engraving);
        grid.Transfer(name_panel, 0, 0, 1, 1);

        name = TextBlockPresets.Get(entity.name, 16);
        name.character_limit = 30;
        name.OnTextChange += ValidateNameChange;
        grid.Transfer(name, 0, 0, 1, 1);

        button_dropdown = ButtonPresets.Icon(new(0, 0, 50, 0, 1), GraphicsCollection.Icon_down);
        button_dropdown.horizontal_alignment = HorizontalAlignment.Right;
        button_dropdown.vertical_alignment = VerticalAlignment.Center;
        grid.Transfer(button_dropdown, 0, 0, 1, 1);

        // Outlines the name field while the pointer is on its dropdown button.
        button_dropdown.OnMouseEnter += () => name_panel.Graphics = GraphicsCollection.Panel_outline;
        button_dropdown.OnMouseLeave += () => name_panel.Graphics = GraphicsCollection.Panel_engraving;


        Button button_add = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_add);
        grid.Transfer(button_add, 1, 0, 1, 1);

        button_dropdown.OnButtonPress += ExpandBiomes;
        button_add.OnButtonPress += AddBiome;

        // A single biome leaves nothing to switch to; ExpandBiomes repeats the same guard.
        button_dropdown.OnUpdate += () =>
        {
            button_dropdown.Enabled = Main.data.Biomes.Length > 1;
        };

    }
    /// <summary>
    /// Runs on each edit of the name text. A name already used by another biome turns the field red
    /// and is not written to the biome; a unique name is committed and restores the normal colours.
    /// </summary>
    private void ValidateNameChange()
    {
        for (int i = 0; i < Main.data.Biomes.Length; i++)
        {
            // The current biome is skipped, so its own unchanged name never counts as a clash.
            if (Main.data.Biomes[i].name == name.Text && entity != Main.data.Biomes[i])
            {
                name_panel.Color = LabelPresets.Color_red;
                name.Color = LabelPresets.Color_red;
                return;
            }
        }

        name_panel.Color = Color.White;
        name.Color = LabelPresets.Color_gold;
        // Only reached for unique names, so while the field is red the biome keeps its last valid
        // name.
        entity.name = name.Text;
        // Shrinks long names to fit 350 units: a text 500 wide gets zoom 350/500 = 0.7, anything
        // up to 350 stays at 1.
        name.Zoom_local = M.Min(1, 350 / name.GetSizeTextAbs.X);
    }

    private void ExpandBiomes()
    {
        if (Main.data.Biomes.Length <= 1)
            return;

        // Item ids are the biome indices, so On_select can index Main.data.Biomes directly;
        // selected stays -1 if entity is not in the list.
        IdItem[] items = new IdItem[Main.data.Biomes.Length];
        int selected = -1;
        for (int i = 0; i < Main.data.Biomes.Length; i++)
        {
            items[i] = new IdItem(i, Main.data.Biomes[i].name);
            if (Main.data.Biomes[i] == entity)
                selected = i;
        }

        // The list takes the name panel's size and opens below it; a search field is added only
        // for more than 10 biomes.
        Dropdown dropdown = new Dropdown(name_panel.Size_local, 10);
        dropdown.SetItems(selected, items);
        if (items.Length > 10)
            dropdown.AddSearch();
        dropdown.PlaceBellow(name_panel);


        dropdown.On_select += (item) =>
        {
            Select(Main.data.Biomes[item.id]);
        };

        // Puts the down arrow back on the dropdown button once the list closes.
        dropdown.On_close += () =>
        {
            ((Image)button_dropdown.Content).Graphics = GraphicsCollection.Icon_down;

        };
    }

    private void AddBiome()
    {
        BiomeEntity biome = new BiomeEntity();
        // Numbered by the count before adding: with 3 biomes the new one is "Biome 3".
        biome.name = $"Biome {Main.data.Biomes.Length}";
        Main.data.Biomes.Add(biome);
        Select(biome);
    }

    #endregion Main Components

    #region Tile Controls

    private void GetTileOptions()
    {
        // Fixed 200 high; UpdateSize stacks it under the name row.
        Panel tile_panel = new Panel(new ContentRectangle(0, 0, 0, 200), GraphicsCollection.Panel_paper);
        tile_panel.horizontal_alignment = HorizontalAlignment.Center;
        tile_panel.use_multi_texture = true;
        main_control.Transfer(tile_panel);


        // Five rows of label and value; column 1 is given relative weight 2 against column 0's
        // default.
        tile_grid = new Grid(ContentRectangle.Stretched, 2, 5, SizeType.Relative);
        tile_grid.SetColumn(1, SizeType.Relative, 2);
        tile_panel.TransferContent(tile_grid);

        RegenerateTiles();
    }

    private void RegenerateTiles()
    {
        // Cleared first so a rebuild after Select replaces the previous biome's controls instead
        // of adding to them.
        tile_grid.Clear();

        tile_grid.Transfer(GetNameLabel("Rich High"), 0, 0);
        tile_grid.Transfer(GetNameLabel("Rich Low"), 0, 1);
        tile_grid.Transfer(GetNameLabel("Poor High"), 0, 2);
        tile_grid.Transfer(GetNameLabel("Poor Low"), 0, 3);
        tile_grid.Transfer(GetNameLabel("Randomness"), 0, 4);

        // The tiles array runs from poor low at 0 to rich high at 3, in reverse of the row order;
        // CopyBiome writes the same mapping.
        tile_grid.Transfer(GetTileDropdown(3), 1, 0);
        tile_grid.Transfer(GetTileDropdown(2), 1, 1);
        tile_grid.Transfer(GetTileDropdown(1), 1, 2);
        tile_grid.Transfer(GetTileDropdown(0), 1, 3);

        // The getter and setter read entity when called, so this slider follows whichever biome is
        // selected.
        var randomness = SliderPresets.GetHorizontal(0, 1, () => entity.tile_randomness, (float val) =>
        {
            entity.tile_randomness = val;
        });
        tile_grid.Transfer(randomness, 1, 4);
    }

    #endregion Tile Controls

    #region Spawn Controls

    private void GetSpawnOptions()
    {
        // Fixed 400 high, the tallest panel, holding the decoration list header and the eight rows
        // of spawn settings.
        Panel spawn_panel = new Panel(new ContentRectangle(0, 0, 0, 400), GraphicsCollection.Panel_paper);
        spawn_panel.horizontal_alignment = HorizontalAlignment.Center;
        spawn_panel.use_multi_texture = true;
        main_control.Transfer(spawn_panel);

        // Two columns of eight rows: header, item picker, then six richness settings on the left
        // and six height settings on the right.
        spawn_grid = new Grid(ContentRectangle.Stretched, 2, 8, SizeType.Relative);
        spawn_panel.TransferContent(spawn_grid);

        if (entity.Decoration.Count > 0)
            spawn = entity.Decoration[0];
        else
            spawn = null;

        RegenerateSpawn();
    }

    /// <summary>
    /// Rebuilt on every SelectSpawn because the setter delegates below are bound to the spawn
    /// object current at build time, while the getters read the field on each call.
    /// </summary>
    private void RegenerateSpawn()
    {
        spawn_grid.Clear();
        
        // The header spans both columns and is shown even with no spawn, so a first decoration can
        // still be added.
        spawn_grid.Transfer(GetDecoDropdown(), 0, 0, 2);
        if (spawn == null)
            return;

        spawn_grid.Transfer(GetNameLabel("Item"), 0, 1);
        spawn_grid.Transfer(GetDecoSpawnDropdown(), 1, 1);
        
        // spawn.SetRichnessMin and the other method groups capture the current spawn instance;
        // they stay correct only because every change of spawn goes through SelectSpawn and
        // rebuilds this grid.
        spawn_grid.Transfer(GetNameSlider("richness_min", 0, 1, () => spawn.Richness_min, spawn.SetRichnessMin), 0, 2);
        spawn_grid.Transfer(GetNameSlider("richness_max", 0, 1, () => spawn.Richness_max, spawn.SetRichnessMax), 0, 3);
        spawn_grid.Transfer(GetNameSlider("richness_base", -2, 2, () => spawn.Richness_base, spawn.SetRichnessBase), 0, 4);
        spawn_grid.Transfer(GetNameSlider("richness_random", 0, 5, () => spawn.Richness_random, spawn.SetRichnessRandom), 0, 5);
        spawn_grid.Transfer(GetNameSlider("richness_factor", -1, 2, () => spawn.Richness_factor, spawn.SetRichnessFactor), 0, 6);
        spawn_grid.Transfer(GetNameToggle("richness_invert", () => spawn.Richness_invert, spawn.ToggleRichnessInvert), 0, 7);

        // Heights are edited in 0 to 0.5; WriteSpawn doubles min, max, base and random when
        // exporting.
        spawn_grid.Transfer(GetNameSlider("height_min", 0, 0.5f, () => spawn.Height_min, spawn.SetHeightMin), 1, 2);
        spawn_grid.Transfer(GetNameSlider("height_max", 0, 0.5f, () => spawn.Height_max, spawn.SetHeightMax), 1, 3);
        spawn_grid.Transfer(GetNameSlider("height_base", -2, 2, () => spawn.Height_base, spawn.SetHeightBase), 1, 4);
        spawn_grid.Transfer(GetNameSlider("height_random", 0, 2, () => spawn.Height_random, spawn.SetHeightRandom), 1, 5);
        spawn_grid.Transfer(GetNameSlider("height_factor", -1, 2, () => spawn.Height_factor, spawn.SetHeightFactor), 1, 6);
        spawn_grid.Transfer(GetNameToggle("height_invert", () => spawn.Height_invert, spawn.ToggleHeightInvert), 1, 7);
    }

    #endregion Spawn Controls

    #region Spawn Options

    /// <summary>
    /// Builds the decoration header: a wide cell holding the panel, the ordinal label and the list
    /// button, followed by four fixed 30-wide cells for add, remove, move up and move down.
    /// </summary>
    private IControl GetDecoDropdown()
    {
        Grid grid = new Grid(ContentRectangle.Stretched, 5, 1, SizeType.Relative);
        grid.SetColumn(1, SizeType.Absolute, 30);
        grid.SetColumn(2, SizeType.Absolute, 30);
        grid.SetColumn(3, SizeType.Absolute, 30);
        grid.SetColumn(4, SizeType.Absolute, 30);


        spawn_panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_engraving);
        grid.Transfer(spawn_panel, 0, 0, 1, 1);

        // Shows the 1-based position of the selected spawn, for example index 2 gives "3. Item".
        spawn_name = LabelPresets.GetDefaultCenter($"{GetSpawnId() + 1}. Item", 16);
        spawn_name.Color = LabelPresets.Color_gold;
        grid.Transfer(spawn_name, 0, 0, 1, 1);

        spawn_dropdown = ButtonPresets.Icon(new(0, 0, 50, 0, 1), GraphicsCollection.Icon_down);
        spawn_dropdown.horizontal_alignment = HorizontalAlignment.Right;
        spawn_dropdown.vertical_alignment = VerticalAlignment.Center;
        grid.Transfer(spawn_dropdown, 0, 0, 1, 1);

        spawn_dropdown.OnMouseEnter += () => spawn_panel.Graphics = GraphicsCollection.Panel_outline;
        spawn_dropdown.OnMouseLeave += () => spawn_panel.Graphics = GraphicsCollection.Panel_engraving;


        Button button_add = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_add);
        grid.Transfer(button_add, 1, 0, 1, 1);

        Button _button_remove = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_destroy);
        grid.Transfer(_button_remove, 2, 0, 1, 1);

        Button _button_up = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_up);
        grid.Transfer(_button_up, 3, 0, 1, 1);

        Button _button_down = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_down);
        grid.Transfer(_button_down, 4, 0, 1, 1);

        spawn_dropdown.OnButtonPress += ExpandSpawn;
        button_add.OnButtonPress += AddSpawn;
        _button_remove.OnButtonPress += RemoveSpawn;
        _button_up.OnButtonPress += MoveSpawnUp;
        _button_down.OnButtonPress += MoveSpawnDown;


        // The list and remove buttons need more than one decoration; up needs a spawn above and
        // down needs one below the current position.
        spawn_dropdown.OnUpdate += () => spawn_dropdown.Enabled = spawn != null && entity.Decoration.Count > 1;
        _button_remove.OnUpdate += () => _button_remove.Enabled = spawn != null && entity.Decoration.Count > 1;
        _button_up.OnUpdate += () => _button_up.Enabled = GetSpawnId() > 0;
        _button_down.OnUpdate += () => _button_down.Enabled = GetSpawnId() < entity.Decoration.Count - 1;

        return grid;
    }

    /// <summary>
    /// Position of the selected spawn in the biome's decoration list, found by reference through
    /// the collection's Find.
    /// </summary>
    private int GetSpawnId()
    {
        return entity.Decoration.Find(item => item == spawn);
    }

    private void ExpandSpawn()
    {
        if (entity.Decoration.Count <= 1)
            return;


        IdItem[] items = new IdItem[entity.Decoration.Count];
        int selected = -1;
        // Ids are list indices, so On_select indexes Decoration directly; entries are labelled
        // with their 1-based position and the item's translated name.
        for (int i = 0, c = 0; i < entity.Decoration.Count; i++)
        {
            items[c++] = new IdItem(i, $"{i + 1}. {entity.Decoration[i].Item.Entity.Translated_name}");
            if (entity.Decoration[i] == spawn)
                selected = i;
        }

        Dropdown dropdown = new Dropdown(spawn_panel.Size_local, 10);
        dropdown.SetItems(selected, items);
        if (items.Length > 10)
            dropdown.AddSearch();
        dropdown.PlaceBellow(spawn_panel);


        dropdown.On_select += (item) =>
        {
            SelectSpawn(entity.Decoration[item.id]);
        };

        dropdown.On_close += () =>
        {
            ((Image)spawn_dropdown.Content).Graphics = GraphicsCollection.Icon_down;
        };
    }

    /// <summary>
    /// Appends a new spawn and selects it. With a spawn selected, the new one copies its item and
    /// all twelve richness and height settings; otherwise it keeps the defaults of a spawn built
    /// for Main.data.Trees[0].
    /// </summary>
    private void AddSpawn()
    {
        // Main.data.Trees[0] is the item used when there is nothing to copy from.
        DecoSpawn clone = new DecoSpawn(Main.data.Trees[0]);
        if (spawn != null)
        {
            clone.SetItem(spawn.Item);
            clone.SetRichnessMin(spawn.Richness_min);
            clone.SetRichnessMax(spawn.Richness_max);
            clone.SetRichnessBase(spawn.Richness_base);
            clone.SetRichnessRandom(spawn.Richness_random);
            clone.SetRichnessFactor(spawn.Richness_factor);
            clone.SetRichnessInvert(spawn.Richness_invert);

            clone.SetHeightMin(spawn.Height_min);
            clone.SetHeightMax(spawn.Height_max);
            clone.SetHeightBase(spawn.Height_base);
            clone.SetHeightRandom(spawn.Height_random);
            clone.SetHeightFactor(spawn.Height_factor);
            clone.SetHeightInvert(spawn.Height_invert);
        }

        entity.Decoration.Add(clone);
        SelectSpawn(clone);
    }

    /// <summary>
    /// Refuses at one decoration or fewer, so this button never empties the list; after removal the
    /// first decoration is selected.
    /// </summary>
    private void RemoveSpawn()
    {
        if (entity.Decoration.Count <= 1)
            return;

        entity.Decoration.Remove(spawn);
        SelectSpawn(entity.Decoration[0]);
    }

    /// <summary>
    /// Swaps the selected spawn with the next one by writing the backing array. For example, with
    /// spawn at 1: the entry at 2 moves to 1, id becomes 2, spawn is stored at 2 and the label
    /// reads "3. Item".
    /// </summary>
    private void MoveSpawnDown()
    {
        int id = GetSpawnId();
        if (id >= entity.Decoration.Count - 1)
            return;

        // The pre-increment moves id to the neighbour before the second write, which relies on
        // spawn having been at the old id.
        entity.Decoration.Items[id] = entity.Decoration.Items[++id];
        entity.Decoration.Items[id] = spawn;
        // Only the label changes; the selected object is the same, so the bound sliders stay valid
        // without a rebuild.
        spawn_name.Text = $"{id + 1}. Item";
    }

    private void MoveSpawnUp()
    {
        int id = GetSpawnId();
        if (id <= 0)
            return;

        // Mirror of MoveSpawnDown: the entry above drops into the old slot and spawn takes the
        // slot above.
        entity.Decoration.Items[id] = entity.Decoration.Items[--id];
        entity.Decoration.Items[id] = spawn;
        spawn_name.Text = $"{id + 1}. Item";
    }

    /// <summary>
    /// The single place spawn changes outside construction, which keeps the field and the grid's
    /// bound setters in step.
    /// </summary>
    private void SelectSpawn(DecoSpawn spawn)
    {
        this.spawn = spawn;
        RegenerateSpawn();
    }

    #endregion Spawn Options

    #region Buttons

    private void GetButtons()
    {
        // Fixed 80 high for two rows: the override toggle, then copy and regenerate side by side.
        Panel button_panel = new Panel(new ContentRectangle(0, 0, 0, 80), GraphicsCollection.Panel_paper);
        button_panel.horizontal_alignment = HorizontalAlignment.Center;
        button_panel.use_multi_texture = true;
        main_control.Transfer(button_panel);


        Grid grid = new Grid(ContentRectangle.Stretched, 2, 2, SizeType.Relative);
        button_panel.TransferContent(grid);


        // The toggle spans both columns; its icon reads debug_biome on each update, so it reflects
        // the field.
        grid.Transfer(GetNameToggle("Generate only this biome",
            () => debug_biome,
            () => debug_biome = !debug_biome), 0, 0, 2, 1);


        Button _copy = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetGeneral("copy"));
        _copy.OnButtonPress += CopyBiome;
        grid.Transfer(_copy, 0, 1);

        Button _regenerate = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetOther("debug_regenerate"));
        _regenerate.OnButtonPress += Regenerate;
        // Regenerating needs a live world that is not frozen, while the game is in the InGame
        // state.
        _regenerate.OnUpdate += () => _regenerate.Enabled = Main.World != null && Main.World.state != GameWorld.State.Freeze && Main.game_state == GameState.InGame;
        grid.Transfer(_regenerate, 1, 1);
    }

    #endregion Buttons

    /// <summary>
    /// Stacks the panels vertically and sets the collection height to their sum, 40 + 200 + 400 +
    /// 80 = 720 as built.
    /// </summary>
    private void UpdateSize()
    {
        float y = 0;
        // Walks backwards from the second-to-last item: the last item is the stretched frame and
        // is not stacked, and the last panel added, the name row, ends up at the top.
        for (int i = main_control.Count - 2; i >= 0; i--)
        {
            main_control.Items[i].Location_local = new Vector2(0, y);
            y += main_control.Items[i].Size_local.Y;
        }
        main_control.Size_local = new Vector2(0, y);
    }

    #region Buttons

    /// <summary>
    /// Rebuilds the world with the current world's width and seed, so only the biome data changes
    /// between runs.
    /// </summary>
    private void Regenerate()
    {
        if (debug_biome)
        {
            // The override is set only around the CreateWorld call and cleared after it returns,
            // so it is not left set afterwards.
            TerrainData.Item.Biome_override = entity;
            DebugMenu.CreateWorld(Main.World.World_size_local.X, Main.World.seed);
            TerrainData.Item.Biome_override = null;
        }
        else
        {
            DebugMenu.CreateWorld(Main.World.World_size_local.X, Main.World.seed);
        }
    }

    /// <summary>
    /// Writes the selected biome as a Definition text block and puts it on the clipboard, tile,
    /// decoration and deposit entries referring to the entities by their name.
    /// </summary>
    private void CopyBiome()
    {
        SavingStream str = new SavingStream(16);
        str += "Definition\n{\n";
        str += "  type = Biome;\n";
        str += $"  name = {entity.name};\n";
        str += $"  icon = {entity.Icon.Name};\n\n";

        // Same index mapping as RegenerateTiles: 3 rich high down to 0 poor low.
        str += $"  tile_rich_high = {entity.tiles[3].Entity.name};\n";
        str += $"  tile_rich_low = {entity.tiles[2].Entity.name};\n";
        str += $"  tile_poor_high = {entity.tiles[1].Entity.name};\n";
        str += $"  tile_poor_low = {entity.tiles[0].Entity.name};\n\n";

        // Truncates to two decimals rather than rounding: 0.456 becomes (int)45.6 = 45, then 0.45.
        str += $"  tile_randomness = {(int)(entity.tile_randomness * 100) / 100f};\n\n";

        // Each block is written only when non-empty; deposits are exported but have no editor in
        // this panel.
        if (entity.Decoration.Count > 0)
        {
            str += "  Decoration!\n  {\n";
            for (int i = 0; i < entity.Decoration.Count; i++)
            {
                str += $"    {entity.Decoration[i].Item.Entity.name}\n";
                str += "    {\n";
                WriteSpawn(str, entity.Decoration[i]);
                str += "    }\n";
            }
            str += "  }\n";
        }


        if (entity.Deposits.Length != 0)
        {
            str += "\n  Deposits!\n  {\n";
            for (int i = 0; i < entity.Deposits.Length; i++)
            {
                str += $"    {entity.Deposits[i].Item.Entity.name}\n";
                str += "    {\n";
                WriteSpawn(str, entity.Deposits[i]);
                str += "    }\n";
            }
            str += "  }\n";
        }


        str += "}";
        // Replaces the clipboard with the definition as plain text through Windows Forms.
        System.Windows.Forms.Clipboard.SetText(str.GetText(), System.Windows.Forms.TextDataFormat.Text);
    }


    /// <summary>
    /// Writes the twelve settings of one decoration or deposit at the nested indentation used by
    /// CopyBiome.
    /// </summary>
    private void WriteSpawn(SavingStream stream, BaseSpawn spawn)
    {
        stream += $"      richness_min = {spawn.Richness_min};\n";
        stream += $"      richness_max = {spawn.Richness_max};\n";
        stream += $"      richness_base = {spawn.Richness_base};\n";
        stream += $"      richness_random = {spawn.Richness_random};\n";
        stream += $"      richness_factor = {spawn.Richness_factor};\n";
        stream += $"      richness_invert = {spawn.Richness_invert};\n";

        // The editor keeps heights in 0 to 0.5, so min, max, base and random are divided by 0.5: a
        // height_min of 0.25 is written as 0.5. Factor and invert are written unscaled.
        stream += $"      height_min = {spawn.Height_min / 0.5f};\n";
        stream += $"      height_max = {spawn.Height_max / 0.5f};\n";
        stream += $"      height_base = {spawn.Height_base / 0.5f};\n";
        stream += $"      height_random = {spawn.Height_random / 0.5f};\n";
        stream += $"      height_factor = {spawn.Height_factor};\n";
        stream += $"      height_invert = {spawn.Height_invert};\n";
    }

    #endregion Buttons
    #region Translation

    #region Visual Building

    /// <summary>
    /// Gold row label with a 16 margin, aligned to the top of its cell.
    /// </summary>
    private IControl GetNameLabel(string text)
    {
        IControl label = LabelPresets.GetDefault(text, 15);
        label.vertical_alignment = VerticalAlignment.Top;
        label.Color = LabelPresets.Color_gold;
        label.Margin_local = new FloatSpace(16);
        return label;
    }

    /// <summary>
    /// id is captured by the expand callback, so each of the four dropdowns edits its own tile
    /// slot.
    /// </summary>
    private IControl GetTileDropdown(int id)
    {
        return GetGenericDropdown(entity.tiles[id].Entity.Translated_name, (IControl panel, Label label, Image icon) =>
        {
            ExpandTiles(panel, id, label, icon);
        });
    }

    #endregion Visual Building

    #region Logic

    /// <summary>
    /// Opens a list of every tile under the given dropdown; ids are indices into Main.data.Tiles.
    /// </summary>
    private void ExpandTiles(IControl parent, int id, Label label, Image icon)
    {
        if (Main.data.Tiles.Length <= 1)
            return;


        IdItem[] items = new IdItem[Main.data.Tiles.Length];
        for (int i = 0, c = 0; i < Main.data.Tiles.Length; i++)
        {
            items[c++] = new IdItem(i, Main.data.Tiles[i].Translated_name);
        }

        Dropdown dropdown = new Dropdown(parent.Size_local, 10);
        // The preselected entry comes from the current tile's Threshold_id.
        dropdown.SetItems(entity.tiles[id].Entity.Threshold_id, items);
        if (items.Length > 10)
            dropdown.AddSearch();
        dropdown.PlaceBellow(parent);


        // Updates the dropdown label and replaces the slot's reference, so the biome uses the new
        // tile immediately.
        dropdown.On_select += (item) =>
        {
            //Update label on building
            label.Text = item.name;

            //Update region generation
            entity.tiles[id] = new EntityReference<TileEntity>(Main.data.Tiles[item.id]);
        };

        dropdown.On_close += () =>
        {
            icon.Graphics = GraphicsCollection.Icon_down;

        };
    }

    #endregion Logic

    #endregion Translation

    #region Building
    private IControl GetDecoSpawnDropdown()
    {
        // RegenerateSpawn returns before building this when spawn is null, so the empty-name
        // branch is not reached from there.
        return GetGenericDropdown(spawn == null ? "" : spawn.Item.Entity.Translated_name, ExpandDecoSpawn);
    }

    /// <summary>
    /// Lists trees and decorations in one dropdown. Tree ids are their indices and decoration ids
    /// are offset by 10000, so On_select can tell the two arrays apart; this holds only while there
    /// are fewer than 10000 trees.
    /// </summary>
    private void ExpandDecoSpawn(IControl parent, Label label, Image icon)
    {
        if (Main.data.Trees.Length + Main.data.Deco.Length <= 1)
            return;


        IdItem[] items = new IdItem[Main.data.Trees.Length + Main.data.Deco.Length];
        int selected = -1;

        int arr_id = 0;
        // selected stays -1 when the current item is in neither array.
        for (int i = 0; i < Main.data.Trees.Length; i++)
        {
            if (Main.data.Trees[i] == spawn.Item)
                selected = i;
            items[arr_id++] = new IdItem(i, Main.data.Trees[i].Translated_name);
        }
        for (int i = 0; i < Main.data.Deco.Length; i++)
        {
            // For example Deco[3] gets id 10003, and On_select maps it back as Deco[10003 -
            // 10000].
            if (Main.data.Deco[i] == spawn.Item)
                selected = i + 10000;
            items[arr_id++] = new IdItem(i + 10000, Main.data.Deco[i].Translated_name);
        }


        Dropdown dropdown = new Dropdown(parent.Size_local, 10);
        dropdown.SetItems(selected, items);
        if (items.Length > 10)
            dropdown.AddSearch();
        dropdown.PlaceBellow(parent);


        // Updates the label and sets the chosen tree or decoration as the spawn's item.
        dropdown.On_select += (item) =>
        {
            //Update label on building
            label.Text = item.name;

            //Update region generation
            if (item.id < 10000)
                spawn.SetItem(Main.data.Trees[item.id]);
            else
                spawn.SetItem(Main.data.Deco[item.id - 10000]);
        };

        dropdown.On_close += () =>
        {
            icon.Graphics = GraphicsCollection.Icon_down;

        };
    }

    #endregion Building

    #region Generators

    /// <summary>
    /// Builds an overlay of an engraved panel, a centred gold label and a right-aligned arrow
    /// button. On press it hands the panel, for dropdown size and placement, the label, for
    /// updating on select, and the arrow icon, for resetting on close, to the expand callback.
    /// </summary>
    private static IControl GetGenericDropdown(string name, System.Action<IControl, Label, Image> expand)
    {
        ControlCollection main = new ControlCollection(ContentRectangle.Stretched);

        Panel _panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_engraving);
        main.Transfer(_panel);

        Label _label = LabelPresets.GetDefaultCenter(name, 15);
        _label.Color = LabelPresets.Color_gold;
        main.Transfer(_label);

        Button _button = ButtonPresets.Icon(new(0, 0, 50, 0, 1), GraphicsCollection.Icon_down);
        _button.horizontal_alignment = HorizontalAlignment.Right;
        _button.vertical_alignment = VerticalAlignment.Center;
        main.Transfer(_button);

        _button.OnMouseEnter += () => _panel.Graphics = GraphicsCollection.Panel_outline;
        _button.OnMouseLeave += () => _panel.Graphics = GraphicsCollection.Panel_engraving;
        _button.OnUpdate += () =>
        {
            _button.Enabled = Main.data.Tiles.Length > 1;
        };

        _button.OnButtonPress += () =>
        {
            expand(_panel, _label, (Image)_button.Content);
        };

        return main;
    }

    /// <summary>
    /// A two-row block: name and current value on top, a slider spanning both columns below.
    /// </summary>
    private static IControl GetNameSlider(string text, float min, float max, System.Func<float> get, System.Action<float> set)
    {
        Grid grid = new Grid(ContentRectangle.Stretched, 2, 2, SizeType.Relative);
        // The text row takes only its minimum height, leaving the rest to the slider.
        grid.SetRow(0, SizeType.Min);   //Text is min size

        Label _text = LabelPresets.GetDefault(text, 14);
        _text.Color = LabelPresets.Color_gold;
        _text.Margin_local = new FloatSpace(16);
        grid.Transfer(_text, 0, 0);

        Label _numb = LabelPresets.GetDefault(StrConversions.CleanNumber(get()), 14);
        _numb.horizontal_alignment = HorizontalAlignment.Right;
        _numb.Color = LabelPresets.Color_gold;
        _numb.Margin_local = new FloatSpace(16);
        // The value text is refreshed from the getter on every update, so it also follows changes
        // made outside this slider.
        _numb.OnUpdate += () =>
        {
            _numb.Text = StrConversions.CleanNumber(get());
        };
        grid.Transfer(_numb, 1, 0);

        grid.Transfer(SliderPresets.GetHorizontal(min, max, get, set), 0, 1, 2, 1);


        return grid;
    }

    /// <summary>
    /// A label with a fixed 50-wide toggle button; the button only calls toggle, and the icon shows
    /// the state.
    /// </summary>
    private static IControl GetNameToggle(string text, System.Func<bool> get, System.Action toggle)
    {
        Grid grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Relative);
        grid.SetColumn(1, SizeType.Absolute, 50);

        Label _label = LabelPresets.GetDefault(text, 14);
        _label.vertical_alignment = VerticalAlignment.Top;
        _label.Color = LabelPresets.Color_gold;
        _label.Margin_local = new FloatSpace(16);
        grid.Transfer(_label, 0, 0);

        Button toggle_button = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_true);
        toggle_button.OnButtonPress += toggle;
        grid.Transfer(toggle_button, 1, 0);

        Image _icon = (Image)toggle_button.Content;
        // Refreshed from the getter on each update, so the icon follows the real value whatever
        // changed it.
        _icon.OnUpdate += () =>
        {
            _icon.Graphics = get() ? GraphicsCollection.Icon_true : GraphicsCollection.Icon_false;
        };

        return grid;
    }

    #endregion Generators

    #region Frame
    /// <summary>
    /// A trim image stretched over the whole collection; it must stay the last item because
    /// UpdateSize skips the last item when stacking.
    /// </summary>
    private void GetFrame()
    {
        Image _frame = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_trim);
        main_control.Transfer(_frame);
    }

    #endregion Frame
}
