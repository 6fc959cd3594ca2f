using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
using STVisual.DefReader;
using STMG.Utility;

namespace Sweet_Transit.World.Goods {

    /// <summary>
    /// A definition of what goods are transferable by a goods transfer point.
    /// </summary>
    public class TransferSettings {
        
        /// <summary>
        /// null means no goods filter: every goods is accepted. An empty array never remains, as
        /// removing the last entry resets to null.
        /// </summary>
        public GoodsEntity[] Goods { get; private set; }
        /// <summary>
        /// Type ids of accepted people; null likewise accepts all types.
        /// </summary>
        public byte[] People { get; private set; }

        /// <summary>
        /// Counts filter entries only; 0 means nothing is filtered, so everything passes.
        /// </summary>
        public int Filter_count => (Goods == null ? 0 : Goods.Length) + (People == null ? 0 : People.Length);

        public TransferSettings() { }
        public TransferSettings(params GoodsEntity[] goods) {
            Goods = goods;
        }
        /// <summary>
        /// A missing or empty child leaves the filter null; names must exist in the loaded data or
        /// the lookup fails.
        /// </summary>
        public TransferSettings(DefValueArray definition) {
            DefValueArray goods = definition.GetChild("Goods");
            if(goods != null && goods.Children.Count > 0) {
                Goods = new GoodsEntity[goods.Children.Count];
                for(int i = 0; i < goods.Children.Count; i++)
                    Goods[i] = Main.data.Goods[goods.Children[i].Name];
            }
            goods = definition.GetChild("People");
            if(goods != null && goods.Children.Count > 0) {
                People = new byte[goods.Children.Count];
                for(int i = 0; i < goods.Children.Count; i++)
                    People[i] = Main.data.People[goods.Children[i].Name].Type_id;
            }
        }
        /// <summary>
        /// Only non-null filters are written, so reading it back via the definition constructor
        /// gives the same null state.
        /// </summary>
        public DefValueArray Record() {
            DefValueArray definition = new DefValueArray(null, 0, "Settings");
            if(Goods != null) {
                DefValueArray goods = new DefValueArray(null, 0, "Goods");
                for(int i = 0; i < Goods.Length; i++)
                    goods.Children.Add(new DefValueArray(null, 0, Goods[i].name));
                definition.Children.Add(goods);
            }
            if(People != null) {
                DefValueArray people = new DefValueArray(null, 0, "People");
                for(int i = 0; i < People.Length; i++)
                    people.Children.Add(new DefValueArray(null, 0, Main.data.People[People[i]].name));
                definition.Children.Add(people);
            }
            return definition;
        }
        /// <summary>
        /// Checks if any goods can be accepted, for example multiple goods may be accepted if using a split transfer.
        /// </summary>
        /// <param name="user">The waggon to evaluate.</param>
        /// <returns>True if any goods can be accepted, otherwise false.</returns>
        public bool ContainsGoods(WagonUser user) {
            // No filter means any wagon qualifies, even one with no matching goods.
            if(Goods == null)
                return true;
            for(int i = 0; i < Goods.Length; i++)
                if(user.Goods.GetId(Goods[i]) >= 0)
                    return true;
            return false;
        }
        /// <summary>
        /// Checks if any goods can be accepted where there is an amount available.
        /// </summary>
        /// <param name="user">The waggon to evaluate.</param>
        /// <returns>True if any goods can be accepted and has any, otherwise false.</returns>
        public bool ContainsGoodsWithAmount(WagonUser user) {
            if(Goods == null)
                return true;
            for(int i = 0; i < Goods.Length; i++) {
                int id = user.Goods.GetId(Goods[i]);
                if(id >= 0 && user.Goods.GetAmount(id) > 0)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Checks if a goods can be accepted.
        /// </summary>
        /// <param name="goods">The goods to evaluate.</param>
        /// <returns>True if it can be accepted, otherwise false.</returns>
        public bool ContainsGoods(GoodsEntity goods) {
            if(Goods == null)
                return true;
            for(int i = 0; i < Goods.Length; i++)
                if(Goods[i] == goods)
                    return true;
            return false;
        }

        /// <summary>
        /// Checks if any person can be accepted where there is an amount available.
        /// </summary>
        /// <param name="user">The waggon to evaluate.</param>
        /// <returns>True if any person can be accepted and has any, otherwise false.</returns>
        public bool ContainsPeopleWithAmount(WagonUser user) {
            if(People == null)
                return true;
            for(int i = 0; i < People.Length; i++)
                if(ContainsPeople(People[i], user, 1))
                    return true;
            return false;
        }
        /// <summary>
        /// Needs at least amount passengers of the type now on board.
        /// </summary>
        private bool ContainsPeople(byte id, WagonUser user, int amount) {
            return user.Passengers.GetCountByType(id) >= amount;
        }

        /// <summary>
        /// Checks if any person can be accepted.
        /// </summary>
        /// <param name="user">The waggon to evaluate.</param>
        /// <returns>True if any person can be accepted, otherwise false.</returns>
        public bool ContainsPeople(WagonUser user) {
            if(People == null)
                return true;
            for(int i = 0; i < People.Length; i++)
                if(ContainsPeople(People[i], user))
                    return true;
            return false;
        }
        /// <summary>
        /// A type counts if it is locked for the wagon or already present among its passengers.
        /// </summary>
        private bool ContainsPeople(byte id, WagonUser user) {
            // look into terminal
            byte[] locked = user.GetPeopleLock();
            if(locked != null)
                for(int i = 0; i < locked.Length; i++)
                    if(locked[i] == id)
                        return true;
            // look into passenger container
            for(int i = 0; i < user.entity.Passengers.Length; i++)
                if(user.entity.Passengers[i].People.Entity.Type_id == id)
                    return true;
            return false;
        }
        /// <summary>
        /// Checks if a person can be accepted.
        /// </summary>
        /// <param name="id">The person to evaluate.</param>
        /// <returns>True if it can be accepted, otherwise false.</returns>
        public bool ContainsPeople(int id) {
            if(People == null)
                return true;
            for(int i = 0; i < People.Length; i++)
                if(People[i] == id)
                    return true;
            return false;
        }


        /// <summary>
        /// Add new goods.
        /// </summary>
        /// <param name="goods">The goods to add.</param>
        public void AddGoods(GoodsEntity goods) {
            // Duplicates are not checked, so adding the same goods twice stores it twice.
            if(Goods == null)
                Goods = new GoodsEntity[] { goods };
            else {
                GoodsEntity[] newGoods = new GoodsEntity[Goods.Length + 1];
                Goods.CopyTo(newGoods, 0);
                newGoods[Goods.Length] = goods;
                Goods = newGoods;
            }
        }
        /// <summary>
        /// Remove goods.
        /// </summary>
        /// <param name="goods">The goods to remove.</param>
        public void RemoveGoods(GoodsEntity goods) {
            // handle already invalid state
            if(Goods == null)
                return;
            else if(Goods.Length == 1) {
                // only one goods available, remove it if it is identical
                if(Goods[0] == goods)
                    Goods = null;
            } else {
                // Only the first match is removed; a duplicate stays.
                int remove = -1;
                for(int i = 0; i < Goods.Length; i++)
                    if(Goods[i] == goods) {
                        remove = i;
                        break;
                    }
                if(remove == -1)
                    return;
                // remove the goods from the collection
                GoodsEntity[] newGoods = new GoodsEntity[Goods.Length - 1];
                for(int i = 0, j = 0; i < Goods.Length; i++) {
                    if(i == remove)
                        continue;
                    newGoods[j++] = Goods[i];
                }
                Goods = newGoods;
            }
        }

        /// <summary>
        /// Add a new people type.
        /// </summary>
        /// <param name="id">The people type to add.</param>
        public void AddPeople(byte id) {
            if(People == null)
                People = new byte[] { id };
            else {
                byte[] newPeople = new byte[People.Length + 1];
                People.CopyTo(newPeople, 0);
                newPeople[People.Length] = id;
                People = newPeople;
            }
        }
        /// <summary>
        /// Remove a people type.
        /// </summary>
        /// <param name="id">The people type to remove.</param>
        public void RemovePeople(byte id) {
            // handle already invalid state
            if(People == null)
                return;
            else if(People.Length == 1) {
                // only one people type available, remove it if it is identical
                if(People[0] == id)
                    People = null;
            } else {
                int remove = -1;
                for(int i = 0; i < People.Length; i++)
                    if(People[i] == id) {
                        remove = i;
                        break;
                    }
                if(remove == -1)
                    return;
                // remove the people type from the collection
                byte[] newPeople = new byte[People.Length - 1];
                for(int i = 0, j = 0; i < People.Length; i++) {
                    if(i == remove)
                        continue;
                    newPeople[j++] = People[i];
                }
                People = newPeople;
            }
        }

        #region Save & Load

        public void GetData(SavingHeader header, SavingStream stream) {
            // A presence flag precedes each list so a null filter loads back as null rather than
            // empty.
            stream += Goods != null;
            if(Goods != null) {
                stream += Goods.Length;
                for(int i = 0; i < Goods.Length; i++) {
                    stream += header.AddEntity(Goods[i]);
                }
            }
            stream += People != null;
            if(People != null) {
                stream += People.Length;
                for(int i = 0; i < People.Length; i++)
                    stream += header.AddEntity(Main.data.People[People[i]]);
            }
        }
        public void SetData(SavingHeader header, ReadingStream stream) {
            // get goods
            if(stream) {
                bool valid = true;
                Goods = new GoodsEntity[stream];
                for(int i = 0; i < Goods.Length; i++) {
                    Goods[i] = header.GetEntity<GoodsEntity>(stream);
                    // Goods missing from the current data load as null and are filtered out below.
                    if(Goods[i] == null)
                        valid = false;
                }
                if(!valid)
                    ValidateGoods();
            }
            if(stream) {
                bool valid = true;
                People = new byte[stream];
                for(int i = 0; i < People.Length; i++) {
                    PeopleEntity ent = header.GetEntity<PeopleEntity>(stream);
                    if(ent == null) {
                        // byte.MaxValue marks an unknown people entity until ValidatePeople
                        // removes it.
                        People[i] = byte.MaxValue;
                        valid = false;
                    } else
                        People[i] = ent.Type_id;
                }
                if(!valid)
                    ValidatePeople();
            }
        }
        private void ValidateGoods() {
            // calculate valid count
            int valid = 0;
            for(int i = 0; i < Goods.Length; i++)
                if(Goods[i] != null)
                    valid++;
            // check if any valid
            if(valid == 0)
                Goods = null;
            else {
                // create new array
                GoodsEntity[] goods = new GoodsEntity[valid];
                for(int i = 0, j = 0; i < Goods.Length; i++)
                    if(Goods[i] != null)
                        goods[j++] = Goods[i];
                Goods = goods;
            }
        }
        private void ValidatePeople() {
            // calculate valid count
            int valid = 0;
            for(int i = 0; i < People.Length; i++)
                if(People[i] != byte.MaxValue)
                    valid++;
            // check if any valid
            if(valid == 0)
                People = null;
            else {
                // create new array
                byte[] people = new byte[valid];
                for(int i = 0, j = 0; i < People.Length; i++)
                    if(People[i] != byte.MaxValue)
                        people[j++] = People[i];
                People = people;
            }
        }

        #endregion

    }
}
