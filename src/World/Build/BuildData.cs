/*
 * Holds the state of the world's build tool and drives it each frame. That state covers the active
 * BuildID, the IBuildMode object made for it, the lists of items to build, remove and show as
 * helpers, their cost, the cost panel and the undo history. SetBuildMode picks a build or remove
 * mode object from the BuildID, the remove flags and Entity_id, and passes this object to it. The
 * mode's Update runs after the lists are cleared and before the build cost is read from items.
 * Update reads hotkeys, refreshes costs, and on a click applies the mode, records history, charges
 * the cost and rebuilds the preview. Draw renders the lists as tinted sprites or ghosts under
 * update_lock, and Invalidate clears them either at once or after a frame countdown.
 */
using STMG.Drawing;
using STMG.Utility;
using STVisual.Threading;
using STVisual.Utility;
using Microsoft.Xna.Framework;
using System;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.Threading;
using Sweet_Transit.UIPresets.HudPanels;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.GameData;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.CustomGraphics.Shapes;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.UIPresets;

namespace Sweet_Transit.World.Build {

	/// <summary>
	/// In the entity editor the constructor creates only the items list, so in that state
	/// remove_items, helpers, Cost, history, update_lock, the cost panel and border stay null.
	/// </summary>
	public class BuildData {

		/// <summary>
		/// When set, it receives each accepted click's list before the mode applies it, with true
		/// for a removal and false for a build.
		/// </summary>
		public CuratedBuild curation;

		/// <summary>
		/// Non-null only between BlockBuild and UnblockBuild. While it is set, clicks skip history
		/// recording, Draw pulses its sprites and GetLimitationClosest searches it.
		/// </summary>
		public GrowArray<BuildItemSettings> limitation;

		public WorldUser selection_dummy;

		/// <summary>
		/// Undo and redo store. Update records into it on accepted clicks, and the undo and redo
		/// hotkeys replay it.
		/// </summary>
		internal BuildHistory history;
        #region colors
        /// <summary>
        /// These accessors read Defaults on every access instead of caching, so a change in
        /// Defaults is seen by the next caller.
        /// </summary>
        public static Color Color_helpers {
			get {
				return Defaults.color_helpers;
			}
		}

		public static Color Color_build {
			get {
				return Defaults.color_item_build;
			}
		}

		public static Color Color_invalid {
			get {
				return Defaults.color_item_invalid;
			}
		}

		public static Color Color_remove {
			get {
				return Defaults.color_item_remove;
			}
		}

		public static Color Color_ui_build {
			get {
				return Defaults.color_ui_build;
			}
		}

		public static Color Color_ui_remove {
			get {
				return Defaults.color_ui_remove;
			}
		}

		public static Color Color_world_not_important {
			get {
				return Defaults.color_world_not_important;
			}
		}

		public static Color Color_world_can_destroy {
			get {
				return Defaults.color_world_can_destroy;
			}
		}

		public static Color Color_world_collision {
			get {
				return Defaults.color_world_collision;
			}
		}

		public static Color Color_world_selection {
			get {
				return Defaults.color_world_selection;
			}
		}

		public static Color Color_world_influence_positive {
			get {
				return Defaults.color_world_influence_positive;
			}
		}

		public static Color Color_world_influence_negative {
			get {
				return Defaults.color_world_influence_negative;
			}
		}

		public static Color Color_world_water {
			get {
				return Defaults.color_world_water;
			}
		}

        public static Color Color_world_water_build {
            get {
                return Defaults.color_world_water_build;
            }
        }

        public static Color Color_world_mountain {
			get {
				return Defaults.color_world_mountain;
			}
		}

		public static Color Color_world_cant_build {
			get {
				return Defaults.color_world_cant_build;
			}
		}

		/// <summary>
		/// Unlike the others, this value is a Vector3 and not a Color.
		/// </summary>
		public static Vector3 Color_world_water_reflection {
			get {
				return Defaults.color_world_water_reflection;
			}
		}
        #endregion
        /// <summary>
        /// Each list getter first runs a pending deferred clear when the countdown is above zero,
        /// so a caller never reads entries that Invalidate meant to drop. At 0 or -1 the list is
        /// returned as is.
        /// </summary>
        public DynamicArray<BuildItemSettings> Items {
			get {
				if (invalidation_pending > 0) {
					FinishInvalidationPending();
				}
				return items;
			}
		}

		public DynamicArray<BuildItemSettings> Remove_items {
			get {
				if (invalidation_pending > 0) {
					FinishInvalidationPending();
				}
				return remove_items;
			}
		}

		public DynamicArray<BuildItemSettings> Helpers {
			get {
				if (invalidation_pending > 0) {
					FinishInvalidationPending();
				}
				return helpers;
			}
		}

		/// <summary>
		/// Countdown for deferred clearing. -1 means nothing is pending, Invalidate sets 3 for a
		/// non-forced rails build, and Update lowers it by one per call. Trace: 3, 2, 1, 0, and
		/// then the fourth Update after Invalidate clears the lists and sets -1.
		/// </summary>
		private int invalidation_pending;

		/// <summary>
		/// Cleared by every Invalidate.
		/// </summary>
		public bool debug;

		/// <summary>
		/// True while removing; read it through Remove_mode. SetBuildMode forces it back to false
		/// for Warehouse, Blueprint, the default case, and rail types when Limitations.D_rails is
		/// off.
		/// </summary>
		private bool remove;

		/// <summary>
		/// Chooses RemoveSmart over the type-specific remover for the ids that offer both. The
		/// hotkeys set it before flipping Remove_mode, so the rebuilt mode already sees it.
		/// </summary>
		public bool remove_general;

		/// <summary>
		/// Reset to false by every SetBuildMode call, then set again only for Tile, Tree and Deco.
		/// </summary>
		internal bool build_on_hold;

		private DynamicArray<BuildItemSettings> items;

		private DynamicArray<BuildItemSettings> remove_items;

		private DynamicArray<BuildItemSettings> helpers;

		private int items_count;

		/// <summary>
		/// Snapshot of the precise-build key taken in Invalidate. Update compares the live key with
		/// it and rebuilds the preview when the key is pressed or let go.
		/// </summary>
		public bool last_precise;

