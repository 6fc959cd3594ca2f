/*
 * Builds a debug window that lists every loaded texture as a button and shows the chosen one in a
 * pannable preview with its size and format. A static flag lets only one window be open at a time:
 * Open creates the window, and the panel's close event clears the flag. The constructor builds the
 * controls in a fixed order, because the sidebar grid and the scroll panel must exist before
 * anything is placed into them, and then selects the first texture. Selecting a texture moves the
 * highlight between buttons and calls UpdateInfo. The scroll panel also calls UpdateInfo whenever
 * it resizes, so the scroll limits follow the viewport.
 */
using STVisual.Utility;
using STMG.UI.Control;
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics;

namespace Sweet_Transit.UIPresets.Debug;

public class Atlases
{
    /// <summary>
    /// Grey tint applied to the metal background behind the preview image.
    /// </summary>
    public static readonly Color color_preview = new Color(125, 125, 125);


    /// <summary>
    /// Shared by all instances: Open sets it and only the main panel's close event clears it, so
    /// calling Open while a window is showing does nothing.
    /// </summary>
    private static bool opened = false;

    private Panel main_panel;
    private Grid grid_main;
    private Stack button_stack;
    private Label atlas_info;
    private Grid info_grid;
    private ScrollPanel scroll_panel;
    private Image atlas;

    /// <summary>
    /// Index into both Main.data.All_textures and button_stack, which hold their items in the same
    /// order. The value -1 means nothing is selected yet, so the first SelectAtlas call has no
    /// previous button to reset.
    /// </summary>
    private int selected_atlas = -1;

    private Atlases()
    {
        GetMainPanel();
        // Selection must come after the controls are built, because SelectAtlas indexes
        // button_stack and writes to atlas_info and the preview image.
        SelectAtlas(0);
    }

    public static void Open()
    {
        if (opened) return;

        Atlases atlases = new Atlases();
        Main.ui_gui.Transfer(atlases.main_panel);
        opened = true;
    }  

    private void GetMainPanel()
    {
        main_panel = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_dark_grey);
        main_panel.horizontal_alignment = HorizontalAlignment.Stretch;
        main_panel.vertical_alignment = VerticalAlignment.Stretch;
        main_panel.use_multi_texture = true;
        main_panel.Margin_local = new FloatSpace(24);
        main_panel.Color = Microsoft.Xna.Framework.Color.White;

        // The flag is reset however the panel closes, including through the header's close button.
        main_panel.OnClose += () => { opened = false; };

