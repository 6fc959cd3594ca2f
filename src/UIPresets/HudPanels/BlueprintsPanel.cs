/*
 * Runs the blueprint browser HUD panel. It shows a scrolling grid of folder and blueprint tiles
 * for one directory, a top bar for creating entries, sorting and opening the directory in
 * Explorer, and a right-hand column with a preview, editable details, copy/paste and save/remove.
 * Navigation lives in the static stack `folder`: its first entry is the root blueprint folder and
 * its last entry is the directory on show. Because the stack outlives any one panel, a reopened
 * panel starts where the last one stopped. Every change on disk or in the stack ends in
 * ValidateContent, which refreshes the current folder, reuses or creates one tile per entry, lays
 * the tiles out and resizes the scroll area. A first SelectFolder or SelectItem call fills the
 * right column through Select; a repeated call with the same entry enters the folder, or, with
 * open set, loads the blueprint.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.World.Build;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STVisual.Utility;
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Sweet_Transit.UIPresets.HudPanels
{
    internal class BlueprintsPanel : IHudPanel
    {
        /// <summary>
        /// Width in pixels of the right-hand column; GetMainControl hard-codes the same 500 for
        /// grid column 1.
        /// </summary>
        public const int Right_panel_width = 500;
        /// <summary>
        /// Tiles per grid row; ValidateContent places slot n at column n % Rows and row n / Rows.
        /// </summary>
        public const int Rows = 6;
        /// <summary>
        /// Side of one square tile: the panel width minus the right column and fixed margins, split
        /// into Rows parts with integer division. For example, a 1500 wide panel gives (1500 - 500
        /// - 64 - 32) / 6 = 904 / 6 = 150.
        /// </summary>
        public static int Item_size { get { return (HudPanel.Width - Right_panel_width - 64 - 32) / Rows; } }

        //______________________________________________________________________________________________

        private static BlueprintsPanel main;
        private Grid main_grid;
        
        /// <summary>
        /// Vertical scroll wrapper around body; ValidateScroll sets its range, thumb size and
        /// visibility.
        /// </summary>
        internal ScrollPresets scroll;
        /// <summary>
        /// Holds the selection outline and every tile; ValidateContent sets its height and
        /// ValidateScroll animates its vertical location.
        /// </summary>
        private ControlCollection body;

        /// <summary>
        /// Navigation stack: index 0 is the root folder and Last is the folder being shown.
        /// Entering a folder pushes onto it; GoBack, AddNew and ValidateContent pop from it, but
        /// never below one entry.
        /// </summary>
        private static GrowArray<BlueprintFolder> folder;
        /// <summary>
        /// Tile currently selected, or null; Select and Unselect keep the right column and the
        /// outline in step with it.
        /// </summary>
        private BlueprintItemControl selected;
        /// <summary>
        /// Extra tile with a null item, shown in slot 0 whenever the stack is deeper than the root;
        /// ValidateContent creates and closes it.
        /// </summary>
        private BlueprintItemControl go_back;

        public override IControl Main_control { get { return main_grid; } }
        /// <summary>
        /// Returns the last constructed panel only while its grid is attached to a UI and not
        /// closing. Otherwise it clears the static reference so a dead panel is not reached again.
        /// </summary>
        public static BlueprintsPanel Main_Panel
        {
            get
            {
                if (main == null || main.main_grid.Closing || main.main_grid.Ui == null)
                {
                    main = null;
                    return null;
                }

                return main;
            }
        }

        /// <summary>
        /// Registers itself as the live panel and takes the saved sort order. The builders run in
        /// this order because each later part is transferred into main_grid. ValidateContent runs
        /// last because it writes to the path label, body, selection and detail fields those
        /// builders create.
        /// </summary>
        public BlueprintsPanel()
        {
            main = this;
            sort = Main.settings.sort_blueprints;

            // The stack is created only when absent, so later panels keep the folder that was last
            // navigated into.
            if (folder == null)
            {
                folder = new GrowArray<BlueprintFolder>(8);
                folder.Add(Main.data.Blueprint_folder);
            }

            folders = new BlueprintItemControl[0];
            items = new BlueprintItemControl[0];

            GetMainControl();
            GetContent();
            GetTopBar();
            GetRightPanel();

            ValidateContent();
        }

        /// <summary>
        /// Per-frame hook attached in GetMainControl; it keeps the outline on the selected tile and
        /// rebuilds the grid when the current directory changed on disk.
        /// </summary>
        private void Update()
        {
            // Runs before any early return, so the outline follows the selected tile even when its
            // place changes.
            if (selected != null) selection.Location_local = selected.Main_control.Location_local;
            // Locked folders are not polled against the disk, and a closing or detached panel
            // stops refreshing.
            if (folder.Last.Locked || main_grid.Closing || main_grid.Ui == null) return;

            // A write time later than the folder's recorded Date, or a directory that no longer
            // exists, means its contents may differ from what is shown.
            if (System.IO.Directory.GetLastWriteTime(folder.Last.Path) > folder.Last.Date || !System.IO.Directory.Exists(folder.Last.Path))
            {
                // Up to five attempts 100 ms apart, because reading a directory that is being
                // written can throw; if all five fail, the error is dropped for this frame.
                for(int i=0; i<5; i++)
                {
                    try
                    {
                        ValidateContent();
                        break;
                    }
                    catch
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the blueprint from the active build mode to the current folder, but only while a
        /// panel is open.
        /// </summary>
        public static void SaveItem()
        {
            if (Main_Panel == null) return;

            BlueprintMode mode = Main.World.build_data.Build_mode as BlueprintMode;
            // Only a BlueprintMode with Calculate_cost set is saved; `main` is used directly
            // because Main_Panel just confirmed that it is alive.
            if (mode == null || !mode.Calculate_cost) return;

            main.AddNew(mode.GetCode());
        }

        /// <summary>
        /// Selects the tile showing this folder. If the same tile was already selected, the folder
        /// is entered instead.
        /// </summary>
        internal void SelectFolder(BlueprintFolder folder)
        {
            BlueprintItemControl old = selected;
            selected = null;

            for (int i = 0; i < folders.Length; i++)
            {
                if (folders[i].Item == folder)
                {
                    selected = folders[i];
                    break;
                }
            }

            // The preview is cleared on every call; Select redraws it only for blueprints.
            preview.Clear();

            if (selected == null)
            {
                Unselect();
                return;
            }

            // A second call with the same folder enters it: the folder is pushed on the stack (the
            // parameter shadows the static field, hence the qualified name), the item selection is
            // cleared through SelectItem(null), and the grid is rebuilt for the new folder.
            if (selected == old)
            {
                BlueprintsPanel.folder.Add(folder);
                SelectItem(null);
                ValidateContent();
            }
            else Select();
        }

        /// <summary>
        /// Selects the tile showing this blueprint. A repeated call on the same tile with open set
        /// loads it into the build mode.
        /// </summary>
        internal void SelectItem(BlueprintItem item, bool open = false)
        {
            BlueprintItemControl old = selected;
            selected = null;

            for (int i = 0; i < items.Length; i++)
            {
                if (items[i].Item == item)
                {
                    selected = items[i];
                    break;
                }
            }

            // Also unselects when the blueprint fails Validate against the current folder.
            if (selected == null || !item.Validate(folder.Last, false))
            {
                Unselect();
                return;
            }

            // Loading switches the build mode to Blueprint, loads the code and closes the HUD
            // panel. A Load failure is swallowed and the panel still closes. If the mode is not a
            // BlueprintMode after switching, the method returns and the panel stays open.
            if (old == selected && open)
            {
                Main.World.build_data.SetBuildMode(BuildID.Blueprint, -1);

                BlueprintMode mode = Main.World.build_data.Build_mode as BlueprintMode;
                if (mode == null) return;

                try
                {
                    mode.Load(item.Code);
                }
                catch
                {

                }

                HudPanel.Close();
            }
            else Select();
        }

        /// <summary>
        /// Hides both detail panels and the outline and blanks every field; the date label falls
        /// back to the current time instead of staying empty.
        /// </summary>
        private void Unselect()
        {
            selected = null;

            panel_bp.Opacity = 0;
            panel_bp.Mouse_visible = false;

            panel_f.Opacity = 0;
            panel_f.Mouse_visible = false;

            file_name.Text = "";
            folder_name.Text = "";
            name.Text = "";
            author.Text = "";
            code.Text = "";
            date.Text = LoadSaveUI.GetTime(DateTime.Now);
            version.Text = "";

            selection.Opacity = 0;
            preview.Clear();
        }

        /// <summary>
        /// Requires selected to be non-null. It fills the right column from the selected entry and
        /// shows panel_bp for a blueprint or panel_f for a folder. Each choice hides the other
        /// panel and turns off its mouse input, because both share one grid cell.
        /// </summary>
        private void Select()
        {
            selection.Opacity = 1;
            selection.Location_local = selected.Main_control.Location_local;

            if (selected.Item is BlueprintItem)
            {
                BlueprintItem item = selected.Item as BlueprintItem;
                // Blueprints without a file name show the localized built-in label.
                file_name.Text = item.File_name == null ? Main.data.Localization.GetMod("built_in") : item.File_name;

                name.Text = item.Name;
                author.Text = item.Author;
                code.Text = item.Code;

                date.Text = LoadSaveUI.GetTime(item.Date);
                version.Text = item.Version.ToString();
                preview.Update(item.Code);

                panel_bp.Opacity = 1;
                panel_bp.Mouse_visible = true;
                panel_f.Opacity = 0;
                panel_f.Mouse_visible = false;
                return;
            }

            if (selected.Item is BlueprintFolder)
            {
                BlueprintFolder f = selected.Item as BlueprintFolder;
                folder_name.Text = f.Name;

                file_name.Text = "";
                name.Text = "";
                author.Text = "";
                code.Text = f.GetCode();
                // Locked folders show the current time instead of their own Date.
                date.Text = f.Locked ? LoadSaveUI.GetTime(DateTime.Now) : LoadSaveUI.GetTime(f.Date);
                version.Text = "";
                preview.Clear();

                panel_bp.Opacity = 0;
                panel_bp.Mouse_visible = false;

                panel_f.Opacity = 1;
                panel_f.Mouse_visible = true;

                return;
            }
        }

        /// <summary>
        /// Pops the current folder unless only the root is left, then clears the selection and
        /// rebuilds.
        /// </summary>
        internal void GoBack()
        {
            if (folder.Count > 1) folder.Count--;
            Unselect();
            ValidateContent();
        }

        //______________________________________________________________________________________________       

        private void GetMainControl()
        {
            // Row 0 (53 px) is the top bar above the tile area in row 1. Column 1 (500 px) is the
            // right column, which GetRightPanel spans over both rows.
            main_grid = new Grid(ContentRectangle.Stretched, 2, 2);
            main_grid.Margin_local = new FloatSpace(32, 32, 32, 0);

            main_grid.SetRow(0, SizeType.Absolute, 53);
            main_grid.SetColumn(1, SizeType.Absolute, 500);

            // Per-frame polling, plus a relayout of the scroll range whenever the grid changes
            // size.
            main_grid.OnUpdate += Update;
            main_grid.OnSizeChange += ValidateScroll;

            // Starts transparent and fades in over 0.2 s; closing fades it out the same way.
            Main_control.Opacity = 0;
            Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            Main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
        }

        /// <summary>
        /// Builds the five-column top bar: new blueprint, new folder, show in Explorer, the path
        /// label, and sort.
        /// </summary>
        private void GetTopBar()
        {
            Panel panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey);
            panel.use_multi_texture = true;
            main_grid.Transfer(panel, 0, 0, 1, 1);

            Grid grid = new Grid(ContentRectangle.Stretched, 5, 1);
            panel.TransferContent(grid);
            // Columns are sized to 50 px. The next-to-last column is then made the weighted one,
            // so the path label takes the width left between the three left buttons and the sort
            // button.
            grid.SetColumn(SizeType.Absolute, 50);
            grid.SetColumn(grid.Columns_count - 2, SizeType.Weight, 1);

            Button _new = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_add);
            _new.OnMouseStillTime += () => GetNewTooltip(_new);
            // A blueprint created here starts with empty code.
            _new.OnButtonPress += () => AddNew("");
            grid.Transfer(_new, 0, 0, 1, 1);

            Button _folder = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_folder);
            _folder.OnMouseStillTime += () => GetNewFolderTooltip(_folder);
            _folder.OnButtonPress += () => AddNewFolder("");
            grid.Transfer(_folder, 1, 0, 1, 1);

            Button _locate = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_locate);
            grid.Transfer(_locate, 2, 0, 1, 1);
            // Checked every frame: inside a locked folder, the new, new-folder and locate buttons
            // are all disabled.
            _locate.OnUpdate += () => { _new.Enabled = _folder.Enabled = _locate.Enabled = !folder.Last.Locked; };
            _locate.OnButtonPress += ShowInExplorer;
            _locate.OnMouseStillTime += () => GetLocateTooltip(_locate);

            // Placeholder text; ValidateContent rewrites it with the current folder's path.
            path = LabelPresets.GetDefault($"..\\");
            path.vertical_alignment = VerticalAlignment.Center;
            path.Color = LabelPresets.Color_gold;
            path.Margin_local = new FloatSpace(16 / path.Zoom_local);
            grid.Transfer(path, grid.Columns_count - 2, 0, 1, 1);

            Button _sort = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_sort);
            grid.Transfer(_sort, grid.Columns_count - 1, 0, 1, 1);
            _sort.OnMouseStillTime += () => GetSortTooltip(_sort);
            _sort.OnButtonPress += () => OpenSortOptions(_sort);
        }

        private void GetSortTooltip(IControl parent)
        {
            Tooltips.TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetGeneral("sort"));
        }

        /// <summary>
        /// Dropdown ids 0 and 1 are read back by OnSortOptionSelect as date and name; the current
        /// option's integer value is passed as the preselected id.
        /// </summary>
        private void OpenSortOptions(IControl parent)
        {
            IdItem[] items = new IdItem[2]
            {
                new IdItem(0, Main.data.Localization.GetGeneral("by_date")),
                new IdItem(1, Main.data.Localization.GetGeneral("by_name"))
            };

            Dropdown drop = new Dropdown(new Microsoft.Xna.Framework.Vector2(parent.Size_local.X, 40), 10);
            drop.SetItems((int)sort, items);
            drop.PlaceBellow(parent);
            drop.On_select += OnSortOptionSelect;
        }

        /// <summary>
        /// Any id other than 0 means sort by name. The grid is resorted first, then the choice is
        /// stored in the settings and saved.
        /// </summary>
        private void OnSortOptionSelect(IdItem option)
        {
            if (option.id == 0) sort = LoadSaveUI.SortOptions.Date;
            else sort = LoadSaveUI.SortOptions.Name;

            ValidateContent();

            Main.settings.sort_blueprints = sort;
            Main.settings.Save();
        }

        /// <summary>
        /// Order used by CompareFolders and CompareItems; the constructor initialises it from the
        /// settings.
        /// </summary>
        private LoadSaveUI.SortOptions sort;

        /// <summary>
        /// Opens the current directory in Windows Explorer; if the process fails to start, the
        /// error sound plays instead.
        /// </summary>
        private void ShowInExplorer()
        {
            try
            {
                System.Diagnostics.Process.Start("explorer.exe", folder.Last.Path + Data.Sp);
            }
            catch
            {
                Defaults.sound_error.PlayUI();
            }
        }

        private void GetLocateTooltip(IControl parent)
        {
            Tooltips.TooltipPreset.AttachSimpleAbove(parent, Main.data.Localization.GetGeneral("show_in_explorer"));
        }

        //______________________________________________________________________________________________

        private void GetContent()
        {
            // The scissored container clips the tiles to the content cell while they are scrolled.
            ControlContainer parent = new ControlContainer(ContentRectangle.Stretched);
            parent.Use_scissors = true;
            main_grid.Transfer(parent, 0, 1, 1, 1);

            body = new ControlCollection(ContentRectangle.Stretched);
            body.vertical_alignment = VerticalAlignment.Top;
            body.draw_only_on_parent = true;

            // Outline image the size of one tile, hidden until Select moves it onto a tile.
            selection = new Image(new ContentRectangle(0, 0, Item_size, Item_size), GraphicsCollection.Panel_outline);
            selection.Opacity = 0;
            body.Transfer(selection);

            scroll = ScrollPresets.GetBasicVertical();
            scroll.SetContent(body);
            scroll.HideScroll();
            // One wheel step moves by one tile height; ValidateScroll replaces this starting
            // maximum.
            scroll.wheel_scroll_sensitivity = Item_size;
            scroll.SetVerticalMaxScroll(Item_size);
            parent.TransferContent(scroll.Main_control);

            // Holding the right mouse button on the body drags it vertically, and the wheel
            // scrolls it.
            body.mouse_pass = false;
            body.button = MouseButton.Right;
            body.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
            body.OnMouseWheel += scroll.ScrollVerticalWithWheel;
        }

        /// <summary>
        /// Builds the right column: the preview on top, then a paper panel with detail fields,
        /// copy/paste, the code text, remove/save, and a version/date footer.
        /// </summary>
        private void GetRightPanel()
        {
            Grid grid = new Grid(ContentRectangle.Stretched, 1, 2);
            // Preview height drops to 250 px in compact UI.
            grid.SetRow(0, SizeType.Absolute, Main.settings.compact_ui ? 250 : 500);
            main_grid.Transfer(grid, 1, 0, 1, 2);

            Panel papers = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_paper);
            papers.use_multi_texture = true;
            grid.Transfer(papers, 0, 1, 1, 1);

            // Rows are: 0 details (214 px), 1 paste/copy (50), 2 code text taking the rest, 3
            // remove/save (50), 4 version and date (60).
            Grid grid2 = new Grid(ContentRectangle.Stretched, 1, 5);
            grid2.SetRow(0, SizeType.Absolute, 214);
            grid2.SetRow(1, SizeType.Absolute, 50);
            grid2.SetRow(grid2.Rows_count - 2, SizeType.Absolute, 50);
            grid2.SetRow(grid2.Rows_count - 1, SizeType.Absolute, 60);
            papers.TransferContent(grid2);

            // Both info panels share cell 0; Select decides which one is visible and takes mouse
            // input.
            grid2.Transfer(GetInfo(), 0, 0, 1, 1);
            grid2.Transfer(GetInfoFolder(), 0, 0, 1, 1);

            // area with text

            Panel panel2 = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey);
            panel2.Margin_local = new FloatSpace(16, 0);
            panel2.use_multi_texture = true;
            grid2.Transfer(panel2, 0, 1, 1, 1);

            Grid grid3 = new Grid(ContentRectangle.Stretched, 2, 1);
            panel2.TransferContent(grid3);

            Button _paste = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetGeneral("paste"));
            grid3.Transfer(_paste, 0, 0, 1, 1);

            Button _copy = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetGeneral("copy"));
            grid3.Transfer(_copy, 1, 0, 1, 1);

            // Paste and copy need a selection; the kind of entry is checked only when they are
            // pressed.
            _paste.OnUpdate += () => { _paste.Enabled = (selected != null); };
            _copy.OnUpdate += () => { _copy.Enabled = (selected != null); };
            _paste.OnButtonPress += Paste;
            _copy.OnButtonPress += Copy;

            ControlContainer code_parent = new ControlContainer(ContentRectangle.Stretched);
            code_parent.Use_scissors = true;
            grid2.Transfer(code_parent, 0, 2, 1, 1);

            code = LabelPresets.GetDefaultText("", 15);
            code.horizontal_alignment = HorizontalAlignment.Stretched;
            code.vertical_alignment = VerticalAlignment.Stretched;
            code.Margin_local = new FloatSpace(16, 16, 16, 64) / code.Zoom_local;
            code.Color = LabelPresets.Color_silver;
            code.split_letters = true;
            code.Opacity = 0.5f;
            code_parent.TransferContent(code);

            // area with delete and save

            panel2 = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey);
            panel2.use_multi_texture = true;
            grid2.Transfer(panel2, 0, grid2.Rows_count - 2, 1, 1);

            grid3 = new Grid(ContentRectangle.Stretched, 2, 1);
            panel2.TransferContent(grid3);

            Button _delete = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetGeneral("remove"));
            grid3.Transfer(_delete, 0, 0, 1, 1);

            Button _save = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetGeneral("save"));
            grid3.Transfer(_save, 1, 0, 1, 1);

            // Re-evaluated every frame, so these buttons follow lock state, file existence and
            // unsaved edits.
            _delete.OnUpdate += () => { _delete.Enabled = CanDelete(); };
            _save.OnUpdate += () => { _save.Enabled = CanSave(); };
            _delete.OnButtonPress += Delete;
            _save.OnButtonPress += Save;

            // version part

            version = LabelPresets.GetDefault(Defaults.version.ToString());
            version.vertical_alignment = VerticalAlignment.Center;
            version.Margin_local = new FloatSpace(16 / version.Zoom_local);
            version.Color = LabelPresets.Color_silver;
            grid2.Transfer(version, 0, grid2.Rows_count - 1, 1, 1);

            date = LabelPresets.GetDefault(LoadSaveUI.GetTime(DateTime.Now));
            date.horizontal_alignment = HorizontalAlignment.Right;
            date.vertical_alignment = VerticalAlignment.Center;
            date.Margin_local = new FloatSpace(16 / date.Zoom_local);
            date.Color = LabelPresets.Color_silver;
            grid2.Transfer(date, 0, grid2.Rows_count - 1, 1, 1);

            //_______________________________________________________________________________________

            Panel panel3 = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey);
            panel3.use_multi_texture = true;
            panel3.Color = Microsoft.Xna.Framework.Color.LightGray;
            grid.Transfer(panel3, 0, 0, 1, 1);

            ControlCollection parent2 = new ControlCollection(ContentRectangle.Stretched);
            panel3.TransferContent(parent2);
            
            // Draws blueprint code in the top cell; Select feeds it and Unselect clears it.
            preview = new BlueprintPreviewUI();
            parent2.Transfer(preview.Main_control);
           
            parent2.Transfer(new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_main_trim));
        }

        private BlueprintPreviewUI preview;

        /// <summary>
        /// Builds the blueprint detail grid with file name, display name and author, and wires
        /// their edits.
        /// </summary>
        private IControl GetInfo()
        {
            Panel panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey) { Margin_local = new FloatSpace(16), use_multi_texture = true };

            panel_bp = new Grid(ContentRectangle.Stretched, 1, 3);
            panel.TransferContent(panel_bp);
            panel_bp.Opacity = 0;
            panel_bp.Mouse_visible = false;

            panel_bp.Transfer(GetTextBlock(Main.data.Localization.GetGeneral("file_name"), out file_name), 0, 0, 1, 1);
            panel_bp.Transfer(GetTextBlock(Main.data.Localization.GetBuildMode("blueprint_name"), out name), 0, 1, 1, 1);
            panel_bp.Transfer(GetTextBlock(Main.data.Localization.GetGeneral("author"), out author), 0, 2, 1, 1);
            // Blueprint display names are capped at 25 characters.
            name.character_limit = 25;

            file_name.OnTextChange += ChangeFileName;
            // Shrinks the text so it fits about 230 units, never above 0.8888889. For example, a
            // reported width of 345 gives 230 / 345 ≈ 0.667, and a width of 200 gives 1.15, which
            // is capped.
            name.OnTextChange += () => { name.Zoom_local = Microsoft.Xna.Framework.MathHelper.Min(0.8888889f, 230 / name.Size_local.X); };
            // Typed edits go straight into the selected blueprint through SetName. The file name
            // is different: only Save applies it, through Rename.
            name.OnTypedTextChange += () =>
            {
                name.Zoom_local = Microsoft.Xna.Framework.MathHelper.Min(0.8888889f, 230 / name.Size_local.X);
                if (selected != null && selected.Item is BlueprintItem) (selected.Item as BlueprintItem).SetName(name.Text);
            };

            author.OnTextChange += () => { author.Zoom_local = Microsoft.Xna.Framework.MathHelper.Min(0.8888889f, 230 / author.Size_local.X); };
            author.OnTypedTextChange += () => { if (selected != null && selected.Item is BlueprintItem) (selected.Item as BlueprintItem).SetAuthor(author.Text); };

            // Each frame the three fields take mouse input only while an unlocked blueprint is
            // selected.
            file_name.OnUpdate += () =>
            {
                if (selected != null && selected.Item is BlueprintItem)
                {
                    BlueprintItem item = selected.Item as BlueprintItem;

                    file_name.Mouse_visible = !item.Locked;
                    name.Mouse_visible = !item.Locked;
                    author.Mouse_visible = !item.Locked;
                }
                else
                {
                    file_name.Mouse_visible = false;
                    name.Mouse_visible = false;
                    author.Mouse_visible = false;
                }
            };

            return panel;
        }

        /// <summary>
        /// Cleans the typed file name, fits its zoom, and uses its colour as a validity flag. Gold
        /// means usable; red means a different file in the current folder already has that name.
        /// CanSave requires gold for both blueprints and folders.
        /// </summary>
        private void ChangeFileName()
        {
            // When invalid characters are found, the text is replaced with the cleaned version and
            // the rest of this pass is skipped.
            if (!ValidateName(file_name)) return;

            file_name.Zoom_local = Microsoft.Xna.Framework.MathHelper.Min(0.8888889f, 230 / file_name.Size_local.X);
            if (selected == null)
            {
                file_name.Color = LabelPresets.Color_gold;
                return;
            }

            if (selected.Item is BlueprintItem)
            {
                BlueprintItem item = selected.Item as BlueprintItem;

                // Target file in the current folder: a folder path P and the text bp2 give P, the
                // separator and bp2.txt. Keeping the blueprint's own file name is never treated as
                // a clash.
                string path = folder.Last.Path + Path.DirectorySeparatorChar + file_name.Text + ".txt";
                if (file_name.Text != item.File_name && File.Exists(path))
                {
                    file_name.Color = LabelPresets.Color_red;
                    return;
                }

                file_name.Color = LabelPresets.Color_gold;
            }
        }

        /// <summary>
        /// Returns true when every character passes LoadSaveUI.ValidChar. On the first failure it
        /// overwrites the text with GetValid's result and returns false.
        /// </summary>
        private bool ValidateName(TextBlock text)
        {
            for (int i = 0; i < text.Text.Length; i++)
            {
                if (!LoadSaveUI.ValidChar(text.Text[i]))
                {
                    text.Text = GetValid(text.Text);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Keeps only the characters that pass ValidChar, in order; text with none of them yields
        /// an empty string.
        /// </summary>
        private string GetValid(string text)
        {
            StringBuilder builder = new StringBuilder();

            for (int i = 0; i < text.Length; i++)
            {
                if (LoadSaveUI.ValidChar(text[i])) builder.Append(text[i]);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Builds the folder detail grid; it overlaps the blueprint grid in the same cell and has
        /// only a name field.
        /// </summary>
        private IControl GetInfoFolder()
        {
            ControlContainer panel = new ControlContainer(ContentRectangle.Stretched){ mouse_pass = true, Margin_local = new FloatSpace(16) };

            panel_f = new Grid(ContentRectangle.Stretched, 1, 3);
            panel.TransferContent(panel_f);
            panel_f.Opacity = 0;
            panel_f.Mouse_visible = false;

            panel_f.Transfer(GetTextBlock(Main.data.Localization.GetGeneral("folder_name"), out folder_name), 0, 0, 1, 1);
            folder_name.OnTextChange += ChangeFolderName;
            // The folder name is editable only while an unlocked folder is selected.
            folder_name.OnUpdate += () => { folder_name.Mouse_visible = (selected != null && selected.Item is BlueprintFolder && !(selected.Item as BlueprintFolder).Locked); };

            return panel;
        }

        /// <summary>
        /// Same flow as ChangeFileName, but for folder names: red marks a sibling directory that
        /// already has the new name.
        /// </summary>
        private void ChangeFolderName()
        {
            if (!ValidateName(folder_name)) return;

            folder_name.Zoom_local = Microsoft.Xna.Framework.MathHelper.Min(0.8888889f, 230 / folder_name.Size_local.X);
            if (selected == null)
            {
                folder_name.Color = LabelPresets.Color_gold;
                return;
            }

            if (selected.Item is BlueprintFolder)
            {
                BlueprintFolder item = selected.Item as BlueprintFolder;

                // The target path is the one Save moves the folder to: its parent path with the
                // new name as the last segment.
                if (folder_name.Text != item.Name && Directory.Exists(item.Path.Substring(0, item.Path.LastIndexOf(Path.DirectorySeparatorChar) + 1) + folder_name.Text))
                {
                    folder_name.Color = LabelPresets.Color_red;
                    return;
                }

                folder_name.Color = LabelPresets.Color_gold;
            }
        }

        /// <summary>
        /// Created by GetInfo, GetInfoFolder, GetTopBar and GetRightPanel; Select, Unselect and
        /// ValidateContent rewrite their text.
        /// </summary>
        private TextBlock file_name, folder_name, name, author;
        private Label path;
        private LongText code;
        private Label date, version;
        private Image selection;

        /// <summary>
        /// Detail grids for a blueprint and for a folder; Select shows one and hides the other, and
        /// Unselect hides both.
        /// </summary>
        private Grid panel_bp, panel_f;

        /// <summary>
        /// Removal is allowed only for an unlocked entry that still exists on disk; a blueprint is
        /// looked up in the current folder.
        /// </summary>
        private bool CanDelete()
        {
            if (selected != null)
            {
                if (selected.Item is BlueprintItem)
                {
                    BlueprintItem item = selected.Item as BlueprintItem;
                    if (!item.Locked && File.Exists(item.GetPath(BlueprintsPanel.folder.Last))) return true;
                }

                if (selected.Item is BlueprintFolder)
                {
                    BlueprintFolder folder = selected.Item as BlueprintFolder;
                    if (!folder.Locked && Directory.Exists(folder.Path)) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Requires a selection and a gold file name. A blueprint must also be unlocked and either
        /// edited (Dirty) or given a different file name. A folder must be unlocked with a gold
        /// folder name that differs from its current one.
        /// </summary>
        private bool CanSave()
        {
            if (selected == null || file_name.Color != LabelPresets.Color_gold) return false;

            if (selected.Item is BlueprintItem)
            {
                BlueprintItem item = selected.Item as BlueprintItem;
                if (item.Locked) return false;
                return (item.Dirty || item.File_name != file_name.Text);
            }

            if (selected.Item is BlueprintFolder)
            {
                BlueprintFolder folder = selected.Item as BlueprintFolder;
                if (folder.Locked) return false;
                return (folder_name.Color == LabelPresets.Color_gold && folder_name.Text != folder.Name);
            }

            return false;
        }

        /// <summary>
        /// Asks for confirmation, with the selected name placed into the localized message.
        /// Cancelling does nothing; confirming runs DeleteItem. Anything that is not a blueprint is
        /// treated as a folder.
        /// </summary>
        private void Delete()
        {
            if (selected == null) return;

            string name;
            if(selected.Item is BlueprintItem)
            {
                BlueprintItem bp = selected.Item as BlueprintItem;
                name = bp.Name;
            }
            else
            {
                name = selected.Get_folder.Name;
            }

            IControl ui = AknowledgeUI.Get(Main.data.Localization.GetGeneral("delete"), Main.data.Localization.GetGeneral("delete_save").Replace("{name}", name), () => { }, DeleteItem);
            Main.ui_tooltip.Transfer(ui);
        }

        /// <summary>
        /// Renames the blueprint file within the current folder, or moves the folder to a sibling
        /// path with the new name. Errors are swallowed and the grid is rebuilt either way.
        /// </summary>
        private void Save()
        {
            if(selected == null) return;

            try
            {
                if (selected.Item is BlueprintItem)
                {
                    BlueprintItem item = selected.Item as BlueprintItem;
                    item.Rename(folder.Last, folder.Last, file_name.Text);
                }
                else
                {
                    BlueprintFolder item = selected.Item as BlueprintFolder;
                    item.SetPath(item.Path.Substring(0, item.Path.LastIndexOf(Path.DirectorySeparatorChar) + 1) + folder_name.Text);
                }
            }
            catch
            {

            }

            ValidateContent();
        }

        /// <summary>
        /// Runs from the confirmation dialog, so it acts on whatever is selected when the user
        /// confirms. The rebuild afterwards unselects the entry once it is gone from disk.
        /// </summary>
        private void DeleteItem()
        {
            try
            {
                if (selected.Item is BlueprintItem) folder.Last.RemoveFile(selected.Item as BlueprintItem);
                else if (selected.Item is BlueprintFolder) folder.Last.RemoveFolder(selected.Item as BlueprintFolder);
            }
            catch
            {

            }

            ValidateContent();
        }

        /// <summary>
        /// Applies clipboard text to the selection. An unlocked blueprint takes it as its code and
        /// an unlocked folder rebuilds its contents from it. Missing text or a locked entry plays
        /// the error sound.
        /// </summary>
        private void Paste()
        {
            if (selected == null) return;

            string _code = null;
            _code = System.Windows.Forms.Clipboard.GetText(System.Windows.Forms.TextDataFormat.Text);
            if (_code == null)
            {
                Defaults.sound_error.PlayUI();
                return;
            }

            if (selected.Item is BlueprintItem && !(selected.Item as BlueprintItem).Locked) (selected.Item as BlueprintItem).SetCode(_code);
            else
            {
                object item = selected.Item;
                if (item is BlueprintFolder && !(item as BlueprintFolder).Locked)
                {
                    BlueprintFolder f = item as BlueprintFolder;
                    // A folder that already holds files asks before being overwritten. Only files
                    // directly inside it are counted, not subfolders.
                    if(Directory.GetFiles(f.Path).Length > 0)
                    {
                        IControl ui = AknowledgeUI.Get(Main.data.Localization.GetBuildMode("override_question"), Main.data.Localization.GetBuildMode("blueprint_folder_override").Replace("{name}", f.Name), () => { }, () => { f.LoadFromCode(_code); });
                        Main.ui_tooltip.Transfer(ui);
                    }
                    else f.LoadFromCode(_code);
                }
                else
                {
                    Defaults.sound_error.PlayUI();
                    return;
                }
            }

            // Refreshes the details at once; when a confirmation is pending, this runs before the
            // user answers.
            Select();
        }

        /// <summary>
        /// Puts the selected blueprint's code, or the folder's combined code, on the clipboard.
        /// </summary>
        private void Copy()
        {
            if (selected == null) return;

            string _code = null;
            if (selected.Item is BlueprintItem) _code = (selected.Item as BlueprintItem).Code;
            else
            {
                object item = selected.Item;
                if (item is BlueprintFolder)
                {
                    BlueprintFolder f = item as BlueprintFolder;
                    _code = f.GetCode();
                }
            }

            if (_code == null)
            {
                Defaults.sound_error.PlayUI();
                return;
            }

            // Another program can hold the clipboard open, which makes SetText throw. Up to ten
            // tries run 10 ms apart, then the error sound plays.
            for(int i=0; i<10; i++)
            {
                try
                {
                    System.Windows.Forms.Clipboard.SetText(_code, System.Windows.Forms.TextDataFormat.Text);
                    return;
                }
                catch
                {
                    Thread.Sleep(10);
                    continue;
                }
            }

            Defaults.sound_error.PlayUI();
        }

        /// <summary>
        /// Builds a labelled row with a 200 px caption column and an editable text block in the
        /// rest; the text block is returned through the out parameter.
        /// </summary>
        private IControl GetTextBlock(string name, out TextBlock text)
        {
            Grid grid = new Grid(ContentRectangle.Stretched, 2, 1);
            grid.SetColumn(0, SizeType.Absolute, 200);
            grid.Margin_local = new FloatSpace(8);

            Label label = LabelPresets.GetDefault(name);
            label.vertical_alignment = VerticalAlignment.Center;
            label.Margin_local = new FloatSpace(8 / label.Zoom_local);
            grid.Transfer(label, 0, 0, 1, 1);

            text = TextBlockPresets.Get("");
            text.horizontal_alignment = HorizontalAlignment.Left;
            text.Margin_local = new FloatSpace(16 / text.Zoom_local, 50, 1000, 50);
            grid.Transfer(text, 1, 0, 1, 1);

            return grid;
        }

        //______________________________________________________________________________________________

        private void AddNew(string code)
        {
            // First climbs out of locked folders, since files cannot be written there.
            folder.Last.Validate();
            // Stops at the first unlocked folder or at the root; each newly exposed folder is
            // refreshed before its lock is checked.
            while (folder.Last.Locked && folder.Count > 1)
            {
                folder.Count--;
                folder.Last.Validate();
            }

            // Then picks the first free name blueprint_1, blueprint_2, and so on, in the folder
            // the file will be written to.
            string name = "blueprint_1";
            if (File.Exists(BlueprintItem.GetPath(folder.Last, name)))
            {
                // With blueprint_1 and blueprint_2 taken, the loop tests 2, moves to 3 and stops
                // at blueprint_3.
                int i = 2;
                while (File.Exists(BlueprintItem.GetPath(folder.Last, name = $"blueprint_{i}"))) i++;
            }

            // The file is written to disk and registered in the folder before the rebuild, so the
            // new tile exists when SelectItem looks for it.
            BlueprintItem item = new BlueprintItem(name, folder.Last);
            item.SetCode(code);
            item.SetName(Main.data.Localization.GetBuildMode("blueprint_name"));
            item.Save(folder.Last);
            folder.Last.AddFile(item);

            ValidateContent();
            SelectItem(item);
        }

        private void GetNewTooltip(IControl parent)
        {
            Tooltips.TooltipPreset.AttachSimpleAbove(parent, Main.data.Localization.GetBuildMode("blueprint_new"));
        }

        /// <summary>
        /// Picks the first free name among Folder, Folder 2, Folder 3 and so on, creates it in the
        /// current folder, rebuilds, and selects the new tile. The top bar disables this button
        /// inside locked folders.
        /// </summary>
        private void AddNewFolder(string code)
        {
            string name = "Folder";
            if (Directory.Exists(folder.Last.Path + Path.DirectorySeparatorChar + name))
            {
                int i = 2;
                while (Directory.Exists(folder.Last.Path + Path.DirectorySeparatorChar + (name = $"Folder {i}"))) i++;
            }

            BlueprintFolder f = folder.Last.AddFolder(name);

            ValidateContent();
            SelectFolder(f);
        }

        private void GetNewFolderTooltip(IControl parent)
        {
            Tooltips.TooltipPreset.AttachSimpleAbove(parent, Main.data.Localization.GetGeneral("folder_new"));
        }

        //______________________________________________________________________________________________

        private BlueprintItemControl[] folders;
        /// <summary>
        /// Tiles from the last rebuild, in display order; GetItem takes reusable tiles out of these
        /// arrays.
        /// </summary>
        private BlueprintItemControl[] items;

        /// <summary>
        /// Rebuilds the grid for folder.Last: it repairs the stack, updates the path label, drops a
        /// vanished selection, then places the go-back tile, sorted folders and sorted items in
        /// slot order, and sizes the body for scrolling.
        /// </summary>
        private void ValidateContent()
        {
            while (!folder.Last.Locked && !Directory.Exists(folder.Last.Path) && folder.Count > 1) folder.Count--;
            // Deleted unlocked folders were popped just above; the root directory is recreated on
            // disk if it is missing.
            if(folder.Count == 1 && !Directory.Exists(folder.Last.Path)) Directory.CreateDirectory(folder.Last.Path);

            // Refreshes the current folder's contents before any tile is built from them.
            folder.Last.Validate();
            BlueprintFolder current = folder.Last;
            int count = 0;

            // update path
            path.Text = $"..\\";
            // At the root the label stays ..\. Deeper down, each segment of a locked folder's path
            // is run through localization, while an unlocked folder shows its path relative to the
            // Blueprints directory under app data. For example, app data + Blueprints\Trains\Fast
            // becomes ..\Trains\Fast\.
            if(folder.Count > 1)
            {
                if (current.Locked)
                {
                    string[] p = current.Path.Split("\\");
                    for(int i = 0; i < p.Length; i++)
                    {
                        path.Text += Main.data.Localization.GetMod(p[i]) + "\\";
                    }
                }
                else path.Text += current.Path.Replace(Data.GetAppDataPath() + "Blueprints" + Path.DirectorySeparatorChar, "") + "\\";
            }

            // check if selection still exists
            if (selected != null)
            {
                // The selection is dropped when its unlocked file or directory has vanished;
                // locked entries are kept.
                BlueprintItem selected_item = selected.Item as BlueprintItem;
                BlueprintFolder selected_folder = selected.Item as BlueprintFolder;
                if ((selected_item != null && !selected_item.Locked && !File.Exists(selected_item.GetPath(current)))
                    || (selected_folder != null && !selected_folder.Locked && !Directory.Exists(selected_folder.Path))) Unselect();
            }


            // "go back" item
            if (folder.Count > 1)
            {
                // The go-back tile is made once and reused across rebuilds until the stack returns
                // to the root.
                if(go_back == null)
                {
                    go_back = new BlueprintItemControl(null, this);
                    body.Transfer(go_back.Main_control);
                }

                // It takes slot 0 when present, so folders and items each shift one place along.
                go_back.Place(count % Rows * Item_size, count / Rows * Item_size);
                count++;
            }
            else if(go_back != null)
            {
                go_back.Close();
                go_back = null;
            }

            // folders
            BlueprintItemControl[] new_folders = new BlueprintItemControl[current.Folders];
            // GetItem moves matching tiles out of the old array, so what remains there afterwards
            // are tiles for entries that are gone.
            for (int i = 0; i < current.Folders; i++) new_folders[i] = GetItem(folders, current.GetFolder(i));

            // Array.Sort is not stable, so entries with equal names or dates may swap places
            // between rebuilds.
            Array.Sort(new_folders, CompareFolders);
            for (int i = 0; i < current.Folders; i++)
            {
                // Row-major placement: with 150 px tiles, slot 7 lands at x = 7 % 6 * 150 = 150
                // and y = 7 / 6 * 150 = 150.
                new_folders[i].Place(count % Rows * Item_size, count / Rows * Item_size);
                count++;
            }
            // Closes the leftover tiles, whose folders no longer exist here.
            for(int i = 0; i < folders.Length; i++)
            {
                if (folders[i] != null) folders[i].Close();
            }

            // items
            BlueprintItemControl[] new_items = new BlueprintItemControl[current.Items];
            for (int i = 0; i < current.Items; i++) new_items[i] = GetItem(items, current.GetItem(i));

            Array.Sort(new_items, CompareItems);
            for (int i = 0; i < current.Items; i++)
            {
                new_items[i].Place(count % Rows * Item_size, count / Rows * Item_size);
                count++;
            }
            // Same cleanup for blueprint tiles whose items are gone.
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] != null) items[i].Close();
            }

            // scroll
            count--;
            // count was just decremented to the last slot index, so the row count is index / Rows
            // + 1. Seven tiles give 6 / 6 + 1 = 2 rows. With no tiles the index is -1, and integer
            // division toward zero still gives one row.
            int size = (count / Rows + 1) * Item_size;
            body.Size_local = new Microsoft.Xna.Framework.Vector2(0, size);

            // The new arrays replace the old ones only after layout, because the next rebuild
            // reuses tiles from them.
            folders = new_folders;
            items = new_items;

            ValidateScroll();
        }

        /// <summary>
        /// The visible height is the panel height minus fixed bars and margins and one tile; the
        /// scroll range is the overflow beyond it. For example, a body of 900 with 600 visible
        /// gives a max scroll of 300 and a thumb of Max(50, 600 / 900 * 600) = 400. A location
        /// above -300, left over from a taller grid, is brought back to -300.
        /// </summary>
        private void ValidateScroll()
        {
            scroll.Main_control.TryUpdateSize();

            float size = body.Size_local.Y;
            float parent_size = HudPanel.Height - 53 - 60 - 32 - 53 - Item_size;
            if (size > parent_size)
            {
                scroll.SetVerticalMaxScroll((int)(size - parent_size));
                scroll.SetVerticalScrollSize((int)Math.Max(50f, parent_size / size * parent_size));
                scroll.ShowScroll();

                size = (int)Math.Max(body.Location_local.Y, parent_size - size);
                body.SetAnimation(AnimationPresets.Location(new Microsoft.Xna.Framework.Vector2(0, size), 0.1f));
            }
            else
            {
                // The content fits, so scrolling is turned off and the body slides back to the
                // top.
                scroll.SetVerticalMaxScroll(0);
                scroll.HideScroll();

                body.SetAnimation(AnimationPresets.Location(Microsoft.Xna.Framework.Vector2.Zero, 0.1f));
            }
        }

        /// <summary>
        /// Name order uses string.CompareTo, which is culture-sensitive; date order is ascending,
        /// oldest first.
        /// </summary>
        private int CompareFolders(BlueprintItemControl a, BlueprintItemControl b)
        {
            if (sort == LoadSaveUI.SortOptions.Name) return a.Get_folder.Name.CompareTo(b.Get_folder.Name);
            else return a.Get_folder.Date.CompareTo(b.Get_folder.Date);
        }

        /// <summary>
        /// Same ordering rule, applied to blueprint names and dates.
        /// </summary>
        private int CompareItems(BlueprintItemControl a, BlueprintItemControl b)
        {
            if (sort == LoadSaveUI.SortOptions.Name) return a.Get_item.Name.CompareTo(b.Get_item.Name);
            else return a.Get_item.Date.CompareTo(b.Get_item.Date);
        }
    

        /// <summary>
        /// Linear search for a tile already showing obj. A match is removed from the array, so it
        /// is neither reused twice nor closed afterwards, and then refreshed. Otherwise a new tile
        /// is created and added to body.
        /// </summary>
        private BlueprintItemControl GetItem(BlueprintItemControl[] items, object obj)
        {
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] == null) continue;

                if (items[i].Item == obj)
                {
                    BlueprintItemControl c = items[i];
                    items[i] = null;

                    c.Update();
                    return c;
                }
            }

            // create one
            BlueprintItemControl r = new BlueprintItemControl(obj, this);
            body.Transfer(r.Main_control);
            return r;
        }
    }
}