		/// <summary>
		/// Whether the camera was past the map zoom threshold at the last check. Update and
		/// UpdateMapMode compare it with the live zoom, so the world map is fully rerendered once
		/// on entering map view rather than every frame.
		/// </summary>
		private bool last_map;

		/// <summary>
		/// Setting the same value does nothing. Otherwise the mode for the current build_id is
		/// rebuilt and helpers are dropped; for example, turning removal on in Rails gives
		/// RemoveRails, or RemoveSmart when remove_general is set.
		/// </summary>
		public bool Remove_mode {
			get {
				return remove;
			}
			set {
				if (remove == value) {
					return;
				}
				remove = value;
				SetBuildMode(build_id);
				helpers.Clear();
			}
		}

		private IBuildMode build_mode;

		private BuildID build_id;

		/// <summary>
		/// The removal part is rebuilt every Update, and the build part is added after each mode
		/// Update. Valid gates both applying a click and the valid tint in Draw.
		/// </summary>
		public BuildCost Cost;

		public bool draw_selection_rectangle;

		/// <summary>
		/// Rotation step in the range 0 to 3, wrapped by the rotate hotkeys.
		/// </summary>
		public int direction;

		/// <summary>
		/// Cycles through 0 to 2047 with the variation hotkey.
		/// </summary>
		public int variation;

		/// <summary>
		/// Reset to 0 on Enable and after each click or preview rebuild in Update.
		/// </summary>
		public float distance;

		private ShapeRectangle selection_rectangle;

		private ShapeGrid world_grid;

		private DrawSpriteCollectionLayers draw_collection;

		internal GridBorder border;

		/// <summary>
		/// Draw holds this lock while it reads the item lists.
		/// </summary>
		public LockInt update_lock;

		public EntityWithIcon entity;

		public BuildCostUI build_cost_ui;
		/// <summary>
		/// Counts qualifying items on accepted clicks. When on_build is null the scan stops at the
		/// first one, so it rises by one per click; otherwise every qualifying item is counted.
		/// </summary>
		public int built;
		public BuildID Build_id {
			get {
				return build_id;
			}
			// Clearing removal here means that choosing a build id through this setter always
			// opens its build variant first.
			set {
				remove = false;
				SetBuildMode(value);
			}
		}

		public EntityWithIcon Current_entity {
			get {
				return build_mode.Entity;
			}
		}

		/// <summary>
		/// True before any mode has been set and after SetBuildMode falls to its default case.
		/// </summary>
		public bool Invalid {
			get {
				return build_mode == null;
			}
		}

		/// <summary>
		/// Invalidate resets it to zero; it is set from elsewhere in the assembly.
		/// </summary>
		public Vector3 Building_range { get; internal set; }

		/// <summary>
		/// Packed by SetBlockRange as (x, z, range), or zero when there is none. Both Invalidate
		/// and SetBuildMode reset it.
		/// </summary>
		public Vector3 Block_range { get; private set; }
		/// <summary>
		/// Index into the entity list for the current id. SetBuildMode reduces it modulo that
		/// list's length and, for most ids, stores the result back.
		/// </summary>
		public int Entity_id { get; private set; }

		public IBuildMode Build_mode {
			get {
				return build_mode;
			}
		}
		/// <summary>
		/// Flipped by hotkeys. When use_build_ui is off, the cost panel is hidden by opacity rather
		/// than closed.
		/// </summary>
		public bool use_build_view = true;
		public bool use_build_ui = true;
		/// <summary>
		/// Called after each click, once the preview has been rebuilt. While it is set, the click
		/// scans count every qualifying item instead of stopping at the first.
		/// </summary>
		public Action on_build;
		/// <summary>
		/// Starts with Warehouse as the id but with no mode object; a mode exists only after
		/// SetBuildMode runs.
		/// </summary>
		public BuildData() {
			items = new DynamicArray<BuildItemSettings>(8);
			// The entity editor needs only items, so construction stops here.
			if (Main.game_state == GameState.EntityEditor) {
				return;
			}
			remove_items = new DynamicArray<BuildItemSettings>(8);
			helpers = new DynamicArray<BuildItemSettings>(8);
			Cost = new BuildCost();
			history = new BuildHistory();
			update_lock = new LockInt();
			build_cost_ui = new BuildCostUI();
			build_id = BuildID.Warehouse;
			border = new GridBorder();
		}
		#region enable
		/// <summary>
		/// Call this when build mode opens. It picks shaders when a graphics device exists, syncs
		/// last_map with the zoom, rerenders the map if the camera is already zoomed out, resets
		/// the cost panel, and then hides the panel by opacity when the UI toggle is off.
		/// </summary>
		public void Enable() {
			if(Main.graphics != null) {
                SetShaders();
            }
			last_map = Main.World.camera.Zoom < GameWorld.map_zoom_threshold;
			if (last_map) {
				Main.World.world_map.RerenderFull();
			}
			distance = 0f;
			build_cost_ui.ClearItems();
			build_cost_ui.Show();
			if (!use_build_ui) {
				build_cost_ui.HideWithOpacity();
            }
        }

		/// <summary>
		/// Reverses Enable: it restores the default shaders, has the mode invalidate itself, hides
		/// the panel and rerenders the map when a world exists.
		/// </summary>
		public void Disable() {
			GameShaders.SetDefaultShaders(Main.batch_system);
			build_mode?.Invalidate();
			build_cost_ui.Hide();
			Main.World?.world_map?.RerenderFull();
		}

		public void SetShaders() {
			// Build shaders are used only when a world exists and reports that build drawing is
			// wanted; every other case, including no world, falls back to the defaults.
			if (Main.World != null && Main.World.DrawBuildMode()) {
                GameShaders.SetBuildModeShaders(Main.batch_system);
            } else {
                GameShaders.SetDefaultShaders(Main.batch_system);
            }
		}
		#endregion

		#region update
		/// <summary>
		/// Acts only when the zoom has crossed the threshold since last_map was set. Leaving the
		/// map only clears the flag, while entering it sets the flag and rerenders the map once.
		/// </summary>
		public void UpdateMapMode() {
			if (last_map && Main.World.camera.Zoom >= GameWorld.map_zoom_threshold || !last_map && Main.World.camera.Zoom < GameWorld.map_zoom_threshold) {
				if (last_map) {
					last_map = false;
				} else {
					last_map = true;
					Main.World.world_map.RerenderFull();
				}
			}
		}

