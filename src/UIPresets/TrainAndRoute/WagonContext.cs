/*
 * Builds the selection panel for a train or a single wagon. The top row shows one sprite per
 * wagon, laid out horizontally and animated so that the selected or hovered wagon is drawn larger.
 * The bottom area shows passenger and cargo tiles in rows of three, and these are refreshed on
 * every UI update. The constructor resolves the cost entity. GetBody then builds the grid, the
 * bottom and the top, and SoftChange reuses these controls when the selection changes. Shared
 * per-type state (people, passengers, goods, container) is rebuilt by PopulateBottom, which also
 * installs exactly one update handler and drops the previous one.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.People;
using Sweet_Transit.World.User;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets.TrainAndRoute;
public class WagonContext : ContextTemplate
{
    /// <summary>
    /// Fixed height of the wagon strip row. The grid's total height is this plus Goods_height times
    /// the number of tile lines.
    /// </summary>
    const int Wagons_height = 130;
    /// <summary>
    /// Side length of one tile slot. It serves both as the horizontal step between tiles in a line
    /// and as the vertical step between lines.
    /// </summary>
    const int Goods_height = 128;
    public override bool Soft_change => true;

    /// <summary>
    /// Current selection, which is either a Train or a WagonUser. Most methods branch on which one
    /// it is, and several cast to Train whenever it is not a wagon.
    /// </summary>
    ISelectable user;

    Grid main_grid;

    /// <summary>
    /// One sprite per wagon of the train, in the same order as train.wagons, so sprite index i is
    /// wagon index i.
    /// </summary>
    WagonSprite[] wagons;

    ControlCollection bottom_items;
    /// <summary>
    /// Number of passenger tiles laid out on the previous update. A different count forces
    /// UpdatePassengers to lay the tiles out again.
    /// </summary>
    int last_passengers;

    /// <summary>
    /// One link per person type, indexed by type id. It is created once and reused, and each link's
    /// Valid flag decides whether it is shown.
    /// </summary>
    PassengerLink[] passengers;
    /// <summary>
    /// Cargo tiles currently attached, at most one per goods entity, because GetGoodsLink looks
    /// links up by entity before creating a new one.
    /// </summary>
    GrowArray<GoodsLink> goods;

    /// <summary>
    /// For a wagon this is the wagon's own entity. For a train it is a DummyCostEntity built from
    /// the train. It is passed to the name, upkeep and size updates.
    /// </summary>
    EntityWithCost entity;
    /// <summary>
    /// Passenger slots grouped by person type across the selected wagon, or across every wagon of
    /// the train.
    /// </summary>
    DPersonLinkContainer[] people;
    /// <summary>
    /// Goods of the selection merged into one container. It is dummy filled again on each GetGoods
    /// call and supplies the cargo tile counts.
    /// </summary>
    ContainerTrainCombined container;

    #region Get methods

    /// <summary>
    /// The entity must be resolved before Construct because it is passed in. A user that is neither
    /// a Train nor a WagonUser reaches no Construct call.
    /// </summary>
    public WagonContext(ISelectable user)
    {
        this.user = user;
        GetEntity();

        goods = new(1);

        switch (user) {
            case Train train:
                Construct(train.name, entity, 1);
                break;
            case WagonUser wagon:
                Construct(wagon.entity.Translated_name, entity, 1);
                break;
        }
    }
    /// <summary>
    /// Any user that is not a WagonUser is cast to Train, so any other ISelectable throws an
    /// InvalidCastException here.
    /// </summary>
    void GetEntity()
    {
        if (user is WagonUser wagon) {
            entity = wagon.entity;
        } else {
            entity = new DummyCostEntity((Train)user);
        }
    }

    /// <summary>
    /// The grid is created first because both the bottom and the top panels are transferred into
    /// its cells, and PopulateBottom resizes it.
    /// </summary>
    protected override IControl GetBody()
    {
        GetMainGrid();
        GetBottom();
        GetTop();

        return main_grid;
    }

    /// <summary>
    /// Only re-resolves the data and re-animates the existing wagon strip; the sprites built in
    /// GetTop are not rebuilt. Returns false for any user that is neither a wagon nor a train.
    /// </summary>
    public override bool SoftChange(ISelectable user)
    {
        this.user = user;

        GetEntity();
        GetPeople();

        if (user is WagonUser wagon) {
            // Centres the chosen wagon by its index in its parent train, with no hovered wagon.
            SelectWagon(wagon.parent.GetId(wagon), -1);
            SetName(wagon.entity.Translated_name);
            GetUpkeepItems(entity); ;
            PopulateBottom();

            return true;
        }

        if (user is Train train) {
            SelectTrain(-1);

            SetName(train.name);
            GetUpkeepItems(entity);
            PopulateBottom();

            return true;
        }

        return false;
    }

    /// <summary>
    /// Sets up one column and two rows. Row 0 is fixed at Wagons_height for the wagon strip, and
    /// row 1 takes the rest for the tiles. The initial height of 130 + 128 = 258 fits one tile
    /// line.
    /// </summary>
    void GetMainGrid()
    {
        main_grid = new(new ContentRectangle(0, 0, 0, 130 + Goods_height, 1), 1, 2, SizeType.ABSOLUTE_EQUAL) {
            horizontal_alignment = HorizontalAlignment.Center
        };
        main_grid.SetColumn(SizeType.RELATIVE, 1);

        main_grid.SetRow(SizeType.RELATIVE, 1);
        main_grid.SetRow(0, SizeType.ABSOLUTE, Wagons_height);
    }

    /// <summary>
    /// The strip panel goes into cell (0, 0). The transform collection has a 40 pixel top margin,
    /// and the "all" button is placed at y -40 with height 40 so that it sits inside that margin
    /// above the sprites.
    /// </summary>
    void GetTop()
    {
        Panel panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey_curve) {
            use_multi_texture = true,
            Use_scissors = true
        };
        main_grid.Transfer(panel, 0, 0);

        ControlCollection transform = new(ContentRectangle.Stretched) {
            Margin_local = new(0, 40, 0, 0)
        };

        // The strip always shows the whole train, even when a single wagon is selected.
        Train _train;
        if (user is WagonUser wagon) {
            _train = wagon.parent;
        } else {
            _train = (Train)user;
        }

        wagons = new WagonSprite[_train.wagons.Length];
        // When the world is drawn with PointWrap, the sprites are wrapped between two sampler
        // switches. They are drawn with the world sampler, and LinearWrap is restored afterwards
        // for the rest of the UI.
        if (Main.settings.World_sampler == Microsoft.Xna.Framework.Graphics.SamplerState.PointWrap) {
            ControlCollection wrapper = new(ContentRectangle.Stretched);
            wrapper.Transfer(new ControlSamplerSwitch(Main.settings.World_sampler));
            wrapper.Transfer(transform);
            wrapper.Transfer(new ControlSamplerSwitch(Microsoft.Xna.Framework.Graphics.SamplerState.LinearWrap));

            panel.TransferContent(wrapper);
        } else {
            panel.TransferContent(transform);
        }

        // mouse_pass is false so the sprite itself receives presses, and the right button is added
        // so that a right press also reaches OnMousePress.
        for (int i = 0; i < wagons.Length; i++) {
            wagons[i] = new(_train.wagons[i]);
            wagons[i].main_control.horizontal_alignment = HorizontalAlignment.Center;
            wagons[i].main_control.vertical_alignment = VerticalAlignment.Center;
            wagons[i].main_control.mouse_pass = false;
            wagons[i].main_control.button |= MouseButton.Right;
            wagons[i].SetLock(_train.wagons[i].GetPeopleLock(), _train.wagons[i].Goods.Get_lock);

            transform.Transfer(wagons[i].main_control);

            // The index is copied per iteration because all the lambdas would otherwise share the
            // single for-loop variable and see its final value.
            int _i = i;
            wagons[i].main_control.OnMousePress += () => {
                // A left press selects the wagon, and any other button opens the lock options menu
                // under the sprite.
                if (Main.ui.Mouse.Button == MouseButton.Left) {
                    SelectWagon(_train.wagons[_i]);
                } else {
                    OpenWagonOptions(wagons[_i].main_control, _train.wagons[_i]);
                }
            };
            wagons[i].main_control.OnMouseEnter += () => MouseEnter(_i);
            wagons[i].main_control.OnMouseLeave += MouseLeave;

            wagons[i].main_control.OnMouseStillTime += () => {
                TrainStatsTooltip.GetInfo(wagons[_i].main_control, _train.wagons[_i]);
            };
        }

        // The first placement is set directly without animation. It is either a centred row for a
        // train, or the selected wagon centred at zoom 0.75 with its neighbours on each side.
        if (_train == user) {
            DistributeWagons();
        } else {
            DistributeWagons(_train.GetId((WagonUser)user));
        }

        // Selects the whole train. It is disabled while the train itself is already the selection.
        Button _button = ButtonPresets.Text(new(0, -40, 0, 40), Main.data.Localization.GetSettings("all"));
        _button.horizontal_alignment = HorizontalAlignment.Center;
        _button.OnMousePress += () => {
            Main.World.selected.Select((ISelectable)user.Get_select_user);
        };
        _button.OnUpdate += () => {
            _button.Enabled = user != user.Get_select_user;
        };

        transform.Transfer(_button);
    }

    void SelectWagon(WagonUser wagon)
    {
        // Pressing the wagon that is already selected does nothing.
        if (user == wagon) return;
        Main.World.selected.Select(wagon);
    }
    /// <summary>
    /// Offers the people lock only when the wagon can hold more than one passenger type, and the
    /// goods lock only when it has more than one cargo type. Item ids 0 and 1 are dispatched in
    /// OnWagonOptionSelect, and with neither the dropdown has no items.
    /// </summary>
    void OpenWagonOptions(IControl parent, WagonUser wagon)
    {
        GrowArray<IdItem> items = new(2 * 4);

        if (wagon.entity.Passengers.Length > 1) {
            items.Add(new(0, Main.data.Localization.GetTrainUI("lock_people")));
        }

        if (wagon.entity.Cargo.Length > 1) {
            items.Add(new(1, Main.data.Localization.GetTrainUI("lock_goods")));
        }

        Dropdown dropdown = new(new(40, 40), 10);
        dropdown.SetItems(-1, items.ToArray());
        dropdown.PlaceBellow(parent);
        dropdown.On_select += (item) => OnWagonOptionSelect(item, dropdown.Main_control, wagon);
    }
    /// <summary>
    /// Opens a second dropdown to the right of the chosen item. Each submenu lists the types not
    /// already locked, adds a "clear" entry with id -1 when a lock exists, and preselects the
    /// current lock or -1.
    /// </summary>
    void OnWagonOptionSelect(IdItem item, IControl parent, WagonUser wagon)
    {
        switch (item.id) {
            case 0:
                PeopleContainerEntity[] p_entity = wagon.entity.Passengers;
                GrowArray<IdItem> p_items = new(p_entity.Length);

                for (int i = 0; i < p_entity.Length; i++) {
                    // Person types are identified by Type_id, and those already in the wagon's
                    // passenger lock are left out.
                    if (!wagon.ContainsPassengerLock(p_entity[i].People.Entity.Type_id)) {
                        p_items.Add(new(p_entity[i].People.Entity.Type_id, p_entity[i].People.Entity.Translated_name));
                    }
                }

                if (wagon.GetPeopleLock() != null) {
                    p_items.Add(new(-1, Main.data.Localization.GetGeneral("clear")));
                }

                Dropdown p_dropdown = new(new(40, 40), 10);
                byte[] p_lock = wagon.GetPeopleLock();

                // The people lock is a byte array, and only its first entry is shown as the
                // selected item.
                p_dropdown.SetItems(p_lock == null ? -1 : p_lock[0], p_items.ToArray());

                p_dropdown.PlaceRight(parent, item.control);
                p_dropdown.On_select += (a) => SetPeopleLock(a, wagon);

                break;
            case 1:
                GoodsContainerEntity[] g_entity = wagon.entity.Cargo;
                GrowArray<IdItem> g_items = new(g_entity.Length);

                for (int i = 0; i < g_entity.Length; i++) {
                    // Goods entries are compared by entity reference, and the id given to each
                    // item is its Threshold_id, which SetGoodsLock later uses to index
                    // Main.data.Goods.
                    if (wagon.Goods.Get_lock != g_entity[i].Goods.Entity) {
                        g_items.Add(new(g_entity[i].Goods.Entity.Threshold_id, g_entity[i].Goods.Entity.Translated_name));
                    }
                }

                if (wagon.Goods.Get_lock != null) {
                    g_items.Add(new(-1, Main.data.Localization.GetGeneral("clear")));
                }

                Dropdown g_dropdown = new(new(40, 40), 10);
                GoodsEntity g_lock = wagon.Goods.Get_lock;
                g_dropdown.SetItems(g_lock != null ? g_lock.Threshold_id : -1, g_items.ToArray());

                g_dropdown.PlaceRight(parent, item.control);
                g_dropdown.On_select += (a) => SetGoodsLock(a, wagon);

                break;
        }
    }
    /// <summary>
    /// Id -1 removes the passenger lock, and any other id locks the wagon to that single person
    /// type. The loop then refreshes each sprite bound to this wagon so it shows both current
    /// locks.
    /// </summary>
    void SetPeopleLock(IdItem item, WagonUser wagon)
    {
        if (item.id == -1) {
            wagon.SetPassengers(null);
        } else {
            wagon.SetPassengers(new byte[] { (byte)item.id });
        }

        for (int i = 0; i < wagons.Length; i++) {
            if (wagons[i].User == wagon) {
                wagons[i].SetLock(wagon.GetPeopleLock(), wagon.Goods.Get_lock);
            }
        }
    }
    /// <summary>
    /// Id -1 removes the cargo lock. Otherwise the id chosen in OnWagonOptionSelect is used as an
    /// index into Main.data.Goods, and matching sprites are refreshed as in SetPeopleLock.
    /// </summary>
    void SetGoodsLock(IdItem item, WagonUser wagon)
    {
        if (item.id == -1) {
            wagon.SetCargo(null);
        } else {
            wagon.SetCargo(Main.data.Goods[item.id]);
        }

        for (int i = 0; i < wagons.Length; i++) {
            if (wagons[i].User == wagon) {
                wagons[i].SetLock(wagon.GetPeopleLock(), wagon.Goods.Get_lock);
            }
        }
    }

    /// <summary>
    /// With the train selected, the hovered wagon is enlarged in the centred row. With a wagon
    /// selected, the row is re-laid around that wagon with the hovered neighbour enlarged, and
    /// hovering the selected wagon itself changes nothing.
    /// </summary>
    void MouseEnter(int id)
    {
        Train train = (Train)user.Get_select_user;

        if (train == user) {
            SelectTrain(id);
        } else {
            int index = train.GetId((WagonUser)user);

            if (id != index) {
                SelectWagon(index, id);
            }
        }
    }
    /// <summary>
    /// Restores the layout without any hover, either the centred train row or the row around the
    /// selected wagon.
    /// </summary>
    void MouseLeave()
    {
        if (user.Get_select_user == user) {
            SelectTrain();
        } else {
            SelectWagon(((Train)user.Get_select_user).GetId((WagonUser)user));
        }
    }

    /// <summary>
    /// Places every sprite at zoom 0.5 and half opacity, centred as a group. The pointer runs in
    /// zoomed units, and each location is stored divided by the sprite's zoom. For example, three
    /// sprites 200 wide give a total of 300, so the pointer starts at -150, the centres fall at
    /// -100, 0 and 100, and the stored locations are -200, 0 and 200.
    /// </summary>
    void DistributeWagons()
    {
        Train train = (Train)user;
        float totalWidth = 0;
        for (int i = 0; i < train.wagons.Length; i++) {
            float zoom = 0.5f;
            totalWidth += zoom * wagons[i].main_control.Size_local.X;
        }

        float pointer = -totalWidth / 2;
        for (int i = 0; i < train.wagons.Length; i++) {
            wagons[i].main_control.Zoom_local = 0.5f;
            wagons[i].main_control.Opacity = 0.5f;
            float width = wagons[i].main_control.Zoom_local * wagons[i].main_control.Size_local.X;

            pointer += width / 2;
            wagons[i].main_control.Location_local = new(pointer / wagons[i].main_control.Zoom_local, 0);
            pointer += width / 2;
        }
    }
    /// <summary>
    /// The selected sprite sits at the origin with zoom 0.75 and full opacity. Neighbours are
    /// packed outward from its left and right edges. For example, with 200-wide sprites the edges
    /// are at ±75, so the first neighbour's centre is at ±125 and its stored location is ±250.
    /// </summary>
    void DistributeWagons(int selected)
    {
        wagons[selected].main_control.Zoom_local = 0.75f;
        wagons[selected].main_control.Location_local = new(0, 0);
        wagons[selected].main_control.Opacity = 1;

        float pointer = wagons[selected].main_control.Zoom_local * wagons[selected].main_control.Size_local.X * -0.5f;
        for (int i = selected - 1; i >= 0; i--) {
            wagons[i].main_control.Zoom_local = 0.5f;
            wagons[i].main_control.Opacity = 0.5f;
            float width = wagons[i].main_control.Zoom_local * wagons[i].main_control.Size_local.X;

            pointer -= width / 2;
            wagons[i].main_control.Location_local = new(pointer / wagons[i].main_control.Zoom_local, 0);
            pointer -= width / 2;
        }

        pointer = wagons[selected].main_control.Zoom_local * wagons[selected].main_control.Size_local.X * 0.50f;
        for (int i = selected + 1; i < wagons.Length; i++) {
            wagons[i].main_control.Zoom_local = 0.5f;
            wagons[i].main_control.Opacity = 0.5f;
            float width = wagons[i].main_control.Zoom_local * wagons[i].main_control.Size_local.X;

            pointer += width / 2;
            wagons[i].main_control.Location_local = new(pointer / wagons[i].main_control.Zoom_local, 0);
            pointer += width / 2;
        }
    }

    /// <summary>
    /// Animated form of the centred row. The hovered index gets zoom 0.55 and full opacity, and the
    /// others get 0.5 and half opacity. The hover enlargement is included in totalWidth so the row
    /// stays centred, and -1 means no hover.
    /// </summary>
    void SelectTrain(int hover = -1)
    {
        Train train = (Train)user;
        float totalWidth = 0;
        for (int i = 0; i < train.wagons.Length; i++) {
            float zoom = hover == i ? 0.55f : 0.50f;
            totalWidth += zoom * wagons[i].main_control.Size_local.X;
        }

        float pointer = -totalWidth / 2;
        for (int i = 0; i < train.wagons.Length; i++) {
            float zoom = hover == i ? 0.55f : 0.50f;
            float width = zoom * wagons[i].main_control.Size_local.X;

            pointer += width / 2;
            wagons[i].main_control.SetAnimation(GetAnimation(wagons[i].main_control.Size_local, pointer / zoom, zoom, (hover == i) ? 1 : 0.5f, 0.3f));
            pointer += width / 2;
        }
    }
    /// <summary>
    /// Animated form of DistributeWagons(selected). The selected sprite grows to 0.75 over 0.2 s,
    /// while neighbours move over 0.3 s with the same hover rule as SelectTrain.
    /// </summary>
    void SelectWagon(int selected, int hover = -1)
    {
        float selected_zoom = 0.75f;

        wagons[selected].main_control.SetAnimation(GetAnimation(wagons[selected].main_control.Size_local, 0, selected_zoom, 1, 0.2f));

        float pointer = selected_zoom * wagons[selected].main_control.Size_local.X * -0.5f;
        for (int i = selected - 1; i >= 0; i--) {
            float zoom = hover == i ? 0.55f : 0.50f;
            float width = zoom * wagons[i].main_control.Size_local.X;

            pointer -= width / 2;
            wagons[i].main_control.SetAnimation(GetAnimation(wagons[i].main_control.Size_local, pointer / zoom, zoom, (hover == i) ? 1 : 0.5f, 0.3f));
            pointer -= width / 2;
        }

        pointer = selected_zoom * wagons[selected].main_control.Size_local.X * 0.50f;
        for (int i = selected + 1; i < wagons.Length; i++) {
            float zoom = hover == i ? 0.55f : 0.50f;
            float width = zoom * wagons[i].main_control.Size_local.X;

            pointer += width / 2;
            wagons[i].main_control.SetAnimation(GetAnimation(wagons[i].main_control.Size_local, pointer / zoom, zoom, (hover == i) ? 1 : 0.5f, 0.3f));
            pointer += width / 2;
        }
    }

    /// <summary>
    /// Combines a bounds animation to (x, 0) with the given zoom and a centred alignment, together
    /// with an opacity animation. Both use the same duration and ease out. The x value is expected
    /// already divided by zoom.
    /// </summary>
    STMG.UI.Animation GetAnimation(Vector2 size, float x, float zoom, float opacity, float time)
    {
        Animation animation = AnimationPresets.Bounds(new(x, 0, size.X, size.Y, zoom) {
            horizontal_alignment = HorizontalAlignment.Center,
            vertical_alignment = VerticalAlignment.Center
        }, time, Keyframe.EaseOut);
        animation.Add(AnimationPresets.Opacity(opacity, time, Keyframe.EaseOut));

        return animation;
    }

    /// <summary>
    /// The tile panel goes into cell (0, 1). A right press there in edit mode opens the fill menu,
    /// and bottom_items is the collection that PopulateBottom empties and refills.
    /// </summary>
    void GetBottom()
    {
        Panel bottom = new(ContentRectangle.Stretched, GraphicsCollection.Panel_metal_background) {
            use_multi_texture = true
        };
        main_grid.Transfer(bottom, 0, 1);

        bottom.button = MouseButton.Right;
        bottom.OnMousePress += () => {
            if (Main.World.edit_mode && Main.ui.Mouse.Button == MouseButton.Right) {
                GetGoodsFillSettings(bottom);
            }
        };

        bottom_items = new(ContentRectangle.Stretched);
        bottom.TransferContent(bottom_items);

        PopulateBottom();
    }

    /// <summary>
    /// Allocates one aggregator per person type on the first call and only clears them afterwards,
    /// so the links in passengers stay bound to the same objects. Valid slots are then added, and
    /// Update is run once all of them are in.
    /// </summary>
    void GetPeople()
    {
        if (people == null) {
            people = new DPersonLinkContainer[Main.data.People.Length];
            for (int i = 0; i < people.Length; i++) {
                people[i] = new();
            }
        } else {
            for (int i = 0; i < people.Length; i++) {
                people[i].Clear();
            }
        }

        if (user is WagonUser wagon) {
            AddPeople(wagon.Passengers);
        } else if (user is Train train) {
            for (int i = 0; i < train.wagons.Length; i++) {
                AddPeople(train.wagons[i].Passengers);
            }
        }

        for (int i = 0; i < people.Length; i++) {
            people[i].Update();
        }
    }
    /// <summary>
    /// Walks every slot up to Capacity, skipping invalid ones. Each slot's Type is used as the
    /// index into people.
    /// </summary>
    void AddPeople(PersonLinkContainer passengers)
    {
        for (int i = 0; i < passengers.Capacity; i++) {
            if (passengers[i].Valid) {
                people[passengers[i].Type].Add(passengers, i);
            }
        }
    }

    /// <summary>
    /// The combined container is created lazily and refilled on every call, so the update handlers
    /// can call this each frame to read current amounts.
    /// </summary>
    void GetGoods()
    {
        container ??= new();
        if (user is WagonUser wagon) {
            container.DummyFill(wagon.Goods);
        } else if (user is Train train) {
            container.DummyFill(train);
        }
    }

    /// <summary>
    /// Populates the gui panel with the wagon items.
    /// </summary>
    void PopulateBottom()
    {
        // The previous OnUpdate handlers are cleared so that only the handler installed below runs
        // for the new selection.
        bottom_items.ClearWithAnimation();
        bottom_items.OnUpdate.Clear();
        GetPeople();
        GetGoods();

        // The links are created on the first call, each bound to the people aggregator with the
        // same index, which is why GetPeople must run first. Later calls only invalidate them.
        if (passengers == null) {
            passengers = new PassengerLink[Main.data.People.Length];
            for (int i = 0; i < passengers.Length; i++) {
                passengers[i] = new((byte)i, people[i]);
            }
        } else {
            for (int i = 0; i < passengers.Length; i++) {
                passengers[i].Invalidate();
            }
        }

        // The old goods tiles are already closing with bottom_items, so the list is reset and
        // GetGoodsLink creates fresh links.
        goods.Clear();
        // Chooses one of four layouts from what the selection can carry: cargo and passengers,
        // cargo only, passengers only, or a "no info" label.
        if (HasCargo()) {
            if (HasPassengers()) {
                PrepareCargoAndPassengers();
            } else {
                PrepareCargoOnly();
            }
        } else {
            if (HasPassengers()) {
                PreparePassengersOnly();
            } else {
                PopulateEmpty();
            }
        }
    }
    /// <summary>
    /// True when the wagon, or any wagon of the train, has at least one cargo type. This depends on
    /// configuration, not on current contents.
    /// </summary>
    bool HasCargo()
    {
        if (user is WagonUser wagon) {
            return wagon.entity.Cargo.Length > 0;
        } else if (user is Train train) {
            for (int i = 0; i < train.wagons.Length; i++) {
                if (train.wagons[i].entity.Cargo.Length > 0) {
                    return true;
                }
            }
        }

        return false;
    }
    /// <summary>
    /// Uses passenger capacity rather than occupancy, so an empty passenger wagon still gets the
    /// passenger handler.
    /// </summary>
    bool HasPassengers()
    {
        if (user is WagonUser wagon) {
            return wagon.Passengers.Capacity > 0;
        } else if (user is Train train) {
            for (int i = 0; i < train.wagons.Length; i++) {
                if (train.wagons[i].Passengers.Capacity > 0) {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Shows a dim centred label, sets the grid to a single tile line and installs no update
    /// handler.
    /// </summary>
    void PopulateEmpty()
    {
        Label label = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetTrainUI("no_info"), 22);
        label.Color = Color.White * 0.20f;
        label.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

        bottom_items.Transfer(label);
        main_grid.Size_local = new(0, Wagons_height + Goods_height);

        UpdateSize(entity);
    }

    /// <summary>
    /// Each update while the panel is open and not closing recounts the goods. Passing items ==
    /// goods.Count as valid lets UpdateCargo skip the layout unless a link has become invalid.
    /// </summary>
    void PrepareCargoOnly()
    {
        bottom_items.OnUpdate += () => {
            if (!Main_control.Closing && Main_control.Ui != null) {
                GetGoods();
                int items = GetCargoItems();
                UpdateCargo(0, items, items == goods.Count);
                UpdateSize(items);
            }
        };
    }

    /// <summary>
    /// Runs the people aggregators again every update, then lays out passenger tiles only. It
    /// always passes valid as true, so only a change in the passenger set triggers a layout.
    /// </summary>
    void PreparePassengersOnly()
    {
        bottom_items.OnUpdate += () => {
            if (!Main_control.Closing && Main_control.Ui != null) {
                for (int i = 0; i < people.Length; i++) {
                    people[i].Update();
                }

                int items_p = GetPassengerItems();
                UpdatePassengers(items_p, 0, true);
                UpdateSize(items_p);
            }
        };
    }

    /// <summary>
    /// Passenger tiles come first. Cargo tiles continue in the slots after them, so UpdateCargo
    /// gets items_p as its starting slot and the combined count as the total.
    /// </summary>
    void PrepareCargoAndPassengers()
    {
        bottom_items.OnUpdate += () => {
            if (!Main_control.Closing && Main_control.Ui != null) {
                for (int i = 0; i < people.Length; i++) {
                    people[i].Update();
                }
                GetGoods();

                int items_p = GetPassengerItems();
                int items_g = GetCargoItems();

                bool valid = items_g == goods.Count;
                valid = UpdatePassengers(items_p, items_g, valid);
                UpdateCargo(items_p, items_g + items_p, valid);

                UpdateSize(items_g + items_p);
            }
        };
    }

    /// <summary>
    /// CalculatePassengers refreshes every link's count and validity; only the number of valid
    /// links is used here.
    /// </summary>
    int GetPassengerItems()
    {
        _ = CalculatePassengers();

        int items = 0;
        for (int i = 0; i < passengers.Length; i++) {
            if (passengers[i].Valid) {
                items++;
            }
        }

        return items;
    }
    /// <summary>
    /// The layout is skipped when nothing changed. A change is any of: a different count, a valid
    /// link not attached, or an invalid link still showing (which is faded out). Tiles fill lines
    /// of three, and all_count includes the goods sharing a line so that the whole line is centred.
    /// </summary>
    bool UpdatePassengers(int items, int goods, bool valid)
    {
        valid = valid && last_passengers == items;
        for (int i = 0; i < passengers.Length; i++) {
            if (passengers[i].Valid && passengers[i].Main_control.Ui == null) {
                valid = false;
            } else if (!passengers[i].Valid && passengers[i].Main_control.Ui != null && !passengers[i].Main_control.Closing) {
                passengers[i].Main_control.CloseWithAnimation(true);
                valid = false;
            }
        }
        last_passengers = items;

        if (valid) return valid;

        const int place = 3;

        int lines = (items + 2) / 3;
        int last = 0;
        for (int i = 0; i < lines; i++) {
            int count = items - i * place;
            int all_count = items + goods - i * place;

            count = count > place ? place : count;
            all_count = all_count > place ? place : all_count;

            float increment = -Goods_height / 2 * (all_count - 1);
            for (int k = 0; k < count; k++) {
                var passenger = GetPassengerLink(ref last);

                // A tile at zero opacity has just been attached, so it is placed directly and
                // faded in. A visible tile slides to its new spot instead.
                if (passenger.Main_control.Opacity == 0) {
                    passenger.Main_control.Location_local = new(increment, Goods_height * i);
                    passenger.Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
                } else {
                    passenger.Main_control.SetAnimation(AnimationPresets.Location(new(increment, Goods_height * i), 0.2f));
                }

                increment += Goods_height;
            }
        }

        return valid;
    }
    /// <summary>
    /// Returns the next valid link at or after last and moves last past it. A detached link is
    /// attached with a fade-out close animation, and a closing link is stopped, closed at once, and
    /// attached again at full opacity. The scan has no bound, so callers ask for no more links than
    /// are valid.
    /// </summary>
    PassengerLink GetPassengerLink(ref int last)
    {
        while (!passengers[last].Valid) last++;

        if (passengers[last].Main_control.Ui == null) {
            passengers[last].Main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
            bottom_items.Transfer(passengers[last].Main_control);
        } else if (passengers[last].Main_control.Closing) {
            passengers[last].Main_control.ClearAnimation();
            passengers[last].Main_control.Close();

            passengers[last].Main_control.Opacity = 1;
            passengers[last].Main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
            bottom_items.Transfer(passengers[last].Main_control);
        }

        return passengers[last++];
    }

    /// <summary>
    /// Counts the goods types with a positive amount. When the total amount is zero it returns 0
    /// without scanning.
    /// </summary>
    int GetCargoItems()
    {
        if (container.GetAmount() == 0) {
            return 0;
        }

        int items = 0;
        for (int i = 0; i < container.Types; i++) {
            if (container.GetAmount(i) > 0) {
                items++;
            }
        }

        return items;
    }
    /// <summary>
    /// Invalid links are closed and dropped first, iterating backwards so that RemoveAt keeps the
    /// remaining indices. The id is the number of slots already used by passengers: layout starts
    /// at line id / 3, and in that line the first id - i * 3 slots are skipped.
    /// </summary>
    void UpdateCargo(int id, int items, bool valid)
    {
        for (int i = goods.Count - 1; i >= 0; i--) {
            if (!goods[i].Valid) {
                goods[i].Main_control.CloseWithAnimation(true);
                goods.RemoveAt(i);
                valid = false;
            }
        }

        if (valid) return;

        const int place = 3;

        int lines = (items + 2) / 3;
        int last = 0;
        for (int i = id / place; i < lines; i++) {
            int count = items - i * place;
            count = count > place ? place : count;

            float increment = -Goods_height / 2 * (count - 1);
            for (int k = 0; k < count; k++) {
                if (id - k > i * place) {
                    increment += Goods_height;
                    continue;
                }

                // This local named goods holds one link, not the field's list.
                var goods = GetGoodsLink(ref last);

                if (goods.Main_control.Opacity == 0) {
                    goods.Main_control.Location_local = new(increment, Goods_height * i);
                    goods.Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
                } else {
                    goods.Main_control.SetAnimation(AnimationPresets.Location(new(increment, Goods_height * i), 0.2f));
                }

                increment += Goods_height;
            }
        }
    }
    /// <summary>
    /// Moves to the next goods type with a non-zero amount, reuses the link already shown for that
    /// entity, and otherwise creates one with the clear and fill callbacks and attaches it. Like
    /// GetPassengerLink, the scan relies on the caller not asking for more tiles than there are
    /// types with goods.
    /// </summary>
    GoodsLink GetGoodsLink(ref int last)
    {
        while (container.GetAmount(last) == 0) last++;
        GoodsEntity entity = container.GetGoods(last++);

        for (int i = 0; i < goods.Count; i++) {
            if (goods[i].Entity == entity) {
                return goods[i];
            }
        }

        GoodsLink link = new(container, entity, ClearGoods, FillGoods);
        link.Main_control.horizontal_alignment = HorizontalAlignment.Left;

        goods.Add(link);
        bottom_items.Transfer(link.Main_control);

        return link;
    }

    /// <summary>
    /// For a train, the goods is cleared in every wagon, and each wagon resolves the entity to its
    /// own type index through GetId.
    /// </summary>
    void ClearGoods(GoodsEntity entity)
    {
        if (user is WagonUser wagon) {
            wagon.Goods.Clear(wagon.Goods.GetId(entity));
        } else if (user is Train train) {
            for (int i = 0; i < train.wagons.Length; i++) {
                train.wagons[i].Goods.Clear(train.wagons[i].Goods.GetId(entity));
            }
        }
    }
    /// <summary>
    /// Fills the goods up to each container's current Free amount: the single wagon, or every wagon
    /// of the train.
    /// </summary>
    void FillGoods(GoodsEntity entity)
    {
        if (user is WagonUser wagon) {
            wagon.Goods.Fill(wagon.Goods.GetId(entity), wagon.Goods.Free);
        } else if (user is Train train) {
            for (int i = 0; i < train.wagons.Length; i++) {
                train.wagons[i].Goods.Fill(train.wagons[i].Goods.GetId(entity), train.wagons[i].Goods.Free);
            }
        }
    }

    /// <returns>True, if any passenger count differs from the last time.</returns>
    bool CalculatePassengers()
    {
        // Rebuilds the per-type aggregation from scratch, resets each link's count, and then feeds
        // it the aggregated count and Left value. Indexing passengers by the people index works
        // because both arrays have Main.data.People.Length entries.
        for (int i = 0; i < people.Length; i++) {
            people[i].Clear();
        }

        if (user is WagonUser wagon) {
            AddPeople(wagon.Passengers);
        } else if (user is Train train) {
            for (int i = 0; i < train.wagons.Length; i++) {
                AddPeople(train.wagons[i].Passengers);
            }
        }

        for (int i = 0; i < people.Length; i++) {
            people[i].Update();
        }

        for (int i = 0; i < passengers.Length; i++) {
            passengers[i].InvalidateCount();
        }

        for (int i = 0; i < people.Length; i++) {
            passengers[i].Increment(people[i].Count);
            passengers[i].UpdateCount(people[i].Left, people[i]);
        }

        for (int i = 0; i < passengers.Length; i++) {
            if (!passengers[i].CountAsLastTime()) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The line count is ceil(items / 3) with a minimum of one. For example, 4 items give 2 lines
    /// and a grid height of 130 + 256 = 386.
    /// </summary>
    void UpdateSize(int items)
    {
        int lines = (items + 2) / 3;
        lines = lines < 1 ? 1 : lines;

        main_grid.Size_local = new(0, Wagons_height + Goods_height * lines);
        UpdateSize(entity);
    }

    /// <summary>
    /// Works only for a single selected wagon whose goods container is empty. It lists every type
    /// index of that container by its translated name.
    /// </summary>
    void GetGoodsFillSettings(IControl parent)
    {
        if (user is not WagonUser wagon) {
            return;
        }

        ContainerTrain container = wagon.Goods;
        if (container.Amount > 0) {
            return;
        }

        IdItem[] items = new IdItem[container.Types];
        for (int i = 0; i < items.Length; i++) {
            items[i] = new(i, container.GetGoods(i).Translated_name);
        }

        Dropdown dropdown = new(new(40, 40), 10);
        dropdown.SetItems(-1, items);
        dropdown.PlaceRight(parent, null);
        dropdown.On_select += (item) => {
            FillGoods(item, container);
        };
    }
    void FillGoods(IdItem item, ContainerTrain container)
    {
        // The id is the type index within this wagon's container. The mass of the train that owns
        // the selection is recalculated after the fill.
        container.Fill(item.id, container.Free);
        ((Train)user.Get_select_user).CalculateMass();
    }
    #endregion
}
