/*
 * Turns a blueprint code string into a small isometric preview that acts as its own sprite for an
 * Image control. GetItems parses the code, gives each item a sort weight and a rail sprite, sorts
 * them, records their world extent and zooms and recenters the camera when they spread too wide.
 * The static Draw turns the sorted items into sprite draws around a center point. One camera and
 * item list are shared: Update loads them, middle-button drag and the wheel pan and zoom within
 * the recorded bounds, and Clear hides the image and drops the items, which disables input and
 * drawing.
 */
using Sweet_Transit.World.Build;
using Sweet_Transit.World;
using System;
using STMG.Drawing;
using STMG.UI.Control;
using STMG.UI;
using STVisual.Utility;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;

namespace Sweet_Transit.UIPresets.HudPanels
{
    public class BlueprintPreviewUI : ISpriteUI
    {
        public TextureData Atlas => GraphicsCollection.Icon_attractiveness.Atlas;
        public int Width => 100;
        public int Height => 100;

        private ControlContainer main_control;
        private Image image;
        private GrowArray<BuildItemSettings> items;
        private Camera camera;
        /// <summary>
        /// World extent of the loaded items, with world X in x1/x2 and world Z in y1/y2;
        /// FitToBounds keeps the camera's look-at point inside it.
        /// </summary>
        private VectorRectangle bounds;

        public IControl Main_control => main_control;

        public BlueprintPreviewUI()
        {
            main_control = new ControlContainer(ContentRectangle.Stretched);
            main_control.Use_scissors = true;

            // The image uses this object as its sprite, so drawing the image calls the Draw method
            // below with the image's rectangle.
            image = new Image(ContentRectangle.Stretched, this);
            image.button = MouseButton.Middle;
            image.Mouse_visible = true;
            image.OnMouseWheel += OnMouseWheel;
            image.OnMousePress += Pan;
            image.OnMouseHold += Pan;
            image.OnMouseRelease += StopPanning;
            main_control.TransferContent(image);

            camera = new Camera(Vector2.One);
            camera.zoom_max_clamp = 0.15f;
        }

        public void Clear()
        {
            image.Opacity = 0f;
            items = null;
        }

        private void OnMouseWheel()
        {
            if (items == null)
                return;

            camera.ZoomToMouse(GetMouseWorld());
            camera.GamePad(Main.ui.Frame_time * 1000f, true);
            FitToBounds();
        }

        private void Pan()
        {
            if (items == null)
                return;

            camera.MousePan(Vector2.One, false);
            FitToBounds();
        }

        private void StopPanning()
        {
            if (items == null)
                return;

            camera.StopPanning();
        }

        /// <summary>
        /// The mouse is measured from the image center because items are drawn around the center of
        /// the destination rectangle.
        /// </summary>
        private Vector3 GetMouseWorld()
        {
            var rect = image.GetRectangleGlobal();
            return camera.ScreenToWorld(Main.mouse.mouse_screen - rect.global.Center, 0f);
        }

        /// <summary>
        /// Y is forced to 0 so the look-at point stays on the ground plane, and the matrix is
        /// rebuilt so the clamped position takes effect.
        /// </summary>
        private void FitToBounds()
        {
            if (camera.look_at_position.X < bounds.x1)
                camera.look_at_position.X = bounds.x1;
            else if (camera.look_at_position.X > bounds.x2)
                camera.look_at_position.X = bounds.x2;

            if (camera.look_at_position.Z < bounds.y1)
                camera.look_at_position.Z = bounds.y1;
            else if (camera.look_at_position.Z > bounds.y2)
                camera.look_at_position.Z = bounds.y2;

            camera.look_at_position.Y = 0f;
            camera.SetMatrix(Vector2.One);
        }

        /// <summary>
        /// Opacity is raised before loading; a parse failure makes GetItems return null, and Clear
        /// then sets it back to 0. In compact UI the zoom chosen by GetItems is halved.
        /// </summary>
        public void Update(string code)
        {
            image.Opacity = 1f;
            this.items = GetItems(code, camera, image.Size.X, out bounds);

            if (this.items == null)
                Clear();
            else if (Main.settings.compact_ui)
            {
                camera.Zoom *= 0.5f;
                camera.UpdateSimple(Vector2.One);
            }
        }