		/// <summary>
		/// Runs once per frame while building, and the order of its steps matters. Hotkeys may
		/// rebuild the mode before costs are computed, the removal cost is rebuilt from
		/// remove_items, the deferred clear counts down, and queued remove tasks run before the
		/// click or preview logic reads the world.
		/// </summary>
		public void Update() {
			if (UpdateHotkeys()) {
				Defaults.sound_menu_press.Play();
			}
			// The removal cost is recomputed from scratch each frame, because remove_items may
			// have changed since the last one.
			Cost.ClearRemoveCost();
			// Upgrade mode charges only removal entries that carry an entity; other modes pass the
			// whole list.
			if (build_mode is UpgradeMode) {
				for (int i = 0; i < remove_items.Count; i++) {
					if (remove_items[i].entity != null) {
						Cost.AddRemoveCost(remove_items[i].entity);
					}
				}
			} else {
				Cost.AddRemoveCost(remove_items);
			}
			// With resource cheats or in map view nothing is charged, so the combined cost is
			// cleared and the panel is not updated.
			if (Main.World.resource_cheats || last_map) {
				Cost.ClearCombinedCost();
			} else {
				Cost.Update();
				build_cost_ui.SetCost(Cost);
			}
			// One step of the deferred clear; see invalidation_pending for the frame trace.
			if (invalidation_pending > 0) {
				invalidation_pending--;
			} else if (invalidation_pending == 0) {
				FinishInvalidationPending();
			}
			// Runs tasks queued on earlier frames, such as the distributor reconnection queued
			// after a removal, before this frame reads the world.
			if (!Main.World.remove_tasks.Empty) {
				Main.World.remove_tasks.Flush();
			}
			// No click or preview logic runs without a mode or while the world forces people
			// checks.
			if (build_mode == null || Main.World.force_check_people) {
				return;
			}
            if (Pressed()) {
                #region pressed
                // Keeps last_map current, so the map check below and later frames agree.
                UpdateMapMode();
                // A click over UI, during a save or in map view is refused with sound, vibration
                // and the panel floating away. Returning here also skips the invalidation below,
                // so the preview stays as it was.
                if (Main.mouse.on_ui || WorldMaker.Saving == WorldMaker.State.Saving || Main.World.camera.Zoom < GameWorld.map_zoom_threshold) {
                    build_cost_ui.FloatAway();
                    Defaults.sound_error.PlayUI();
                    InputManager.VibrateInvalid();
                    return;
                }
                // An invalid cost skips both scans, so nothing is applied or charged on this
                // click.
                if (Cost.Valid) {
                    bool any = false;
                    if (remove) {
                        // The curator receives the full list, even though the scan below may stop
                        // early.
                        curation?.Record(remove_items.GetReadOnly(), true);
                        for (int i = 0; i < remove_items.Count; i++) {
                            // An entry with no world user qualifies by Can_build. An entry with a
                            // world user must allow destruction and must not be flagged invalid.
                            if (remove_items[i].world_user == null && remove_items[i].Can_build || remove_items[i].world_user != null && remove_items[i].world_user.CanDestroy() && !remove_items[i].invalid) {
                                // The sound plays once, on the first qualifying item, and only for
                                // modes that need no validation and for ids below Blueprint.
                                if (!NeedsValidation() && PlaySounds() && !any) {
                                    Defaults.sound_sell.PlayUI();
                                }
                                any = true;
                                built++;
                                // Without an on_build listener, one qualifying item is enough to
                                // know the click does something, so the scan stops.
                                if (on_build == null) {
                                    break;
                                }
                            }
                        }
                    } else {
                        curation?.Record(items.GetReadOnly(), false);
                        for (int i = 0; i < items.Count; i++) {
                            if (items[i].Can_build) {
                                if (!NeedsValidation() && PlaySounds() && !any) {
                                    Defaults.sound_build.PlayUI();
                                }
                                any = true;
                                built++;
                                if (on_build == null) {
                                    break;
                                }
                            }
                        }
                    }
                    // For ids from Blueprint onward PlaySounds is false, so even a click where
                    // nothing qualified takes the branch below, and NeedsValidation then decides
                    // whether Apply runs.
                    if (!any && PlaySounds()) {
                        Defaults.sound_error.PlayUI();
                        InputManager.VibrateInvalid();
                        build_cost_ui.FloatAway();
                    } else {
                        // History is recorded only when the mode asks for it and no limitation is
                        // active. Outside Tree mode, tree removals are split off from the recorded
                        // removal entries.
                        if (build_mode.Record_history && limitation == null) {
                            history.Record(this);
                            if (build_id != BuildID.Tree) {
                                history.SeparateRemoveItems(typeof(TreeEntity));
                            }
                        }
                        // A mode that needs validation is applied only if something qualified; the
                        // other modes always apply.
                        if (!NeedsValidation() || any) {
                            build_mode.Apply();
                        }
                        if (remove) {
                            InputManager.VibrateRemove();
                        } else {
                            InputManager.VibrateBuild();
                        }
                        // Validating modes skip charging and the build-list count refresh here.
                        if (!NeedsValidation()) {
                            // An upgrade in build mode is never charged here, while an upgrade
                            // removal and every other id are.
                            if (build_id != BuildID.Upgrade || Remove_mode) {
                                Cost.ApplyCost();
                            }
                            // Queued on remove_tasks rather than run immediately; Update flushes
                            // that queue near its start.
                            Main.World.remove_tasks.Add(BuildListUI.UpdateCount, true);
                        }
                    }
                } else if (!Remove_mode && PlaySounds()) {
                    Defaults.sound_error.PlayUI();
                    InputManager.VibrateInvalid();
                }
                build_cost_ui.ClearItems();
                // Forced so that a rails build, which otherwise defers, clears its lists before
                // the mode rebuilds the preview for the next click.
                Invalidate(build_id, true);
                distance = 0f;
                build_mode.Update();
                if (!Main.World.edit_mode) {
                    // Build cost is skipped in edit mode, and for blueprints unless the mode asks
                    // for it. The cast holds because SetBuildMode always makes a BlueprintMode for
                    // that id.
                    if (build_id != BuildID.Blueprint || ((BlueprintMode)build_mode).Calculate_cost) {
                        Cost.AddBuildCost(items);
                    }
                }
                Cost.Update();
                on_build?.Invoke();
                // After a removal the distributor reconnection is queued on remove_tasks and runs
                // at a later flush; after a build it runs at once.
                if (remove) {
                    Main.World.remove_tasks.Add(() => {
                        Main.World.distributors.Invoke((DistributionCenterUser user) => {
                            user.TryGetConnections();
                        });
                    }, true);
                } else {
                    Main.World.distributors.Invoke((DistributionCenterUser user) => {
                        user.TryGetConnections();
                    });
                }
                // Flushes queued worker tasks, passing a callback that flushes graphics.
                ThreadWorker.Tasks.Flush(true, 0, () => {
                    GraphicsWrap.Flush(2, 2);
                });
                #endregion
            } else if (last_precise != Main.keys.BuildPrecise(KeyState.Held) || build_mode.NeedsUpdate() || last_map && Main.World.camera.Zoom >= GameWorld.map_zoom_threshold || !last_map && Main.World.camera.Zoom < GameWorld.map_zoom_threshold) {
                #region needs update
                // This branch is reached when the precise key changed, the mode asks for an
                // update, or the zoom crossed the map threshold. The invalidation is not forced
                // here, so a rails build keeps its lists through the countdown.
                Invalidate(build_id);
                build_cost_ui.ClearItems();
                distance = 0f;
                build_mode.Update();
                if (!Main.World.edit_mode) {
                    if (build_id != BuildID.Blueprint || ((BlueprintMode)build_mode).Calculate_cost) {
                        Cost.AddBuildCost(items);
                    }
                }
                // The grid border is outlined around the removal list in remove mode and around
                // the build list otherwise.
                if (Remove_mode) {
                    border.Add(remove_items, true);
                }
                else {
                    border.Add(items, false);
                }
                // In map view the cost and panel are cleared and a tutorial hint is shown, except
                // for Pollution. Entering map view rerenders the map once.
                if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold) {
                    Cost.Clear();
                    build_cost_ui.ClearItems();
                    build_cost_ui.SetCost(Cost);
                    if (build_id != BuildID.Pollution) {
                        build_cost_ui.SetDescription(Main.data.Localization.GetTutorial("zoom_out_of_map"));
                    }
                    if (!last_map) {
                        last_map = true;
                        Main.World.world_map.RerenderFull();
                    }
                } else if (last_map) {
                    last_map = false;
                }
                Cost.Update();
                #endregion
            }
            else if (Main.mouse.left_cancel_this_frame) {
                // Undo and redo set this flag, so the preview is rebuilt at once against the
                // changed world when no click or other update took this frame.
                Invalidate(build_id, true);
            }
        }

