/*
 * Holds a train's wagon composition as an ordered array of WagonItem values, each a wagon entity
 * with a flip flag and optional passenger-type and cargo locks. A list is built from explicit
 * items, from placed wagon users, or from a save stream. Edits either replace the array or change
 * elements in place. GetData and SetData write and read one layout, with some fields read only for
 * newer save versions.
 */
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
using STMG.Utility;
using STVisual;
using STVisual.Utility;
using Version = STVisual.Utility.Version;

namespace Sweet_Transit.World.TrainData
{
    public struct WagonItem
    {
        public WagonEntity entity;
        public bool flip;
        public byte[] People_lock { get; private set; }
        public GoodsEntity Goods_lock { get; private set; }

        public WagonItem(WagonEntity entity)
        {
            this.entity = entity;
            flip = false;
            People_lock = null;
            Goods_lock = null;
        }
        public WagonItem(WagonEntity entity, bool flip)
        {
            this.entity = entity;
            this.flip = flip;
            People_lock = null;
            Goods_lock = null;
        }

        /// <summary>
        /// Clears the lock for null input, a missing entity or an entity with a single passenger
        /// type. Otherwise it keeps only the ids the entity carries: with types 1 and 3 on the
        /// entity, input {1, 2, 3} gives {1, 3}. An empty result also clears the lock.
        /// </summary>
        public void SetPassengers(byte[] passengers = null)
        {
            if (passengers == null || entity == null || entity.Passengers.Length == 1)
            {
                People_lock = null;
                return;
            }

            GrowArray<byte> _passengers = new GrowArray<byte>(passengers.Length);
            for (int i = 0; i < passengers.Length; i++)
            {
                if (entity.HasPassenger(passengers[i]))
                {
                    _passengers.Add(passengers[i]);
                }
            }

            if (_passengers.Count == 0)
            {
                People_lock = null;
                return;
            }

            // When the grow array is exactly full, its backing array is used as is, avoiding a
            // copy.
            People_lock = _passengers.Count == _passengers.Items.Length ? _passengers.Items : _passengers.ToArray();
        }
        public bool ContainsPassengerLock(byte id)
        {
            if (People_lock == null)
            {
                return false;
            }
            for (int i = 0; i < People_lock.Length; i++)
            {
                if (People_lock[i] == id)
                {
                    return true;
                }
            }
            return false;
        }
        public void SetGoods(GoodsEntity goods)
        {
            Goods_lock = goods;
        }
    }

    public class WagonList
    {
        public string name;
        public WagonItem[] Wagons;

        public int Count => Wagons.Length;
        /// <summary>
        /// WagonItem is a struct, so the indexer returns a copy and methods called on it leave the
        /// list unchanged; the id-based methods below change the stored elements instead.
        /// </summary>
        public WagonItem this[int i] => Wagons[i];

        public WagonList(params WagonItem[] wagons)
        {
            this.name = Main.data.Localization.GetDepotUI("preset_name");
            this.Wagons = wagons;
        }
        public WagonList(WagonUser[] users)
        {
            this.name = Main.data.Localization.GetDepotUI("preset_name");
            Wagons = new WagonItem[users.Length];
            for (int i = 0; i < Wagons.Length; i++)
            {
                Wagons[i] = new WagonItem(users[i].entity, users[i].inverted);
                Wagons[i].SetPassengers(users[i].GetPeopleLock());
                Wagons[i].SetGoods(users[i].GetCargoLock());
            }
        }
        public WagonList(SavingHeader header, ReadingStream stream)
        {
            SetData(header, stream);
        }

        public WagonList Copy()
        {
            // Each struct is copied, but entities and People_lock arrays are shared with the
            // original, and the copy gets the default preset name rather than this list's name.
            WagonItem[] list = new WagonItem[Wagons.Length];
            Wagons.CopyTo(list, 0);
            return new WagonList(list);
        }

        public void Flip(int id)
        {
            Wagons[id].flip = !Wagons[id].flip;
        }

        public void SetPassengers(int id, byte[] passengers = null)
        {
            Wagons[id].SetPassengers(passengers);
        }

        public void SetGoods(int id, GoodsEntity goods = null)
        {
            Wagons[id].SetGoods(goods);
        }

