/*
 * Draws route-tracing overlays in the world. RouteTracerText draws a text label next to a world
 * position: first a shadow panel, then the text, then a trim frame, then a left icon. It can draw
 * into the 3D view (DoDraw) or the flat map (DrawPathMap), and it queues its own Destroy once the
 * routes UI is closed, unless auto_destroy is cleared. RouteTraceUser draws one rail of a traced
 * route in a color chosen by color_id, pulsing along distance, and queues its Destroy once its
 * ITracerParent reports Destroyed. Both add themselves to their tile's dynamic_objects on creation
 * and keep the returned slot id, which MoveTo and DoDestroy use to remove that exact entry.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.World.Build;
using System;

namespace Sweet_Transit.World.User
{
    /// <summary>
    /// World object that shows texts that needs to be visible above the player camera.
    /// </summary>
    public class RouteTracerText : WorldUser
    {
        /// <summary>
        /// Returns null, so no cost entity is attached to a label.
        /// </summary>
        public override EntityWithCost Cost_entity => null;

        /// <summary>
        /// Tint of the label text in both draw methods; the panel, trim and icon are always drawn
        /// in white.
        /// </summary>
        public Color color;
        public string text;
        /// <summary>
        /// While true, the first draw after RoutesUI closes queues the label's removal; set false
        /// to keep a label alive outside that UI.
        /// </summary>
        public bool auto_destroy = true;

        /// <summary>
        /// The base gets the tile's position, then position is overwritten with the exact world
        /// point so the label is anchored where it was asked for. OnCreate registers the label in
        /// the tile and stores its slot id. The constructor is private, so Create is the entry
        /// point.
        /// </summary>
        RouteTracerText(string text, Vector3 position, TileUser tile) : base(tile.Position, tile)
        {
            this.position = position;
            OnCreate(tile);
            this.text = text;
        }

        public static RouteTracerText Create(string text, Vector3 position)
        {
            // The owning tile is looked up from the same position, so the label is registered in
            // the tile it is drawn over.
            TileUser tile = WorldChunkHandler.GetUser(position);
            return new RouteTracerText(text, position, tile);
        }

        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            // Destroy is queued on the world's remove_tasks instead of being run inside the draw
            // call, and nothing is drawn on that frame.
            if(auto_destroy && !RoutesUI.Opened)
            {
                Main.World.remove_tasks.Add(Destroy, true);
                return;
            }
            // A null or empty text draws nothing, but the label stays registered and can get text
            // later.
            if (text == null || text == "") return;
            // Worked example: a measured text of 100x20 gives a 120x30 panel, and the anchor moves
            // 60 + 20 = 80 pixels right of the projected point. The text is then drawn centered on
            // that same anchor.
            var t_size = GraphicsCollection.Font_default_bold.MeasureString(text, Main.settings.ui_zoom_map);
            var rect = new VectorRectangle(t_size.X + 20, t_size.Y + 10);
            var pos = camera.WorldToScreen(position);
            pos.X += rect.Width / 2 + 20;
            rect.Offset(pos);
            // Draw order on layer 24 is shadow, text, then trim, so the trim frame lies over the
            // text's edges.
            var spr = GraphicsCollection.Panel_menu_shadow as SpriteDirectional;
            spr.Draw(layers[24], rect, Color.White, Main.settings.ui_zoom_map);
            GraphicsCollection.Font_default.DrawStringCenter(layers[24], text, pos, color, Main.settings.ui_zoom_map);

            spr = GraphicsCollection.Panel_trim_full as SpriteDirectional;
            spr.Draw(layers[24], rect, Color.White, Main.settings.ui_zoom_map);

            // The panel rectangle is reused for the icon. Its left edge moves one icon width left
            // of the panel and its right edge one third of an icon width into it, and it is
            // centered vertically on the panel. For example, a 12-wide icon at zoom 1 spans from
            // left - 12 to left + 4.
            spr = GraphicsCollection.Icon_left as SpriteDirectional;
            rect.x2 = rect.x1 + spr.Width / 3f * Main.settings.ui_zoom_map;
            rect.x1 = rect.x1 - spr.Width * Main.settings.ui_zoom_map;
            rect.y1 = (rect.y2 - rect.y1) * 0.5f + rect.y1 - spr.Height / 2 * Main.settings.ui_zoom_map;
            rect.y2 = rect.y1 + spr.Height * Main.settings.ui_zoom_map;
            spr.Draw(layers[24], rect, Color.White, Main.settings.ui_zoom_map);
        }

        /// <summary>
        /// Same layout as DoDraw, but it projects with WorldToScreenFlat and draws every piece into
        /// layers[1] of the map batch.
        /// </summary>
        public void DrawPathMap(Camera camera, STMG.Drawing.DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture>[] layers)
        {
            if (auto_destroy && !RoutesUI.Opened)
            {
                Main.World.remove_tasks.Add(Destroy, true);
                return;
            }
            if (text == null || text == "") return;
            var t_size = GraphicsCollection.Font_default_bold.MeasureString(text, Main.settings.ui_zoom_map);
            var rect = new VectorRectangle(t_size.X + 20, t_size.Y + 10);
            var pos = camera.WorldToScreenFlat(position);
            pos.X += rect.Width / 2 + 20;
            rect.Offset(pos);
            var spr = GraphicsCollection.Panel_menu_shadow as SpriteDirectional;
            spr.Draw(layers[1], rect, Color.White, Main.settings.ui_zoom_map);
            GraphicsCollection.Font_default.DrawStringCenter(layers[1], text, pos, color, Main.settings.ui_zoom_map);

            spr = GraphicsCollection.Panel_trim_full as SpriteDirectional;
            spr.Draw(layers[1], rect, Color.White, Main.settings.ui_zoom_map);

            spr = GraphicsCollection.Icon_left as SpriteDirectional;
            rect.x2 = rect.x1 + spr.Width / 3f * Main.settings.ui_zoom_map;
            rect.x1 = rect.x1 - spr.Width * Main.settings.ui_zoom_map;
            rect.y1 = (rect.y2 - rect.y1) * 0.5f + rect.y1 - spr.Height / 2 * Main.settings.ui_zoom_map;
            rect.y2 = rect.y1 + spr.Height * Main.settings.ui_zoom_map;
            spr.Draw(layers[1], rect, Color.White, Main.settings.ui_zoom_map);
        }

        /// <summary>
        /// Labels draw nothing in build mode.
        /// </summary>
        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
        }

        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);
            // The slot index returned by Add is the only handle MoveTo and DoDestroy use to find
            // this label in the list.
            id = tile.dynamic_objects.Add(this);
        }

        public void MoveTo(Vector3 position)
        {
            TileUser tile = WorldChunkHandler.GetUser(position);
            this.position = position;
            // Only re-registers when the tile changes, and a destroyed label is never re-added.
            if(this.tile != tile && !destroyed)
            {
                // The entry is removed from the old tile's list before tile is reassigned, because
                // id indexes that old list.
                this.tile.dynamic_objects.RemoveAt(id);
                this.tile = tile;
                id = tile.dynamic_objects.Add(this);
            }
        }

        protected override void DoDestroy()
        {
            // An id of -1 marks the label as already removed, so a second destroy does nothing.
            if (id == -1) return;
            tile.dynamic_objects.RemoveAt(id);
            id = -1;
        }

        public override bool CheckIfValid()
        {
            return true;
        }

        /// <summary>
        /// Labels are neither saved nor loaded; both data methods are empty.
        /// </summary>
        public override void SetData(SavingHeader header, STMG.Utility.ReadingStream stream)
        {
        }

        public override void GetData(SavingHeader header, STMG.Utility.SavingStream stream)
        {
        }
    }

    /// <summary>
    /// The object responsible for drawing a route path on the map, linked with its tracer parent.
    /// </summary>
    public class RouteTraceUser : WorldUser
    {
        /// <summary>
        /// Selects the hue through ColorByID and also sets the depth argument (color_id + 1) * 0.1
        /// passed to DrawPath; for example, id 2 gives 0.3.
        /// </summary>
        public int color_id;
        /// <summary>
        /// Position along the route, which sets the pulse phase; 0 turns pulsing off and keeps full
        /// brightness.
        /// </summary>
        public float distance;
        public IRailsUser Rail { get; private set; }
        public override EntityWithCost Cost_entity => null;

        /// <summary>
        /// Checked on every draw; once Destroyed is true, this trace queues its own removal.
        /// </summary>
        Sweet_Transit.World.TrainData.ITracerParent parent;

        /// <summary>
        /// The base takes the rail user's position and tile. OnCreate registers in that tile before
        /// Rail and parent are assigned.
        /// </summary>
        RouteTraceUser(IRailsUser rail, Sweet_Transit.World.TrainData.ITracerParent parent) : base(rail.User.position, rail.User.tile)
        {
            OnCreate(tile);
            Rail = rail;
            this.parent = parent;
        }

        public static RouteTraceUser Create(IRailsUser rail, Sweet_Transit.World.TrainData.ITracerParent parent)
        {
            return new RouteTraceUser(rail, parent);
        }

        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            if (parent.Destroyed)
            {
                Main.World.remove_tasks.Add(Destroy, true);
                return;
            }
            // Without a rail bridge, only the first RouteTraceUser in the tile's dynamic_objects
            // draws, and any later one returns early. Entries of other types are skipped. For
            // example, with slots [label, trace A, trace B], A draws and B does not. When the tile
            // has a rail bridge, every trace draws.
            if(!tile.objects.Has_rail_bridge)
            {
                for (int i = 0; i < tile.dynamic_objects.Capacity; i++)
                {
                    RouteTraceUser candidate = tile.dynamic_objects[i] as RouteTraceUser;
                    if (candidate != null)
                    {
                        if (candidate == this)
                            break;
                        else
                            return;
                    }
                }
            }
            // Multiplying the Color by the pulse scales all four channels, so the trace dims and
            // fades together.
            Rail.DrawPath(camera, layers, ColorByID(color_id) * GetPulse(), (color_id + 1) * 0.1f);
        }

        /// <summary>
        /// Map variant with the same parent and first-trace checks; it passes no depth value.
        /// </summary>
        public void DrawPathMap(Camera camera, STMG.Drawing.DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layers)
        {
            if (parent.Destroyed)
            {
                Main.World.remove_tasks.Add(Destroy, true);
                return;
            }
            if(!tile.objects.Has_rail_bridge)
            {
                for (int i = 0; i < tile.dynamic_objects.Capacity; i++)
                {
                    RouteTraceUser candidate = tile.dynamic_objects[i] as RouteTraceUser;
                    if (candidate != null)
                    {
                        if (candidate == this)
                            break;
                        else
                            return;
                    }
                }
            }
            Rail.DrawPathMap(camera, layers, ColorByID(color_id) * GetPulse());
        }

        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            if (parent.Destroyed)
            {
                Main.World.remove_tasks.Add(Destroy, true);
                return;
            }
            if(!tile.objects.Has_rail_bridge)
            {
                for (int i = 0; i < tile.dynamic_objects.Capacity; i++)
                {
                    RouteTraceUser candidate = tile.dynamic_objects[i] as RouteTraceUser;
                    if (candidate != null)
                    {
                        if (candidate == this)
                            break;
                        else
                            return;
                    }
                }
            }
            // In build mode the path is always black, pulsed the same way.
            Rail.DrawPath(camera, layers, Color.Black * GetPulse(), (color_id + 1) * 0.1f);
        }

        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);
            id = tile.dynamic_objects.Add(this);
        }

        protected override void DoDestroy()
        {
            if (id == -1) return;
            tile.dynamic_objects.RemoveAt(id);
            id = -1;
        }

        public override bool CheckIfValid()
        {
            return true;
        }

        /// <summary>
        /// The first argument grows by 31.7 per id, so id 3 gives 95.1; the other two arguments are
        /// fixed at 0.6 and 1.
        /// </summary>
        public static Color ColorByID(int id)
        {
            return ColorPicker.GetColor(id * 15.85f * 2, 0.6f, 1);
        }

        float GetPulse()
        {
            if (distance == 0)
                return 1;
            // The sine of distance * 0.4 - time * 4 is mapped from -1..1 to 0..1, then to 0.2..1.
            // For example, a sine of -1 gives 0.2, 0 gives 0.6 and 1 gives 1.0. As time grows, the
            // same phase appears at larger distances, so the bright band moves along the route.
            return ((float)Math.Sin(distance * 0.4f - Main.World.Real_time_total * 4) * 0.5f + 0.5f) * 0.8f + 0.2f;
        }

        public override void SetData(SavingHeader header, STMG.Utility.ReadingStream stream)
        {
        }

        public override void GetData(SavingHeader header, STMG.Utility.SavingStream stream)
        {
        }
    }
}
