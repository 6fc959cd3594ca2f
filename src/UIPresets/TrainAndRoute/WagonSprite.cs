/*
 * Builds the side-on UI picture of one wagon, either from a live WagonUser or from a WagonItem. It
 * layers wheels, body, an optional colour mask, an optional cargo sprite and an icon stack of
 * people and goods locks inside main_control. Live wagons also get a fuel problem icon. Exactly
 * one of user and item is set, and GetEntity, Inverted and GetSprite branch on which.
 * GetMainControl must run first, because every later step transfers children into main_control.
 * OnUpdate handlers swap in max-resolution graphics every frame; for users they also retint the
 * mask with the train tint, refresh the cargo and show or hide the fuel icon.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity;
using Sweet_Transit.Helper;
using Sweet_Transit.UIPresets.HudNotifications;
using Sweet_Transit.World;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using System;
using Control = STMG.UI.Control;

namespace Sweet_Transit.UIPresets.TrainAndRoute
{
    public class WagonSprite
    {
        /// <summary>
        /// Vertical centre of the wagon sprites inside the 100-unit-tall control, also added to
        /// every wheel position.
        /// </summary>
        public const int Offset_y = 30;

        private WagonUser user;
        private WagonItem item;

        public Control.ControlCollection main_control;
        private UISprite mask;
        /// <summary>
        /// Created only for live wagons whose entity has Single_visible_cargo.
        /// </summary>
        private UISprite cargo;

        public float x;
        /// <summary>
        /// Set by SetColor and read only by the WagonItem mask handler.
        /// </summary>
        private Color tint = Color.White;

        private Control.Stack locks;
        /// <summary>
        /// Created only for live wagons; Update reads it, which is why Update is hooked only in the
        /// WagonUser constructor.
        /// </summary>
        private Control.Image problem_fuel;

        public WagonUser User { get { return user; } }

        /// <summary>
        /// A negative direction makes GetSprite derive the sprite direction from the wagon's
        /// orientation.
        /// </summary>
        public WagonSprite(WagonUser user, int direction = -1)
        {
            this.user = user;
            GetMainControl(user.entity);
            GetSprite(direction);
            GetPeopleLockStack();
            SetLock(user.GetPeopleLock(), user.Goods.Get_lock);

            main_control.OnUpdate += Update;
        }
        public WagonSprite(WagonItem item, int direction = -1)
        {
            this.item = item;
            GetMainControl(item.entity);
            GetSprite(direction);
            GetPeopleLockStack();
            SetLock(item.People_lock, item.Goods_lock);

            // Item wagons tint their mask with the tint field instead of a parent train tint.
            if (mask != null)
                main_control.OnUpdate += delegate { mask.Color = ColorUtility.Multiply(tint, main_control.Color); };
        }

        public WagonEntity GetEntity()
        {
            if (user != null)
                return user.entity;
            else
                return item.entity;
        }
        /// <summary>
        /// Rebuilds the lock icons from scratch. Each people lock byte indexes Main.data.People,
        /// and the goods lock icon, if any, comes last. A null array or a null goods lock adds
        /// nothing.
        /// </summary>
        public void SetLock(byte[] people_lock, GoodsEntity goods_lock)
        {
            locks.Clear();

            if (people_lock != null)
            {
                for (int i = 0; i < people_lock.Length; i++)
                {
                    Control.Image icon = new Control.Image(Main.data.People[people_lock[i]].Icon);
                    icon.Zoom_local = 0.75f;
                    icon.vertical_alignment = Control.VerticalAlignment.center;
                    locks.Transfer(icon);
                }
            }
            if (goods_lock != null)
            {
                Control.Image icon = new Control.Image(goods_lock.Icon);
                icon.Zoom_local = 0.75f;
                icon.vertical_alignment = Control.VerticalAlignment.center;
                locks.Transfer(icon);
            }
        }
        /// <summary>
        /// Has a visible effect only for WagonItem sprites, since Update overwrites a live wagon's
        /// mask colour with the parent train's tint.
        /// </summary>
        public void SetColor(Color color)
        {
            tint = color;
        }

        private void Update()
        {
            if (mask != null)
                mask.Color = ColorUtility.Multiply(user.parent.tint, main_control.Color);
            if (cargo != null)
                SetCargo();

            // When fuel is false, the icon becomes opaque and hoverable in the problem colour;
            // otherwise it is hidden and ignores the mouse.
            if (!user.fuel)
            {
                problem_fuel.Mouse_visible = true;
                problem_fuel.Opacity = 1;
                problem_fuel.Color = WorldProblemIcons.GetColor();
            }
            else
            {
                problem_fuel.Mouse_visible = false;
                problem_fuel.Opacity = 0;
            }
        }
        private void SetCargo()
        {
            // Goods cargo graphics take priority; passenger graphics are used only when the goods
            // lookup returns null.
            SpriteEntity sprite = user.entity.GetCargoGraphics(user.Goods.Single_cargo_entity, user.Goods.Percentage) ??
                user.entity.GetPassengerGraphics(user.Passengers.GetFirstPersonType(), user.Passengers.Percentage);

            // Hides the cargo when no sprite exists or when the wagon carries neither goods nor
            // passengers.
            if (sprite == null || (user.Goods.Amount == 0 && user.Passengers.Count == 0))
            {
                cargo.Opacity = 0;
                return;
            }

            // Picks one of 128 directions rounded to the nearest. Not inverted gives 128/360 × 315
            // + 0.5 = 112.5, which truncates to 112; inverted gives 48.5, which truncates to 48.
            int direction = (int)(128 / 360f * (user.inverted ? 135 : 315) + 0.5f);

            cargo.Color = sprite.Blend;
            cargo.Opacity = 1;
            cargo.Graphics = sprite.Sprite.GetDrawSpriteMaxRes(0, direction);
        }
        private void GetMainControl(WagonEntity entity)
        {
            // The width is the wagon length times 128 units, so Length 2 gives 256. The height is
            // fixed at 100.
            main_control = new Control.ControlCollection(new Control.ContentRectangle(0, 0, entity.Length * 128f, 100, 1));
        }
        private void GetSprite(int direction)
        {
            WagonEntity _entity;
            if (user != null)
                _entity = user.entity;
            else
                _entity = item.entity;

            if (direction < 0)
                direction = (int)(_entity.Train.Sprite.Total_directions / 360f * (Inverted() ? 135 : 315) + 0.5f);

            float _x = 0;
            // Horizontal anchor of all the sprites. For example, front distances 0.2 and 0.6 with
            // Length 2 give (0.2 + 0.6 − 1) × 128 = −25.6.
            if (Inverted())
                _x = (_entity.Back_wagon_distance + _entity.Back_wheel_distance - _entity.Length / 2f) * 128f;
            else
                _x = (_entity.Front_wagon_distance + _entity.Front_wheel_distance - _entity.Length / 2f) * 128f;

            Control.ContentRectangle rect = new Control.ContentRectangle(_x, Offset_y, 0, 0, 1);
            rect.horizontal_alignment = Control.HorizontalAlignment.center;
            rect.vertical_alignment = Control.VerticalAlignment.center;

            UISprite _front_wheel = new UISprite(rect, _entity.Front_wheels.Sprite.GetDrawSprite(0, direction));
            main_control.Transfer(_front_wheel);
            UISprite _back_wheel = new UISprite(rect, _entity.Back_wheels.Sprite.GetDrawSprite(0, direction));
            main_control.Transfer(_back_wheel);

            // Fake wheels reuse the front wheel graphics.
            UISprite[] _fake_wheels = new UISprite[_entity.Fake_wheels.Length];
            for (int i = 0; i < _fake_wheels.Length; i++)
            {
                _fake_wheels[i] = new UISprite(rect, _front_wheel.Graphics);
                main_control.Transfer(_fake_wheels[i]);
            }

            // Converts the direction index back to degrees, offset by −135. Direction 112 of 128
            // gives 315 − 135 = 180°.
            float angle = (float)direction / _entity.Train.Sprite.Total_directions * 360 + -135;
            angle = MathHelper.ToRadians(angle);

            _front_wheel.Location_local = GetWheelPosition(_entity.Front_wheel_distance * 128f, angle, _x);
            _back_wheel.Location_local = GetWheelPosition(-_entity.Back_wheel_distance * 128f, angle, _x);

            // Fake wheels are placed by walking back from the front wheel by each successive
            // spacing. A front distance of 0.6 with spacings [0.3, 0.3] puts them at 0.3 and 0.
            float distance_fake = _entity.Front_wheel_distance;
            for (int i = 0; i < _fake_wheels.Length; i++)
            {
                distance_fake -= _entity.Fake_wheels[i];
                _fake_wheels[i].Location_local = GetWheelPosition(distance_fake * 128f, angle, _x);
            }

            UISprite _sprite = new UISprite(rect, _entity.Train.Sprite.GetDrawSprite(0, direction));
            _sprite.Color = _entity.Train.Blend;
            main_control.Transfer(_sprite);
            // The body colour follows the control colour multiplied by Train.Blend every frame.
            main_control.OnUpdate += delegate { _sprite.Color = ColorUtility.Multiply(_entity.Train.Blend, main_control.Color); };

            if (_entity.Mask != null)
            {
                mask = new UISprite(rect, _entity.Mask.GetDrawSprite(0, direction));
                main_control.Transfer(mask);
            }
            // The cargo starts with the body sprite, fully transparent, until SetCargo assigns
            // real graphics.
            if (user != null && _entity.Single_visible_cargo)
            {
                cargo = new UISprite(rect, _entity.Train.Sprite.GetDrawSprite(0, direction));
                cargo.Opacity = 0;
                main_control.Transfer(cargo);
            }

            // Every frame, re-fetches max-resolution graphics for the wheels, body and mask; the
            // fake wheels copy the front wheel's graphics.
            main_control.OnUpdate += delegate
            {
                _front_wheel.Graphics = _entity.Front_wheels.Sprite.GetDrawSpriteMaxRes(0, direction);
                _back_wheel.Graphics = _entity.Back_wheels.Sprite.GetDrawSpriteMaxRes(0, direction);

                for (int i = 0; i < _fake_wheels.Length; i++)
                    _fake_wheels[i].Graphics = _front_wheel.Graphics;

                _sprite.Graphics = _entity.Train.Sprite.GetDrawSpriteMaxRes(0, direction);

                if (mask != null)
                    mask.Graphics = _entity.Mask.GetDrawSpriteMaxRes(0, direction);
            };

            // The fuel icon and the first Update apply only to live wagons.
            if (user == null)
                return;

            problem_fuel = new Control.Image(GraphicsCollection.Icon_problem_fuel);
            problem_fuel.horizontal_alignment = Control.HorizontalAlignment.center;
            problem_fuel.vertical_alignment = Control.VerticalAlignment.bottom;
            problem_fuel.Margin_local = new FloatSpace(8);
            problem_fuel.Opacity = 0;

            main_control.Transfer(problem_fuel);
            problem_fuel.OnMouseStillTime += delegate { HudProblemsItem.GetTooltip(HudProblemsItem.ProblemType.Fuel, problem_fuel); };

            // Runs once so the mask, cargo and fuel icon are correct before the first frame.
            Update();
        }
        /// <summary>
        /// Projects a distance along the angle, then scales Y by 0.707 and adds Offset_y. At 180°,
        /// a distance of 76.8 with x = −25.6 gives (−102.4, 30).
        /// </summary>
        private Vector2 GetWheelPosition(float distance, float angle, float x)
        {
            Vector2 vec = new Vector2((float)Math.Cos(angle) * distance + x, -(float)Math.Sin(angle) * distance);
            vec.Y = vec.Y * 0.707f + Offset_y;
            return vec;
        }
        private bool Inverted()
        {
            if (user != null)
                return user.inverted;
            else
                return item.flip;
        }
        private void GetPeopleLockStack()
        {
            // The stack starts with zero size and lays its lock icons out rightward, centred on
            // the wagon.
            locks = new Control.Stack(Control.ContentRectangle.Zero);
            locks.horizontal_alignment = Control.HorizontalAlignment.center;
            locks.vertical_alignment = Control.VerticalAlignment.center;
            locks.Content_direction = Control.Stack.Direction.right;

            main_control.Transfer(locks);
        }
        /// <summary>
        /// Ordering predicate for wagon entities, comparing their Sort_id through
        /// SortId.SmallerWithSection.
        /// </summary>
        public static bool Smaller(WagonEntity a, WagonEntity b)
        {
            return SortId.SmallerWithSection(a.Sort_id, b.Sort_id);
        }
    }
}
