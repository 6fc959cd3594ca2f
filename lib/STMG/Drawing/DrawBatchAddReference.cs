namespace STMG.Drawing
{
	/// <summary>
	/// Hands batches from the thread that fills a layer to the thread that draws them. The lock
	/// count tells whether the filling is done (Loaded); Get takes the batches handed over so far.
	/// </summary>
	public class DrawBatchAddReference
	{
		private int locks;
		private readonly Queue<DrawBatch> ready = new Queue<DrawBatch>();

		public bool Loaded => Volatile.Read(ref locks) <= 0;

		public bool Available
		{
			get { lock (ready) return ready.Count > 0; }
		}

		// Loaded is read first: once it is true every batch has been handed over.
		public bool Finished => Loaded && !Available;

		public DrawBatch Get()
		{
			lock (ready) return ready.Dequeue();
		}

		public void IncrementLock(int amount)
		{
			Interlocked.Add(ref locks, amount);
		}

		public void Clear()
		{
			lock (ready) ready.Clear();
			Volatile.Write(ref locks, 0);
		}

		internal void Add(DrawBatch batch)
		{
			lock (ready) ready.Enqueue(batch);
		}
	}
}