		/// <summary>
		/// Relies on BuildID order: every id declared before Blueprint gets build sounds and error
		/// feedback, while Blueprint and later ids stay silent.
		/// </summary>
		private bool PlaySounds() {
			return build_id < BuildID.Blueprint;
		}

		private bool NeedsValidation() {
			return build_mode.Needs_validation;
		}

        private bool Pressed() {
            // While Shift is held, clicks never build. A click builds as the button is let go, so a
            // drag builds what it spans. Holding the button repeats only in modes that set
            // build_on_hold (tiles, trees, deco).
            if (Main.keys.Shift) {
                return false;
            }
            return Main.mouse.left == KeyState.Released || Main.mouse.left == KeyState.Held && build_on_hold;
        }

		/// <summary>
		/// Returns true when a hotkey changed the remove state, rotation or variation, so Update
		/// plays a press sound. The view toggle, UI toggle, undo, redo and blueprint saving return
		/// false. The view and UI toggles are checked independently, while the rest form a chain in
		/// which at most one acts per frame.
		/// </summary>
		public bool UpdateHotkeys() {
			// Build view can be toggled only for ids below Blueprint. The map is rerendered when
			// zoomed out so it shows the change.
			if (Main.keys.BuildViewToggle() && Build_id < BuildID.Blueprint) {
                use_build_view = !use_build_view;
                SetShaders();
				if (last_map) {
					Main.World.world_map.RerenderFull();
                }
            }
			if (Main.keys.BuildUIToggle()) {
                use_build_ui = !use_build_ui;
				if (use_build_ui) {
					build_cost_ui.ShowWithOpacity();
				} else {
					build_cost_ui.HideWithOpacity();
                }
            }
			if (Main.keys.BuildRemoveToggle()) {
				remove_general = false;
				// Flipping Remove_mode rebuilds the mode with remove_general already set; for
				// example, in Rails this toggle gives RemoveRails and the general one gives
				// RemoveSmart.
				Remove_mode = !remove;
				return true;
			} else if (Main.keys.BuildRemoveToggleGeneral()) {
				remove_general = true;
				Remove_mode = !remove;
				return true;
			} else if (Main.keys.RotateLeft()) {
				// RotateLeft counts up, and 3 wraps to 0.
				direction = (direction == 3) ? 0 : (direction + 1);
				build_mode?.Invalidate();
				return true;
			} else if (Main.keys.RotateRight()) {
				// RotateRight counts down, and 0 wraps to 3.
				direction = (direction == 0) ? 3 : (direction - 1);
				build_mode?.Invalidate();
				return true;
			} else if (Main.keys.ChangeVariation()) {
				// 2047 wraps to 0.
				variation = (variation + 1) % 2048;
				build_mode?.Invalidate();
				return true;
			} else {
				if (Main.keys.BuildUndo()) {
					history.Undo();
					// Setting this flag makes Update's final branch force an invalidation, so the
					// preview matches the world after undo or redo.
					Main.mouse.left_cancel_this_frame = true;
				} else if (Main.keys.BuildRedo()) {
					history.Redo();
					Main.mouse.left_cancel_this_frame = true;
				}
				if (build_id == BuildID.Blueprint && Main.keys.SaveBlueprint()) {
					// The blueprints panel is opened first if it is closed or showing another
					// category, and then the item is saved.
					if (!HudPanel.Opened || HudPanel.Open_category != HudPanel.Category.Blueprints) {
						HudPanel.Open(HudPanel.Category.Blueprints);
                    }
					BlueprintsPanel.SaveItem();
                }
                return false;
            }
		}
        #endregion