        public static GrowArray<BuildItemSettings> GetItems(string code, Camera camera, float size, out VectorRectangle bounds, bool clamp = true)
        {
            BlueprintMode reader = new BlueprintMode(null);
            // Bounds, min and max all start at zero, so the origin is always inside them, and a
            // failed parse returns zeroed bounds.
            bounds = default;

            // Any exception from Load yields null, which callers treat as nothing to show.
            try
            {
                reader.Load(code);
            }
            catch
            {
                return null;
            }

            GrowArray<BuildItemSettings> items = reader.items;
            Vector2 min = Vector2.Zero;
            Vector2 max = Vector2.Zero;
            // The camera is reset to zoom 1 at the origin so screen extents are measured in a
            // fixed frame before any fitting.
            camera.Zoom = 1f;
            camera.look_at_position = Vector3.Zero;
            camera.SetMatrix(Vector2.One);

            for (int i = 0; i < items.Count; i++)
            {
                // Rail signals are left out of the extent but still get a weight and are sorted.
                if (items[i].entity is not RailSignalEntity)
                {
                    var pos = camera.WorldToScreen(items[i].position);

                    // Because min stays at or below 0 and max at or above 0, a value below min can
                    // never also be above max, so the else-if misses nothing.
                    if (pos.X < min.X)
                        min.X = pos.X;
                    else if (pos.X > max.X)
                        max.X = pos.X;

                    if (pos.Y < min.Y)
                        min.Y = pos.Y;
                    else if (pos.Y > max.Y)
                        max.Y = pos.Y;

                    if (items[i].position.X < bounds.x1)
                        bounds.x1 = items[i].position.X;
                    else if (items[i].position.X > bounds.x2)
                        bounds.x2 = items[i].position.X;

                    if (items[i].position.Z < bounds.y1)
                        bounds.y1 = items[i].position.Z;
                    else if (items[i].position.Z > bounds.y2)
                        bounds.y2 = items[i].position.Z;
                }

                items.Items[i].sort_offset = GetWeight(camera, items[i]);

                // Frames 0 to 3 select the cross, diagonal, corner_a and corner_b sprites; other
                // frames keep the sprite set by the loader.
                if (items[i].entity is RailsEntity ent)
                {
                    if (items[i].frame == 0)
                        items.Items[i].sprite = ent.cross;
                    else if (items[i].frame == 1)
                        items.Items[i].sprite = ent.diagonal;
                    else if (items[i].frame == 2)
                        items.Items[i].sprite = ent.corner_a;
                    else if (items[i].frame == 3)
                        items.Items[i].sprite = ent.corner_b;
                }
            }

            items.Sort(BuildItemSettings.Smaller);

            // Half the preview width is allowed on each side of the center. Example: with clamp
            // on, a size of 100 gives 50, which is below 100, so the limit becomes 250 ×
            // ui_zoom_base.
            float max_width = size / 2f;

            if (max_width < 100f && clamp)
                max_width = 500f * Main.settings.ui_zoom_base / 2f;

            // Only horizontal spread is checked. Example: min.X −300 and max.X 200 give 300; with
            // a limit of 250 the zoom becomes 250/300 ≈ 0.83.
            var dist = MathHelper.Max(max.X, -min.X);

            if (dist <= max_width)
                return items;

            camera.Zoom = max_width / dist;
            // The midpoint of the screen extent is mapped back to the world and becomes the
            // look-at point; min (−300, −40) and max (200, 60) give (−50, 10).
            camera.look_at_position = camera.ScreenToWorld((max - min) * 0.5f + min, 0f);
            camera.SetMatrix(Vector2.One);
            return items;
        }

