/*
 * Renders a water tile in the world, in build mode and on the map, and builds the shore transition
 * pieces those draws reuse. SetSprites has to run before drawing. It caches four corner colours
 * blended from neighbouring tiles, plus two WaterMask arrays: one from the neighbours' own
 * transition sprites for each connecting layer, and one from the default masks for build mode.
 * DoDraw and DoDrawBuildMode queue a water quad, draw the cached masks, pick a river or ocean
 * sound by whether masks exist, and add to a water counter. Map drawing fills a 2x2 pixel block
 * per tile, either from neighbour heights or from the build-mode colour.
 */
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.World.Build;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual;
using STVisual.Utility;
using System;

namespace Sweet_Transit.World.User.Tile;

public class TileWaterGraphics : ITileGraphics
{
    /// <summary>
    /// Water tiles carry no entity here, and SetEntity below ignores what it is given.
    /// </summary>
    public TileEntity Entity => null;
    /// <summary>
    /// Corner colours cached by GetColors during SetSprites and handed to the four quad vertices in
    /// DoDraw in declaration order; build mode ignores them and uses one flat colour.
    /// </summary>
    private Color color_0, color_1, color_2, color_3;
    /// <summary>
    /// Shore pieces for the normal view, gathered across every connecting layer. It is null when
    /// the tile has no connecting layers, which makes DoDraw report ocean instead of river.
    /// </summary>
    private WaterMask[] transitions;
    /// <summary>
    /// Build-mode shore pieces made from the default masks wherever a neighbour is land; null under
    /// the same no-connection rule as transitions.
    /// </summary>
    private WaterMask[] bm_transitions;

    /// <summary>
    /// Reads only cached state. If SetSprites has not run, the corner colours are still
    /// default(Color) and no transitions are drawn.
    /// </summary>
    public virtual void DoDraw(Camera camera, DrawSpriteCollectionLayers layers, TileUser tile)
    {
        // Takes the next free sprite slot of layer 11; the slot is filled through the fields set
        // below.
        DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> colored = layers[11].GetNext();
        // Transition masks are drawn around the tile centre in screen space, while the quad
        // vertices are built from the world position by GetVert.
        Vector2 screen = camera.WorldToScreen(tile.Position);

        colored.texture = Main.World.day_time.Water;

        // Each corner sits half a tile from the centre; the X/Y arguments step by one tile to the
        // right or down together with the offset.
        colored.vert_lt = SpriteDirectional.GetVert(camera, tile.Position, -0.5f, -0.5f, color_0, tile.X, tile.Y);
        colored.vert_rt = SpriteDirectional.GetVert(camera, tile.Position, 0.5f, -0.5f, color_1, tile.X + 1, tile.Y);
        colored.vert_lb = SpriteDirectional.GetVert(camera, tile.Position, -0.5f, 0.5f, color_2, tile.X, tile.Y + 1);
        colored.vert_rb = SpriteDirectional.GetVert(camera, tile.Position, 0.5f, 0.5f, color_3, tile.X + 1, tile.Y + 1);

        //draw transitions
        if (transitions != null)
        {
            for (int i = 0; i < transitions.Length; i++)
            {
                transitions[i].Draw(layers, screen, camera.Zoom);
            }
            // Only tiles with connecting layers have a transitions array, so having one marks the
            // tile as river for ambient sound; tiles without one count as ocean.
            layers.sound_list.AddRiver();
        }
        else
        {
            layers.sound_list.AddOcean();
        }

        // Normal and build mode add to separate counters, state_water_id here and
        // state_water_bm_id in build mode.
        layers.state_samples[layers.state_water_id] += 10;
    }

