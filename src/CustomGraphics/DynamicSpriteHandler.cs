/*
 * Drives resolution streaming for one sprite layer. Sprites register once. Each Update tick lets
 * every sprite queue loads through RegisterRequest and drops requests whose link priority has
 * decayed to 0. It then sorts the rest, inserts them into the DynamicAtlas and decays priorities.
 * The locked flag keeps Update single-entry and lets ClearData wait for a running pass.
 */
using System;
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.Threading;

namespace Sweet_Transit.CustomGraphics
{
	public class DynamicSpriteHandler
	{
		public static bool Active = true;

		public DynamicAtlas Atlas { get; private set; }
		public bool Locked => locked;
		public bool Empty => sprites.Count == 0;
		/// <summary>
		/// Cap on atlas insertions per pass; power saving mode stops at a fortieth of it.
		/// </summary>
		public int Max_completed = 2000;

		private GrowArray<DynamicSprite> sprites;
		private GrowArray<LoadRequest> load_requests;
		private bool locked;

		public struct LoadRequest
		{ 
			public StsiLink stsi;
			public int resolution;
			public int frame;
			public int failed;

			public LoadRequest(StsiLink stsi, int resolution, int frame)
			{
				this.stsi = stsi;
				this.resolution = resolution;
				this.frame = frame;
				failed = 0;
			}

			public static bool Smaller(LoadRequest a, LoadRequest b)
			{
				// Orders by the link's current request count minus its failure penalty.
				return (a.stsi.load_requests - a.failed) < (b.stsi.load_requests - b.failed);
			}
		}

		public DynamicSpriteHandler()
		{
			sprites = new GrowArray<DynamicSprite>(64);
			load_requests = new GrowArray<LoadRequest>(64);
		}

		public void Update()
		{
			if (!Active || Main.World == null || !Main.World.loaded || World.WorldMaker.Saving == World.WorldMaker.State.Saving)
				return;

			// Check and set happen under the lock, so a second caller returns at once; finally
			// clears the flag even if a pass throws.
			lock (this)
			{
				if (locked)
					return;
				locked = true;
			}

			try
			{
				for (int i = 0; i < sprites.Count; i++)
					sprites[i].Update(GetWantedZoom(), this);

				// Walks backwards so RemoveAt does not shift entries not yet visited.
				for (int i = load_requests.Count - 1; i >= 0 ; i--)
				{
					if (load_requests[i].stsi.priority == 0)
						RemoveLoadRequest(i);
				}

				if (load_requests.Count > 0)
				{
					load_requests.Sort(LoadRequest.Smaller);
					HandleRequest();
				}

				for (int i = 0; i < sprites.Count; i++)
					sprites[i].RefrestPriority();
			}
			finally
			{
				locked = false;
			}
		}

		public void Register(DynamicSprite sprite)
		{
			lock (sprites)
				sprites.Add(sprite);
		}

		public void RegisterRequest(StsiLink stsi, int resolution, int frame)
		{
			load_requests.Add(new LoadRequest(stsi, resolution, frame));
		}

		public void ClearRequests()
		{
			for (int i = load_requests.Count - 1; i >= 0; i--)
				RemoveLoadRequest(i);
		}

		public void AssignAtlas(DynamicAtlas atlas)
		{
			this.Atlas = atlas;
		}

		public void ClearData()
		{
			lock (this)
			{
				// Waits for a running Update to finish, calling GraphicsWrap.Flush and sleeping 1
				// ms on each loop.
				while (locked)
				{
					STMG.Utility.GraphicsWrap.Flush(2, 2);
					System.Threading.Thread.Sleep(1);
				}

				ClearRequests();
				Atlas?.Clear();
			}
		}

		public void ReloadStsi()
		{
			for (int i = 0; i < sprites.Count; i++)
				sprites[i].ReloadStsi(this);
		}

		public void Unload(StsiLink stsi)
		{
			Atlas.Unload(stsi);
		}

		private byte GetWantedZoom()
		{
			if (Main.World == null || !Main.World.loaded)
				return 4;
			// Camera zoom to downscale: 0.3 or less gives 4, 0.4 gives 2, above 0.5 gives 1.
			if (Main.World.camera.Zoom <= 0.3f)
				return 4;
			else if (Main.World.camera.Zoom <= 0.5f)
				return 2;
			return 1;
		}

		private void HandleRequest()
		{
			int failed = 0;
			int completed = 0;
			// Walks from the end of the sorted list and stops as soon as a save starts.
			for (int i = load_requests.Count - 1; i >= 0; i--)
			{
				if (World.WorldMaker.Saving == World.WorldMaker.State.Saving)
					return;

				LoadRequest request = load_requests[i];
				AtlasRectangle? atlas_rect = Atlas.Insert(request.stsi, request.resolution, request.frame);
				if (atlas_rect == null)
				{
					request.failed += 100;
					// A high request that finds no room queues the medium cell instead.
					if (request.resolution == 1)
						request.stsi.LoadMedium(request.frame, this);
					failed++;
				}
				else
				{
					if (request.resolution == 1)
					{
						request.stsi.AssignHigh(request.frame, atlas_rect.Value);
						request.stsi.UpdateUsers(1, this);
					}
					else
					{
						request.stsi.AssignMedium(request.frame, atlas_rect.Value);
						request.stsi.UpdateUsers(2, this);
					}
						
					
					if (load_requests.Count > 0)
						load_requests.RemoveAt(i);
					// && binds tighter than ||, so in power saving mode the pass ends after 2000 /
					// 40 = 50 completed loads.
					if (++completed >= Max_completed || Main.settings.power_saving && completed >= Max_completed / 40)
						return;
				}
			}
			// ClearBadChunk is reached only when every remaining request failed this pass.
			if (failed < load_requests.Count || load_requests.Count == 0)
				return;
			Atlas.ClearBadChunk();
			return;
		}

		private void RemoveLoadRequest(int i)
		{
			if (load_requests.Count == 0)
				return;
			// The link is told its pending load is cancelled before the entry is dropped.
			if (load_requests[i].resolution == 1)
				load_requests[i].stsi.CancelHighLoad(load_requests[i].frame);
			else
				load_requests[i].stsi.CancelMediumLoad(load_requests[i].frame);
			load_requests.RemoveAt(i);
		}
	}
}
