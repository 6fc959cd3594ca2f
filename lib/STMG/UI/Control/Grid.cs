using Microsoft.Xna.Framework;
using STVisual.Utility;

namespace STMG.UI.Control
{
    /// <summary>
    /// Columns and rows, each Absolute (a size in the grid's units), Content (as big as the largest child
    /// placed in it alone; empty, 0; on an axis with no relative part they share what is left) or Relative
    /// (a weight: the relative ones share what the others leave, in proportion). A child fills its cell,
    /// or its span of cells, and aligns in it by its own rectangle. A grid given no size on an axis it does
    /// not stretch on takes the size of its parts there, each relative part at least as big as its content
    /// (once placed, and not in a Grid or Stack: their cell or slot sizes it).
    /// </summary>
    public class Grid : ControlCollection
    {
        struct Part
        {
            public SizeType type;
            public float value;
        }

        struct Cell
        {
            public int column, row, columns, rows;
        }

        Part[] columns, rows;
        readonly Dictionary<IControl, Cell> cells = new Dictionary<IControl, Cell>();
        public FloatSpace Padding_local { get; set; }

        public Grid(ContentRectangle rectangle, int columns, int rows = 1, SizeType type = SizeType.Relative) : base(rectangle)
        {
            this.columns = NewParts(columns, type);
            this.rows = NewParts(rows, type);
        }

        static Part[] NewParts(int count, SizeType type)
        {
            var parts = new Part[Math.Max(count, 0)];
            for (int i = 0; i < parts.Length; i++) parts[i] = new Part { type = type, value = type == SizeType.Absolute ? 0 : 1 };
            return parts;
        }

        public int Columns_count => columns.Length;
        public int Rows_count => rows.Length;
        public int Items_count => Count;

        public void SetColumn(int index, SizeType type, float value = 1) => columns[index] = new Part { type = type, value = value };
        public void SetRow(int index, SizeType type, float value = 1) => rows[index] = new Part { type = type, value = value };

        public void SetColumn(SizeType type, float value = 1)
        {
            for (int i = 0; i < columns.Length; i++) SetColumn(i, type, value);
        }

        public void SetRow(SizeType type, float value = 1)
        {
            for (int i = 0; i < rows.Length; i++) SetRow(i, type, value);
        }

        public void TrySetColumn(int index, SizeType type, float value)
        {
            if (index >= 0 && index < columns.Length) SetColumn(index, type, value);
        }

        public void TrySetRow(int index, SizeType type, float value)
        {
            if (index >= 0 && index < rows.Length) SetRow(index, type, value);
        }

        public float GetColumnWeight(int index) => columns[index].value;
        public float GetRowWeight(int index) => rows[index].value;

        /// <summary>
        /// Sets the local size to the sum of the absolute columns and rows (an axis with none keeps its
        /// size).
        /// </summary>
        public void CalculateSizeFromParts()
        {
            float width = AbsoluteSum(columns), height = AbsoluteSum(rows);
            FloatSpace p = Padding();
            Vector2 size = Size_local;
            Size_local = new Vector2(width > 0 ? width + p.left + p.right : size.X, height > 0 ? height + p.top + p.bottom : size.Y);
        }

        static float AbsoluteSum(Part[] parts)
        {
            float sum = 0;
            foreach (Part p in parts) if (p.type == SizeType.Absolute) sum += p.value;
            return sum;
        }

        FloatSpace Padding() => (object)Padding_local == null ? new FloatSpace(0) : Padding_local;

        // In a container, the size the grid took from its parts on each axis; it follows them while no
        // other size is set. In a collection an axis left at 0 fills instead (IControl.Arrange).
        float fit_width, fit_height;

        protected override bool Measures_content => true;

        protected override void Measure()
        {
            if (Parent == null || Parent is ControlCollection) return;
            FloatSpace p = Padding();
            float z = has_area ? (Absolute_zoom ? Zoom_local : last_area.zoom * Zoom_local) : 0;
            if (rectangle.local.width == fit_width && horizontal_alignment != HorizontalAlignment.Stretch)
                rectangle.local.width = fit_width = FitLength(columns, ContentSizes(columns, true, z > 0 ? last_area.width / z : float.MaxValue)) + p.left + p.right;
            if (rectangle.local.height == fit_height && vertical_alignment != VerticalAlignment.Stretch)
                rectangle.local.height = fit_height = FitLength(rows, ContentSizes(rows, false, z > 0 ? last_area.height / z : float.MaxValue)) + p.top + p.bottom;
        }

