/*
 * Builds one square tile in the blueprint browser for a blueprint, a folder, or any other object,
 * which becomes a back entry. The constructor fills a transparent collection with an icon button
 * and a name strip along the bottom, then sets the label text. Right presses on the icon are
 * routed to the panel to select the blueprint, open the folder or go back, while holding and
 * wheeling the icon scroll the panel. Place fades a new tile in at its spot or slides a visible
 * one, and Close runs the fade-out set at creation.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.Threading;

namespace Sweet_Transit.UIPresets.HudPanels
{
    public class BlueprintItemControl
    {
        public object Item { get; private set; }
        private ControlCollection main_collection;
        private Label name;

        public IControl Main_control => main_collection;
        public GameData.BlueprintFolder Get_folder => Item as GameData.BlueprintFolder;
        public GameData.BlueprintItem Get_item => Item as GameData.BlueprintItem;

        /// <summary>
        /// The call order matters: GetMainControl must run first because GetIcon and GetName
        /// transfer into main_collection, and GetName must come before Update, which writes
        /// name.Text.
        /// </summary>
        internal BlueprintItemControl(object item, BlueprintsPanel panel)
        {
            Item = item;
            GetMainControl();
            var icon = GetIcon();
            GetName();
            Update();

            icon.OnMouseHold += panel.scroll.ScrollVerticalWithMouseObject;
            icon.OnMouseWheel += panel.scroll.ScrollVerticalWithWheel;
            // Each handler captures the typed pattern variable, so the panel receives a
            // BlueprintItem or BlueprintFolder without casting; any other item type gets the
            // go-back handler.
            if (Item is GameData.BlueprintItem _item)
                icon.OnButtonPress += () =>
                {
                    if (Main.ui.Mouse.Button == MouseButton.Right)
                        panel.SelectItem(_item, true);
                };
            else if (Item is GameData.BlueprintFolder _folder)
                icon.OnButtonPress += () =>
                {
                    if (Main.ui.Mouse.Button == MouseButton.Right)
                        panel.SelectFolder(_folder);
                };
            else
                icon.OnButtonPress += () =>
                {
                    if (Main.ui.Mouse.Button == MouseButton.Right)
                        panel.GoBack();
                };
        }

        public void Close()
        {
            Main_control.CloseWithAnimation(true);
        }

        /// <summary>
        /// Setting the text raises the label's OnTextChange, so each call also rescales the label
        /// to fit the tile.
        /// </summary>
        public void Update()
        {
            if (Item is GameData.BlueprintItem item)
                name.Text = item.Name;
            else if (Item is GameData.BlueprintFolder folder)
                name.Text = folder.Name;
            else
                name.Text = Main.data.Localization.GetGeneral("go_back");
        }

        public void Place(float x, float y)
        {
            // Zero opacity marks a tile that has not been shown, since GetMainControl starts it at
            // 0, so it is moved at once and only faded in; a visible tile fades and slides
            // together.
            if (main_collection.Opacity == 0f)
            {
                main_collection.Location_local = new Vector2(x, y);
                main_collection.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
            }
            else
            {
                Animation animation = AnimationPresets.Opacity(1f, 0.2f);
                animation.Add(AnimationPresets.Location(new Vector2(x, y), 0.2f));
                main_collection.SetAnimation(animation);
            }
        }

        private void GetMainControl()
        {
            int size = BlueprintsPanel.Item_size;
            main_collection = new ControlCollection(new ContentRectangle(0f, 0f, size, size, 1f));
            main_collection.Opacity = 0f;
            main_collection.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));
        }

        private Button GetIcon()
        {
            ISpriteUI icon;

            if (Item is GameData.BlueprintItem item)
            {
                icon = item.GetIcon();
                // The item's current icon is used right away and UpdateIcon is queued as a
                // background task for that item.
                ThreadWorker.Background_tasks.Add(item.UpdateIcon, false);
            }
            else if (Item is GameData.BlueprintFolder)
                icon = GraphicsCollection.Icon_folder;
            else
                icon = GraphicsCollection.Icon_music_back;
                
            Button button = ButtonPresets.Icon(ContentRectangle.Stretched, icon);
            // Adds the middle and right buttons to the icon's buttons while keeping its default
            // ones, so the right press that selects and opens the tile reaches it.
            button.button |= MouseButton.Middle | MouseButton.Right;
            main_collection.Transfer(button);
            return button;
        }

        private void GetName()
        {
            Panel panel = new Panel(new ContentRectangle(0f, 0f, 0f, 50f, 1f), GraphicsCollection.Panel_challenge_shadow);
            panel.horizontal_alignment = HorizontalAlignment.Extend;
            panel.vertical_alignment = VerticalAlignment.Bottom;
            panel.Color = Color.White * 0.5f;
            panel.Mouse_visible = false;
            panel.Margin_local = new FloatSpace(24f, 0f);
            main_collection.Transfer(panel);

            name = LabelPresets.GetDefaultCenter("", 16f);
            name.Color = LabelPresets.Color_gold;
            panel.TransferContent(name);

            // Example: with Item_size 200 the label may span 184; a 300-wide label gets zoom
            // 184/300 ≈ 0.61, while a 100-wide label is capped at 8/9.
            float _width = BlueprintsPanel.Item_size - 16;
            name.OnTextChange += () => name.Zoom_local = MathHelper.Min(8f / 9f, _width / name.Size_local.X);
        }
    }
}