        /// <summary>
        /// An id of -1 appends. Otherwise the item is inserted at id and later wagons shift: [A, B,
        /// C] with Add(X, 1) gives [A, X, B, C].
        /// </summary>
        public void Add(WagonItem item, int id = -1)
        {
            if (id == -1)
            {
                id = Wagons.Length;
            }

            WagonItem[] wagons = new WagonItem[Wagons.Length + 1];
            for (int i = 0, y = 0; i < wagons.Length; i++)
            {
                if (i != id)
                {
                    wagons[i] = Wagons[y++];
                }
            }
            wagons[id] = item;
            Wagons = wagons;
        }
        public void Remove(int id)
        {
            // A list of one or fewer wagons becomes empty whatever id is given.
            if (Wagons.Length <= 1)
            {
                Wagons = new WagonItem[0];
                return;
            }

            WagonItem[] wagons = new WagonItem[Wagons.Length - 1];
            for (int i = 0, y = 0; i < Wagons.Length; i++)
            {
                if (i != id)
                {
                    wagons[y++] = Wagons[i];
                }
            }
            Wagons = wagons;
        }
        public void Swap(int a, int b)
        {
            WagonItem item = Wagons[a];
            Wagons[a] = Wagons[b];
            Wagons[b] = item;
        }

        public float GetLength()
        {
            // Every entity must be non-null here; Valid checks this.
            float l = 0;
            for (int i = 0; i < Wagons.Length; i++)
            {
                l += Wagons[i].entity.Length;
            }
            return l;
        }

        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += Wagons.Length;
            for (int i = 0; i < Wagons.Length; i++)
            {
                stream += header.AddEntity(Wagons[i].entity);
                stream += Wagons[i].flip;
                stream += Wagons[i].People_lock != null;
                if (Wagons[i].People_lock != null)
                {
                    stream += Wagons[i].People_lock.Length;
                    for (int x = 0; x < Wagons[i].People_lock.Length; x++)
                    {
                        // Passenger locks are stored as people entities looked up by type id, and
                        // SetData turns them back into Type_id values.
                        stream += header.AddEntity(Main.data.People[Wagons[i].People_lock[x]]);
                    }
                }
                stream += header.AddEntity(Wagons[i].Goods_lock);
            }
            stream += name;
        }

        public void SetData(SavingHeader header, ReadingStream stream)
        {
            Wagons = new WagonItem[stream];
            for (int i = 0; i < Wagons.Length; i++)
            {
                // The second stream read is the flip flag, taken as a bool.
                Wagons[i] = new WagonItem(header.GetEntity<WagonEntity>(stream), stream);
                if (header.version >= new Version(0, 1, 44))
                {
                    if (stream)
                    {
                        // The loop reads as many entries as the backing array made from the
                        // written count. Unresolved people are skipped, and the lock is left unset
                        // when none resolve.
                        GrowArray<byte> _passengers = new GrowArray<byte>(stream);
                        for (int x = 0; x < _passengers.Items.Length; x++)
                        {
                            PeopleEntity _people = header.GetEntity<PeopleEntity>(stream);
                            if (_people != null)
                            {
                                _passengers.Add(_people.Type_id);
                            }
                        }
                        if (_passengers.Count == _passengers.Items.Length)
                        {
                            Wagons[i].SetPassengers(_passengers.Items);
                        }
                        else if (_passengers.Count > 0)
                        {
                            Wagons[i].SetPassengers(_passengers.ToArray());
                        }
                    }
                    // Only saves newer than this version carry a goods lock entry, so older saves
                    // load without one.
                    if (header.version > new Version(0, 2, 1))
                    {
                        Wagons[i].SetGoods(header.GetEntity<GoodsEntity>(stream));
                    }
                }
            }
            if (header.version > new Version(0, 1, 71))
            {
                // Older saves have no stored name and fall back to the default preset name.
                name = stream;
            }
            else
            {
                name = Main.data.Localization.GetDepotUI("preset_name");
            }
        }

        public bool Valid()
        {
            for (int i = 0; i < Wagons.Length; i++)
            {
                // A null entity marks the list invalid, for example a wagon entity that did not
                // resolve on load.
                if (Wagons[i].entity == null)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