        #region build mode and required entities
        /// <summary>
        /// Public entry point. Warehouse always starts in build mode, the world is switched into
        /// build mode if needed, and entity_id is stored before the mode object is made.
        /// </summary>
        public void SetBuildMode(BuildID build_id, int entity_id) {
            if (build_id == BuildID.Warehouse) {
                remove = false;
            }
            if (!Main.World.Build_mode) {
                Main.World.ToggleBuildMode();
            }
            Entity_id = entity_id;
            SetBuildMode(build_id);
        }

        /// <summary>
        /// Creates the mode object for build_id. Invalidate runs first, while the old mode is still
        /// in place, so the old mode is invalidated and the build_id field is updated. Each case
        /// either makes a remover (RemoveSmart when remove_general is set or the id has no
        /// dedicated remover) or reduces Entity_id modulo the matching list and builds with that
        /// entity. For example, Entity_id 7 with five rail types becomes 2. It always returns true.
        /// </summary>
        private bool SetBuildMode(BuildID build_id) {
            Invalidate(build_id);
            if (Main.graphics != null) {
                SetShaders();
            }
            build_on_hold = false;
            build_cost_ui.RemoveControlTips();
            build_cost_ui.SetDescription("");
            // The click that picked a new mode is dropped (the left button reads Up until it is let
            // go), so it neither builds nor drags in it.
            Main.mouse.left_cancel = true;
            Block_range = Vector3.Zero;
            bool show_remove_general = false;
            switch (build_id) {
                case BuildID.Rails:
                    // Rail removal requires Limitations.D_rails; without it this case falls into
                    // building and clears remove.
                    if (remove && Main.World.Limitations.D_rails) {
                        if (remove_general) {
                            build_mode = new RemoveSmart(this);
                        } else {
                            build_mode = new RemoveRails(this);
                        }
                    } else {
                        remove = false;
                        show_remove_general = true;
                        Entity_id %= Main.World.threshold.Rails.Length;
                        build_mode = new BuildRails(this, (RailsEntity)Main.World.threshold.Rails[Entity_id].Entity);
                    }
                    break;
                case BuildID.RailBridge:
                    if (remove && Main.World.Limitations.D_rails) {
                        if (remove_general) {
                            build_mode = new RemoveSmart(this);
                        } else {
                            build_mode = new RemoveRails(this);
                        }
                    } else {
                        remove = false;
                        show_remove_general = true;
                        Entity_id %= Main.World.threshold.Rail_bridges.Length;
                        build_mode = new BuildRailBridge(this, (RailBridgeEntity)Main.World.threshold.Rail_bridges[Entity_id].Entity);
                    }
                    break;
                case BuildID.Blueprint:
                    // A negative Entity_id leaves the blueprint mode without loading any code;
                    // otherwise the index wraps over the saved blueprints.
                    build_mode = new BlueprintMode(this);
                    remove = false;
                    if (Entity_id >= 0) {
                        ((BlueprintMode)build_mode).Load(Main.data.Blueprints[Entity_id % Main.data.Blueprints.Length].Code);
                    }
                    break;
                case BuildID.Train:
                    // Unlike the rail cases, train removal does not depend on Limitations.D_rails.
                    if (remove) {
                        if (remove_general) {
                            build_mode = new RemoveSmart(this);
                        } else {
                            build_mode = new RemoveTrain(this);
                        }
                    } else {
                        show_remove_general = true;
                        Entity_id %= Main.World.threshold.Wagons.Length;
                        build_mode = new BuildTrain(this, (WagonEntity)Main.World.threshold.Wagons[Entity_id].Entity);
                    }
                    break;
                case BuildID.Station:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        Entity_id %= Main.World.threshold.Stations.Length;
                        build_mode = new BuildStation(this, (StationEntity)Main.World.threshold.Stations[Entity_id].Entity);
                    }
                    break;
                case BuildID.StationPlatform:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        Entity_id %= Main.World.threshold.Station_platforms.Length;
                        build_mode = new BuildStationPlatform(this, (StationPlatformEntity)Main.World.threshold.Station_platforms[Entity_id].Entity);
                    }
                    break;
                case BuildID.ManMade:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        Entity_id %= Main.World.threshold.Man_made_decor.Length;
                        build_mode = new BuildManMadeDecor(this, (ManMadeDecorEntity)Main.World.threshold.Man_made_decor[Entity_id].Entity);
                    }
                    break;
                case BuildID.Deposit:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        Entity_id %= Main.World.threshold.Deposits.Length;
                        build_mode = new BuildDeposit(this, (DepositEntity)Main.World.threshold.Deposits[Entity_id].Entity);
                    }
                    break;
                case BuildID.Factory:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        Entity_id %= Main.World.threshold.Factories.Length;
                        build_mode = new BuildFactory(this, (FactoryEntity)Main.World.threshold.Factories[Entity_id].Entity);
                    }
                    break;
                case BuildID.FactoryExpansion:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    }
                    else {
                        Entity_id %= Main.World.threshold.Factory_expansions.Length;
                        build_mode = new BuildFactoryExpansion(this, (FactoryExpansionEntity)Main.World.threshold.Factory_expansions[Entity_id].Entity);
                    }
                    break;
                case BuildID.Plantation:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        Entity_id %= Main.World.threshold.Plantations.Length;
                        build_mode = new BuildPlantation(this, (PlantationEntity)Main.World.threshold.Plantations[Entity_id].Entity);
                    }
                    break;
                case BuildID.DistributionCenter:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        Entity_id %= Main.World.threshold.Distribution_centers.Length;
                        build_mode = new BuildDistributionCenter(this, (DistributionCenterEntity)Main.World.threshold.Distribution_centers[Entity_id].Entity);
                    }
                    break;
                case BuildID.RailSignal:
                    if (remove && Main.World.Limitations.D_rails) {
                        if (remove_general) {
                            build_mode = new RemoveSmart(this);
                        } else {
                            build_mode = new RemoveRailSignal(this);
                        }
                    } else {
                        remove = false;
                        show_remove_general = true;
                        Entity_id %= Main.World.threshold.Rail_signals.Length;
                        build_mode = new BuildRailSignal(this, (RailSignalEntity)Main.World.threshold.Rail_signals[Entity_id].Entity);
                    }
                    break;
                case BuildID.TrainSpawner:
                    if (remove) {
                        if (remove_general) {
                            build_mode = new RemoveSmart(this);
                        } else {
                            build_mode = new RemoveRails(this);
                        }
                    } else {
                        show_remove_general = true;
                        Entity_id %= Main.World.threshold.Rails.Length;
                        build_mode = new BuildTrainSpawner(this, (RailsEntity)Main.World.threshold.Rails[Entity_id].Entity);
                    }
                    break;
                case BuildID.TrainDepot:
                    if (remove) {
                        if (remove_general) {
                            build_mode = new RemoveSmart(this);
                        } else {
                            build_mode = new RemoveRails(this);
                        }
                    } else {
                        show_remove_general = true;
                        Entity_id %= Main.World.threshold.Train_depots.Length;
                        build_mode = new BuildTrainDepot(this, (TrainDepotEntity)Main.World.threshold.Train_depots[Entity_id].Entity);
                    }
                    break;
                case BuildID.CityHall:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        Entity_id %= Main.World.threshold.City_halls.Length;
                        build_mode = new BuildCityHall(this, (CityHallEntity)Main.World.threshold.City_halls[Entity_id].Entity);
                    }
                    break;
                case BuildID.CityBuilding:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        // City buildings come from Main.data, and the wrapped index is not written
                        // back into Entity_id.
                        build_mode = new BuildCityBuilding(this, Main.data.CityBuildings[Entity_id % Main.data.CityBuildings.Length]);
                    }
                    break;
                case BuildID.ResidentialBuilding:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        Entity_id %= Main.World.threshold.Residential_buildings.Length;
                        build_mode = new BuildCityBuilding(this, (ResidentialBuildingEntity)Main.World.threshold.Residential_buildings[Entity_id].Entity);
                    }
                    break;
                case BuildID.CommercialBuilding:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        Entity_id %= Main.World.threshold.Commercial_buildings.Length;
                        build_mode = new BuildCityBuilding(this, (CommercialBuildingEntity)Main.World.threshold.Commercial_buildings[Entity_id].Entity);
                    }
                    break;
                case BuildID.ServiceBuilding:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        Entity_id %= Main.World.threshold.Service_buildings.Length;
                        build_mode = new BuildServiceBuilding(this, (ServiceBuildingEntity)Main.World.threshold.Service_buildings[Entity_id].Entity);
                    }
                    break;
                case BuildID.CityDecoration:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        Entity_id %= Main.World.threshold.City_decorations.Length;
                        build_mode = new BuildCityDecoration(this, (CityDecorationEntity)Main.World.threshold.City_decorations[Entity_id].Entity);
                    }
                    break;
                case BuildID.CityStorage:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        Entity_id %= Main.World.threshold.City_storage.Length;
                        build_mode = new BuildCityStorage(this, (CityStorageEntity)Main.World.threshold.City_storage[Entity_id].Entity);
                    }
                    break;
                case BuildID.Upgrade:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        build_mode = new UpgradeMode(this);
                    }
                    break;
                case BuildID.Road:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        Entity_id %= Main.World.threshold.Roads.Length;
                        build_mode = new BuildRoad(this, (RoadEntity)Main.World.threshold.Roads[Entity_id].Entity);
                    }
                    break;
                case BuildID.Warehouse:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        Entity_id %= Main.World.threshold.Warehouses.Length;
                        build_mode = new BuildWarehouse(this, (WarehouseEntity)Main.World.threshold.Warehouses[Entity_id].Entity);
                    }
                    break;
                case BuildID.WarehouseExpansion:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        Entity_id %= Main.World.threshold.Warehouse_expansions.Length;
                        build_mode = new BuildWarehouseExpansion(this, (WarehouseExpansionEntity)Main.World.threshold.Warehouse_expansions[Entity_id].Entity);
                    }
                    break;
                case BuildID.Bridge:
                    if (remove) {
                        build_mode = new RemoveSmart(this);
                    } else {
                        Entity_id %= Main.World.threshold.Bridges.Length;
                        build_mode = new BuildBridge(this, (BridgeEntity)Main.World.threshold.Bridges[Entity_id].Entity);
                    }
                    break;
                case BuildID.Tile:
                    // Tiles, trees and deco keep building while the button is held.
                    build_on_hold = true;
                    if (remove) {
                        // Tile removal reuses BuildTile with no tile.
                        build_mode = new BuildTile(this, null);
                    } else {
                        build_mode = new BuildTile(this, Main.data.Tiles[Entity_id % Main.data.Tiles.Length]);
                    }
                    break;
                case BuildID.Tree:
                    build_on_hold = true;
                    if (remove) {
                        build_mode = new RemoveTree(this, Main.data.Trees[Entity_id % Main.data.Trees.Length]);
                    } else {
                        build_mode = new BuildTree(this, Main.data.Trees[Entity_id % Main.data.Trees.Length]);
                    }
                    break;
                case BuildID.Deco:
                    build_on_hold = true;
                    if (remove) {
                        build_mode = new RemoveDeco(this, Main.data.Deco[Entity_id % Main.data.Deco.Length]);
                    } else {
                        build_mode = new BuildDeco(this, Main.data.Deco[Entity_id % Main.data.Deco.Length]);
                    }
                    break;
                // Any id without a case, Pollution among them, leaves no mode, so Invalid becomes
                // true and Update returns early.
                default:
                    remove = false;
                    if (build_mode != null) {
                        build_mode.Invalidate();
                        build_mode = null;
                    }
                    break;
            }
            // Every id except Blueprint and Pollution gets the build/remove toggle tip. The
            // general removal toggle is shown only where the case set show_remove_general.
            switch (build_id) {
                case BuildID.Blueprint:
                    break;
                case BuildID.Pollution:
                    break;
                default:
                    build_cost_ui.AddBuildRemoveToggle();
                    break;
            }
            if (show_remove_general) {
                build_cost_ui.AddBuildRemoveToggleGeneral();
            }
            if (build_id != BuildID.Pollution) {
                build_cost_ui.AddUIToggle();
            }
            // Cleared so the next Update compares the zoom afresh. If the camera is already zoomed
            // out, that Update takes the preview branch and rerenders the map.
            last_map = false;
            return true;
        }
        #endregion

        /// <summary>
        /// Draws the current preview into layer under update_lock. Removal entries go to sub-layer
        /// 2; build entries, helpers and limitation sprites go to sub-layer 1; the border is drawn
        /// straight into layer. The sub-layers are then transferred in the order 0, 2, 1 and
        /// cleared for the next call.
        /// </summary>
        public void Draw(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer) {
			if (draw_collection == null) {
				draw_collection = new DrawSpriteCollectionLayers(3);
			}
			// Nothing is drawn while the two mouse world positions differ.
			if (Main.mouse.mouse_world != Main.mouse.mouse_world_raw) {
				return;
			}
			if (items.Count != items_count) {
				items_count = items.Count;
			}
			lock (update_lock) {
				GenerateInfo(camera);
				// An upgrade in build mode shows no removal entries.
				if (build_id != BuildID.Upgrade || remove) {
					for (int i = 0; i < remove_items.Count; i++) {
						if (remove_items[i].world_user == null) {
							remove_items[i].sprite?.Draw(draw_collection[2], remove_items[i].frame, remove_items[i].direction, remove_items[i].screen_position, (remove_items[i].Can_build) ? Color_remove : Color_invalid, camera.Zoom, ChunkDrawHelper.direction_sprite);
						} else {
							// A removal of a world user is tinted valid only if it can be
							// destroyed, the whole cost is valid and the entry is not flagged.
							bool valid = remove_items[i].world_user.CanDestroy() && Cost.Valid && !remove_items[i].invalid;
							// An entry without its own sprite shows the existing object as a
							// ghost, unless that object is already destroyed.
							if (remove_items[i].sprite == null && !remove_items[i].world_user.destroyed) {
								remove_items[i].world_user.DrawGhost(camera, draw_collection, valid ? Color_remove : Color_invalid);
							} else {
								remove_items[i].sprite?.Draw(draw_collection[2], remove_items[i].frame, remove_items[i].direction, remove_items[i].screen_position, valid ? Color_remove : Color_invalid, camera.Zoom, ChunkDrawHelper.direction_sprite);
							}
						}
					}
				}
				// Upgrade shows ghosts of the buildings being upgraded. Ids below Blueprint draw
				// sprites with their sort offset, and Blueprint and later ids draw sprites without
				// it.
				if (build_id == BuildID.Upgrade && !remove) {
					for (int i = 0; i < items.Count; i++) {
						if (items[i].world_user != null) {
							items[i].world_user.DrawGhost(camera, draw_collection, items[i].invalid || !Cost.Valid ? Color_invalid : Color_build);
						}
					}
				} else if (build_id < BuildID.Blueprint) {
					for (int i = 0; i < items.Count; i++) {
						items[i].sprite?.Draw(draw_collection[1], items[i].frame, items[i].direction, items[i].screen_position, items[i].invalid || !Cost.Valid ? Color_invalid : Color_build, camera.Zoom, ChunkDrawHelper.direction_sprite, items[i].sort_offset);
					}
				} else {
					for (int i = 0; i < items.Count; i++) {
						Color c = items[i].invalid || !Cost.Valid ? Color_invalid : Color_build;
                        // A valid item carrying a Color in buffer keeps that colour, even when the
                        // overall cost is invalid.
                        if (!items[i].invalid && items[i].buffer is Color) {
							c = (Color)items[i].buffer;
						}
						items[i].sprite?.Draw(draw_collection[1], items[i].frame, items[i].direction, items[i].screen_position, c, camera.Zoom, ChunkDrawHelper.direction_sprite);
					}
				}
				// Sorted before helpers and limitation sprites are added, so those are not part of
				// this sort.
				draw_collection[1].Sort();
				draw_collection[2].Sort();
				for (int i = 0; i < helpers.Count; i++) {
					helpers[i].GenerateInfo(camera);
					// Helpers flagged with buffer_bool pulse with the problem-icon opacity. That
					// factor is multiplied into the zoom argument.
					helpers[i].sprite?.Draw(draw_collection[1], helpers[i].frame, helpers[i].direction, helpers[i].screen_position, Color_helpers, (helpers[i].buffer_bool ? WorldProblemIcons.GetOpacity() : 1f) * camera.Zoom, ChunkDrawHelper.direction_sprite);
				}
				if (limitation != null) {
					for(int i = 0; i < limitation.Count; i++) {
						// The pulse factor sin(t*3)*0.25+0.75 runs from 0.5 to 1, and the extra
						// 0.8 gives 0.4 to 0.8. Positions go through WorldToScreen because these
						// entries never pass through GenerateInfo.
						limitation[i].sprite?.Draw(draw_collection[1], limitation[i].frame, limitation[i].direction, camera.WorldToScreen(limitation[i].position), Defaults.color_selection_help * ((float)Math.Sin(Main.World.Real_time_total * 3f) * 0.25f + 0.75f) * 0.8f, camera.Zoom, ChunkDrawHelper.direction_sprite);
					}
				}
                border.Draw(camera, layer, remove ? Color_remove : Color_build);
                draw_collection[0].Transfer(layer);
				draw_collection[2].Transfer(layer);
				draw_collection[1].Transfer(layer);
				draw_collection[0].Clear();
				draw_collection[1].Clear();
				draw_collection[2].Clear();
			}
        }

		/// <summary>
		/// Draws the cursor grid. Its scale pulses 1 ± 0.1 with the frame count and shifts by +0.1
		/// while the button is held or -0.1 otherwise, so it ranges from 0.8 to 1.2; for example,
		/// held with the sine at 1 gives 1.2.
		/// </summary>
		public void DrawGrid() {
			if (world_grid == null) {
				world_grid = new ShapeGrid(15);
			}
			world_grid.Calculate(Main.mouse.mouse_screen, Main.World.camera.WorldToScreen(Main.mouse.mouse_world_clamped), 1f + (float)Math.Sin(Main.World.frames_total * 0.01f) * 0.1f + ((Main.mouse.left == KeyState.Held) ? 0.1f : -0.1f), Main.World.camera, (remove) ? Color_ui_remove : Color_ui_build, 6f);
			world_grid.Draw();
		}

		/// <summary>
		/// Draws only when a mode has set draw_selection_rectangle since the last Invalidate. The
		/// rectangle spans from the left-press world point to the current mouse.
		/// </summary>
		public void DrawSelectionRectangle() {
			if (!draw_selection_rectangle) {
				return;
			}
			if (selection_rectangle == null) {
				selection_rectangle = new ShapeRectangle();
			}
			selection_rectangle.Calculate(Main.mouse.mouse_world, Main.mouse.mouse_world_left, Main.World.camera, (remove) ? Color_ui_remove : Color_ui_build, 6f);
			selection_rectangle.Draw();
		}

		/// <summary>
		/// Queries collision layer 0 at position with the given shape and adds each tree or deco
		/// found to the removal list through RemoveTree and RemoveDeco. Other objects are left
		/// alone.
		/// </summary>
		public void AddRemoveObjects(ICollision collision, Vector3 position) {
			DynamicArray<CollisionPosition> collisions = collision.GetCollisions(Main.World.collisions[0], position);
			for (int i = 0; i < collisions.Count; i++) {
				if (collisions[i].user is TreeUser) {
					RemoveTree.AddTree((TreeUser)collisions[i].user, this);
				} else if (collisions[i].user is DecoUser) {
					RemoveDeco.AddDeco((DecoUser)collisions[i].user, this);
				}
			}
		}

		/// <summary>
		/// Refreshes screen data for build and removal entries; helpers refresh their own data in
		/// Draw.
		/// </summary>
		private void GenerateInfo(Camera camera) {
			for (int i = 0; i < items.Count; i++) {
				items[i].GenerateInfo(camera);
			}
			for (int i = 0; i < remove_items.Count; i++) {
				remove_items[i].GenerateInfo(camera);
			}
		}

		/// <summary>
		/// Resets the per-preview state. Clearing is immediate except for a rails build that is
		/// neither forced nor cancelled, which starts the three-frame countdown instead. When the
		/// id changed, the field is updated and the call repeats once without forced, which
		/// re-decides deferral for the new id and invalidates the current mode object.
		/// </summary>
		public void Invalidate(BuildID build_id, bool forced = false) {
			if ((build_id != BuildID.Rails || remove) || forced || Main.mouse.left_cancel) {
				FinishInvalidationPending();
			} else {
				invalidation_pending = 3;
			}
			debug = false;
			Building_range = Vector3.Zero;
			Block_range = Vector3.Zero;
			border.Clear();
			// Taking the snapshot here stops Update's precise-key check from firing again right
			// after this call.
			last_precise = Main.keys.BuildPrecise(KeyState.Held);
			draw_selection_rectangle = false;
			Cost.Clear();
			if (this.build_id != build_id) {
				this.build_id = build_id;
				Invalidate(build_id);
				return;
			}
			if (build_mode != null) {
				build_mode.Invalidate();
			}
		}

		/// <summary>
		/// Packs the user's ground position and range into one vector: X stays, Y takes Z and Z
		/// takes the range. Position (10, 2, 30) with range 5 gives (10, 30, 5), and a null user
		/// resets the value to zero.
		/// </summary>
		public void SetBlockRange(WorldUser user, float range) {
			if (user == null) {
				Block_range = Vector3.Zero;
				return;
			}
			Vector3 p = user.position;
			p.Y = p.Z;
			p.Z = range;
			Block_range = p;
		}

		/// <summary>
		/// Starts an empty limitation list. While it exists, history is not recorded and Draw
		/// pulses its entries.
		/// </summary>
		public void BlockBuild() {
			limitation = new GrowArray<BuildItemSettings>(8);
		}

		public void UnblockBuild() {
			limitation = null;
		}

		/// <summary>
		/// -1 marks nothing pending, so neither Update nor the getters clear again until the next
		/// deferral.
		/// </summary>
		private void FinishInvalidationPending() {
			invalidation_pending = -1;
			items.Clear();
			remove_items.Clear();
			helpers.Clear();
		}

		/// <summary>
		/// Returns the drag rectangle between the tile-clamped left-press point and the clamped
		/// mouse position. X and Z are swapped independently so that start holds the minimum, and Y
		/// is left as is. Start (5,0,2) and end (1,0,8) become (1,0,2) and (5,0,8).
		/// </summary>
		public static void GetRectangle(out Vector3 start, out Vector3 end) {
			start = WorldChunkHandler.ClampToTile(Main.mouse.mouse_world_left);
			end = Main.mouse.mouse_world_clamped;
			if (start.X > end.X) {
				float p = start.X;
				start.X = end.X;
				end.X = p;
			}
			if (start.Z > end.Z) {
				float p = start.Z;
				start.Z = end.Z;
				end.Z = p;
			}
		}
		/// <summary>
		/// Returns a new WagonUser used only to carry a position: that of the non-dummy limitation
		/// entry nearest the camera look-at point, using the world user's position when the entry
		/// has one. Ties go to the later entry. With no limitation the wagon is returned as
		/// constructed, and with only dummy entries its position is Vector3.Zero.
		/// </summary>
		public WorldUser GetLimitationClosest() {
			WorldUser closest = new WagonUser();
			if (limitation == null) {
				return closest;
			}
			Vector3 cam = Main.World.camera.look_at_position;
			Vector3 part = Vector3.Zero;
			float length = float.MaxValue;
			for (int i = 0; i < limitation.Count; i++) {
				if (limitation[i].dummy) {
					continue;
				}
				Vector3 result;
				if (limitation[i].world_user == null) {
					result = limitation[i].position;
				} else {
					result = limitation[i].world_user.position;
				}
				float l = Vector3.Distance(cam, result);
				if (l > length) {
					continue;
				}
				length = l;
				part = result;
			}
			closest.position = part;
			return closest;
		}
		public void ClearHistory() {
			history.Clear();
        }
    }
}
