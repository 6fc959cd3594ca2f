/*
 * Runs one residential building of a city: each Update moves Happiness toward a target built from
 * services, city flags, pollution and goods, then ticks a grow timer that adds rest and residents
 * and a goods timer that uses up city goods and recalculates max_inhabitants, service coverage and
 * taxes. Residents live in a ResidenceContainer slice of the city's shared inhabitants array, so
 * tax, goods capacity, goods upkeep and built counters kept by City and World must be added and
 * removed in matching pairs, as AfterCityAdded, DoDestroy and Upgrade do. Fully rested residents
 * go as workers to the PeopleTransferCity stations in stations, or to other residences through the
 * city Relocator. Upgrade swaps the entity and parks residents in a placeholder container until
 * FinishUpgrade re-adds them. GetData/GetDataCustom write state that SetData/SetDataCustom must
 * read back in the same order.
 */
using System;
using STVisual.Utility;
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.People;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.City;
using STMG.Utility;
using StrConversions = Sweet_Transit.UIPresets.StrConversions;

namespace Sweet_Transit.World.User {
    /// <summary>
    /// Residential building placed in a city; its residents, taxes and goods use feed the owning
    /// City.
    /// </summary>
    public class ResidentialBuildingUser : CityBuildingUser {
        /// <summary>
        /// Station link state of the building, kept in the station field and compared in
        /// DrawProblems, ShowTooltip and Update.
        /// </summary>
        private enum StationState : byte {
            None = 0,
            Invalid = 1,
            InvalidButWorking = 2,
            Valid = 3
        }
        /// <summary>
        /// Happiness level below which the building counts as unhappy; the 0.800000011920929
        /// literals used in comparisons below are this 0.8f widened to double.
        /// </summary>
        private const float happiness_problem = 0.8f;
        /// <summary>
        /// Coverage of needed services as returned by GetServiceEfficiency; it is also the base
        /// term of GetHappiness.
        /// </summary>
        private float service_efficiency = 1f;
        /// <summary>
        /// Stations this building sends workers to, added and removed through AddStation and
        /// RemoveStation.
        /// </summary>
        private GrowArray<PeopleTransferCity> stations;
        /// <summary>
        /// Drives resting and growth; its progress is scaled by Happiness and written to saves.
        /// </summary>
        private STVisual.Utility.Timer grow_timer;
        /// <summary>
        /// Drives goods use; one finished cycle takes Frame_speed/3600 per update, so 3600 updates
        /// at frame speed 1.
        /// </summary>
        private STVisual.Utility.Timer goods_timer;
        /// <summary>
        /// Counts consecutive goods cycles in which residents want to move out; one resident is
        /// removed each time it reaches a multiple of Entity.Move_out_rate.
        /// </summary>
        private byte last_move_out;
        /// <summary>
        /// Tax per resident from the last goods cycle; -1 marks a building whose tax was never set,
        /// which AfterCityAdded checks.
        /// </summary>
        private int tax_per_person = -1;
        /// <summary>
        /// False while the city refuses to grow this people type; mirrors registration in
        /// Problems.Work.
        /// </summary>
        private bool can_grow = true;
        /// <summary>
        /// Whether the entity's world upkeep is counted; starts true and is toggled only through
        /// RegisterUpkeep and UnregisterUpkeep so it never counts twice.
        /// </summary>
        private bool upkeep = true;
        public bool locked;
        /// <summary>
        /// Bit i is set when Entity.Goods_needed[i] was paid in full in the last goods cycle.
        /// </summary>
        private short goods_provided;
        /// <summary>
        /// Bit i is set when Entity.Service_needed[i] is covered, filled by reference in
        /// GetServiceEfficiency.
        /// </summary>
        private short services_provided;
        /// <summary>
        /// Resident cap, rebuilt from Initial_inhabitants plus the Unlocks of goods provided on
        /// each goods cycle and scaled down while polluted.
        /// </summary>
        private int max_inhabitants;
        /// <summary>
        /// This building's share currently added to City.taxes; each recalculation subtracts it
        /// before adding the new value so the city total stays consistent.
        /// </summary>
        private int last_tax;
        /// <summary>
        /// Set by RequestForMorePeople; makes Update ask the Relocator for a resident instead of
        /// offering one.
        /// </summary>
        private bool needs_to_grow;
        public bool polluted;
        /// <summary>
        /// Station link state; see StationState.
        /// </summary>
        private ResidentialBuildingUser.StationState station;
        /// <summary>
        /// Travel countdown and goods-seen bits used only for happiness.
        /// </summary>
        private HappinessFlags happiness_flags;
        /// <summary>
        /// Wanderers currently out; SpawnWanderer raises it and Update spawns more only while it is
        /// below max_wanderers.
        /// </summary>
        public int wanderers;
        public int max_wanderers;
        public ResidentialBuildingEntity Entity { get; private set; }
        public float Happiness { get; private set; }
        public int Rested { get; private set; }
        public byte People_type => this.Entity.Inhabitants_type.Entity.Type_id;
        public int Inhabitants => this.people.Count;
        public int Max_inhabitants => this.max_inhabitants;
        public override ResidenceContainer Residence => this.people;
        public override WorldUser Get_select_user => this.City;
        public int Taxes => this.last_tax;
        /// <summary>
        /// Seconds left on the goods timer when progress runs 0 to 1: at progress 0.25 this is 60 -
        /// 15 = 45.
        /// </summary>
        public int Second_until_restock => 60 - (int)(goods_timer.progress * 60.0);
        public float Service_efficiency => this.service_efficiency;
        public bool Can_grow => this.can_grow;
        protected override bool draw_particles => this.Inhabitants > 0;
        private ResidenceContainer people;
        /// <summary>
        /// Parameterless form used before SetData fills in the fields; only the station list is
        /// created here.
        /// </summary>
        public ResidentialBuildingUser() => this.stations = new GrowArray<PeopleTransferCity>(1);
        /// <summary>
        /// Builds the user from an entity and city id alone, taking a residence sized by
        /// Entity.Inhabitants from the city's shared inhabitants.
        /// </summary>
        public ResidentialBuildingUser(ResidentialBuildingEntity entity, int id_city) {
            this.Entity = entity;
            this.entity = entity;
            this.Id_city = id_city;
            this.people = this.City.inhabitants.GetResidence(this.Entity.Inhabitants);
            this.max_inhabitants = this.Entity.Initial_inhabitants;
            this.stations = new GrowArray<PeopleTransferCity>(1);
        }
        /// <summary>
        /// Placement constructor: sets up both timers, starts fully happy and moves
        /// Inhabitants_start residents in.
        /// </summary>
        public ResidentialBuildingUser(TileUser tile, BuildItemSettings settings, int id_city)
          : base(tile, settings, id_city) {
            this.Entity = settings.entity as ResidentialBuildingEntity;
            this.grow_timer = new STVisual.Utility.Timer(1f);
            this.goods_timer = new STVisual.Utility.Timer(1f);
            // Offsets the first restock by tile variation so buildings do not all restock on the
            // same update: variation 100 gives 100 % 75 = 25, so progress starts at 25/75 ≈ 0.33.
            this.goods_timer.progress = (float)(tile.Variation % 75 / 75.0);
            this.people = this.City.inhabitants.GetResidence(this.Entity.Inhabitants);
            this.max_inhabitants = this.Entity.Initial_inhabitants;
            this.stations = new GrowArray<PeopleTransferCity>(1);
            this.Happiness = 1f;
            this.people.AddPeople(this.City.inhabitants, this.People_type, this.Entity.Inhabitants_start, this.Id_building, 127);
        }
        /// <summary>
        /// Shows the upgrade marker and sets can_upgrade while the upgrade tool hovers, then draws
        /// the base build-mode visuals.
        /// </summary>
        protected override void DoDrawBuildMode(
          Camera camera,
          DrawSpriteCollectionLayers layers,
          BuildID build_id) {
            this.can_upgrade = false;
            // The upgrade must exist, the remove tool must be off, and outside edit mode the
            // upgrade's threshold must be unlocked in both the world and this city.
            if (build_id == BuildID.Upgrade && this.Entity.Upgrade.Entity != null && !Main.World.build_data.Remove_mode && (Main.World.edit_mode || Main.World.threshold.Residential_buildings[this.Entity.Upgrade.Entity.Threshold_id].Unlocked && this.City.Threshold.Residential_buildings[this.Entity.Upgrade.Entity.Threshold_id].Unlocked)) {
                WorldProblemIcons.Upgrade(this, camera, layers);
                this.can_upgrade = true;
            }
            base.DoDrawBuildMode(camera, layers, build_id);
        }
        /// <summary>
        /// Draws at most one problem icon, in priority order: connection, road, missing station
        /// (only if the city has any), pollution, low happiness, no growth, then the first missing
        /// service.
        /// </summary>
        protected override void DrawProblems(Camera camera, DrawSpriteCollectionLayers layers) {
            if (!this.Connects) {
                WorldProblemIcons.Connection(this, camera, layers);
            }
            else if (this.invalid_road == RoadState.InvalidMarked) {
                WorldProblemIcons.Road(this, camera, layers);
            }
            else if (this.station == ResidentialBuildingUser.StationState.Invalid && this.City.Stations > 0) {
                WorldProblemIcons.General(this, camera, layers);
            }
            else if (this.polluted) {
                WorldProblemIcons.Happiness(this, camera, layers);
            }
            else if ((double)this.Happiness < 0.800000011920929) {
                // Below the happiness threshold a missing service is shown first because it
                // explains the drop; the generic happiness icon appears only when every unlocked
                // service is covered.
                if (this.DrawServiceProblem(camera, layers))
                    return;
                WorldProblemIcons.Happiness(this, camera, layers);
            }
            else {
                if (!this.can_grow) {
                    WorldProblemIcons.Work(this, camera, layers);
                    return;
                }
                this.DrawServiceProblem(camera, layers);
            }
        }
        /// <summary>
        /// Draws the icon for the first service unlocked in the city whose bit in services_provided
        /// is clear and reports whether one was drawn; the bit index is the position in
        /// Entity.Service_needed.
        /// </summary>
        private bool DrawServiceProblem(Camera camera, DrawSpriteCollectionLayers layers) {
            for (int index = 0; index < this.Entity.Service_needed.Length; ++index) {
                if (this.City.Threshold.Services[this.Entity.Service_needed[index].Entity.Threshold_id].Unlocked && (services_provided & 1 << index) == 0) {
                    WorldProblemIcons.Service(this, (ServiceEntity)this.Entity.Service_needed[index], camera, layers);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Tooltip that follows the same priority as DrawProblems, except that the missing-station
        /// tooltip does not check the city's station count.
        /// </summary>
        public override void ShowTooltip() {
            if (!this.Connects) {
                ProblemTooltips.Connection(this);
            }
            else if (this.invalid_road == RoadState.InvalidMarked) {
                ProblemTooltips.Road(this);
            }
            else if (this.station == ResidentialBuildingUser.StationState.Invalid) {
                ProblemTooltips.NoStation(this);
            }
            else if (this.polluted) {
                ProblemTooltips.Pollution(this);
            }
            else if ((double)this.Happiness < 0.800000011920929) {
                if (this.ShowServiceProblem())
                    return;
                ProblemTooltips.Happiness(this);
            }
            else {
                if (!this.can_grow) {
                    // When growth is blocked, tells apart a city still under its inhabitant
                    // capacity (lack of work) from one already at capacity.
                    if (this.City.Inhabitants < this.City.Inhabitants_capacity)
                        ProblemTooltips.Work(this);
                    else
                        ProblemTooltips.InhabitantsCapacity(this);
                }
                else {
                    this.ShowServiceProblem();
                }
            }
        }
        /// <summary>
        /// Tooltip counterpart of DrawServiceProblem with the same first-missing-service rule.
        /// </summary>
        private bool ShowServiceProblem() {
            for (int index = 0; index < this.Entity.Service_needed.Length; ++index) {
                if (this.City.Threshold.Services[this.Entity.Service_needed[index].Entity.Threshold_id].Unlocked && (services_provided & 1 << index) == 0) {
                    ProblemTooltips.Service(this, (ServiceEntity)this.Entity.Service_needed[index]);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Per-frame step: road and pollution state first, then happiness, and only for a connected
        /// building on a valid road the rest, growth, goods and relocation logic.
        /// </summary>
        public override void Update() {
            this.UpdatePaused();
            this.UpdatePollution();
            float old_happiness = this.Happiness;
            float target_happiness = this.GetHappiness();
            // Happiness moves only when target and current differ at hundredths, stepping 0.01 per
            // frame-speed unit without overshooting: current 0.75, target 0.90, speed 1 gives 0.76
            // on this update.
            if ((int)((double)target_happiness * 100.0) != (int)((double)this.Happiness * 100.0)) {
                if ((double)target_happiness > (double)this.Happiness) {
                    this.Happiness += 0.01f * Main.World.time.Frame_speed;
                    if ((double)this.Happiness > (double)target_happiness)
                        this.Happiness = target_happiness;
                }
                else {
                    this.Happiness -= 0.01f * Main.World.time.Frame_speed;
                    if ((double)this.Happiness < (double)target_happiness)
                        this.Happiness = target_happiness;
                }
                if ((double)this.Happiness > 2.0)
                    this.Happiness = 2f;
                else if ((double)this.Happiness < 0.0)
                    this.Happiness = 0.0f;
            }
            // Registers or unregisters the happiness problem only when the value crosses the 0.8
            // threshold, so each building is registered at most once.
            if ((double)old_happiness != (double)this.Happiness) {
                if ((double)this.Happiness < 0.800000011920929 && (double)old_happiness >= 0.800000011920929)
                    Main.World.Problems.Happiness.Register(this);
                else if ((double)this.Happiness >= 0.800000011920929 && (double)old_happiness < 0.800000011920929)
                    Main.World.Problems.Happiness.Unregister(this);
            }
            if (!this.Connects || this.invalid_road != RoadState.Valid)
                return;
            // Rest is the truncated product of grow progress, Inhabitants_rest_modifier and
            // GetRestSpeed; the gain is the change across this tick. Modifier 10, speed 1,
            // progress 0.34 to 0.41 gives 4 - 3 = 1 rest point.
            int rest_before = (int)(grow_timer.progress * (double)this.Entity.Inhabitants_rest_modifier * (double)this.GetRestSpeed());
            float grow_step = this.Entity.Inhabitants_grow_speed * Main.World.time.Frame_speed * this.Happiness;
            // Adding 0.05 and truncating applies the unhappy growth factor when Happiness is below
            // about 0.95.
            if ((int)((double)this.Happiness + 0.0500000007450581) < 1)
                grow_step *= Sweet_Transit.GameData.Defaults.grow_unhappy;
            this.grow_timer.Tick(grow_step);
            this.goods_timer.Tick(Main.World.time.Frame_speed / 60f / 60f);
            // A zero or negative difference, such as when the timer finishes and progress drops,
            // hands out no rest.
            int rest_gained = (int)(grow_timer.progress * (double)this.Entity.Inhabitants_rest_modifier * (double)this.GetRestSpeed()) - rest_before;
            // Locks the building because residents are changed here and in SpawnStationWalker,
            // GetPeopleFrom and the move-out path.
            lock (this) {
                // When rest changes someone's state, Rested is refreshed and one rested resident
                // is sent toward a station.
                if (rest_gained > 0 && this.people.ChangeRestAtResidence(this.City.inhabitants, this.People_type, rest_gained)) {
                    this.Rested = this.people.GetRestedAtHome(this.City.inhabitants);
                    this.SpawnStationWalker();
                }
            }
            // Several cycles can finish in one update at high frame speed; they are handled
            // together by passing the count on.
            int goods_cycles = this.goods_timer.GetFinishedTimes();
            if (goods_cycles > 0) {
                this.goods_timer.ResetGoal(goods_cycles);
                this.UpdateGoodsNeed(goods_cycles);
                // Service coverage is rechecked once per goods cycle; a service walker is spawned
                // only if some coverage remains.
                this.service_efficiency = this.GetServiceEfficiency(this.Entity.Service_needed, ref this.services_provided, (double)this.Service_efficiency < 1.0);
                if (service_efficiency > 0.0)
                    this.SpawnServiceWalker();
            }
            int grow_cycles = this.grow_timer.GetFinishedTimes();
            if (grow_cycles > 0) {
                this.grow_timer.ResetGoal(grow_cycles);
                this.UpdatePeople(grow_cycles);
                this.Rested = this.people.GetRestedAtHome(this.City.inhabitants);
                // Workers is capped by the entity limit and byte-cast, so it stays within the byte
                // range as long as Workers.Limit does.
                this.workers = (byte)System.Math.Min(entity.Workers.Limit, this.Inhabitants);
                // After a growth cycle the station link is revisited: a working-but-invalid link
                // is marked invalid, and a building with no link joins the city's stations if any
                // exist.
                if (this.station == ResidentialBuildingUser.StationState.InvalidButWorking)
                    this.SetStationState(ResidentialBuildingUser.StationState.Invalid);
                else if (this.station == ResidentialBuildingUser.StationState.None && this.City.Stations > 0)
                    this.AddToStations();
                // Idle residents are those not working; the wanderer cap is Entity.Wanderers plus
                // one per Inhabitants_per_wanderer idle residents, never above the idle count. 20
                // residents, 8 working, base 1, per-wanderer 5: min(1 + 12/5, 12) = 3.
                this.max_wanderers = this.Inhabitants - this.GetWorking();
                this.max_wanderers = this.Min(this.Entity.Wanderers + this.max_wanderers / this.Entity.Inhabitants_per_wanderer, this.max_wanderers);
                if (this.wanderers < this.max_wanderers)
                    this.SpawnWanderer();
            }
            // A building short of residents asks the Relocator for one; otherwise, if it has
            // rested residents, it offers them, but only when every linked station already has its
            // full worker count of this type.
            if (this.needs_to_grow)
                this.City.Relocator.RegisterRequest(this);
            else if (this.Rested > 0) {
                for (int index = 0; index < this.stations.Count; ++index) {
                    // Returning here also skips UpdateUpkeep for this update.
                    if (this.stations[index].workers[People_type].Count < this.stations[index].workers_limit[People_type])
                        return;
                }
                this.City.Relocator.RegisterProvider(this);
            }
            this.UpdateUpkeep();
        }
        /// <summary>
        /// Tracks pollution above 0.5 at the building's ground position, registering the pollution
        /// problem once on entry and unregistering it on exit.
        /// </summary>
        private void UpdatePollution() {
            if ((double)Main.World.pollution.GetAmount(new Vector2(this.position.X, this.position.Z)) > 0.5) {
                if (!this.polluted) {
                    Main.World.Problems.Pollution.Register(this);
                    this.polluted = true;
                }
                // While polluted the cap is scaled by pollution_debuff and rounded to nearest;
                // with 40 and a factor of 0.75, 30.5 truncates to 30. UpdateGoodsNeed rebuilds the
                // cap from Initial_inhabitants on the next goods cycle.
                this.max_inhabitants = (int)(max_inhabitants * (double)Sweet_Transit.GameData.Defaults.pollution_debuff + 0.5);
            }
            else {
                if (!this.polluted)
                    return;
                Main.World.Problems.Pollution.Unregister(this);
                this.polluted = false;
            }
        }
        /// <summary>
        /// Called once per second; counts down the travel flag and records which goods are
        /// currently provided.
        /// </summary>
        public void UpdatePerSecond() => this.happiness_flags.Update(this);
        /// <summary>
        /// Target happiness: service efficiency plus city attractiveness, plus or minus the
        /// no-work, travel, most-attractive and pollution terms, plus the goods term, clamped to
        /// 0..2.
        /// </summary>
        private float GetHappiness() {
            float happiness = this.service_efficiency + this.City.Attractiveness_happiness;
            // The no-work penalty applies only once the city has more inhabitants than
            // no_work_threshold.
            if (!this.can_grow && City.Inhabitants > (double)Sweet_Transit.GameData.Defaults.no_work_threshold)
                happiness += Sweet_Transit.GameData.Defaults.no_work_happiness;
            // Travel and attractiveness terms matter only when the world has more than one city.
            if (Main.World.cities.count > 1) {
                if (this.City.Flags.Can_travel) {
                    if (this.happiness_flags.Can_travel)
                        happiness += Sweet_Transit.GameData.Defaults.travel_positive_happiness;
                }
                else if (this.City.Flags.Has_travel_destinations)
                    happiness += Sweet_Transit.GameData.Defaults.travel_negative_happiness;
                if (this.City.Flags.Most_attractive)
                    happiness += Sweet_Transit.GameData.Defaults.most_attractivness_happiness;
            }
            if (this.polluted)
                happiness -= Sweet_Transit.GameData.Defaults.pollution_debuff;
            return System.Math.Clamp(happiness + this.GetGoodsHappiness(), 0f, 2f);
        }
        /// <summary>
        /// Adds Happiness_missing for each good whose bit was seen in happiness_flags but is not
        /// set in goods_provided. Flags 0b101 and provided 0b001 fail the subset test, so only good
        /// 2 adds its value.
        /// </summary>
        private float GetGoodsHappiness() {
            // Fast path: every good seen in the flags is still provided, so nothing is missing.
            if ((happiness_flags.Goods_provided & goods_provided) == happiness_flags.Goods_provided)
                return 0.0f;
            float goodsHappiness = 0.0f;
            for (int id = 0; id < this.Entity.Goods_needed.Length; ++id) {
                if (!this.IsGoodsProvided(id) && this.happiness_flags.AreGoodsNeeded(id))
                    goodsHappiness += this.Entity.Goods_needed[id].Happiness_missing;
            }
            return goodsHappiness;
        }
        /// <summary>
        /// Fills a tooltip list with one line per missing good, using the same selection as
        /// GetGoodsHappiness.
        /// </summary>
        public void GetGoodsMissingStats(GrowArray<TooltipListItem> stats) {
            if ((happiness_flags.Goods_provided & goods_provided) == happiness_flags.Goods_provided)
                return;
            for (int id = 0; id < this.Entity.Goods_needed.Length; ++id) {
                if (!this.IsGoodsProvided(id) && this.happiness_flags.AreGoodsNeeded(id)) {
                    float change = this.Entity.Goods_needed[id].Happiness_missing;
                    string str = Main.data.Localization.GetCityUI("need_goods").Replace("{goods}", this.Entity.Goods_needed[id].Goods.Entity.Translated_name);
                    // Captures the local copy of change so each lambda formats its own good's
                    // value.
                    Func<string> func = () => StrConversions.PercentChange(change);
                    stats.Add(new TooltipListItem(str, func));
                }
            }
        }
        public void SetCanTravel(bool value) => this.happiness_flags.SetCanTravel(value);
        public bool GetCanTravel() => this.happiness_flags.Can_travel;
        /// <summary>
        /// Road state check, run from Update even when paused: Valid is left alone, Invalid with no
        /// road becomes InvalidMarked and stops upkeep, and any state that finds a road becomes
        /// Valid, rechecks services and rejoins stations.
        /// </summary>
        internal override void UpdatePaused() {
            if (this.invalid_road == RoadState.Valid)
                return;
            if (this.invalid_road == RoadState.Invalid && !this.HasARoad(this.City)) {
                this.invalid_road = RoadState.InvalidMarked;
                Main.World.Problems.Road.Register(this);
                this.UnregisterUpkeep();
            }
            else {
                if (!this.HasARoad(this.City))
                    return;
                // Only the marked state was registered as a road problem, so only it is
                // unregistered.
                if (this.invalid_road == RoadState.InvalidMarked)
                    Main.World.Problems.Road.Unregister(this);
                this.invalid_road = RoadState.Valid;
                this.service_efficiency = this.GetServiceEfficiency(this.Entity.Service_needed, ref this.services_provided, (double)this.Service_efficiency < 1.0);
                this.AddToStations();
            }
        }
        /// <summary>
        /// World upkeep is counted only while the building has residents.
        /// </summary>
        private void UpdateUpkeep() {
            if (this.Inhabitants > 0 && !this.upkeep)
                this.RegisterUpkeep();
            else {
                if (this.Inhabitants != 0 || !this.upkeep)
                    return;
                this.UnregisterUpkeep();
            }
        }
        private void UnregisterUpkeep() {
            if (!this.upkeep)
                return;
            this.entity.RemoveWorldUpkeep();
            this.upkeep = false;
        }
        private void RegisterUpkeep() {
            if (this.upkeep)
                return;
            this.entity.AddWorldUpkeep();
            this.upkeep = true;
        }
        /// <summary>
        /// One goods cycle, run times times at once: pays each needed good from the city store,
        /// rebuilds the cap and tax from the goods paid, applies move-out, and swaps the building's
        /// tax share in City.taxes.
        /// </summary>
        private void UpdateGoodsNeed(int times) {
            // Both the provided bits and the cap start from zero and base values so goods that
            // were not paid this time stop counting.
            this.happiness_flags.ClearGoodsProvided();
            this.goods_provided = 0;
            this.max_inhabitants = this.Entity.Initial_inhabitants;
            int unscaled_tax = this.Entity.Tax;
            if (this.Inhabitants > 0) {
                for (int index = 0; index < this.Entity.Goods_needed.Length; ++index) {
                    // A good is taken only if the city has a container for it holding the whole
                    // amount for all cycles; partial amounts are never taken.
                    Sweet_Transit.World.Goods.Container goodsContainer = this.City.GetGoodsContainer((GoodsEntity)this.Entity.Goods_needed[index].Goods);
                    if (goodsContainer != null) {
                        // Locks the shared city container so the amount check and the withdrawal
                        // happen together.
                        lock (goodsContainer) {
                            if (goodsContainer.Amount >= this.Entity.Goods_needed[index].Consumes * times) {
                                this.goods_provided |= (short)(1 << index);
                                goodsContainer.Fill(-this.Entity.Goods_needed[index].Consumes * times);
                                // Records consumption with a negative amount in the world's goods
                                // statistics.
                                Main.World.threshold.Goods_consumed.Write((GoodsEntity)this.Entity.Goods_needed[index].Goods, -this.Entity.Goods_needed[index].Consumes * times);
                                this.max_inhabitants += this.Entity.Goods_needed[index].Unlocks;
                                unscaled_tax += this.Entity.Goods_needed[index].Tax;
                            }
                        }
                    }
                }
            }
            this.people.Recalculate(this.City.inhabitants);
            // Residents move out when over the cap, or when Happiness is under 0.5 and the count
            // exceeds cap × Happiness: cap 20 at happiness 0.4 allows 8, so 9 residents trigger
            // it.
            if (this.Inhabitants > this.max_inhabitants || (double)this.Happiness < 0.5 && Inhabitants > max_inhabitants * (double)this.Happiness) {
                ++this.last_move_out;
                // With Move_out_rate 3, one resident is removed on every third consecutive
                // qualifying cycle; any cycle that does not qualify resets the counter.
                if (last_move_out % Entity.Move_out_rate == 0) {
                    this.last_move_out = 0;
                    lock (this)
                        this.people.Kill(this.City.inhabitants, this.People_type);
                }
            }
            else
                this.last_move_out = 0;
            // An empty building keeps no provided goods, so it is not counted as supplied.
            if (this.Inhabitants == 0) {
                this.goods_provided = 0;
                this.happiness_flags.ClearGoodsProvided();
            }
            // Tax per resident is the base tax plus paid goods' tax, scaled by happiness and
            // rounded; the total multiplies that by the resident count scaled by M_taxes and
            // rounded. Base 10 at factor 1.2 gives 12, and 25 residents at 0.5 give 13, so 156.
            int person_tax = (int)(unscaled_tax * (double)this.GetTaxPercentageByHappiness() + 0.5);
            this.tax_per_person = person_tax;
            int total_tax = person_tax * (int)(people.Count * (double)Main.World.Limitations.M_taxes + 0.5);
            lock (this.City.taxes) {
                this.City.taxes[this.Entity.Inhabitants_type.Entity.Threshold_id] -= this.last_tax;
                this.City.taxes[this.Entity.Inhabitants_type.Entity.Threshold_id] += total_tax;
            }
            this.last_tax = total_tax;
        }
        public float GetTaxPercentageByHappiness() => this.GetValueByHappiness(this.Entity.Tax_happiness_influence);
        /// <summary>
        /// Reads pairs of (happiness threshold, value) from items. A threshold over 100% returns
        /// its value once happiness reaches it; thresholds under 100% are walked while happiness is
        /// at or below them, keeping the last value; exactly 100% is ignored.
        /// </summary>
        private float GetValueByHappiness(float[] items) {
            float value = 1f;
            int happiness_percent = (int)((double)this.Happiness * 100.0);
            // Items {0.5, 0.6, 0.2, 0.3} at happiness 0.4: 40 ≤ 50 keeps 0.6, then 40 > 20 returns
            // 0.6. At happiness 0.1 both pairs are passed, leaving 0.3 for the final step.
            for (int index = 0; index < items.Length; index += 2) {
                int threshold = (int)(items[index] * 100.0);
                if (threshold > 100 && happiness_percent >= threshold)
                    return items[index + 1];
                if (threshold < 100) {
                    if (happiness_percent > threshold)
                        return value;
                    value = items[index + 1];
                }
            }
            // Only a result that leaves the loop is divided by grow_unhappy below about 0.95
            // happiness; early returns are not adjusted.
            return (int)((double)this.Happiness + 0.0500000007450581) < 1 ? value / Sweet_Transit.GameData.Defaults.grow_unhappy : value;
        }
        /// <summary>
        /// Fills free space with residents (all of it when amount is -1 or too large), resets the
        /// tax share, and clears the no-growth problem.
        /// </summary>
        public void ForceFillPeople(int amount = -1) {
            if (this.people.Full)
                return;
            // Amounts larger than the free space are capped to it.
            if (amount == -1 || amount > this.people.Space_left)
                amount = this.people.Space_left;
            this.people.AddPeople(this.City.inhabitants, this.Entity.Inhabitants_type.Entity.Type_id, amount, this.Id_building, 127);
            lock (this.City.taxes) {
                this.City.taxes[this.Entity.Inhabitants_type.Entity.Threshold_id] -= this.last_tax;
                this.last_tax = this.tax_per_person * this.people.Count;
                this.City.taxes[this.Entity.Inhabitants_type.Entity.Threshold_id] += this.last_tax;
            }
            if (this.can_grow)
                return;
            Main.World.Problems.Work.Unregister(this);
            this.can_grow = true;
        }
        /// <summary>
        /// One growth cycle: adds times residents when under both the building and city caps, or
        /// removes one when the city is over capacity, and keeps can_grow in step with
        /// Problems.Work.
        /// </summary>
        private void UpdatePeople(int times) {
            this.people.Recalculate(this.City.inhabitants);
            if (this.people.Count < this.max_inhabitants && this.City.Inhabitants < this.City.Inhabitants_capacity) {
                if (this.City.CanGrow(this.People_type)) {
                    // If the residence slice no longer matches the entity's size, residents are
                    // destroyed and a placeholder of count + times is queued in residence_upgrades
                    // for FinishUpgrade to rebuild.
                    if (this.people.Space_length != this.Entity.Inhabitants) {
                        Main.World.force_check_people = true;
                        this.people.Recalculate(this.City.inhabitants);
                        int count = this.people.Count;
                        this.people.Destroy(this.City.inhabitants, this.People_type);
                        this.people = new ResidenceContainer(count + times);
                        lock (Main.World.residence_upgrades)
                            Main.World.residence_upgrades.Add(this);
                        return;
                    }
                    else {
                        this.people.AddPeople(this.City.inhabitants, this.Entity.Inhabitants_type.Entity.Type_id, times, this.Id_building, 127);
                        lock (this.City.taxes) {
                            this.City.taxes[this.Entity.Inhabitants_type.Entity.Threshold_id] -= this.last_tax;
                            // Tax share is tax_per_person × count × M_taxes, rounded to nearest,
                            // swapped into City.taxes under its lock.
                            this.last_tax = (int)(tax_per_person * (double)this.people.Count * Main.World.Limitations.M_taxes + 0.5);
                            this.City.taxes[this.Entity.Inhabitants_type.Entity.Threshold_id] += this.last_tax;
                        }
                    }
                }
                else {
                    // The work problem is registered only on the first blocked cycle; returning
                    // keeps can_grow false.
                    if (this.can_grow) {
                        Main.World.Problems.Work.Register(this);
                        this.can_grow = false;
                    }
                    return;
                }
            }
            else if (City.Inhabitants > (double)this.City.Inhabitants_capacity && this.people.Count > 0) {
                // Removes the first living resident found at home and stops, so at most one leaves
                // per cycle.
                for (int index = 0; index < this.people.Count; ++index) {
                    if (this.City.inhabitants[index + this.people.Space_position].Alive && this.City.inhabitants[index + this.people.Space_position].At_residence) {
                        this.people.Kill(this.City.inhabitants, this.People_type, index + this.people.Space_position);
                        break;
                    }
                }
            }
            // Any path reaching here could grow or did not need to, so a blocked state is cleared.
            if (this.can_grow)
                return;
            Main.World.Problems.Work.Unregister(this);
            this.can_grow = true;
        }
        /// <summary>
        /// Sends one wanderer from the road entrance returned by GetRoadEntrance; the walker type
        /// is picked by cycling through the people type's walkers with a time-based index.
        /// </summary>
        public void SpawnWanderer() {
            if (this.Entity.Inhabitants_type.Entity.Walkers == null || this.entrances == null)
                return;
            int roadEntrance = this.GetRoadEntrance();
            if (roadEntrance == -1)
                return;
            // The index mixes Second_factor and Seconds_passed so successive spawns vary across
            // the walker list.
            int index = (int)Main.World.time.Second_factor * 363 + Main.World.time.Seconds_passed;
            ++this.wanderers;
            this.City.walkers.Add(this.entrances[roadEntrance], null, this.Entity.Inhabitants_type.Entity.Walkers[index % this.Entity.Inhabitants_type.Entity.Walkers.Length].Entity);
        }
        /// <summary>
        /// Sends a walker to the city when no service is covered, otherwise to a target of one
        /// covered service chosen by rotating from a time-based start.
        /// </summary>
        private void SpawnServiceWalker() {
            if (this.Inhabitants == 0)
                return;
            if (this.services_provided == 0) {
                this.SpawnWalker(City);
            }
            else {
                int nextInt = (int)Main.World.time.Second_factor * 256;
                int index;
                // Steps at most Service_needed.Length times from the starting index to reach a
                // covered service.
                for (index = 0; index < this.Entity.Service_needed.Length && !this.IsServiceProvided(nextInt % this.Entity.Service_needed.Length); ++index)
                    ++nextInt;
                WorldUser serviceTarget = this.GetServiceTarget(this.Entity.Service_needed[nextInt % this.Entity.Service_needed.Length].Entity);
                if (serviceTarget == null)
                    return;
                this.SpawnWalker(serviceTarget);
            }
        }
        /// <summary>
        /// Sends a walker to a station reached through the building's entrances, starting from a
        /// time-based entrance and taking the first road connection whose parent has stations.
        /// </summary>
        public void SpawnRandomStationWalker() {
            if (this.entrances == null || this.Inhabitants == 0)
                return;
            int nextInt = (int)Main.World.time.Second_factor * 256;
            for (int i = 0; i < this.entrances.Length; ++i) {
                int entrance = (i + nextInt) % this.entrances.Length;
                for (int connection = 0; connection < entrances[entrance].Connections; ++connection) {
                    IRoadUser parent = this.entrances[entrance][connection].Parent as IRoadUser;
                    if (parent != null && parent.Stations.Count > 0) {
                        this.TrySpawnWalker(parent.Stations[nextInt % parent.Stations.Count].User, entrance);
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Sends at most one fully rested resident to the linked station with the fewest workers of
        /// this type among those below their limit.
        /// </summary>
        public void SpawnStationWalker() {
            if (this.Inhabitants == 0 || this.stations.Count == 0)
                return;
            int best_station = -1;
            for (int index = 0; index < this.stations.Count; ++index) {
                // Ties keep the earlier station, since only a strictly lower worker count replaces
                // best_station.
                if (this.Workers(this.stations[index]) < this.stations[index].workers_limit[People_type] && (best_station == -1 || this.Workers(this.stations[index]) < this.Workers(this.stations[best_station])))
                    best_station = index;
            }
            if (best_station == -1)
                return;
            lock (this) {
                for (int person = this.Residence.Space_position; person < this.Residence.Space_end; ++person) {
                    // Only residents at home, alive and with rest at byte.MaxValue qualify; the
                    // first one found is used.
                    if (this.City.inhabitants[person].At_residence && this.City.inhabitants[person].Alive && this.City.inhabitants[person].Rest >= byte.MaxValue) {
                        // Locks the station's worker container so the full check and transfer
                        // cannot race other buildings filling it.
                        lock (this.stations[best_station].workers[People_type]) {
                            if (!this.stations[best_station].workers[People_type].Full)
                                this.City.inhabitants.TransferTo(person, this.stations[best_station].workers[People_type]);
                        }
                        if (this.entity.Walkers == null)
                            break;
                        int nextInt = (int)Main.World.time.Second_factor * 256;
                        // The walker attempt follows whether or not the transfer took place.
                        this.TrySpawnWalker(stations[best_station].Parent, nextInt % this.entrances.Length);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Moves every resident who is at home, alive and fully rested into the given container
        /// until it is full.
        /// </summary>
        public void TransferPeople(PersonLinkContainer _container) {
            int spacePosition = this.Residence.Space_position;
            while (spacePosition < this.Residence.Space_end) {
                lock (_container) {
                    if (!_container.Full && this.City.inhabitants[spacePosition].At_residence && this.City.inhabitants[spacePosition].Alive && this.City.inhabitants[spacePosition].Rest >= byte.MaxValue)
                        this.City.inhabitants.TransferTo(spacePosition, _container);
                    ++spacePosition;
                }
            }
        }
        private int Workers(PeopleTransferCity station) => station.workers[People_type].Count;
        /// <summary>
        /// Walkers are sent only from an inhabited building.
        /// </summary>
        internal void SpawnWalker(WorldUser target) {
            if (this.Inhabitants <= 0)
                return;
            this.TrySpawnWalker(target);
        }
        /// <summary>
        /// Detaches this building from the transfer of every station GetStations returns.
        /// </summary>
        private void RemoveFromStations() {
            GrowArray<StationUser> stations = this.GetStations();
            this.SetStationState(ResidentialBuildingUser.StationState.None);
            for (int index = 0; index < stations.Count; ++index) {
                if (stations[index].People_transfer is PeopleTransferCity peopleTransferCity)
                    peopleTransferCity.RemoveBuilding(this);
            }
        }
        /// <summary>
        /// Re-registers with the transfer of each non-destroyed station GetStations returns,
        /// removing first so the building is listed once per station.
        /// </summary>
        internal void AddToStations() {
            if (this.City.Stations == 0) {
                this.SetStationState(ResidentialBuildingUser.StationState.None);
            }
            else {
                GrowArray<StationUser> stations = this.GetStations();
                this.SetStationState(ResidentialBuildingUser.StationState.None);
                for (int index = 0; index < stations.Count; ++index) {
                    if (!stations[index].destroyed && stations[index].People_transfer is PeopleTransferCity peopleTransferCity) {
                        peopleTransferCity.RemoveBuilding(this);
                        peopleTransferCity.AddBuilding(this);
                        this.SetStationState(ResidentialBuildingUser.StationState.Valid);
                    }
                }
                if (this.station != ResidentialBuildingUser.StationState.None)
                    return;
                this.SetStationState(ResidentialBuildingUser.StationState.Invalid);
            }
        }
        /// <summary>
        /// Called from outside; acts only on a building whose station link is Invalid.
        /// </summary>
        internal void UpdateStationState() {
            if (this.station != ResidentialBuildingUser.StationState.Invalid)
                return;
            this.SetStationState(ResidentialBuildingUser.StationState.InvalidButWorking);
        }
        private void SetStationState(ResidentialBuildingUser.StationState state) {
        }
        /// <summary>
        /// Adds residents without the cap, tax or can_grow bookkeeping that ForceFillPeople does.
        /// </summary>
        public void ForceGrow(int amount) => this.people.AddPeople(this.City.inhabitants, this.Entity.Inhabitants_type.Entity.Type_id, amount, this.Id_building, 127);
        /// <summary>
        /// Undoes what AfterCityAdded and Update registered: station links, residents, storage
        /// capacity, goods upkeep stats, tax share, built counters and problem registrations.
        /// </summary>
        protected override void DoDestroy() {
            this.RemoveFromStations();
            // City-owned totals are corrected only while the city still exists.
            if (this.City != null && !this.City.destroyed) {
                Main.World.force_check_people = true;
                this.people.Destroy(this.City.inhabitants, this.People_type);
                for (int index = 0; index < this.Entity.Storage.Length; ++index)
                    this.City.AddGoodsCapacity((GoodsEntity)this.Entity.Storage[index].Goods, -this.Entity.Storage[index].Capacity);
                for (int index = 0; index < this.Entity.Goods_needed.Length; ++index)
                    this.City.Goods_stats.RegisterUpkeep(-this.Entity.Goods_needed[index].Consumes, this.Entity.Goods_needed[index].Goods.Entity);
                lock (this.City.taxes)
                    this.City.taxes[this.Entity.Inhabitants_type.Entity.Threshold_id] -= this.last_tax;
            }
            // Dummy entities are not counted in the threshold built totals, matching
            // AfterCityAdded.
            if (!this.entity.Dummy) {
                lock (Main.World.threshold.Residential_buildings) {
                    Main.World.threshold.Residential_buildings[this.entity.Threshold_id].Built--;
                    if (this.City != null)
                        this.City.Threshold.Residential_buildings[this.entity.Threshold_id].Built--;
                }
            }
            base.DoDestroy();
            Main.World.Problems.Happiness.Unregister(this);
            if (!this.can_grow)
                Main.World.Problems.Work.Unregister(this);
            if (!this.polluted)
                return;
            Main.World.Problems.Pollution.Unregister(this);
        }
        /// <summary>
        /// Counts the building in world and city threshold totals, adds storage capacity and goods
        /// upkeep stats, and sets the initial tax share on a new building.
        /// </summary>
        protected override void AfterCityAdded() {
            if (!this.entity.Dummy) {
                lock (Main.World.threshold.Residential_buildings) {
                    Main.World.threshold.Residential_buildings[this.entity.Threshold_id].Built++;
                    this.City.Threshold.Residential_buildings[this.entity.Threshold_id].Built++;
                }
            }
            for (int index = 0; index < this.Entity.Storage.Length; ++index)
                this.City.AddGoodsCapacity((GoodsEntity)this.Entity.Storage[index].Goods, this.Entity.Storage[index].Capacity);
            for (int index = 0; index < this.Entity.Goods_needed.Length; ++index)
                this.City.Goods_stats.RegisterUpkeep(this.Entity.Goods_needed[index].Consumes, this.Entity.Goods_needed[index].Goods.Entity);
            // A loaded building already carries tax_per_person from SetData, so its tax setup is
            // skipped. A new one with Tax 5, 10 residents and M_taxes 1 adds 50.
            if (this.tax_per_person != -1)
                return;
            this.tax_per_person = this.Entity.Tax;
            this.last_tax = (int)(this.tax_per_person * this.people.Count * (double)Main.World.Limitations.M_taxes + 0.5);
            lock (this.City.taxes)
                this.City.taxes[this.Entity.Inhabitants_type.Entity.Threshold_id] += this.last_tax;
        }
        public void Upgrade() => this.Upgrade(null);
        /// <summary>
        /// Replaces the entity with the given or default upgrade in place, moving every city total
        /// from the old entity to the new one and parking residents until FinishUpgrade.
        /// </summary>
        public void Upgrade(ResidentialBuildingEntity upgrade) {
            upgrade = upgrade ?? this.Entity.Upgrade.Entity;
            if (upgrade == null || !this.tile.CanChunkBuild())
                return;
            Main.World.force_check_people = true;
            // Counts residents before destroying them so the placeholder container can be sized to
            // the same number.
            this.people.Recalculate(this.City.inhabitants);
            int count = this.people.Count;
            this.people.Destroy(this.City.inhabitants, this.People_type);
            lock (Main.World.residence_upgrades)
                Main.World.residence_upgrades.Add(this);
            lock (Main.World.threshold.Residential_buildings) {
                Main.World.threshold.Residential_buildings[this.entity.Threshold_id].Built--;
                this.City.Threshold.Residential_buildings[this.entity.Threshold_id].Built--;
            }
            lock (this.City.taxes)
                this.City.taxes[this.Entity.Inhabitants_type.Entity.Threshold_id] -= this.last_tax;
            this.ApplyRemoveCost();
            // The new entity's storage is added before the old one's is removed, in place of a
            // removal that would drop capacity first.
            for (int index = 0; index < upgrade.Storage.Length; ++index)
                this.City.AddGoodsCapacity((GoodsEntity)upgrade.Storage[index].Goods, upgrade.Storage[index].Capacity);
            for (int index = 0; index < this.Entity.Storage.Length; ++index)
                this.City.AddGoodsCapacity((GoodsEntity)this.Entity.Storage[index].Goods, -this.Entity.Storage[index].Capacity);
            for (int index = 0; index < this.Entity.Goods_needed.Length; ++index)
                this.City.Goods_stats.RegisterUpkeep(-this.Entity.Goods_needed[index].Consumes, this.Entity.Goods_needed[index].Goods.Entity);
            // Upkeep is removed while entity is still the old type and added after the swap, so
            // the world total moves to the new type.
            this.entity.RemoveWorldUpkeep();
            this.ClearEntrances();
            this.Entity = upgrade;
            this.entity = Entity;
            this.entity.AddWorldUpkeep();
            this.SetEntrances();
            this.RedrawMap();
            this.happiness_flags.ClearGoodsProvided();
            this.InvokeOnTiles(_tile => _tile.InvalidateGraphics());
            for (int index = 0; index < this.Entity.Goods_needed.Length; ++index)
                this.City.Goods_stats.RegisterUpkeep(this.Entity.Goods_needed[index].Consumes, this.Entity.Goods_needed[index].Goods.Entity);
            // Placeholder container sized to the old count; residence_upgrades keeps the building
            // queued for FinishUpgrade.
            this.people = new ResidenceContainer(count);
            lock (Main.World.threshold.Residential_buildings) {
                Main.World.threshold.Residential_buildings[this.entity.Threshold_id].Built++;
                this.City.Threshold.Residential_buildings[this.entity.Threshold_id].Built++;
            }
            // Tax restarts from the new entity's base tax on the placeholder's count until the
            // next goods cycle.
            this.tax_per_person = this.Entity.Tax;
            this.last_tax = (int)(this.tax_per_person * this.people.Count * (double)Main.World.Limitations.M_taxes + 0.5);
            lock (this.City.taxes)
                this.City.taxes[this.Entity.Inhabitants_type.Entity.Threshold_id] += this.last_tax;
            this.ApplyBuildCost();
            this.InvalidateRoad();
            // Runs one goods cycle at once so cap, goods and tax match the new entity straight
            // away.
            this.UpdateGoodsNeed(1);
            // A selected building is deselected and reselected so the selection shows the new
            // entity.
            if (Main.World.selected.User != this)
                return;
            Main.World.selected.Deselect();
            Main.World.selected.Select(this);
        }
        /// <summary>
        /// Second half of Upgrade and of the resize in UpdatePeople: takes the count from the
        /// placeholder, gets a real residence sized by Entity.Inhabitants, and re-adds that many
        /// residents if the city can grow this type.
        /// </summary>
        public void FinishUpgrade() {
            int count = this.people.Count;
            this.people = this.City.inhabitants.GetResidence(this.Entity.Inhabitants);
            if (!this.City.CanGrow(this.Entity.Inhabitants_type.Entity.Type_id))
                return;
            this.people.AddPeople(this.City.inhabitants, this.Entity.Inhabitants_type.Entity.Type_id, count, this.Id_building, 127);
        }
        public override ContextTemplate GetContextControl() => new ResidenceContext(this);
        /// <summary>
        /// Counts the needed services unlocked in the city; a destroyed or city-less building gives
        /// 0.
        /// </summary>
        public int GetServicesCount() {
            if (this.destroyed || this.City == null)
                return 0;
            int servicesCount = 0;
            for (int index = 0; index < this.Entity.Service_needed.Length; ++index) {
                if (this.City.Threshold.Services[this.Entity.Service_needed[index].Entity.Threshold_id].Unlocked)
                    ++servicesCount;
            }
            return servicesCount;
        }
        public int GetRested() => this.people.GetRested(this.City.inhabitants);
        public int GetRestedAtHome() => this.people.GetRestedAtHome(this.City.inhabitants);
        public int GetResting() => this.people.GetResting(this.City.inhabitants);
        public int GetWorking() => this.people.GetWorking(this.City.inhabitants);
        public void ChangeRest(int amount) => this.people.ChangeRest(this.City.inhabitants, this.Entity.Inhabitants_type.Entity.Type_id, amount);
        public float GetRestSpeed() => this.GetValueByHappiness(this.Entity.Rest_happiness_influence);
        public bool IsGoodsProvided(int id) => (goods_provided & 1 << id) > 0;
        public override bool IsServiceProvided(int id) => (services_provided & 1 << id) > 0;
        /// <summary>
        /// Maps a service entity to its index in Service_needed; a service the entity does not need
        /// is reported as not provided.
        /// </summary>
        public bool IsServiceProvided(ServiceEntity service) {
            for (int index = 0; index < this.Entity.Service_needed.Length; ++index) {
                if (this.Entity.Service_needed[index].Entity == service)
                    return this.IsServiceProvided(index);
            }
            return false;
        }
        private int Min(int a, int b) => a < b ? a : b;
        protected override Type GetEntityType() => typeof(ResidentialBuildingEntity);
        public void AddStation(PeopleTransferCity station) => this.stations.AddSingle(station);
        public void RemoveStation(PeopleTransferCity station) => this.stations.Remove(station);
        /// <summary>
        /// Needs more people only when no resident is rested and the building is below its cap;
        /// read in Update to ask the Relocator.
        /// </summary>
        public void RequestForMorePeople() => this.needs_to_grow = this.Rested == 0 && this.Inhabitants < this.Max_inhabitants;
        /// <summary>
        /// Moves one resident from another building: one is removed there and one is added here
        /// with rest byte.MaxValue, and both Rested counts are adjusted by hand.
        /// </summary>
        public void GetPeopleFrom(ResidentialBuildingUser other) {
            if (this.Inhabitants >= this.Max_inhabitants)
                return;
            --other.Rested;
            other.people.Kill(this.City.inhabitants, other.People_type);
            this.people.AddPeople(this.City.inhabitants, this.People_type, 1, this.Id_building, byte.MaxValue);
            ++this.Rested;
        }
        /// <summary>
        /// Adds this entity's storage capacity to the city again.
        /// </summary>
        public override void RecalculateStorage() {
            for (int index = 0; index < this.Entity.Storage.Length; ++index)
                this.City.AddGoodsCapacity((GoodsEntity)this.Entity.Storage[index].Goods, this.Entity.Storage[index].Capacity);
        }
        /// <summary>
        /// Writes a format marker, the base data, then timers, cap, happiness, tax, provided bits
        /// and happiness flags; SetData reads them in this order.
        /// </summary>
        public override void GetData(SavingHeader header, SavingStream stream) {
            stream += (byte)15;
            base.GetData(header, stream);
            stream += this.grow_timer.progress;
            stream += this.goods_timer.progress;
            stream += this.max_inhabitants;
            stream += this.Happiness;
            stream += this.tax_per_person;
            stream += this.goods_provided;
            stream += this.services_provided;
            this.happiness_flags.GetData(stream);
        }
        /// <summary>
        /// Writes the residence container, then each resident in its slice of the city's
        /// inhabitants.
        /// </summary>
        public override void GetDataCustom(SavingHeader header, SavingStream stream) {
            this.people.GetData(header, stream);
            for (int spacePosition = this.people.Space_position; spacePosition < this.people.Space_end; ++spacePosition)
                this.City.inhabitants[spacePosition].GetData(stream);
        }
        /// <summary>
        /// Reads fields in the order GetData writes them, raises the cap to at least
        /// Initial_inhabitants, and re-registers the happiness problem when unhappy.
        /// </summary>
        public override void SetData(SavingHeader header, ReadingStream stream) {
            int format_marker = (byte)stream;
            base.SetData(header, stream);
            this.Entity = this.entity as ResidentialBuildingEntity;
            this.grow_timer = new STVisual.Utility.Timer(1f);
            this.grow_timer.progress = (float)stream;
            this.goods_timer = new STVisual.Utility.Timer(1f);
            this.goods_timer.progress = (float)stream;
            this.max_inhabitants = (int)stream;
            this.max_inhabitants = this.Entity.Initial_inhabitants <= this.max_inhabitants ? this.max_inhabitants : this.Entity.Initial_inhabitants;
            this.Happiness = (float)stream;
            this.tax_per_person = (int)stream;
            this.goods_provided = (short)stream;
            this.services_provided = (short)stream;
            if ((double)this.Happiness < 0.800000011920929)
                Main.World.Problems.Happiness.Register(this);
            // Happiness flags are read only from saves newer than the version checked; older saves
            // keep the default flags.
            if (!(header.version > new STVisual.Utility.Version(0U, 1U, 55U)))
                return;
            this.happiness_flags = new HappinessFlags(stream);
        }
        /// <summary>
        /// Reads residents back into their slice, refreshes the city's per-type totals, then resets
        /// the tax share as tax_per_person × count.
        /// </summary>
        public override void SetDataCustom(SavingHeader header, ReadingStream stream) {
            this.people.SetData(header, stream);
            byte people_type = this.Entity.Inhabitants_type.Entity.Type_id;
            for (int spacePosition = this.people.Space_position; spacePosition < this.people.Space_end; ++spacePosition)
                this.City.inhabitants.items[spacePosition].SetData(people_type, header, stream, this.Id_building);
            this.City.inhabitants.SetDataType(people_type, this.people.Count, this.people.GetResting(this.City.inhabitants), this.people.GetWorking(this.City.inhabitants));
            lock (this.City.taxes) {
                this.City.taxes[this.Entity.Inhabitants_type.Entity.Threshold_id] -= this.last_tax;
                this.last_tax = this.tax_per_person * this.people.Count;
                this.City.taxes[this.Entity.Inhabitants_type.Entity.Threshold_id] += this.last_tax;
            }
        }
        /// <summary>
        /// True when empty or when at least one resident is rested.
        /// </summary>
        public bool HasPassengers() => this.Inhabitants == 0 || this.people.HasRested(this.City.inhabitants);
        /// <summary>
        /// Happiness inputs updated once per second: a travel countdown and the goods seen provided
        /// since the last goods cycle.
        /// </summary>
        private struct HappinessFlags {
            /// <summary>
            /// Countdown set to byte.MaxValue by SetCanTravel(true) and lowered by one per Update,
            /// so travel stays true for 255 calls after the last set.
            /// </summary>
            private byte travel;
            public short Goods_provided { get; private set; }
            public bool Can_travel => this.travel > 0;
            public HappinessFlags(ReadingStream stream) {
                this.travel = (byte)(int)(byte)stream;
                this.Goods_provided = (short)stream;
            }
            public void Update(ResidentialBuildingUser residence) {
                if (this.travel > 0)
                    --this.travel;
                // Adds the building's current provided bits; they are cleared again by
                // ClearGoodsProvided on each goods cycle.
                this.Goods_provided |= residence.goods_provided;
            }
            public bool AreGoodsNeeded(int id) => (Goods_provided & 1 << id) > 0;
            public void ClearGoodsProvided() => this.Goods_provided = 0;
            public void SetCanTravel(bool value) => this.travel = value ? byte.MaxValue : (byte)0;
            /// <summary>
            /// Written in the same order the ReadingStream constructor reads.
            /// </summary>
            public void GetData(SavingStream stream) {
                stream += this.travel;
                stream += this.Goods_provided;
            }
        }
    }
}
