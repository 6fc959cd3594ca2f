/*
 * Draws screen-space labels anchored to world positions of map users. The labels are edit-mode
 * text tags, leather header panels joined to their point by a line and arrow, and map-overview
 * spots, name boxes and goods boxes. Each public method projects a world position with
 * camera.WorldToScreen and scales by UI settings and by whether the user is selected or hovered.
 * It then draws onto the given layers and, except for the edit-mode tag, adds a MapCollision for
 * the user to the passed collection. Header methods call DrawArrow first, which lifts
 * header_position by ref before the panel is drawn there. Overview methods share one zoom-to-scale
 * and fade rule, and they return without drawing or adding a collision once zoomed out past the
 * fade end.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.UIPresets
{
    /// <summary>
    /// User info graphics
    /// </summary>
    public static class MapUserUI
    {
        /// <summary>
        /// Extra scale for goods icons and their box in DrawUIMapBox; DrawArrow also subtracts it
        /// from the camera zoom when working out how far the header is lifted.
        /// </summary>
        private const float Goods_icon_scale = 0.3f;
        /// <summary>
        /// Screen pixels by which every hit rectangle is grown before registering, so a label can
        /// be hovered slightly outside its drawn edge.
        /// </summary>
        private const float Map_collision_expand = 10;

        /// <summary>
        /// Draw Map User for Edit Mode
        /// </summary>
        public static void DrawUI(Vector3 position, string text, Camera camera, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer)
        {
            // Edit-mode tag: no selection scaling and no collision is added, so it is display
            // only; the panel is the text width plus 20*scale by 40*scale, offset to the projected
            // point where the text is also centered.
            float scale = Main.settings.ui_zoom_base;
            Vector2 text_size = GraphicsCollection.Font_default_bold.MeasureString(text, scale);
            Vector2 header_position = camera.WorldToScreen(position);
            VectorRectangle rect = new VectorRectangle(text_size.X + 20 * scale, 40 * scale).Offset(header_position.X, header_position.Y);

            GraphicsCollection.Panel_menu_shadow.Draw(layer, rect, Color.White, scale * 0.8f);
            GraphicsCollection.Font_default.DrawString(layer, text, header_position - (text_size / 2), LabelPresets.Color_gold, scale);
        }

        /// <summary>
        /// UI for cities, towns, outside
        /// </summary>
        public static void DrawUI(ISelectable user, string name, Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer_bottom, DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer_middle, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer_top, PanelCollisionCollection collisions)
        {
            float scale = Main.settings.ui_zoom_base;
            float camera_zoom = camera.Zoom;
            // Scale grows by 1.2 when this user is the selected parent or the hovered object's
            // user, then by 0.75 in compact mode; e.g. base 1, selected and compact gives 0.9.
            if (Main.World.selected.User_parent == user || (Main.World.selected.Hover != null && Main.World.selected.Hover.Get_select_user == user)) scale *= 1.2f;
            if (Main.settings.compact_ui) scale *= 0.75f;
            // Zoom is floored at 0.4, so DrawArrow always lifts the header by at least
            // 300*(0.4-0.3)=30 pixels.
            if (camera_zoom < 0.4f) camera_zoom = 0.4f;

            // header_position starts at the projected anchor and is moved up by DrawArrow;
            // position stays on the anchor for the line and the hit area.
            Vector2 position = camera.WorldToScreen(user.Get_user.position), header_position = position;

            // 20*scale is half the 40*scale header height, which places the arrow's top at the
            // header's lower edge.
            DrawArrow(camera_zoom, layer_bottom, position, ref header_position, 20 * scale);

            Vector2 text_size = GraphicsCollection.Font_default_bold.MeasureString(name, scale);

            // At least 150*scale wide, else text width plus 50*scale; at scale 1 an 80-pixel name
            // gets 150, a 200-pixel name 250.
            float header_width = MathHelper.Max(text_size.X + 50 * scale, 150 * scale);
            Color text_color = (Main.World.selected.User_parent == user ? LabelPresets.Color_gold : LabelPresets.Color_silver);
            // The hit rectangle copies the header, then its bottom is pulled down to the anchor so
            // the line and arrow between them also pick this user.
            VectorRectangle rect = new VectorRectangle(header_width, 40 * scale).Offset(header_position.X, header_position.Y), collision = rect; collision.y2 = position.Y; collision.Expand(Map_collision_expand);
            collisions.Add(new MapCollision(collision, user));

            GraphicsCollection.Panel_leather_header.Draw(layer_middle, rect, Color.White, Vector2.Zero, scale * 0.8f);
            GraphicsCollection.Panel_leather_header_trim.Draw(layer_top, rect, Color.White, scale * 0.8f);
            GraphicsCollection.Font_default_bold.DrawString(layer_top, name, header_position - (text_size / 2), text_color, scale);
        }

        /// <summary>
        /// UI for city halls
        /// </summary>
        public static void DrawUI(CityHallUser user, Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer_bottom, DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer_middle, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer_top, PanelCollisionCollection collisions)
        {
            // Same scaling as the town header except that compact mode is not applied; the panel
            // is 60*scale high to hold a name line and a population line.
            float scale = Main.settings.ui_zoom_base;
            float camera_zoom = camera.Zoom;
            if (Main.World.selected.User_parent == user || (Main.World.selected.Hover != null && Main.World.selected.Hover.Get_select_user == user)) scale *= 1.2f;
            if (camera_zoom < 0.4f) camera_zoom = 0.4f;

            Vector2 position = camera.WorldToScreen(user.position), header_position = position;

            // 30*scale is half of this header's 60*scale height.
            DrawArrow(camera_zoom, layer_bottom, position, ref header_position, 30 * scale);

            Vector2 text_size = GraphicsCollection.Font_default_bold.MeasureString(user.name, scale);
            string population = StrConversions.CleanNumber(user.Inhabitants);
            // Measured unscaled and then multiplied by scale*0.8, the same factor the population
            // text is drawn with.
            Vector2 population_size = GraphicsCollection.Font_default.MeasureString(population) * scale * 0.8f;

            float header_width = MathHelper.Max(text_size.X + 50 * scale, 150 * scale);
            Color text_color = (Main.World.selected.User_parent == user ? LabelPresets.Color_gold : LabelPresets.Color_silver);
            VectorRectangle rect = new VectorRectangle(header_width, 60 * scale).Offset(header_position.X, header_position.Y), collision = rect; collision.y2 = position.Y; collision.Expand(Map_collision_expand);

            collisions.Add(new MapCollision(collision, user));
            GraphicsCollection.Panel_leather_header.Draw(layer_middle, rect, Color.White, Vector2.Zero, scale * 0.8f);
            GraphicsCollection.Panel_leather_header_trim.Draw(layer_top, rect, Color.White, scale * 0.8f);
            // The name is raised 8*scale and the population lowered 14*scale from the header
            // center so both lines fit the taller panel.
            GraphicsCollection.Font_default_bold.DrawString(layer_top, user.name, header_position - (text_size / 2) - new Vector2(0, 8) * scale, text_color, scale);
            GraphicsCollection.Font_default.DrawString(layer_top, population, header_position - (population_size / 2) + new Vector2(0, 14) * scale, text_color, scale * 0.8f);

            // The icon is drawn at 0.8 of scale; its center x is the population text's left edge
            // minus half the icon width, so it sits just left of the number, and its y follows the
            // 14*scale drop of that line.
            rect = new VectorRectangle(GraphicsCollection.Icon_inhabitants.Width * scale * 0.8f, GraphicsCollection.Icon_inhabitants.Height * scale * 0.8f); rect.Offset(header_position.X - (population_size.X / 2) - rect.Width / 2, header_position.Y - (population_size.Y / 2) + (14 * scale) + rect.Height / 2);
            GraphicsCollection.Icon_inhabitants.Draw(layer_top, rect, Color.White, scale * 0.8f);

            // Requires the city hall user's entity to be a CityHallEntity; any other type makes
            // the cast throw InvalidCastException.
            CityHallEntity entity = (CityHallEntity)user.entity;
            // The upgrade marker needs three things: inhabitants at or above the upgrade
            // population, a non-null upgrade target (checked before Threshold_id is read), and
            // that target's city-hall threshold entry unlocked.
            if (user.Inhabitants >= entity.Upgrade_population && entity.Upgrade.Entity != null && Main.World.threshold.City_halls[entity.Upgrade.Entity.Threshold_id].Unlocked)
            {
                // The marker's center is half its width in from the header's right edge, level
                // with the header center.
                rect = new VectorRectangle(GraphicsCollection.Icon_upgrade.Width * scale, GraphicsCollection.Icon_upgrade.Height * scale); rect.Offset(header_position.X + header_width / 2 - rect.Width / 2, header_position.Y);
                GraphicsCollection.Icon_upgrade.Draw(layer_top, rect, WorldProblemIcons.GetColor(), scale);
            }
        }

        /// <summary>
        /// Lifts header_position by line_height*(zoom - Goods_icon_scale), capped at one full
        /// line_height, and draws the line and arrow from the anchor up to it. line_scale is
        /// zoom*1.5 capped at 1, times the base UI scale. Example: zoom 0.4 and base 1 give
        /// line_scale 0.6 and a 30-pixel lift; zoom 1.3 or more gives the full 300.
        /// </summary>
        static void DrawArrow(float camera_zoom, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer_bottom, Vector2 position, ref Vector2 header_position, float half_header_height, float line_height = 300)
        {
            float line_scale = Math.Min(camera_zoom * 1.5f, 1) * Main.settings.ui_zoom_base;
            header_position.Y -= line_height * Math.Min(camera_zoom - Goods_icon_scale, 1);

            // Screen y of the arrow's bottom: header center plus half header height plus one
            // scaled arrow height, clamped to the anchor so the arrow never reaches below the
            // point it marks.
            float hat_height = Math.Min(half_header_height + header_position.Y + GraphicsCollection.Hud_arrow.Height * line_scale, position.Y);

            // When the clamp hits the anchor the gap is zero and the line is skipped; otherwise a
            // 4-pixel-wide line fills from the arrow bottom down to the anchor.
            if (position.Y - hat_height > 0)
            {
                GraphicsCollection.Hud_line.Draw(layer_bottom, new VectorRectangle(header_position.X - 2, hat_height, position.X + 2, position.Y), Color.White, line_scale);
            }

            // The arrow is centered on the header x and spans one scaled arrow height above
            // hat_height, so its top meets the header's lower edge.
            GraphicsCollection.Hud_arrow.Draw(layer_bottom, new VectorRectangle(header_position.X - (GraphicsCollection.Hud_arrow.Width / 2f) * line_scale, hat_height - GraphicsCollection.Hud_arrow.Height * line_scale, header_position.X + (GraphicsCollection.Hud_arrow.Width / 2f) * line_scale, hat_height), Color.White, line_scale);
        }

        /// <summary>
        /// Draw a Map Spot Nexus for persistent visibility from far spots.
        /// </summary>
        public static void DrawUIMapSpot(ISelectable user, Color color_back, Color color_trim, Color color_icon, SpriteDirectional icon, Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, PanelCollisionCollection collisions, Vector3? position = null)
        {
            // A passed position replaces the user's own world position.
            Vector2 header_position = camera.WorldToScreen(position.GetValueOrDefault(user.Get_user.position));
            float icon_scale = Main.settings.ui_zoom_map;

            // Below the zoom threshold the icon shrinks linearly with zoom; e.g. if threshold
            // times ZoomFactor is 1 and zoom is 0.5, icon_scale is half of ui_zoom_map.
            if (camera.Zoom < Defaults.map_zoom_ui_scale_until * Camera.ZoomFactor()) icon_scale = (camera.Zoom / (Defaults.map_zoom_ui_scale_until * Camera.ZoomFactor())) * Main.settings.ui_zoom_map;

            // Past the fade start, colors are multiplied by alpha = 1 - (start - icon_scale)/end;
            // with start 0.5 and end 0.25, icon_scale 0.4 gives 0.6. Below the end threshold the
            // method returns before drawing or adding a collision, so the spot cannot be hovered.
            if (icon_scale < Defaults.map_ui_fade_start * Camera.ZoomFactor())
            {
                if (icon_scale < Defaults.map_ui_fade_end * Camera.ZoomFactor()) return;
                float current_alpha = 1 - (((Defaults.map_ui_fade_start * Camera.ZoomFactor()) - icon_scale) / (Defaults.map_ui_fade_end * Camera.ZoomFactor()));
                color_back *= current_alpha;
                color_trim *= current_alpha;
                color_icon *= current_alpha;
            }

            // A selected spot pulses between 0.9 and 1.1 of its size with sin(time*3); the 1.2
            // hover growth applies only when not selected.
            if (Main.World.selected.User_parent == user) icon_scale *= 1 + ((float)Math.Sin(Main.World.Real_time_total * 3) * 0.1f);
            else if (Main.World.selected.Hover != null && Main.World.selected.Hover.Get_select_user == user) icon_scale *= 1.2f;

            // Background, icon and trim share one position and scale, and the trim is drawn last
            // of the three.
            GraphicsCollection.Map_spot.Draw(layer, 0, 0, header_position, color_back, icon_scale);
            icon.Draw(layer, 0, 0, header_position, color_icon, icon_scale);
            GraphicsCollection.Map_spot_trim.Draw(layer, 0, 0, header_position, color_trim, icon_scale);

            // Collision
            VectorRectangle collision = new VectorRectangle(-GraphicsCollection.Map_spot_trim.Width / 2f, -GraphicsCollection.Map_spot_trim.Height, (float)GraphicsCollection.Map_spot_trim.Width / 2, 0);
            // The hit area is the trim sprite's size, centered on x with its bottom at the anchor,
            // scaled by the same icon_scale including the pulse or hover growth, then moved to the
            // screen point.
            collision *= icon_scale;
            collision.Offset(header_position.X, header_position.Y);
            collision.Expand(Map_collision_expand);
            collisions.AddFast(new MapCollision(collision, user));
        }

        /// <summary>
        /// Draw a name box on map overview for persistent visibility from far spots.
        /// </summary>
        public static void DrawUIMapName(ISelectable user, Color color_back, Color color_trim, Color color_text, string text, Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, PanelCollisionCollection collisions)
        {
            // Uses the same zoom scaling, fade cutoff and selection sizing as the map spot; text
            // is measured and drawn at 0.85 of icon_scale.
            Vector2 header_position = camera.WorldToScreen(user.Get_user.position);
            float icon_scale = Main.settings.ui_zoom_map;

            if (camera.Zoom < Defaults.map_zoom_ui_scale_until * Camera.ZoomFactor()) icon_scale = (camera.Zoom / (Defaults.map_zoom_ui_scale_until * Camera.ZoomFactor())) * Main.settings.ui_zoom_map;

            if (icon_scale < Defaults.map_ui_fade_start * Camera.ZoomFactor())
            {
                if (icon_scale < Defaults.map_ui_fade_end * Camera.ZoomFactor()) return;
                float current_alpha = 1 - (((Defaults.map_ui_fade_start * Camera.ZoomFactor()) - icon_scale) / (Defaults.map_ui_fade_end * Camera.ZoomFactor()));
                color_back *= current_alpha;
                color_trim *= current_alpha;
            }

            if (Main.World.selected.User_parent == user) icon_scale *= 1 + ((float)Math.Sin(Main.World.Real_time_total * 3) * 0.1f);
            else if (Main.World.selected.Hover != null && Main.World.selected.Hover.Get_select_user == user) icon_scale *= 1.2f;

            Vector2 text_size = GraphicsCollection.Font_default.MeasureString(text, icon_scale * 0.85f);
            VectorRectangle box = new VectorRectangle(text_size.X, text_size.Y);
            // The box is the text size grown by 16*icon_scale, and the text starts 8*icon_scale
            // inside its top-left corner.
            box.Expand(icon_scale * 16);
            box.Offset(header_position.X, header_position.Y);

            GraphicsCollection.Map_box.Draw(layer, box, color_back, icon_scale);
            GraphicsCollection.Map_box_trim.Draw(layer, box, color_trim, icon_scale);
            GraphicsCollection.Font_default.DrawString(layer, text, new Vector2(box.x1 + icon_scale * 8, box.y1 + icon_scale * 8), color_text, icon_scale * 0.85f);

            // Collision
            VectorRectangle collision = box;
            // The hit area is the drawn box itself, grown by Map_collision_expand.
            collision.Expand(Map_collision_expand);
            collisions.AddFast(new MapCollision(collision, user));
        }

        private static void AddCollision(GrowArray<MapCollision> collisions)
        {

        }

        /// <summary>
        /// Draw name box for city (icons show needed resources food, etc)
        /// </summary>
        public static void DrawUIMapBox(ISelectable user, Color color_back, Color color_trim, SpriteSingle[] icons, Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, PanelCollisionCollection collisions)
        {
            // icons must hold at least one entry, since icons[0] sizes the box and an empty array
            // throws there.
            Vector2 header_position = camera.WorldToScreen(user.Get_user.position);
            float icon_scale = Main.settings.ui_zoom_map;

            if (camera.Zoom < Defaults.map_zoom_ui_scale_until * Camera.ZoomFactor()) icon_scale = (camera.Zoom / (Defaults.map_zoom_ui_scale_until * Camera.ZoomFactor())) * Main.settings.ui_zoom_map;

            // Kept separately because the goods icons are tinted with white times alpha; it stays
            // 1 unless fading.
            float alpha = 1;

            if (icon_scale < Defaults.map_ui_fade_start * Camera.ZoomFactor())
            {
                if (icon_scale < Defaults.map_ui_fade_end * Camera.ZoomFactor()) return;
                alpha = 1 - (((Defaults.map_ui_fade_start * Camera.ZoomFactor()) - icon_scale) / (Defaults.map_ui_fade_end * Camera.ZoomFactor()));
                color_back *= alpha;
                color_trim *= alpha;
            }

            if (Main.World.selected.User_parent == user) icon_scale *= 1 + ((float)Math.Sin(Main.World.Real_time_total * 3) * 0.1f);
            else if (Main.World.selected.Hover != null && Main.World.selected.Hover.Get_select_user == user) icon_scale *= 1.2f;

            // Background
            float icons_half = icons.Length - (icons.Length - 1) / 2.0f;
            // icons_half is (n+1)/2 because icons step by half their width: 1 icon gives 1, 3 give
            // 2, 4 give 2.5. Width and height use icons[0] only.
            float box_width = icons_half * icon_scale * icons[0].Width * Goods_icon_scale;
            VectorRectangle box = new VectorRectangle(box_width, (icons[0].Height - 10) * icon_scale * Goods_icon_scale);
            // The box is lifted by 10.5*icon_scale plus half its height, so its bottom sits
            // 10.5*icon_scale above the anchor, leaving room for the map arrow below it.
            box.Offset(header_position.X, header_position.Y - 10.5f * icon_scale - box.Height / 2);

            GraphicsCollection.Map_box.Draw(layer, box, color_back, icon_scale);
            GraphicsCollection.Map_box_trim.Draw(layer, box, color_trim, icon_scale);
            GraphicsCollection.Map_arrow.Draw(layer, 0, 0, header_position, color_back, icon_scale);
            GraphicsCollection.Map_arrow_trim.Draw(layer, 0, 0, header_position, color_trim, icon_scale);

            // Collision
            VectorRectangle collision = box; collision.y2 = header_position.Y;
            // With y2 set to the anchor, the hit area covers both the box and the arrow before
            // growing.
            collision.Expand(Map_collision_expand);

            collisions.AddFast(new MapCollision(collision, user));

            // Goods
            header_position.Y -= 10.5f * icon_scale + box.Height / 2;
            // header_position is now the box center; this line moves it left by half the box width
            // and the next moves it right by half a scaled icon, giving the first icon's center.
            header_position.X -= icons_half * icons[0].Width * icon_scale/ 2 * Goods_icon_scale;
            header_position.X += icons[0].Width * icon_scale / 2 * Goods_icon_scale;

            // Each icon advances by half its scaled width, so neighbors overlap by half: with
            // three icons of scaled width W the centers land at -W/2, 0 and +W/2 across a 2W box.
            for (int i = 0; i < icons.Length; i++)
            {
                icons[i].Draw(layer, header_position, Color.White * alpha, Goods_icon_scale * icon_scale);
                header_position.X += icons[i].Width * icon_scale / 2 * Goods_icon_scale;
            }
        }
    }
}