        /// <summary>
        /// The weight is the item's screen Y plus its existing sort offset; rails are lowered by
        /// 100 and signals above ground are raised by 100. Example: a rail at screen Y 40 with
        /// offset 0 gets −60.
        /// </summary>
        private static float GetWeight(Camera camera, BuildItemSettings a)
        {
            var ground_pos = camera.WorldToScreen(a.position);
            var weight = ground_pos.Y + a.sort_offset;

            if (a.entity is RailsEntity)
                return weight - 100;
            else if (a.entity is RailSignalEntity && a.position.Y > 0)
                return weight + 100;

            return weight;
        }

        public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1f)
        {
            if (items == null)
                return;

            // The destination rectangle's midpoint becomes the draw origin, matching the
            // image-center mouse mapping in GetMouseWorld.
            Vector2 center = new Vector2((destination.x2 - destination.x1) / 2f + destination.x1, (destination.y2 - destination.y1) / 2f + destination.y1);
            Draw(camera, center, items).Transfer(layer);
        }

        public static DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> Draw(Camera camera, Vector2 center, GrowArray<BuildItemSettings> items)
        {
            DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer = new DrawSpriteCollection<VertexPositionColorTexture, DrawTexture>();
            // The camera rotation is converted to a fraction of a turn. Example: Rotation 1 gives
            // 0.75, which is a shift of 3 for four-way sprites and of 6 for a dynamic sprite with
            // 8 directions.
            float dir = (4 - camera.Rotation) / 4f;

            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].sprite is DynamicSprite dynamic)
                    Draw(camera, layer, dynamic, center, dir, items[i], 0f);
                else if (items[i].sprite is SpriteDirectionalSliced spri)
                    spri.Draw(layer, items[i].frame, items[i].direction, camera.WorldToScreen(items[i].position) + center, Color.White, camera.Zoom, (int)(dir * 4f), items[i].sort_offset);
                else if (items[i].sprite is SpriteDirectionalSlicedSmart smart)
                    smart.Draw(layer, items[i].frame, items[i].direction, camera.WorldToScreen(items[i].position) + center, Color.White, camera.Zoom, (int)(dir * 4f), items[i].sort_offset);
                else if (items[i].sprite is SpriteDirectional dir_spri)
                    dir_spri.Draw(layer, items[i].frame, items[i].direction, camera.WorldToScreen(items[i].position) + center, Color.White, camera.Zoom, (int)(dir * 4f), items[i].sort_offset);
                else if (items[i].sprite is RailSpriteEntity track)
                {
                    // The ground, middle and top layers of a track get sort values 10000 and 5000
                    // below the top layer, keeping their order within one item.
                    Draw(camera, layer, track.Ground, center, dir, items[i], -10000f);
                    Draw(camera, layer, track.Middle, center, dir, items[i], -5000f);
                    Draw(camera, layer, track.Top, center, dir, items[i]);
                }
                else if (items[i].sprite is SpriteEntityLayers sprite)
                {
                    Draw(camera, layer, sprite.Sprite, center, dir, items[i], -sprite.Sort_offset[0]);

                    for (int e = 0; e < sprite.layers.Length; e++)
                        Draw(camera, layer, sprite.layers[e].Sprite, center, dir, items[i], -sprite.layers[e].Sort_offset[0]);
                }
                else if (items[i].sprite is SpriteEntity ent)
                    Draw(camera, layer, ent.Sprite, center, dir, items[i], -ent.Sort_offset[0]);
            }

            // Sorting happens after every item is added, so the final order follows the sort
            // values and not insertion order.
            layer.Sort();
            return layer;
        }

        private static void Draw(Camera camera, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, DynamicSprite sprite, Vector2 center, float dir, BuildItemSettings item, float sort_offset = 0f)
        {
            // The direction index adds the camera turn scaled to this sprite's direction count,
            // and the sort value is the item's weight plus the extra layer offset.
            sprite.GetDrawSpriteMaxRes(item.frame, item.direction + (int)(dir * sprite.Total_directions)).Draw(layer, camera.WorldToScreen(item.position) + center, Color.White, camera.Zoom, item.sort_offset + sort_offset, DrawFlag.None);
        }

        public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1f)
        {
        }
    }
}