    /// <summary>
    /// Same quad and sound logic as DoDraw, but one colour from GetBuildModeColor covers all four
    /// corners and bm_transitions replaces transitions.
    /// </summary>
    public virtual void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id, TileUser tile)
    {
        DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> colored = layers[11].GetNext();
        Vector2 screen = camera.WorldToScreen(tile.Position);

        Color color = GetBuildModeColor(build_id, tile);

        colored.texture = Main.World.day_time.Water;

        colored.vert_lt = SpriteDirectional.GetVert(camera, tile.Position, -0.5f, -0.5f, color, tile.X, tile.Y);
        colored.vert_rt = SpriteDirectional.GetVert(camera, tile.Position, 0.5f, -0.5f, color, tile.X + 1, tile.Y);
        colored.vert_lb = SpriteDirectional.GetVert(camera, tile.Position, -0.5f, 0.5f, color, tile.X, tile.Y + 1);
        colored.vert_rb = SpriteDirectional.GetVert(camera, tile.Position, 0.5f, 0.5f, color, tile.X + 1, tile.Y + 1);

        //draw transitions
        if (bm_transitions != null)
        {
            for (int i = 0; i < bm_transitions.Length; i++)
            {
                bm_transitions[i].Draw(layers, screen, camera.Zoom);
            }
            layers.sound_list.AddRiver();
        }
        else
        {
            layers.sound_list.AddOcean();
        }

        layers.state_samples[layers.state_water_bm_id] += 10;
    }

    /// <summary>
    /// Starts from the plain build-mode water colour. For pollution, residential and city
    /// decoration builds, it lerps toward the remove colour by the pollution amount at the tile; an
    /// amount of 0.3 gives 70% water and 30% remove colour. When placing a factory outside remove
    /// mode that may go on water, and whose height range includes the tile height (both ends
    /// inclusive), it becomes the buildable colour. Any other case keeps the plain colour. World
    /// and map build-mode drawing both use this.
    /// </summary>
    public static Color GetBuildModeColor(BuildID build_id, TileUser tile)
    {
        Color color = BuildData.Color_world_water;

        if (build_id == BuildID.Pollution || build_id == BuildID.ResidentialBuilding || build_id == BuildID.CityDecoration)
        {
            color = Color.Lerp(color, BuildData.Color_remove, Main.World.pollution.GetAmount(new Vector2(tile.X, tile.Y)));
        }
        else if (!Main.World.build_data.Remove_mode && build_id == BuildID.Factory)
        {
            // Check if can build
            if (Main.World.build_data.entity is FactoryEntity factory)
            {
                if (factory.Can_build_on_water)
                {
                    if (tile.Height >= factory.Min_build_height && tile.Height <= factory.Max_build_height)
                    {
                        color = BuildData.Color_world_water_build;
                    }
                }
            }
        }

        return color;
    }

    public virtual void SetEntity(TileEntity tile)
    {
    }

    /// <summary>
    /// Rebuilds every cached field from the current neighbours; drawing keeps using the old arrays
    /// until this is called again.
    /// </summary>
    public virtual void SetSprites(TileUser tile)
    {
        // Get colors
        GetColors(tile);

        // Get zone connections
        GrowArrayRead<ushort> connecting = tile.GetConnectingLayers();

        // With no connecting layers, both arrays stay null, so no shore pieces are drawn even
        // where land borders the tile in build mode.
        if (connecting.Count == 0)
        {
            bm_transitions = null;
            transitions = null;
            return;
        }

        // Transitions
        bm_transitions = GetTransitionSprites(
            tile,
            AddSideTransitionBM,
            AddInnerTransitionBM,
            AddOuterTransitionBM,
            AddUTransitionBM,
            AddOTransitionBM,
            HasTransitionBm).ToArray();

        // Create output
        GrowArray<WaterMask> build_areas = new(1);

        // Every layer's pieces are appended into the one build_areas list through the optional
        // output parameter, so a tile touching two layers gets both sets in layer order. The
        // lambda reads connecting[i] inside the synchronous GetTransitionSprites call, so each
        // pass tests the current layer.
        for (byte i = 0; i < connecting.Count; i++)
        {
            GetTransitionSprites(
                tile,
                AddSideTransition,
                AddInnerTransition,
                AddOuterTransition,
                AddUTransition,
                AddOTransition,
                (TileUser user) => HasTransition(user, connecting[i]),
                build_areas);
        }

        // Can be an empty, non-null array when no neighbour matched any layer; DoDraw then still
        // reports river.
        transitions = build_areas.ToArray();
    }

    /// <summary>
    /// Normal map pixels depend only on the tile and its neighbours, through DrawWaterMap.
    /// </summary>
    public void DrawMap(Color[] buffer, int offset, int length, TileUser tile)
    {
        DrawWaterMap(buffer, offset, length, tile);
    }

    /// <summary>
    /// Writes one flat colour into the tile's four pixels at offset, offset+1 and the same two
    /// shifted by length.
    /// </summary>
    public void DrawMapBuildMode(Color[] buffer, int offset, int length, BuildID build_id, TileUser tile)
    {
        Color color = GetBuildModeColor(build_id, tile);

        buffer[offset] = color;
        buffer[offset + 1] = color;
        buffer[offset + length] = color;
        buffer[offset + length + 1] = color;
    }

    /// <summary>
    /// Each of the four pixels is judged on its own. It counts as water only when its three
    /// neighbours are all water or missing, and then gets a depth-shaded colour; otherwise it gets
    /// the shore colour. A land neighbour on a side therefore turns two pixels into shore, and one
    /// on a corner turns one pixel.
    /// </summary>
    internal static void DrawWaterMap(Color[] buffer, int offset, int length, TileUser tile)
    {
        // Top left
        if (IsWaterCorner(tile.ConnectionTopLeft, tile.ConnectionTop, tile.ConnectionLeft))
        {
            buffer[offset] = GetMapColor(tile, tile.ConnectionTopLeft, tile.ConnectionTop, tile.ConnectionLeft);
        }
        else
        {
            buffer[offset] = Main.World.day_time.Entity.Map_water_shore_color;
        }

        // Bottom left
        if (IsWaterCorner(tile.ConnectionBottomLeft, tile.ConnectionBottom, tile.ConnectionLeft))
        {
            buffer[offset + 1] = GetMapColor(tile, tile.ConnectionBottomLeft, tile.ConnectionBottom, tile.ConnectionLeft);
        }
        else
        {
            buffer[offset + 1] = Main.World.day_time.Entity.Map_water_shore_color;
        }

        // Top right
        if (IsWaterCorner(tile.ConnectionTopRight, tile.ConnectionTop, tile.ConnectionRight))
        {
            buffer[offset + length] = GetMapColor(tile, tile.ConnectionTopRight, tile.ConnectionTop, tile.ConnectionRight);
        }
        else
        {
            buffer[offset + length] = Main.World.day_time.Entity.Map_water_shore_color;
        }

        // Bottom right
        if (IsWaterCorner(tile.ConnectionBottomRight, tile.ConnectionBottom, tile.ConnectionRight))
        {
            buffer[offset + length + 1] = GetMapColor(tile, tile.ConnectionBottomRight, tile.ConnectionBottom, tile.ConnectionRight);
        }
        else
        {
            buffer[offset + length + 1] = Main.World.day_time.Entity.Map_water_shore_color;
        }
    }

    /// <summary>
    /// A null neighbour counts as water, so only a present land tile breaks the corner.
    /// </summary>
    private static bool IsWaterCorner(TileUser a, TileUser b, TileUser c)
    {
        return (a == null || a.Is_water) && (b == null || b.Is_water) && (c == null || c.Is_water);
    }

    /// <summary>
    /// Averages the heights of the tile and each non-null neighbour, then uses the negated average
    /// as the lerp amount from shallow to deep, so deeper water needs a more negative height.
    /// Example: heights -0.4, -0.6 and -0.2 with one neighbour null give -1.2/3 = -0.4, which is
    /// 40% of the way to the deep colour.
    /// </summary>
    private static Color GetMapColor(TileUser current, TileUser a, TileUser b, TileUser c)
    {
        float height = current.Height;
        // Counts the tile itself, so the divisor ranges from 1 to 4 and is never zero.
        byte divisor = 1;

        if (a != null)
        {
            height += a.Height;
            divisor++;
        }

        if (b != null)
        {
            height += b.Height;
            divisor++;
        }

        if (c != null)
        {
            height += c.Height;
            divisor++;
        }

        height /= divisor;

        return Color.Lerp(Main.World.day_time.Entity.Map_water_color, Main.World.day_time.Entity.Map_water_deep_color, -height);
    }

    private void GetColors(TileUser tile)
    {
        color_0 = ReturnMix(tile.ConnectionTopLeft, tile.ConnectionTop, tile.ConnectionLeft, tile);
        color_1 = ReturnMix(tile.ConnectionBottomLeft, tile.ConnectionBottom, tile.ConnectionLeft, tile);
        color_2 = ReturnMix(tile.ConnectionTopRight, tile.ConnectionTop, tile.ConnectionRight, tile);
        color_3 = ReturnMix(tile.ConnectionBottomRight, tile.ConnectionBottom, tile.ConnectionRight, tile);
    }

    /// <summary>
    /// Plain average of four contributions. AddColor adds exactly one per tile, null included, so
    /// dividing by 4 is exact. Example: three water tiles at height 0 plus one land tile give three
    /// quarters water colour and one quarter shore colour.
    /// </summary>
    internal static Color ReturnMix(TileUser a, TileUser b, TileUser c, TileUser d)
    {
        Vector3 values = Vector3.Zero;

        AddColor(a, ref values);
        AddColor(b, ref values);
        AddColor(c, ref values);
        AddColor(d, ref values);

        return new Color(values / 4);
    }

    /// <summary>
    /// A water tile at height h adds Water_color*(1+h) + Water_deep_color*(-h), which is a true mix
    /// for h in -1..0; h = -0.25 gives 75% shallow and 25% deep. A null neighbour adds the plain
    /// water colour, and land adds the shore colour.
    /// </summary>
    private static void AddColor(TileUser tile, ref Vector3 values)
    {
        if (tile == null)
        {
            values += Main.World.day_time.Water_color;
        }
        else
        {
            if (tile.Is_water)
            {
                values += Main.World.day_time.Water_color * (1 + tile.Height) + Main.World.day_time.Water_deep_color * -tile.Height;
            }
            else
            {
                values += Main.World.day_time.Water_shore_color;
            }
        }
    }

    /// <summary>
    /// Build mode marks an edge wherever a present neighbour is land, whatever its entity or layer.
    /// </summary>
    private static bool HasTransitionBm(TileUser tile)
    {
        return tile != null && !tile.Is_water;
    }

    /// <summary>
    /// Normal mode marks an edge only against neighbours that have an entity whose visual entity
    /// sits on the layer being processed, so each connecting layer gets its own pass.
    /// </summary>
    private static bool HasTransition(TileUser tile, ushort layer)
    {
        return tile != null && tile.Entity != null && tile.Visual_entity.Layer == layer;
    }

    /// <summary>
    /// Reads the eight neighbours, tests each with has_transition, and adds pieces through the
    /// supplied callbacks, so build and normal mode share one shape table. If top_left, top_right,
    /// bottom_left and bottom_right all match, it adds a single O piece. If exactly three match, it
    /// adds a single U piece. Otherwise top, left, right and bottom are checked for outer or inner
    /// pieces, and the first four for side pieces, so several pieces can be added. The list passed
    /// in is appended to and also returned.
    /// </summary>
    private static GrowArray<WaterMask> GetTransitionSprites(
        TileUser tile,
        Action<GrowArray<WaterMask>, TileUser, TileUser, TileUser, int, int> side_add,
        Action<GrowArray<WaterMask>, TileUser, TileUser, TileUser, int, int> inner_add,
        Action<GrowArray<WaterMask>, TileUser, TileUser, TileUser, int, int> outer_add,
        Action<GrowArray<WaterMask>, TileUser, int, int> u_add,
        Action<GrowArray<WaterMask>, TileUser, int, int> o_add,
        Func<TileUser, bool> has_transition,
        GrowArray<WaterMask> transitions = null)
    {
        // A new list is made only when none is passed in; SetSprites passes one to collect pieces
        // across layers.
        transitions ??= new(1);

        TileUser top_left = tile[ChunkDrawHelper.t_top_left];
        TileUser top_right = tile[ChunkDrawHelper.t_top_right];
        TileUser bottom_left = tile[ChunkDrawHelper.t_bottom_left];
        TileUser bottom_right = tile[ChunkDrawHelper.t_bottom_right];
        TileUser top = tile[ChunkDrawHelper.t_top];
        TileUser left = tile[ChunkDrawHelper.t_left];
        TileUser right = tile[ChunkDrawHelper.t_right];
        TileUser bottom = tile[ChunkDrawHelper.t_bottom];

        bool has_top_left = has_transition(top_left);
        bool has_top_right = has_transition(top_right);
        bool has_bottom_left = has_transition(bottom_left);
        bool has_bottom_right = has_transition(bottom_right);
        bool has_top = has_transition(top);
        bool has_left = has_transition(left);
        bool has_right = has_transition(right);
        bool has_bottom = has_transition(bottom);

        // The tile's variation goes to every piece; the normal-mode callbacks replace it with a
        // fixed 0, 1 or 2 index when they choose a to_land variant.
        int variation = tile.Variation;

        // Surrounded on all sides
        if (has_top_left && has_top_right && has_bottom_left && has_bottom_right)
        {
            o_add(transitions, top_left, variation, 0);
            return transitions;
        }

        // Open on one side only
        if (has_top_left && has_top_right && has_bottom_left && !has_bottom_right)
        {
            // The direction names the missing neighbour: 1 for bottom_right, 0 for bottom_left, 2
            // for top_right, 3 for top_left.
            u_add(transitions, top_left, variation, 1);
            return transitions;
        }

        if (has_top_left && has_top_right && !has_bottom_left && has_bottom_right)
        {
            u_add(transitions, top_left, variation, 0);
            return transitions;
        }

        if (has_top_left && !has_top_right && has_bottom_left && has_bottom_right)
        {
            u_add(transitions, top_left, variation, 2);
            return transitions;
        }

        if (!has_top_left && has_top_right && has_bottom_left && has_bottom_right)
        {
            // middle is top_right here because top_left is the one without a transition.
            u_add(transitions, top_right, variation, 3);
            return transitions;
        }

        // Top
        if (has_top && !has_top_left && !has_top_right)
        {
            // Outer piece: top matches while both neighbours beside it do not.
            outer_add(transitions, top_right, top, top_left, variation, 0);
        }
        else if (has_top_left && has_top_right && !has_bottom_left && !has_bottom_right)
        {
            // Inner piece: both top neighbours match and both bottom ones do not; middle is
            // top_left, with the bottom pair as flanks.
            inner_add(transitions, bottom_right, top_left, bottom_left, variation, 0);
        }

        // Side piece for a matching neighbour whose two adjacent neighbours in the ring do not
        // match. Example: with only top_left matching, this adds one side piece with direction 1
        // and nothing else.
        if (has_top_left && !has_top_right && !has_bottom_left)
        {
            side_add(transitions, top_right, top_left, bottom_left, variation, 1);
        }

        if (has_top_right && !has_top_left && !has_bottom_right)
        {
            side_add(transitions, bottom_right, top_right, top_left, variation, 0);
        }

        // Left
        if (has_left && !has_top_left && !has_bottom_left)
        {
            outer_add(transitions, top_left, left, bottom_left, variation, 1);
        }
        else if (has_top_left && !has_top_right && has_bottom_left && !has_bottom_right)
        {
            // Needs exactly top_left and bottom_left, so it never coincides with the top inner
            // piece, which needs both top neighbours.
            inner_add(transitions, top_right, top_left, bottom_right, variation, 1);
        }

        // Right
        if (has_right && !has_top_right && !has_bottom_right)
        {
            outer_add(transitions, bottom_right, right, top_right, variation, 3);
        }
        else if (!has_top_left && has_top_right && !has_bottom_left && has_bottom_right)
        {
            inner_add(transitions, bottom_left, top_right, top_left, variation, 3);
        }

        if (has_bottom_left && !has_top_left && !has_bottom_right)
        {
            side_add(transitions, top_left, bottom_left, bottom_right, variation, 2);
        }

        if (has_bottom_right && !has_top_right && !has_bottom_left)
        {
            side_add(transitions, bottom_left, bottom_right, top_right, variation, 3);
        }

        // Bottom
        if (has_bottom && !has_bottom_right && !has_bottom_left)
        {
            outer_add(transitions, bottom_left, bottom, bottom_right, variation, 2);
        }
        else if (!has_top_left && !has_top_right && has_bottom_left && has_bottom_right)
        {
            inner_add(transitions, top_left, bottom_left, top_right, variation, 2);
        }

        // Zero pieces is possible, for example when no neighbour matches.
        return transitions;
    }

    /// <summary>
    /// Uses the full side mask when both flanks pass CompareEntities against middle. Otherwise it
    /// uses a to_land variant indexed 0 when only the right flank fails, 1 when only the left
    /// fails, and 2 when both fail. middle is always a neighbour that passed has_transition, so it
    /// is non-null.
    /// </summary>
    private static void AddSideTransition(GrowArray<WaterMask> transitions, TileUser left, TileUser middle, TileUser right, int variation, int direction)
    {
        if (CompareEntities(left, middle))
        {
            if (CompareEntities(right, middle))
            {
                TryAdd(transitions, middle.Visual_entity.Sprite, middle.Visual_entity.Water_sides, variation, direction);
            }
            else
            {
                TryAdd(transitions, middle.Visual_entity.Sprite, middle.Visual_entity.Water_sides_to_land, 0, direction);
            }
        }
        else
        {
            if (CompareEntities(right, middle))
            {
                TryAdd(transitions, middle.Visual_entity.Sprite, middle.Visual_entity.Water_sides_to_land, 1, direction);
            }
            else
            {
                TryAdd(transitions, middle.Visual_entity.Sprite, middle.Visual_entity.Water_sides_to_land, 2, direction);
            }
        }
    }

    /// <summary>
    /// If neither flank passes CompareEntitiesForO, the piece becomes Water_o instead of an inner
    /// piece. Otherwise the full/to_land choice follows AddSideTransition, using the inner masks.
    /// </summary>
    private static void AddInnerTransition(GrowArray<WaterMask> transitions, TileUser left, TileUser middle, TileUser right, int variation, int direction)
    {
        if (CompareEntitiesForO(left, middle) || CompareEntitiesForO(right, middle))
        {
            if (CompareEntities(left, middle))
            {
                if (CompareEntities(right, middle))
                {
                    TryAdd(transitions, middle.Visual_entity.Sprite, middle.Visual_entity.Water_inner, variation, direction);
                }
                else
                {
                    TryAdd(transitions, middle.Visual_entity.Sprite, middle.Visual_entity.Water_inner_to_land, 0, direction);
                }
            }
            else
            {
                if (CompareEntities(right, middle))
                {
                    TryAdd(transitions, middle.Visual_entity.Sprite, middle.Visual_entity.Water_inner_to_land, 1, direction);
                }
                else
                {
                    TryAdd(transitions, middle.Visual_entity.Sprite, middle.Visual_entity.Water_inner_to_land, 2, direction);
                }
            }
        }
        else
        {
            TryAdd(transitions, middle.Visual_entity.Sprite, middle.Visual_entity.Water_o, variation, direction);
        }
    }

    /// <summary>
    /// Same full/to_land choice as AddSideTransition, using the outer masks.
    /// </summary>
    private static void AddOuterTransition(GrowArray<WaterMask> transitions, TileUser left, TileUser middle, TileUser right, int variation, int direction)
    {
        if (CompareEntities(left, middle))
        {
            if (CompareEntities(right, middle))
            {
                TryAdd(transitions, middle.Visual_entity.Sprite, middle.Visual_entity.Water_outer, variation, direction);
            }
            else
            {
                TryAdd(transitions, middle.Visual_entity.Sprite, middle.Visual_entity.Water_outer_to_land, 0, direction);
            }
        }
        else
        {
            if (CompareEntities(right, middle))
            {
                TryAdd(transitions, middle.Visual_entity.Sprite, middle.Visual_entity.Water_outer_to_land, 1, direction);
            }
            else
            {
                TryAdd(transitions, middle.Visual_entity.Sprite, middle.Visual_entity.Water_outer_to_land, 2, direction);
            }
        }
    }

    /// <summary>
    /// Skipped when the visual entity has no U mask, as TryAdd does for the other shapes.
    /// </summary>
    private static void AddUTransition(GrowArray<WaterMask> transitions, TileUser middle, int variation, int direction)
    {
        if (middle.Visual_entity.Water_u != null)
        {
            transitions.Add(new WaterMask(middle.Visual_entity.Sprite, middle.Visual_entity.Water_u, variation, direction));
        }
    }

    private static void AddOTransition(GrowArray<WaterMask> transitions, TileUser middle, int variation, int direction)
    {
        if (middle.Visual_entity.Water_o != null)
        {
            transitions.Add(new WaterMask(middle.Visual_entity.Sprite, middle.Visual_entity.Water_o, variation, direction));
        }
    }

    /// <summary>
    /// The build-mode callbacks ignore the flanks and use the default tile masks, tinted with the
    /// neighbour entity's sprite.
    /// </summary>
    private static void AddSideTransitionBM(GrowArray<WaterMask> transitions, TileUser left, TileUser middle, TileUser right, int variation, int direction)
    {
        transitions.Add(new WaterMask(middle.Entity.Sprite, GameData.Defaults.tile.Water_sides, variation, direction));
    }

    private static void AddInnerTransitionBM(GrowArray<WaterMask> transitions, TileUser left, TileUser middle, TileUser right, int variation, int direction)
    {
        transitions.Add(new WaterMask(middle.Entity.Sprite, GameData.Defaults.tile.Water_inner, variation, direction));
    }

    private static void AddOuterTransitionBM(GrowArray<WaterMask> transitions, TileUser left, TileUser middle, TileUser right, int variation, int direction)
    {
        transitions.Add(new WaterMask(middle.Entity.Sprite, GameData.Defaults.tile.Water_outer, variation, direction));
    }

    private static void AddUTransitionBM(GrowArray<WaterMask> transitions, TileUser middle, int variation, int direction)
    {
        transitions.Add(new WaterMask(middle.Entity.Sprite, GameData.Defaults.tile.Water_u, variation, direction));
    }

    private static void AddOTransitionBM(GrowArray<WaterMask> transitions, TileUser middle, int variation, int direction)
    {
        transitions.Add(new WaterMask(middle.Entity.Sprite, GameData.Defaults.tile.Water_o, variation, direction));
    }

    private static void TryAdd(GrowArray<WaterMask> transitions, SpriteDirectional sprite, TileWaterMaskEntity entity, int variation, int direction)
    {
        if (entity != null)
        {
            transitions.Add(new WaterMask(sprite, entity, variation, direction));
        }
    }

    /// <summary>
    /// A flank matches when it is missing, shares middle's visual entity, has no entity, or its
    /// visual entity is on a higher layer. Example: with middle on layer 2, a flank on layer 3
    /// matches and a different one on layer 1 forces a to_land variant.
    /// </summary>
    private static bool CompareEntities(TileUser a, TileUser b)
    {
        return a == null || a.Visual_entity == b.Visual_entity || a.Entity == null || a.Visual_entity.Layer > b.Visual_entity.Layer;
    }

    /// <summary>
    /// Mirror of CompareEntities with the layer test reversed, so a lower-layer flank counts;
    /// AddInnerTransition uses it only to choose between an inner piece and an O piece.
    /// </summary>
    private static bool CompareEntitiesForO(TileUser a, TileUser b)
    {
        return a == null || a.Visual_entity == b.Visual_entity || a.Entity == null || a.Visual_entity.Layer < b.Visual_entity.Layer;
    }
}