        // The size of the largest child placed in each part alone (grid units). Its margins count only
        // where they fit in the room the grid has (room): a centring margin like FloatSpace(1000) does
        // not size the part, so the depot strip's state label column is as wide as its text.
        float[] ContentSizes(Part[] parts, bool x, float room)
        {
            var sizes = new float[parts.Length];
            foreach (IControl child in children)
            {
                cells.TryGetValue(child, out Cell cell);
                int index = x ? cell.column : cell.row;
                if ((x ? cell.columns : cell.rows) > 1 || index < 0 || index >= parts.Length) continue;
                Vector2 size = child.Size_local * child.Zoom_local, total = child.Size_local_total * child.Zoom_local;
                sizes[index] = Math.Max(sizes[index], x ? (total.X <= room ? total.X : size.X) : (total.Y <= room ? total.Y : size.Y));
            }
            return sizes;
        }

        // The length that gives every part its size, and each relative part at least its content.
        static float FitLength(Part[] parts, float[] content)
        {
            float length = 0, weights = 0, unit = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                Part p = parts[i];
                if (p.type == SizeType.Absolute) length += p.value;
                else if (p.type == SizeType.Content) length += content[i];
                else if (p.value > 0)
                {
                    weights += p.value;
                    unit = Math.Max(unit, content[i] / p.value);
                }
            }
            return length + weights * unit;
        }

        public override void Transfer(IControl control) => Transfer(control, 0, 0, 1, 1);
        public void Transfer(IControl control, int column) => Transfer(control, column, 0, 1, 1);
        public void Transfer(IControl control, int column, int row) => Transfer(control, column, row, 1, 1);
        public void Transfer(IControl control, int column, int row, int columns) => Transfer(control, column, row, columns, 1);

        public void Transfer(IControl control, int column, int row, int columns, int rows)
        {
            if (control == null) return;
            base.Transfer(control);
            cells[control] = new Cell { column = column, row = row, columns = Math.Max(columns, 1), rows = Math.Max(rows, 1) };
        }

        protected internal override void RemoveChild(IControl child)
        {
            cells.Remove(child);
            base.RemoveChild(child);
        }

        protected override void ArrangeChildren()
        {
            ContentSize area = rectangle.global;
            float z = area.zoom;
            FloatSpace p = Padding();
            area.x += p.left * z;
            area.y += p.top * z;
            area.width = Math.Max(0, area.width - (p.left + p.right) * z);
            area.height = Math.Max(0, area.height - (p.top + p.bottom) * z);

            float[] xs = Positions(columns, ContentSizes(columns, true, z > 0 ? area.width / z : 0), area.x, area.width, z);
            float[] ys = Positions(rows, ContentSizes(rows, false, z > 0 ? area.height / z : 0), area.y, area.height, z);
            for (int i = 0; i < children.Count; i++)
            {
                IControl child = children[i];
                cells.TryGetValue(child, out Cell cell);
                int c0 = Math.Clamp(cell.column, 0, columns.Length), c1 = Math.Clamp(cell.column + Math.Max(cell.columns, 1), 0, columns.Length);
                int r0 = Math.Clamp(cell.row, 0, rows.Length), r1 = Math.Clamp(cell.row + Math.Max(cell.rows, 1), 0, rows.Length);
                child.Arrange(new ContentSize(xs[c0], ys[r0], xs[c1] - xs[c0], ys[r1] - ys[r0], z));
            }
        }

        // Edges of the parts along one axis: start, then the end of each part. With no relative part on
        // the axis, the content parts share what is left in equal shares (a tooltip's stats grid, one
        // content column in a stretched grid, spans the panel).
        static float[] Positions(Part[] parts, float[] content, float start, float length, float zoom)
        {
            float fixed_size = 0, weights = 0, contents = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                Part p = parts[i];
                if (p.type == SizeType.Absolute) fixed_size += p.value * zoom;
                else if (p.type == SizeType.Content) { fixed_size += content[i] * zoom; contents++; }
                else weights += Math.Max(p.value, 0);
            }
            float free = Math.Max(0, length - fixed_size), share = weights == 0 && contents > 0 ? free / contents : 0;
            var edges = new float[parts.Length + 1];
            edges[0] = start;
            for (int i = 0; i < parts.Length; i++)
            {
                Part p = parts[i];
                float size = p.type == SizeType.Absolute ? p.value * zoom : p.type == SizeType.Content ? content[i] * zoom + share : weights > 0 ? free * Math.Max(p.value, 0) / weights : 0;
                edges[i + 1] = edges[i] + size;
            }
            return edges;
        }
    }
}
