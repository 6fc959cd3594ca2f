namespace STMG.Drawing
{
	/// <summary>
	/// One quad: four corners (left/right, top/bottom), its texture, the value it is sorted by
	/// and a byte the game keeps with it (its draw flag).
	/// </summary>
	public class DrawSpriteSettings<T1, T2> where T1 : struct where T2 : DrawTexture
	{
		public T1 vert_lt;
		public T1 vert_rt;
		public T1 vert_lb;
		public T1 vert_rb;
		public T2 texture;
		public float sort_position;
		public byte buffer;

		internal void CopyFrom(DrawSpriteSettings<T1, T2> other)
		{
			vert_lt = other.vert_lt;
			vert_rt = other.vert_rt;
			vert_lb = other.vert_lb;
			vert_rb = other.vert_rb;
			texture = other.texture;
			sort_position = other.sort_position;
			buffer = other.buffer;
		}
	}
}
