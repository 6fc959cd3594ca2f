/*
 * Models the ways an item can be crafted as a tree and renders it as a grid of icons joined by
 * arrows. GetArray builds one ItemChain per child definition, each wrapping a root Item whose
 * children are its ingredients, recursively. OnLoadEnd must run before GetControl: it resolves
 * every entity reference, sums row heights bottom-up and then assigns each item a row. GetControl
 * then sizes a collection from the tree's depth and height. It places each level one 100-pixel
 * column left of its parent, with an arrow from each child to its parent.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.DefReader;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.Tooltips;

namespace Sweet_Transit.Entity
{
    /// <summary>
    /// A class describing an item's possible creation path.<br></br>
    /// Each item has an <see cref="Item"/> parent which are all the items it can possibly be made of.
    /// And each <see cref="Item"/> can have an array of other <see cref="Item"/>s.<br></br>
    /// This linked list structure allows us to view multiple possible ways to make an item and also
    /// lets us add additional goods which could be crafted from <see cref="Item"/>s earlier in the array.<br></br>
    /// You could also see each <see cref="Item"/> as a crafting recipe if that makes more sense.
    /// </summary>
    public class ItemChain
    {
        private class Item
        {
            private EntityReference<EntityWithIcon> main;
            private EntityReference<EntityWithIcon> secondary;
            private Item[] children;

            /// <summary>
            /// height is the number of rows the subtree spans and pos_y is this item's row, both
            /// counted in Item_size cells.
            /// </summary>
            private ushort height;
            private ushort pos_y;

            public Item(DefValueArray definition)
            {
                // The definition's own name is the main entity; secondary is an optional extra
                // icon.
                main = new EntityReference<EntityWithIcon>(definition.Name);
                secondary = new EntityReference<EntityWithIcon>(definition.GetString("secondary"));

                children = new Item[definition.Children.Count];
                for (int i = 0; i < children.Length; i++)
                {
                    children[i] = new Item(definition.Children[i]);
                }
            }

            public void OnLoadEnd(Data data)
            {
                main.Get(data);
                secondary.Get(data);

                for (int i = 0; i < children.Length; i++)
                {
                    children[i].OnLoadEnd(data);
                    // height starts at zero and is only added to here, summing the children's
                    // rows; leaves are then raised to 1. Children of heights 1 and 2 give 3.
                    height += children[i].height;
                }

                height = (ushort)(1 > height ? 1 : height);
            }

            /// <summary>
            /// Calculates the positions all items since their height might not be uniform.
            /// </summary>
            public void CalculatePositions()
            {
                // Only the root calls this; a root without children keeps pos_y at 0.
                if (children.Length == 0)
                    return;

                pos_y = 0;

                for (int i = 0; i < children.Length; i++)
                {
                    // Children before the middle index are laid out by SetPosBottom and the rest
                    // by SetPosTop, while the running row advances by each child's height.
                    if (i < children.Length / 2)
                        children[i].SetPosBottom(pos_y);
                    else
                        children[i].SetPosTop(pos_y);

                    pos_y += children[i].height;
                }

                // Example: three leaf children get rows 0, 1 and 2, and the root takes row 1, the
                // middle child's row.
                pos_y = children[children.Length / 2].pos_y;
            }

            private void SetPosBottom(ushort pos)
            {
                if (children.Length == 0)
                {
                    pos_y = pos;
                    return;
                }

                // Each child starts one row after the previous child's row, and this item takes
                // the last child's row.
                for (int i = 0; i < children.Length; i++)
                {
                    children[i].SetPosBottom(pos);
                    pos = (ushort)(children[i].pos_y + 1);
                }

                pos_y = children[children.Length - 1].pos_y;
            }

            private void SetPosTop(ushort pos)
            {
                if (children.Length == 0)
                {
                    pos_y = pos;
                    return;
                }

                // Each child starts after the previous child's full height, and this item takes
                // the first child's row.
                for (int i = 0; i < children.Length; i++)
                {
                    children[i].SetPosTop(pos);
                    pos = (ushort)(children[i].pos_y + children[i].height);
                }

                pos_y = children[0].pos_y;
            }

            /// <summary>
            /// Returns the amount of chains possibly made from this <see cref="Item"/>
            /// </summary>
            public int GetLength()
            {
                // Counts columns: a leaf is 1 and each level adds 1, so root, child and grandchild
                // give 3.
                int longest = 1;
                for (int i = 0; i < children.Length; i++)
                {
                    int length = children[i].GetLength() + 1;

                    if (length > longest)
                        longest = length;
                }

                return longest;
            }

            /// <summary>
            /// Adds the item and all its children to a control, 
            /// which can be used to show all possible crafted goods in an item chain.
            /// </summary>
            public void AddToControl(ControlCollection collection)
            {
                // Size is columns × rows in 100-pixel cells; the root starts at half the width
                // minus half a cell.
                collection.Size_local = new Vector2(GetLength(), height) * Item_size;

                AddToControl(collection, collection.Size_local.X / 2 - 50);
            }

            private void AddToControl(ControlCollection collection, float x)
            {
                float y = pos_y * Item_size;

                for (int i = 0; i < children.Length; i++)
                {
                    // The arrow runs from the child's cell, one column to the left, to this item's
                    // cell; adding 50 reaches the row centre.
                    GetArrow(collection, new Vector2(x - 100 + collection.Size_local.X / 2, children[i].pos_y * Item_size + 50), new Vector2(x + collection.Size_local.X / 2, y + 50));

                    children[i].AddToControl(collection, x - 100);
                }

                // Each item gets its own cell-sized collection with the icon centred in it.
                var _collection = new ControlCollection(new ContentRectangle(x, y, Item_size, Item_size, 1));
                _collection.horizontal_alignment = HorizontalAlignment.Center;
                GetIcon(_collection);

                collection.Transfer(_collection);
            }

            private void GetIcon(ControlCollection collection)
            {
                var control = GetEntityIcon(main);
                control.horizontal_alignment = HorizontalAlignment.Center;
                control.vertical_alignment = VerticalAlignment.Center;
                control.ZoomFit(65);
                collection.Transfer(control);

                // With a secondary icon, the main icon (fit to 65) shifts by -5 and the secondary,
                // fit to 40, sits at +15; both offsets are divided by the zoom that ZoomFit set.
                if (secondary.Entity != null)
                {
                    control.Location_local = new Vector2(-5) / control.Zoom_local;

                    control = GetEntityIcon(secondary);
                    control.horizontal_alignment = HorizontalAlignment.Center;
                    control.vertical_alignment = VerticalAlignment.Center;
                    control.ZoomFit(40);
                    control.Location_local = new Vector2(15) / control.Zoom_local;
                    collection.Transfer(control);
                }
            }

            private static void GetArrow(ControlCollection collection, Vector2 origin, Vector2 target)
            {
                Arrow arrow = new Arrow(GraphicsCollection.Selection_arrow.draw_sprites[0], origin);
                arrow.Color = LabelPresets.Color_gold;
                arrow.Location_local = target;

                collection.Transfer(arrow);
            }
        }

        /// <summary>
        /// Pixel size of one grid cell, used for both column width and row height.
        /// </summary>
        private const int Item_size = 100;

        private Item parent;

        /// <summary>
        /// The root's GetLength, the number of columns in this chain's tree.
        /// </summary>
        public int Chains
        {
            get => parent.GetLength();
        }

        private ItemChain(DefValueArray definition)
        {
            parent = new Item(definition);
        }

        public static ItemChain[] GetArray(DefValueArray definition)
        {
            // Returns null, not an empty array, when the child is missing or has no entries.
            if (definition == null || definition.Children.Count == 0)
                return null;

            ItemChain[] array = new ItemChain[definition.Children.Count];

            DefValueArray val;
            for (int i = 0; i < array.Length; i++)
            {
                val = definition.Children[i];
                array[i] = new ItemChain(val);
            }

            return array;
        }

        public void OnLoadEnd(Data data)
        {
            parent.OnLoadEnd(data);

            // Positions rely on the heights summed in parent.OnLoadEnd, so this call must come
            // second.
            parent.CalculatePositions();
        }

        public IControl GetControl()
        {
            var collection = new ControlCollection(ContentRectangle.Zero);
            parent.AddToControl(collection);
            return collection;
        }

        public static IControl GetEntityIcon(EntityWithIcon entity)
        {
            // Structure entities get a panel showing their icon with a trim image at a fixed zoom
            // on top; other entities get a plain image made mouse-visible.
            if (entity is StructureEntity)
            {
                Panel icon = new Panel(entity.Icon);
                icon.OnMouseStillTime += () =>
                {
                    AddTooltip(icon, entity);
                };

                Image image = new Image(GraphicsCollection.Warehouse_info_trim);
                image.horizontal_alignment = HorizontalAlignment.Center;
                image.vertical_alignment = VerticalAlignment.Center;
                image.Zoom_local = 1.3333334f;

                icon.TransferContent(image);
                return icon;
            }
            else
            {
                Image icon = new Image(entity.Icon);
                icon.Mouse_visible = true;
                icon.OnMouseStillTime += () =>
                {
                    AddTooltip(icon, entity);
                };
                return icon;
            }
        }

        private static void AddTooltip(IControl parent, EntityWithIcon entity)
        {
            // The tooltip opens toward the screen centre: with a 1920-wide back buffer, a control
            // at global x 1200 is past 960, so it opens on the left.
            if (parent.GetRectangleGlobal().global.x > Main.graphics.PreferredBackBufferWidth / 2f)
            {
                EntityTooltip.GetAuto(entity).AddToControlLeft(parent);
            }
            else
            {
                EntityTooltip.GetAuto(entity).AddToControlRight(parent);
            }
        }
    }
}