        GetMainGrid();
    }
    private void GetMainGrid()
    {
        // Two columns by two rows: row 0 is a 70 px header and column 1 is a 400 px sidebar, while
        // the remaining row and column give the preview its space. Transfer takes column, row,
        // column span and row span, as the header at (0,0) and the close button at (1,0) show.
        grid_main = new Grid(ContentRectangle.Zero, 2, 2, SizeType.Absolute);
        grid_main.horizontal_alignment = HorizontalAlignment.Stretch;
        grid_main.vertical_alignment = VerticalAlignment.Stretch;
        grid_main.SetRow(SizeType.Remainder, 1);
        grid_main.SetColumn(SizeType.Remainder, 1);
        grid_main.SetRow(0, SizeType.Pixel, 70);
        grid_main.SetColumn(1, SizeType.Pixel, 400);

        // Sidebar grid with the texture buttons in row 0, which takes the remaining height, and
        // the info label in row 1.
        info_grid = new Grid(ContentRectangle.Zero, 1, 2, SizeType.Relative);
        info_grid.horizontal_alignment = HorizontalAlignment.Stretch;
        info_grid.vertical_alignment = VerticalAlignment.Stretch;
        info_grid.SetRow(0, SizeType.Remainder, 1);
        grid_main.Transfer(info_grid, 1, 1, 1, 1);

        main_panel.TransferContent(grid_main);

        // These place controls into grid_main and info_grid, so they run only after both grids
        // exist.
        GetHeader();
        GetButtonStack();
        GetAtlasInfo();
        GetPreview();
    }
    private void GetHeader()
    {
        Label header = LabelPresets.GetDefaultCenter(Main.data.Localization.GetOther("debug_atlases"));
        header.Color = LabelPresets.Color_gold;
        header.horizontal_alignment = HorizontalAlignment.Left;
        header.Margin_local = new FloatSpace(24);

        Button close = ButtonPresets.Icon(new ContentRectangle(0, 0, 50, 35, 1), GraphicsCollection.Icon_close);
        close.OnButtonPress += () => { main_panel.CloseWithAnimation(true); };
        close.horizontal_alignment = HorizontalAlignment.Right;

        grid_main.Transfer(header, 0, 0, 1, 1);
        grid_main.Transfer(close, 1, 0, 1, 1);
    }
    private void GetButtonStack()
    {
        button_stack = new Stack(ContentRectangle.Zero);
        button_stack.horizontal_alignment = HorizontalAlignment.Stretch;
        button_stack.vertical_alignment = VerticalAlignment.Stretch;
        button_stack.Margin_local = new FloatSpace(0, 0, 24, 0);
        info_grid.Transfer(button_stack, 0, 0, 1, 1);

        // Buttons are added in texture order, so button_stack[i] is the button for
        // All_textures[i].
        for (int i = 0; i < Main.data.All_textures.Length; i++)
            button_stack.Transfer(GetAtlasButton(i));
        
    }
    private void GetAtlasInfo()
    {
        atlas_info = LabelPresets.GetDefault("");
        atlas_info.Margin_local = new FloatSpace(24, 24, 0, 0);
        atlas_info.Color = LabelPresets.Color_gold;
        info_grid.Transfer(atlas_info, 0, 1, 1, 1);
    }        

    private Button GetAtlasButton(int i)
    {
        string text = "Texture";
        TextureHolder texture = Main.data.All_textures[i];
        // Only an exact Atlas shows its name. Every other texture holder, including any subclass
        // of Atlas, gets the generic text.
        if (texture.GetType() == typeof(Atlas))
        {
            text = ((Atlas)texture).name;
        }

        Button button = ButtonPresets.Engraving(new ContentRectangle(0, 0, 0, 40, 1)
        {
            horizontal_alignment = HorizontalAlignment.Stretch
        }, text, 0);
        // i is this method's own parameter, so each button keeps the index it was created with.
        button.OnButtonPress += () => { SelectAtlas(i); };
        return button;
        
    }
    private void GetPreview()
    {
        Panel bg = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_metal_background);
        bg.use_multi_texture = true;
        bg.horizontal_alignment = HorizontalAlignment.Stretch;
        bg.vertical_alignment = VerticalAlignment.Stretch;        
        bg.Color = color_preview;
        bg.Margin_local = new FloatSpace(24, 0, 0, 24);
        // GetScrollPanel assigns scroll_panel, so it must run before that panel is placed in the
        // background.
        GetScrollPanel();
        bg.TransferContent(scroll_panel);
        grid_main.Transfer(bg, 0, 1, 1, 1);
    
    }
    private void GetScrollPanel()
    {
        scroll_panel = new ScrollPanel(ContentRectangle.Zero);
        scroll_panel.horizontal_alignment = HorizontalAlignment.Stretch;
        scroll_panel.vertical_alignment = VerticalAlignment.Stretch;
        scroll_panel.Margin_local = new FloatSpace(1);

        // Recomputes the scroll limits whenever the viewport changes size, since they depend on
        // scroll_panel.Size.
        scroll_panel.OnSizeChange += UpdateInfo;

        scroll_panel.SetUpPaning();
        // Panning uses the right mouse button.
        scroll_panel.button = STMG.UI.MouseButton.Right;

        //bar x
        Panel bar_x = new Panel(new ContentRectangle(0, 0, 25, 50), GraphicsCollection.Panel_empty);
        bar_x.Color = LabelPresets.Color_gold;
        ScrollControl scroll_x = new ScrollControl(ScrollControl.Direction.Vertical, null, null, bar_x);
        scroll_panel.AddScrollControls(scroll_x);

        //bar y
        Panel bar_y = new Panel(new ContentRectangle(0, 0, 50, 25), GraphicsCollection.Panel_empty);
        bar_y.Color = LabelPresets.Color_gold;
        ScrollControl scroll_y = new ScrollControl(ScrollControl.Direction.Horizontal, null, null, bar_y);
        scroll_panel.AddScrollControls(scroll_y);

        //atlas picture
        atlas = new Image(ContentRectangle.Zero, null);
        // The image starts without graphics; UpdateInfo assigns the selected texture to it.
        atlas.Absolute_zoom = true;
        scroll_panel.TransferContent(atlas);
    }
    

    private void SelectAtlas(int i)
    {
        // Reselecting the current texture does nothing.
        if (selected_atlas == i) return;

        // Returns the previous button to its plain look and makes it clickable again.
        if (selected_atlas != -1)
        {
            Button selected = (Button)button_stack[selected_atlas];
            selected.Mouse_visible = true;
            selected.Graphics = GraphicsCollection.Panel_empty;
            selected.Color = Microsoft.Xna.Framework.Color.Transparent;
        }

        selected_atlas = i;

        IControl current = (Button)button_stack[selected_atlas];
        // The selected button ignores the mouse, so it cannot be pressed again while it is
        // highlighted.
        current.Mouse_visible = false;
        current.Color = LabelPresets.Color_gold;

        UpdateInfo();
    }

    private void UpdateInfo()
    {
        STMG.Drawing.TextureData texture = Main.data.All_textures[selected_atlas].texture;

        // Shows width, height and pixel format; for example, a 2048 by 1024 texture reads as
        // 2048x1024 followed by two spaces and its format name.
        atlas_info.Text = texture.Width.ToString() + "x" + texture.Height.ToString() + "  " + texture.Texture_safe.Format.ToString();

        Vector2 size = new Vector2(texture.Width, texture.Height);
        // The image is sized to the texture in pixels.
        atlas.Size_local = size;
        // The scroll range is the part of the texture that does not fit in the viewport, plus 25
        // scaled by zoom, and never goes below zero. For example, a 2048x1024 texture in an
        // 800x600 viewport at zoom 1 gives 2048-800+25 = 1273 by 1024-600+25 = 449. A 512 px wide
        // texture in the same viewport gives 512-800+25 = -263, which is clamped to 0, so it does
        // not scroll horizontally.
        size -= scroll_panel.Size;

        size.X = Max(size.X + 25 * scroll_panel.Zoom, 0);
        size.Y = Max(size.Y + 25 * scroll_panel.Zoom, 0);
        scroll_panel.Max_offset = size;

        scroll_panel.GetScrollSize(50, 0.25f);
        atlas.Graphics = new SpriteDirectional(texture.Texture_safe);
    }

    /// <summary>
    /// Returns the larger of two floats, or b when they are equal.
    /// </summary>
    private float Max(float a, float b)
    {
        if (a > b) return a;
        return b;
    }
}
