using Microsoft.Xna.Framework;
using STVisual.Utility;

namespace STMG.UI.Control
{
    /// <summary>
    /// Columns and rows, each Absolute (a size in the grid's units) or Relative (a weight: the relative
    /// ones share what the absolute ones leave, in proportion; where there are none, the absolute
    /// ones left at size 0 share it evenly). A child fills its cell, or its span of
    /// cells, and aligns in it by its own rectangle.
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

            float[] xs = Positions(columns, area.x, area.width, z);
            float[] ys = Positions(rows, area.y, area.height, z);
            for (int i = 0; i < children.Count; i++)
            {
                IControl child = children[i];
                cells.TryGetValue(child, out Cell cell);
                int c0 = Math.Clamp(cell.column, 0, columns.Length), c1 = Math.Clamp(cell.column + Math.Max(cell.columns, 1), 0, columns.Length);
                int r0 = Math.Clamp(cell.row, 0, rows.Length), r1 = Math.Clamp(cell.row + Math.Max(cell.rows, 1), 0, rows.Length);
                child.Arrange(new ContentSize(xs[c0], ys[r0], xs[c1] - xs[c0], ys[r1] - ys[r0], z));
            }
        }

        // Edges of the parts along one axis: start, then the end of each part.
        static float[] Positions(Part[] parts, float start, float length, float zoom)
        {
            float absolute = 0, weights = 0;
            foreach (Part p in parts)
            {
                if (p.type == SizeType.Absolute) absolute += p.value * zoom;
                else weights += Math.Max(p.value, 0);
            }
            float free = Math.Max(0, length - absolute);
            // With no relative part on the axis, the absolute parts left without a size (0) share
            // what is free, so a grid of such parts (ContainFixed, Fixed) still fills its area.
            int unsized = 0;
            if (weights <= 0)
                foreach (Part p in parts) if (p.type == SizeType.Absolute && p.value == 0) unsized++;
            var edges = new float[parts.Length + 1];
            edges[0] = start;
            for (int i = 0; i < parts.Length; i++)
            {
                Part p = parts[i];
                float size = p.type == SizeType.Absolute ? (unsized > 0 && p.value == 0 ? free / unsized : p.value * zoom) : weights > 0 ? free * Math.Max(p.value, 0) / weights : 0;
                edges[i + 1] = edges[i] + size;
            }
            return edges;
        }
    }
}
