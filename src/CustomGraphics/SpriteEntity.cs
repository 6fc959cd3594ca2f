/*
 * Turns a sprite definition into an entity sprite. Its base, shape, shadow, light and halo sprites
 * are loaded through queued ThreadWorker tasks. In DoRunAfterLoad it then builds a table of
 * per-frame, per-direction draw sprites and an animation loop length. Get picks between a single
 * sprite and SpriteEntityLayers, which uses the first child definition as its own base and each
 * further child as a separate SpriteEntity drawn on top. Draw calls turn a frame and direction
 * into a table index through the base sprite's GetFrame, so the table can only be built after the
 * base sprite task has assigned Sprite.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using Sweet_Transit.Threading;
using STVisual.DefReader;

namespace Sweet_Transit.CustomGraphics;
public class SpriteEntity : SpriteBase
{
    public DynamicSprite Sprite { get; private set; }
    public DynamicSprite Shape { get; private set; }
    public DynamicSprite Shadows { get; private set; }
    public DynamicSprite Light { get; private set; }
    public DynamicSprite Light_shape { get; private set; }
    public DynamicSprite Halo { get; private set; }
    public float[] Sort_offset { get; private set; }
    public bool Offset_by_direction { get; private set; }
    public Vector2 Offset { get; private set; }
    public Vector3 Offset_world { get; private set; }
    public bool Blend_has_color { get; private set; }
    public float Animation_loop { get; protected set; }
    public float Halo_strength { get; private set; }
    public Color Blend { get; private set; }
    public Color Color_light { get; private set; }
    public Color Color_light_shape { get; private set; }
    public float Light_darkness_threshold { get; private set; }
    public float Light_darkness_threshold_range { get; private set; }

    internal DrawSpriteEntity[] Draw_sprites { get; private set; }
    public static readonly Color Red = new(255, 0, 0, 255);
    public static readonly Color Green = new(0, 255, 0, 255);

    /// <summary>
    /// A null definition yields null. A "layers" value of 1, the default, gives a plain entity, and
    /// any other value builds a SpriteEntityLayers that reads that many child definitions.
    /// </summary>
    public static SpriteEntity Get(DefValueArray definition, Data data, SpriteLayer layer = SpriteLayer.Entity,
        SpriteLayer shape_layer = SpriteLayer.Shape)
    {
        if (definition == null)
            return null;

        int layers = definition.GetInt("layers", 1);

        if (layers == 1)
            return new(definition, data, layer, shape_layer);
        else
            return new SpriteEntityLayers(definition, layers, data, layer, shape_layer);
    }

    internal SpriteEntity(DefValueArray definition, Data data, SpriteLayer layer = SpriteLayer.Entity,
        SpriteLayer shape_layer = SpriteLayer.Shape) :
        base(SpriteLayer.Entity, data, 0)
    {
        // When "sort_offset_y" is absent the default is a one-element array holding zero.
        Sort_offset = definition.GetFloatArray("sort_offset_y", new float[1]);
        Offset_by_direction = definition.GetBool("sort_offset_by_direction", false);
        // Each sprite is assigned inside a queued task rather than here, so these properties stay
        // null until the tasks have run; anything that reads Sprite, such as GenerateDrawSprites,
        // depends on that.
        ThreadWorker.Tasks.Add(
            () => Sprite = DynamicSprite.Get(layer, definition.GetChild("Base"), data, this),
            true);
        ThreadWorker.Tasks.Add(
            () => Shape = DynamicSprite.Get(shape_layer, definition.GetChild("Shape"), data, this),
            true);
        ThreadWorker.Tasks.Add(
            () => Shadows = DynamicSprite.Get(SpriteLayer.Shadows, definition.GetChild("Shadows"), data, this),
            true);

        // Light and LightShape sprites are loaded only when lights are enabled. With lights off,
        // the Halo sprite and halo_strength are read instead, so only one of the two groups is
        // filled.
        if (Main.settings.lights != ShadowsResolution.Off)
        {
            ThreadWorker.Tasks.Add(
                () => Light = DynamicSprite.Get(SpriteLayer.Entity, definition.GetChild("Light"), data, this),
                true);
            ThreadWorker.Tasks.Add(
                () => Light_shape = DynamicSprite.Get(SpriteLayer.LightShape, definition.GetChild("LightShape"), data, this),
                true);
        }

        if (Main.settings.lights == ShadowsResolution.Off)
        {
            ThreadWorker.Tasks.Add(
                () => Halo = DynamicSprite.Get(SpriteLayer.LightShape, definition.GetChild("Halo"), data, this),
                true);
            Halo_strength = definition.GetFloat("halo_strength");
        }

        GetOffsets(definition);
        Blend = DefValueUtility.GetColor(definition, "blend", Color.White);
        // Records whether the blend colour differs from plain white, which is also the default
        // when "blend" is absent.
        Blend_has_color = Blend != Color.White;
        Color_light = DefValueUtility.GetColor(definition, "light_color", Color.White);
        Color_light_shape = DefValueUtility.GetColor(definition, "light_shape_color", Color.White);
        Light_darkness_threshold = definition.GetFloat("light_darkness_threshold", 0.7f);
        Light_darkness_threshold_range = definition.GetFloat("light_darkness_threshold_range", 0.2f);
    }

    /// <summary>
    /// Repeats each offset amount times in order, so [a, b] with amount 3 becomes [a, a, a, b, b,
    /// b]; a null input stays null.
    /// </summary>
    private Vector2[] Extend(Vector2[] base_offset, int amount)
    {
        if (base_offset == null)
            return null;

        var result = new Vector2[base_offset.Length * amount];

        for (int i = 0; i < result.Length; i++)
            result[i] = base_offset[i / amount];

        return result;
    }

    private void GetOffsets(DefValueArray definition)
    {
        Offset = new Vector2(definition.GetFloat("offset_x"), definition.GetFloat("offset_y"));
        Offset_world = DefValueUtility.GetVector3(definition, "offset_world", Vector3.Zero);
    }

    /// <summary>
    /// The base load step runs first, then the draw-sprite table is built, then the loop length is
    /// computed. GetAnimationLoop is virtual, so for SpriteEntityLayers this call already merges
    /// the layer loops.
    /// </summary>
    protected override void DoRunAfterLoad()
    {
        base.DoRunAfterLoad();
        GenerateDrawSprites();
        GetAnimationLoop();
    }

    /// <summary>
    /// Index i holds frame i % Frames and direction i / Frames, so with 4 frames, index 9 is frame
    /// 1 in direction 2; the table length comes from the base sprite's Draw_sprites count.
    /// </summary>
    internal void GenerateDrawSprites()
    {
        Draw_sprites = new DrawSpriteEntity[Sprite.Draw_sprites];

        for (int i = 0; i < Draw_sprites.Length; i++)
            Draw_sprites[i] = new DrawSpriteEntity(this, i % Sprite.Frames, i / Sprite.Frames);
    }

    public virtual IDrawSpriteEntity GetDrawSprite(int variation = 0, int direction = 0, int world_sprite_direction = 0)
    {
        // A world direction is counted in quarter turns and converted into sprite directions: with
        // 8 total directions, world_sprite_direction 1 adds 2 before GetFrame maps the pair to a
        // table index.
        direction += (int)(world_sprite_direction / 4f * Sprite.Total_directions);
        return Draw_sprites[Sprite.GetFrame(variation, direction)];
    }

    internal virtual void GetAnimationLoop()
    {
        // Without a graphics device the loop keeps its current value. A loop of zero is then
        // replaced by 1 so it can still be used as a period.
        if (Main.graphics != null)
            Animation_loop = 1f / Sprite.Animation_speed;

        if (Animation_loop == 0f)
            Animation_loop = 1f;
    }

    public override void Draw(STMG.Drawing.DrawSpriteCollection<VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, int frame, int direction, Vector2 center,
        Color color, float zoom, int world_sprite_direction, float sort_offset = 0)
    {
        GetDrawSprite(frame, direction, world_sprite_direction).Draw(layer, center, color, zoom, sort_offset);
    }

    public virtual void Draw(STMG.Drawing.DrawSpriteCollection<VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, float animation, int direction, Vector2 center,
        Color color, float zoom, int world_sprite_direction)
    {
        // The base sprite converts the float animation value to a frame, and a sort offset of 0 is
        // passed on.
        int frame = Sprite.GetAnimationFrame(animation);
        GetDrawSprite(frame, direction, world_sprite_direction).Draw(layer, center, color, zoom, 0);
    }

    /// <summary>
    /// The three byte arguments are passed on as the sprite, shape and shadow layers of the layered
    /// collection.
    /// </summary>
    public virtual void Draw(DrawSpriteCollectionLayers layers, float animation, int direction, Vector2 center,
        Color color, float zoom, int world_sprite_direction, byte layer = 23, byte layer_shape = 8, byte layer_shadows = 5)
    {
        int frame = Sprite.GetAnimationFrame(animation);

        GetDrawSprite(frame, direction, world_sprite_direction).Draw(
            layers, center, color,
            layer, layer_shape, layer_shadows, zoom, 0);
    }
}

/// <summary>
/// Combines several entity sprites that share the same frame and direction indexing. The inherited
/// properties come from the first child definition, and layers holds the remaining children as
/// plain SpriteEntity objects.
/// </summary>
public class SpriteEntityLayers : SpriteEntity
{
    public SpriteEntity[] layers;
    internal DrawSpriteEntityLayers[] draw_sprites_layers;
    internal SpriteEntityLayers(DefValueArray definition, int layers, Data data,
        SpriteLayer layer = SpriteLayer.Entity, SpriteLayer shape_layer = SpriteLayer.Shape) :
        base(definition.Children[0], data, layer, shape_layer)
    {
        // A "layers" value of n gives n - 1 extra entities, built from children 1 to n - 1, since
        // child 0 went to the base constructor.
        this.layers = new SpriteEntity[layers - 1];
        for (int i = 0; i < layers - 1; i++)
            this.layers[i] = new(definition.Children[i + 1], data, layer, shape_layer);
    }

    /// <summary>
    /// base.DoRunAfterLoad must come first because the combined table below reads the inherited
    /// Draw_sprites through base.GetDrawSprite.
    /// </summary>
    protected override void DoRunAfterLoad()
    {
        base.DoRunAfterLoad();
        GenerateDrawSprites();
    }

    /// <summary>
    /// For each base index d, collects the matching frame and direction from the base and from
    /// every layer, with world direction 0, since GetDrawSprite adds the world rotation when the
    /// table is read. Each layer must already have its own Draw_sprites table.
    /// </summary>
    private void GenerateDrawSprites()
    {
        draw_sprites_layers = new DrawSpriteEntityLayers[Sprite.Draw_sprites];

        for (int d = 0; d < draw_sprites_layers.Length; d++)
        {
            var sprites = new IDrawSpriteEntity[layers.Length + 1];
            sprites[0] = base.GetDrawSprite(d % Sprite.Frames, d / Sprite.Frames, 0);
            for (int i = 1; i < sprites.Length; i++)
                sprites[i] = layers[i - 1].GetDrawSprite(d % Sprite.Frames, d / Sprite.Frames, 0);
            draw_sprites_layers[d] = new DrawSpriteEntityLayers(sprites);
        }
    }

    /// <summary>
    /// Uses the same index arithmetic as the base method, but the index selects a combined entry
    /// that holds the base sprite and all layer sprites.
    /// </summary>
    public override IDrawSpriteEntity GetDrawSprite(int variation = 0, int direction = 0, int world_sprite_direction = 0)
    {
        direction += (int)(world_sprite_direction / 4f * Sprite.Total_directions);
        return draw_sprites_layers[Sprite.GetFrame(variation, direction)];
    }

    /// <summary>
    /// Grows Animation_loop until it is a whole multiple of every layer's loop, doubling whichever
    /// of the two values is smaller. For a base loop of 1 and a layer loop of 2, 1 % 2 is not 0 and
    /// 1 &lt; 2, so the loop becomes 2, and 2 % 2 == 0 ends the search. The search also stops once
    /// the loop reaches 1000000000.
    /// </summary>
    internal override void GetAnimationLoop()
    {
        base.GetAnimationLoop();

        for (int i = 0; i < layers.Length; i++)
        {
            layers[i].GetAnimationLoop();
            float t = layers[i].Animation_loop;
            while (Animation_loop % t != 0 && Animation_loop < 1000000000)
            {
                if (Animation_loop < t)
                    Animation_loop *= 2;
                else
                    t *= 2;
            }
        }
    }

    /// <summary>
    /// Draws the base frame from the inherited table, then each layer on top with the same
    /// arguments, in array order.
    /// </summary>
    public override void Draw(STMG.Drawing.DrawSpriteCollection<VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, int frame, int direction, Vector2 center,
        Color color, float zoom, int world_sprite_direction, float sort_offset = 0)
    {
        base.GetDrawSprite(frame, direction, world_sprite_direction).Draw(layer, center, color, zoom, sort_offset);

        for (int i = 0; i < layers.Length; i++)
            layers[i].Draw(layer, frame, direction, center, color, zoom, world_sprite_direction, sort_offset);
    }
}
