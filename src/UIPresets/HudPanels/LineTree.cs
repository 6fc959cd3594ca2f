/*
 * Lays out a tree of line segments on a grid and draws each segment as a thin image in a control
 * collection. GetLine grows the tree from a given node by adding right, top or bottom steps, and
 * every vertical step is checked against all other nodes; a clash flips a subtree to the other
 * side of its row. ConstructGraphics shifts the whole tree so no grid coordinate is negative and
 * then builds one image per non-root segment. Unlock, Highlight and HideHighlight restyle a
 * segment and walk up its parents to the root.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;

using System;

namespace Sweet_Transit.UIPresets.HudPanels
{
    public class LineTree
    {
        /// <summary>
        /// Resting, hover and unlocked segment thickness in pixels; Line_distance is the pixel size
        /// of one grid cell.
        /// </summary>
        const int Line_thickness = 2;
        const int Line_thickness_hover = 4;
        const int Line_thickness_unlocked = 6;
        const int Line_distance = 120;

        public LineTree.Line Root { get; private set; }

        public LineTree()
        {
            this.Root = new Line(null, new Point(0, 0));
        }

        /// <summary>
        /// Adds a new end segment below the given node and returns it. It takes the node's first
        /// child, or a new right step if it has none. From that node, a childless node gets a right
        /// step, one child gets top then right, two children get bottom then right. With three or
        /// more it compares the Children[1] and Children[2] branches and follows Children[1] down
        /// the shorter one, or down branch 2 on a tie. The nodes walked by that loop and by
        /// GetHeight must have non-null Children.
        /// </summary>
        public Line GetLine(Line root)
        {
            if (root.Children == null)
                root = root.GetRight();
            else
                root = root.Children[0];

            if (root.Children == null)
                return root.GetRight();
            else if (root.Children.Length == 1)
                return root.GetTop().GetRight();
            else if (root.Children.Length == 2)
                return root.GetBottom().GetRight();

            int h1 = root.Children[1].GetHeight();
            int h2 = root.Children[2].GetHeight();

            if (h1 < h2)
            {
                root = root.Children[1];

                while (root.Children.Length > 1)
                    root = root.Children[1];

                return root.GetTop().GetRight();
            }
            else
            {
                root = root.Children[2];

                while (root.Children.Length > 1)
                    root = root.Children[1];

                return root.GetBottom().GetRight();
            }
        }

        /// <summary>
        /// GetSize starts from (0,0), so the root is always inside the box. Example: min (0,-2) and
        /// max (3,1) give an offset of (0,2) and a size of 4×4 cells, which is 480×480 pixels.
        /// </summary>
        public void ConstructGraphics(ControlCollection collection)
        {
            Vector2 min = Vector2.Zero;
            Vector2 max = Vector2.Zero;
            this.Root.GetSize(ref min, ref max);

            this.Root.Offset((-min).ToPoint());
            collection.Size_local = (max - min + Vector2.One) * Line_distance;
            this.Root.Construct(collection);
        }

        public class Line
        {
            public Line Parent { get; private set; }
            public LineTree.Line[] Children { get; private set; }
            public Image Image { get; private set; }
            public bool Unlocked { get; private set; }
            internal Point Pos { get; private set; }
            /// <summary>
            /// Pixel centre of the grid cell; Pos (1,0) maps to (180,60).
            /// </summary>
            public Vector2 Position => new Vector2((this.Pos.X + 0.5f) * Line_distance, (this.Pos.Y + 0.5f) * Line_distance);
            /// <summary>
            /// Set by Construct so that calling it again adds no second image.
            /// </summary>
            private bool marked;

            /// <summary>
            /// Makes a detached node with no parent link; Collide uses it to splice a node in place
            /// inside its parent's Children array.
            /// </summary>
            private Line(Point pos)
            {
                this.Pos = pos;
            }

            internal Line(Line parent, Point pos)
            {
                this.Parent = parent;
                this.Pos = pos;
                parent?.SetChild(this);
            }

            /// <summary>
            /// The else-if is enough because min stays at or below zero and max at or above zero,
            /// so one value can't pass both bounds.
            /// </summary>
            internal void GetSize(ref Vector2 min, ref Vector2 max)
            {
                if (this.Pos.X < min.X)
                    min.X = this.Pos.X;
                else if (this.Pos.X > max.X)
                    max.X = this.Pos.X;

                if (this.Pos.Y < min.Y)
                    min.Y = this.Pos.Y;
                else if (this.Pos.Y > max.Y)
                    max.Y = this.Pos.Y;

                if (this.Children != null)
                {
                    for (int i = 0; i < this.Children.Length; i++)
                    {
                        this.Children[i].GetSize(ref min, ref max);
                    }
                }
            }

            internal void Offset(Point amount)
            {
                this.Pos += amount;
                if (this.Children != null)
                {
                    for (int i = 0; i < this.Children.Length; i++)
                    {
                        this.Children[i].Offset(amount);
                    }
                }
            }

            /// <summary>
            /// Steps on row 0 skip the collision check; right steps on other rows are checked like
            /// vertical ones.
            /// </summary>
            internal Line GetRight()
            {
                var line = new Line(this, this.Pos + new Point(1, 0));
                return this.Pos.Y == 0 ? line : line.CheckForCollision();
            }

            internal Line GetTop() => new Line(this, this.Pos + new Point(0, -1)).CheckForCollision();

            internal Line GetBottom() => new Line(this, this.Pos + new Point(0, 1)).CheckForCollision();

            internal Line CheckForCollision()
            {
                this.CheckForCollision(this);
                return this;
            }

            /// <summary>
            /// Searches from the root of the whole tree and keeps calling Collide until no other
            /// node shares this node's cell.
            /// </summary>
            private void CheckForCollision(Line line)
            {
                Line root = line;

                while (root.Parent != null)
                    root = root.Parent;

                while (root.CheckIfCollides(line))
                {
                    this.Collide();
                }
            }

            private bool CheckIfCollides(Line line)
            {
                // Reference inequality stops a node from colliding with itself.
                if (line.Pos == this.Pos && this != line)
                    return true;
                if (this.Children != null)
                {
                    for (int i = 0; i < this.Children.Length; i++)
                    {
                        if (this.Children[i].CheckIfCollides(line))
                            return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Climbs first along this node's row, then up its column while the parent is off row
            /// 0, to find the start of the branch to move. If that start is below row 0, a detached
            /// node at the mirrored row (X, -Y) is put in its slot in the parent's Children, and
            /// the branch becomes its only child. Then MoveAway moves the whole branch.
            /// </summary>
            private void Collide()
            {
                Line parent = this;

                while (parent.Parent != null && parent.Parent.Pos.Y == this.Pos.Y)
                    parent = parent.Parent;
                while (parent.Parent != null && parent.Parent.Pos.X == this.Pos.X && parent.Parent.Pos.Y != 0)
                    parent = parent.Parent;

                if (parent.Pos.Y > 0)
                {
                    for (int i = 0; i < parent.Parent.Children.Length; i++)
                    {
                        if (parent.Parent.Children[i] == parent)
                        {
                            Line new_parent = new Line(new Point(parent.Pos.X, -parent.Pos.Y));

                            new_parent.Parent = parent.Parent;

                            parent.Parent.Children[i] = new_parent;

                            parent.Parent = new_parent;
                            new_parent.SetChild(parent);

                            break;
                        }
                    }
                }

                parent.MoveAway();
            }

            /// <summary>
            /// Reflects the subtree across row 0. A negative row maps to its mirror, so -2 becomes
            /// 2. A row at or above zero goes one step further, so 1 becomes -2 and 0 becomes -1.
            /// </summary>
            private void MoveAway()
            {
                if (this.Pos.Y < 0)
                    this.Pos = new Point(this.Pos.X, -this.Pos.Y);
                else
                    this.Pos = new Point(this.Pos.X, -this.Pos.Y - 1);

                if (this.Children != null)
                {
                    for (int i = 0; i < this.Children.Length; i++)
                    {
                        this.Children[i].MoveAway();
                    }
                }
            }

            /// <summary>
            /// Counts nodes along the Children[1] chain until a node has one child; a node with one
            /// child counts 1.
            /// </summary>
            internal int GetHeight()
            {
                Line line = this;
                int height = 1;

                while (line.Children.Length > 1)
                {
                    line = line.Children[1];
                    height += 1;
                }

                return height;
            }

            /// <summary>
            /// Children grows by one with each call, so child order is the order of insertion.
            /// GetLine depends on that order.
            /// </summary>
            internal void SetChild(Line child)
            {
                if (this.Children == null)
                    this.Children = new Line[] { child };
                else
                {
                    var new_array = new Line[this.Children.Length + 1];
                    this.Children.CopyTo(new_array, 0);
                    new_array[this.Children.Length] = child;
                    this.Children = new_array;
                }
            }

            /// <summary>
            /// Unlocking always walks to the root, so an unlocked node already has unlocked
            /// ancestors and the early return is enough. Only non-root nodes get an Image, so Image
            /// being non-null means Parent is non-null. A horizontal segment is thickened in height
            /// and a vertical one in width.
            /// </summary>
            public void Unlock()
            {
                if (this.Unlocked)
                    return;
                this.Unlocked = true;

                if (this.Image != null)
                {
                    this.Image.Color = LabelPresets.Color_gold;
                    if (this.Parent.Pos.Y == this.Pos.Y)
                        this.Image.Size_local = new Vector2(this.Image.Size_local.X, Line_thickness_unlocked);
                    else
                        this.Image.Size_local = new Vector2(Line_thickness_unlocked, this.Image.Size_local.Y);
                }

                this.Parent?.Unlock();

                if (this.Image != null && this.Parent != null && this.Parent.Image != null)
                    this.Image.Parent.MoveAbove(this.Image, this.Parent.Image);
            }

            /// <summary>
            /// Stops at the first unlocked node, so an unlocked path stays gold with its thicker
            /// width.
            /// </summary>
            public void Highlight()
            {
                if (this.Unlocked)
                    return;

                if (this.Image != null)
                {
                    this.Image.Color = LabelPresets.Color_silver;
                    if (this.Parent.Pos.Y == this.Pos.Y)
                        this.Image.Size_local = new Vector2(this.Image.Size_local.X, Line_thickness_hover);
                    else
                        this.Image.Size_local = new Vector2(Line_thickness_hover, this.Image.Size_local.Y);
                }

                this.Parent?.Highlight();

                if (this.Image != null && this.Parent != null && this.Parent.Image != null)
                    this.Image.Parent.MoveAbove(this.Image, this.Parent.Image);
            }

            /// <summary>
            /// Unlike Highlight this does not stop at unlocked nodes. It restores each node up to
            /// the root and reorders each image against its children's images.
            /// </summary>
            public void HideHighlight()
            {
                if (this.Image != null)
                {
                    this.Image.Color = this.Unlocked ? LabelPresets.Color_gold : LabelPresets.Color_dark;
                    int thickness = this.Unlocked ? Line_thickness_unlocked : Line_thickness;

                    if (this.Parent.Pos.Y == this.Pos.Y)
                        this.Image.Size_local = new Vector2(this.Image.Size_local.X, thickness);
                    else
                        this.Image.Size_local = new Vector2(thickness, this.Image.Size_local.Y);
                }

                if (this.Image != null && this.Children != null)
                {
                    for (int i = 0; i < this.Children.Length; i++)
                    {
                        if (this.Children[i].Image != null)
                            this.Image.Parent.MoveAbove(this.Image, this.Children[i].Image);
                    }
                }

                this.Parent?.HideHighlight();
            }

            /// <summary>
            /// Children are built first, in post-order. The root only recurses and gets no image.
            /// </summary>
            internal void Construct(ControlCollection collection)
            {
                if (this.marked)
                    return;
                this.marked = true;

                if (this.Children != null)
                {
                    for (int i = 0; i < this.Children.Length; i++)
                    {
                        this.Children[i].Construct(collection);
                    }
                }

                if (this.Parent == null)
                    return;

                var pos1 = this.Parent.Position;
                var pos2 = this.Position;

                // Vertical segment: the ends are swapped so pos1 is the top one.
                if (pos1.Y != pos2.Y)
                {
                    if (pos1.Y > pos2.Y)
                    {
                        float tmp = pos1.Y;
                        pos1.Y = pos2.Y;
                        pos2.Y = tmp;
                    }

                    // Adding 2 and starting 1 pixel early makes segments overlap at the joints.
                    // Example: parent (0,0) to child (1,0) gives a rect at (59,59) that is 122
                    // wide and 2 high. Horizontal width assumes the child is to the right, since
                    // only right steps are made.
                    float h = (pos2.Y - pos1.Y + 2);
                    this.Image = new Image(new ContentRectangle(pos1.X - 1, pos1.Y - 1, 2, h, 1), GraphicsCollection.Panel_round_small);
                }
                else
                {
                    float w = (pos2.X - pos1.X + 2);
                    this.Image = new Image(new ContentRectangle(pos1.X - 1, pos1.Y - 1, w, 2, 1), GraphicsCollection.Panel_round_small);
                }

                this.Image.snaps_to_pixel = true;
                this.Image.Color = LabelPresets.Color_dark;
                collection.Transfer(this.Image);
            }

            public override string ToString() => this.Pos.ToString();
        }
    }
}
