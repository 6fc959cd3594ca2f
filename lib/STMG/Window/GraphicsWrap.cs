using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Reflection;

namespace STMG.Utility {
	// Texture work asked for by worker threads. OpenGL only runs on the thread that owns the
	// device, so off that thread each call is queued and waits until the main thread runs it in
	// Flush (which the game calls every frame and while it waits for its workers).
	public static class GraphicsWrap {
		static readonly Queue<Action> queue = new Queue<Action>();
		static int main_thread = -1;
		// MonoGame (DesktopGL) itself hands graphics calls made off the main thread to that thread
		// and runs them between frames (internal Threading.Run); a main thread waiting on its
		// workers runs them here instead, or the two would wait on each other.
		static readonly Action run_monogame_queue = (Action)typeof(Game).Assembly.GetType("Microsoft.Xna.Framework.Threading")
			?.GetMethod("Run", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, Type.EmptyTypes)
			?.CreateDelegate(typeof(Action));

		// The calling thread owns the graphics device.
		internal static void SetMainThread() {
			main_thread = Environment.CurrentManagedThreadId;
		}

		static bool OnMainThread {
			get { return main_thread == -1 || Environment.CurrentManagedThreadId == main_thread; }
		}

		// Runs the action on the main thread (at once when called there) and waits for it.
		public static void Run(Action action) {
			if(OnMainThread) {
				action();
				return;
			}
			Exception error = null;
			using ManualResetEventSlim done = new ManualResetEventSlim(false);
			lock(queue) {
				queue.Enqueue(() => {
					try {
						action();
					} catch(Exception e) {
						error = e;
					} finally {
						done.Set();
					}
				});
			}
			done.Wait();
			if(error != null) throw new InvalidOperationException("Graphics call failed on the main thread.", error);
		}

		public static Texture2D Get(GraphicsDevice device, int width, int height, SurfaceFormat format) {
			Texture2D texture = null;
			Run(() => texture = new Texture2D(device, width, height, false, format));
			return texture;
		}

		public static void SetData(Texture2D texture, Color[] data) {
			Run(() => texture.SetData(data));
		}

		public static void SetData<T>(Texture2D texture, Rectangle rectangle, T[] data, int start, int count) where T : struct {
			Run(() => texture.SetData(0, rectangle, data, start, count));
		}

		// Nothing waits on a disposal, so off the main thread it is only queued.
		public static void Dispose(Texture texture) {
			if(texture == null) return;
			if(OnMainThread) {
				texture.Dispose();
				return;
			}
			lock(queue) queue.Enqueue(texture.Dispose);
		}

		// Runs queued calls on the main thread for up to max_ms milliseconds, but at least
		// min_calls of them when there are that many. Off the main thread (a worker waiting on
		// others) nothing can run, so it returns.
		public static void Flush(int max_ms, int min_calls = 1) {
			if(!OnMainThread) return;
			if(main_thread != -1) run_monogame_queue?.Invoke();
			long start = Environment.TickCount64;
			int done = 0;
			while(true) {
				Action action;
				lock(queue) {
					if(queue.Count == 0) return;
					action = queue.Dequeue();
				}
				action();
				done++;
				if(done >= min_calls && Environment.TickCount64 - start >= max_ms) return;
			}
		}
	}
}
