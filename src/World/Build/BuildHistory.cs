/*
 * Keeps undo and redo history in a growable array. last points at the newest applied entry, and
 * later slots are redo candidates. Entries sharing an ID form one step that is undone or redone
 * together. Undo and Redo first total the cost of the whole group and refuse it with an error
 * sound and vibration if the cost is invalid. They charge the cost unless the entry is an upgrade,
 * wait for train validation, and then apply each entry, flushing remove tasks after each one.
 */
using System;
using Sweet_Transit.UIPresets.BuildMode;

namespace Sweet_Transit.World.Build
{
	class BuildHistory
	{
		private BuildHistoryItem[] items;
		private int last;

		private int History => GameData.Defaults.build_history;
		public int Next_ID => last + 1;

		public BuildHistory ()
		{
			items = new BuildHistoryItem[History];
			last = -1;
		}

		public void Record (BuildData data, int id = -1)
		{
			// Without an explicit id, the entry starts a new group: with last at 4, it gets ID 5.
			// Invalid entries are dropped.
			BuildHistoryItem item = new BuildHistoryItem (data, id < 0 ? Next_ID : id);

			if (!item.Valid ())
				return;

			// Slots beyond the new entry are not cleared. NextIsInvalid rejects them later by
			// their older time.
			last = GetNext ();
			items[last] = item;
		}
		public void SeparateRemoveItems (Type type)
		{
			if (last >= 0 && items[last] != null)
				RecordAfter (items[last].SeparateRemoveItems (type));
		}
		public void SeparateRemoveItemsByUser (Type type)
		{
			if (last >= 0 && items[last] != null)
				RecordAfter (items[last].SeparateRemoveItemsByUser (type));
		}
		public void RecordAfter (BuildData data)
		{
			// Needs an existing last entry, whose ID the new entry joins.
			RecordAfter (new BuildHistoryItem (data, items[last].ID));
		}
		private void RecordAfter (BuildHistoryItem item)		// Demolition cannot be validated in advance - record afterwards
		{
			if (!item.Valid ())
				return;

			// If the last entry is valid, the two are swapped. Example: build A sits at slot 2,
			// and demolition D arrives. D goes to slot 2, A moves to slot 3 with its time reset,
			// and last becomes 3, so one undo reverts A first and then D.
			BuildHistoryItem oldie = items[last];

			if (!oldie.Valid ())
			{
				item.SetTime (oldie);
				items[last] = item;
				return;
			}

			oldie.ResetTime ();
			items[last] = item;		// Switcheroo - keep redo history but record
			last = GetNext ();
			items[last] = oldie;
		}
		private bool CanUndo () => last >= 0 && items[last] != null;
		public void Undo ()
		{
			if (!CanUndo ())
			{
				GameData.Defaults.sound_error.PlayUI ();
				InputManager.VibrateInvalid ();
				return;
			}

			BuildCost cost = new BuildCost ();
			int id = items[last].ID;

			// Walks backward through the group to total its undo cost before anything changes.
			for (int i = last; i >= 0 && id == items[i].ID; i--)
				items[i].GetUndoCost (cost);

			cost.Update ();

			if (!cost.Valid)
			{
				GameData.Defaults.sound_error.PlayUI ();
				InputManager.VibrateInvalid ();
				return;
			}

			if (!items[last].IsUpgrade ())
				cost.ApplyCost ();

			items[last].PlaySound (true);

			// Flushes one worker task at a time until train validation has finished, then
			// validates once more before the world changes.
			while (Main.World.Validating_trains)
				Threading.ThreadWorker.Tasks.Flush (1);

			Main.World.ValidateTrains ();

			while (last >= 0 && id == items[last].ID)
			{
				items[last--].Undo ();
				Main.World.remove_tasks.Flush (true);
			}

			BuildListUI.UpdateCount ();
		}

		public void Redo ()
		{
			int next = GetNext ();

			if (NextIsInvalid (next))
			{
				GameData.Defaults.sound_error.PlayUI ();
				InputManager.VibrateInvalid ();
				return;
			}

			BuildCost cost = new BuildCost ();
			int id = items[next].ID;

			// Totals costs forward until the array ends, a slot is empty or stale, or the ID
			// changes.
			for (int i = next; i < items.Length && !NextIsInvalid (i) && id == items[i].ID; i++)
				items[i].GetRedoCost (cost);

			cost.Update ();

			if (!cost.Valid)
			{
				GameData.Defaults.sound_error.PlayUI ();
				InputManager.VibrateInvalid ();
				return;
			}

			if (!items[next].IsUpgrade ())
				cost.ApplyCost ();

			items[next].PlaySound (false);

			while (Main.World.Validating_trains)
				Threading.ThreadWorker.Tasks.Flush (1);

			Main.World.ValidateTrains ();

			while (!NextIsInvalid (next) && id == items[next].ID)
			{
				last = next;
				items[last].Redo ();
				next = GetNext ();
				Main.World.remove_tasks.Flush (true);
			}

			BuildListUI.UpdateCount ();
		}
		/// <summary>
		/// A slot cannot be redone if it is empty or older than the slot before it, which marks it
		/// as left over from a history that was overwritten.
		/// </summary>
		private bool NextIsInvalid (int next) => items[next] == null || (next - 1 >= 0 && items[next - 1] != null && items[next - 1].Time > items[next].Time);

		private int GetNext ()
		{
			int next = last + 1;

			// A full array doubles, for example from 50 to 100 slots. last itself is not moved
			// here.
			if (next >= items.Length)
			{
				BuildHistoryItem[] buffer = new BuildHistoryItem[items.Length * 2];

				items.CopyTo (buffer, 0);

				items = buffer;
			}

			return next;
		}
		public void Clear ()
		{
			for (int i = 0; i < items.Length; i++)
				items[i] = null;

			last = -1;
		}
	}
}
