/*
 * Builds and drives a tutorial panel: a ControlCollection that starts invisible at the last box
 * position, is filled by the Add* and SetTasks methods, and becomes visible through Show or
 * ShowWhen, which add the background, size the stack and hand it to the tooltip UI layer. Each
 * frame the owner calls Update, which polls the TutorialTask array, and Finished, which turns the
 * FinishState into a delay, a one-time on_finish call and a ready-to-close answer. Buttons and
 * completed tasks move that state forward. The IfInvalid helpers use on_finish_task to swap in
 * buttons when the tasks complete. Selection arrows share one static slot, are registered in the
 * attached list and close with the panel.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using STMG.UI.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Tutorial;
using Sweet_Transit.World.User;
using System;
using System.Collections.Generic;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets.Tutorial
{
    public class TutorialBoxUI
    {
        /// <summary>
        /// Working lasts until the tasks complete or a button is pressed. Finished means the tasks
        /// completed on their own, and Finished() waits out completion_time. ReadyToClose skips
        /// that wait and makes Finished() return true.
        /// </summary>
        enum FinishState
        {
            Working,
            Finished,
            ReadyToClose
        }

        private ControlCollection main_collection;
        /// <summary>
        /// One arrow shared by all boxes: each AttachArrow or AttachBuildArrow call replaces it,
        /// and Update fades it out when the tasks complete.
        /// </summary>
        private static UISpriteRotatable arrow;
        private Action on_finish;
        /// <summary>
        /// Set by the IfInvalid helpers. Update invokes it once, when every task has finished, and
        /// then drops it.
        /// </summary>
        private Action on_finish_task;
        /// <summary>
        /// Width of the box in pixels. AutoSize raises it to the widest non-stretched control and
        /// never lowers it.
        /// </summary>
        private int min_width;
        private TutorialTask[] tasks;
        /// <summary>
        /// Seconds left before Finished() fires on_finish. It is loaded from Time_after_completion
        /// when the tasks complete.
        /// </summary>
        private float completion_time;
        private FinishState finished;
        /// <summary>
        /// True when an IfInvalid helper found every task already done. It stops Update from
        /// auto-completing, so the player has to press a button.
        /// </summary>
        private bool finish_invalid;
        /// <summary>
        /// Guard that lets Show and ShowWhen take effect once. ShowWhen resets it just before its
        /// delayed Show call.
        /// </summary>
        private bool marked_for_show;

        /// <summary>
        /// Mouse offset from the box's corner, captured when a header drag starts, so the box keeps
        /// its grip point instead of snapping to the cursor.
        /// </summary>
        private Microsoft.Xna.Framework.Vector2 drag_offset;
        /// <summary>
        /// Location of the last closed or centered box. New boxes and new arrows start from here,
        /// so consecutive tutorials appear in the same place.
        /// </summary>
        public static Microsoft.Xna.Framework.Vector2 last_position;

        private static Color Color_header = new Color(238, 130, 238);
        private static Color Color_body = new Color(130, 150, 205);
        /// <summary>
        /// Controls closed together with the panel by the OnClose handler set in GetMainControl.
        /// </summary>
        private GrowArray<IControl> attached = new(8);
        /// <summary>
        /// Delay in seconds between automatic task completion and on_finish. The button handlers
        /// set it to 0.
        /// </summary>
        public float Time_after_completion = 0.5f;

        /// <summary>
        /// Also true whenever the collection has no Ui, not only during its close animation.
        /// </summary>
        public bool Closing => main_collection.Closing || main_collection.Ui == null;
        public IControl Main_control => main_collection;

        /// <summary>
        /// with_size is the starting minimum width. When absolute_position is given, the fade-in
        /// also moves the box there from last_position.
        /// </summary>
        public TutorialBoxUI(Action on_finish, int with_size = 200, Vector2? absolute_position = null)
        {
            this.on_finish = on_finish;
            this.min_width = with_size;
            GetMainControl(absolute_position);
        }
        /// <summary>
        /// Every task is updated each call, even after an unfinished one is found. Only when all
        /// report Finished, and finish_invalid is false, does the box release focus, run
        /// on_finish_task once, fade the arrow and switch to Finished. Setting tasks to null makes
        /// later calls return at once, so this block does not repeat until SetTasks supplies new
        /// tasks.
        /// </summary>
        public void Update()
        {
            if (tasks == null) return;
            var _finished = true;
            for (int i = 0; i < tasks.Length; i++)
            {
                tasks[i].Update();
                if (!tasks[i].Finished) _finished = false;
            }
            if (_finished && !finish_invalid)
            {
                UIFocus.Close();
                this.on_finish_task?.Invoke();
                this.on_finish_task = null;
                arrow?.CloseWithAnimation(true);
                tasks = null;
                finished = FinishState.Finished;
                completion_time = Time_after_completion;
            }
        }
        /// <summary>
        /// Returns true only in ReadyToClose. In Finished it counts completion_time down by
        /// tick_speed/60 per call; for example, 0.5 s at a tick_speed of 1 takes 30 calls. Once the
        /// time runs out it invokes on_finish once, but it still returns false.
        /// </summary>
        public bool Finished()
        {
            if (finished == FinishState.Working) return false;
            if (finished == FinishState.Finished)
            {
                // Continue execution after a short delay to showcase the user the success
                completion_time -= Main.World.time.tick_speed / 60f;
                if (completion_time > 0) return false;
            }
            // Reached on the first poll after the delay, or at once in ReadyToClose.
            this.on_finish?.Invoke();
            this.on_finish = null;
            // After the delay, a box in the Finished state still answers false here. Only a button
            // or FinishAndClose that sets ReadyToClose makes it answer true.
            return finished == FinishState.ReadyToClose;
        }
        /// <summary>
        /// Saves the position so the next box and its arrows open where this one was, then fades
        /// out. The OnClose handler from GetMainControl closes the attached arrows.
        /// </summary>
        public void Close()
        {
            last_position = main_collection.Location_local;
            main_collection.CloseWithAnimation(true);
        }
        /// <summary>
        /// Finishes at once without the completion delay: marks ReadyToClose, runs on_finish and
        /// fades the box out.
        /// </summary>
        public void FinishAndClose()
        {
            finished = FinishState.ReadyToClose;
            // on_finish is nulled after the call, so a later Finished() poll does not invoke it
            // again.
            on_finish?.Invoke();
            on_finish = null;
            Close();
        }
        // Triggers the appearing animation & becomes the active task.
        public void Show()
        {
            // A second call returns here. ShowWhen also sets this flag, so an explicit Show cannot
            // run before its condition holds.
            if (marked_for_show) return;
            marked_for_show = true;
            // Unlike AddControl items, this background is not moved to the bottom. AutoSize skips
            // the last item of the collection, so the background is not counted as a row.
            var m = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_main_trim);
            main_collection.Transfer(m);
            // Sizing happens before the hand-off to the tooltip layer, and the clamp comes after
            // it, so both use the final height.
            AutoSize();
            Main.ui_tooltip.Transfer(main_collection);
            ClampToScreen();
        }
        // Triggers the appearing animation & becomes the active task.
        // Must be called at least once, otherwise the panel continues to exist in its 1x1px form.
        public void ShowWhen(Func<bool> when)
        {
            // As in Show, the flag is set now, so a second Show or ShowWhen is ignored while
            // waiting.
            if (marked_for_show) return;
            marked_for_show = true;
            // This handler runs on every tooltip-layer update until when() returns true.
            Main.ui_tooltip.OnUpdate += () =>
            {
                if (!when()) return;
                // Reset so that Show passes its own guard.
                marked_for_show = false;
                Show();
                // Clear removes every OnUpdate handler on the tooltip layer, not only this one.
                Main.ui_tooltip.OnUpdate.Clear();
            };
        }
        /// <summary>
        /// Creates a pulsing arrow that follows the target: Get_user_position is read inside the
        /// update lambda on every frame. A SelectionArrow is added whose opacity is the arrow's
        /// opacity times WorldProblemIcons.GetOpacity(). The arrow fades in over 0.2 s, starts at
        /// last_position, replaces the static arrow and closes the old one. It is attached so it
        /// closes with the box, and closing it also closes its SelectionArrow.
        /// </summary>
        public void AttachArrow(WorldUser target)
        {
            UISpriteRotatable _arrow = new(ContentRectangle.Zero, GraphicsCollection.Arrow.draw_sprites[0]);
            _arrow.Absolute_position = true;
            _arrow.Opacity = 0;
            arrow?.CloseWithAnimation(true);
            arrow = _arrow;
            SelectionArrow _show = new(GraphicsCollection.Selection_arrow.draw_sprites[0], _arrow);
            _show.OnUpdate += () => { _show.Opacity = _arrow.Opacity * WorldProblemIcons.GetOpacity(); };
            Main.ui_tooltip.Transfer(_show);
            _arrow.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            _arrow.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
            _arrow.OnClose += () => { _show.CloseWithAnimation(true); };
            // The lambda captures _size and passes it by ref, so the shrink applied by UpdateArrow
            // persists between frames. The arrow starts 3 scale units larger and settles to its
            // normal pulse.
            float _size = 3;
            _arrow.OnUpdate += () => UpdateArrow(_arrow, target.Get_user_position, ref _size);
            _arrow.Location_local = last_position;
            Main.ui_tooltip.Transfer(_arrow);
            Attach(_arrow);
        }
        /// <summary>
        /// Same as the WorldUser overload, but points at a fixed world position. With close_old
        /// false the previous arrow stays visible, yet the static slot still moves to the new
        /// arrow.
        /// </summary>
        public void AttachArrow(Vector3 position, bool close_old = true)
        {
            UISpriteRotatable _arrow = new(ContentRectangle.Zero, GraphicsCollection.Arrow.draw_sprites[0]);
            _arrow.Absolute_position = true;
            _arrow.Opacity = 0;
            if (close_old) arrow?.CloseWithAnimation(true);
            arrow = _arrow;
            SelectionArrow _show = new(GraphicsCollection.Selection_arrow.draw_sprites[0], _arrow);
            _show.OnUpdate += () => { _show.Opacity = _arrow.Opacity * WorldProblemIcons.GetOpacity(); };
            Main.ui_tooltip.Transfer(_show);
            _arrow.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            _arrow.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
            _arrow.OnClose += () => { _show.CloseWithAnimation(true); };
            float _size = 3;
            _arrow.OnUpdate += () => UpdateArrow(_arrow, position, ref _size);
            _arrow.Location_local = last_position;
            Main.ui_tooltip.Transfer(_arrow);
            Attach(_arrow);
        }
        /// <summary>
        /// Points at the build limitation returned by GetLimitationClosest, and does nothing when
        /// there are no limitations.
        /// </summary>
        public void AttachBuildArrow()
        {
            if (Main.World.build_data.limitation == null || Main.World.build_data.limitation.Count == 0) return;
            UISpriteRotatable _arrow = new(ContentRectangle.Zero, GraphicsCollection.Arrow.draw_sprites[0]);
            _arrow.Absolute_position = true;
            _arrow.Opacity = 0;
            arrow?.CloseWithAnimation(true);
            arrow = _arrow;
            SelectionArrow _show = new(GraphicsCollection.Selection_arrow.draw_sprites[0], _arrow);
            _show.OnUpdate += () => { _show.Opacity = _arrow.Opacity * WorldProblemIcons.GetOpacity(); };
            Main.ui_tooltip.Transfer(_show);
            _arrow.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            _arrow.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
            _arrow.OnClose += () => { _show.CloseWithAnimation(true); };
            // _count and _target are captured state. The target is recomputed only when the
            // limitation count changes, which keeps GetLimitationClosest out of the per-frame
            // path.
            int _count = Main.World.build_data.limitation.Count;
            WorldUser _target = Main.World.build_data.GetLimitationClosest();
            float _size = 3;
            _arrow.OnUpdate += () =>
            {
                // The world null check guards only the count refresh. UpdateArrow has its own
                // early return for that case.
                if (Main.World != null && Main.World.build_data.limitation != null && _count != Main.World.build_data.limitation.Count)
                {
                    _count = Main.World.build_data.limitation.Count;
                    _target = Main.World.build_data.GetLimitationClosest();
                }
                // When the last limitation is gone, the handler removes itself and the arrow fades
                // out, which also closes its SelectionArrow.
                if (_count == 0)
                {
                    _arrow.OnUpdate.Clear();
                    _arrow.CloseWithAnimation(true);
                    return;
                }
                UpdateArrow(_arrow, _target.Get_user_position, ref _size);
            };
            // Unlike the other arrow methods, this one starts the arrow at the mouse position
            // rather than at last_position.
            _arrow.Location_local = Main.mouse.mouse_screen;
            Main.ui_tooltip.Transfer(_arrow);
            Attach(_arrow);
        }
        /// <summary>
        /// Controls in this list are closed with animation when the box closes.
        /// </summary>
        public void Attach(IControl control)
        {
            attached.Add(control);
        }
        // Positions the tutorial to the center of the screen.
        public void MoveToScreenCenter()
        {
            // AutoSize and UpdateSize run first so Size_local is current before it is halved.
            AutoSize();
            main_collection.UpdateSize();
            // Centers with the back buffer size and the UI zoom. For example, a 1920-wide buffer
            // and a 600-wide box at zoom 1 give X = 960 - 300 = 660.
            this.main_collection.Location_local = new Vector2(Main.graphics.PreferredBackBufferWidth / 2f - main_collection.Size_local.X / 2 * Main.ui_gui.Zoom,
                Main.graphics.PreferredBackBufferHeight / 2f - main_collection.Size_local.Y / 2 * Main.ui_gui.Zoom);
            // Saved so the following box opens at the center too.
            last_position = main_collection.Location_local;
        }
        // Attaches the selection display for parents (like roads attached to path tiles)
        public void AttachParentSelection(string text, WorldUser parent)
        {
            // The panel is not added here. UpdateParentSelection runs on each update of the box:
            // it inserts the panel while the selected user's parent is not parent, and fades it
            // out once it is.
            Panel panel = new(ContentRectangle.Zero, GraphicsCollection.Panel_paper);
            panel.Padding_local = new FloatSpace(16, 8);
            panel.use_multi_texture = true;
            var label = LabelPresets.GetDefaultCenter(text, 16);
            label.Color = LabelPresets.Color_gold;
            panel.TransferContent(label);
            main_collection.OnUpdate += () => UpdateParentSelection(panel, parent);
        }
        // Adds a header to the tutorial box.
        public void AddHeader(string text)
        {
            // The header text size plus 32x16 sets the panel size. Pressing and holding the header
            // drags the whole box.
            Panel panel = new(ContentRectangle.Zero, GraphicsCollection.Panel_dark_grey);
            panel.Color = Color_header;
            panel.use_multi_texture = true;
            Label label = LabelPresets.GetDefaultBoldCenter(text, 16);
            label.Color = LabelPresets.Color_gold;
            panel.TransferContent(label);
            panel.Size_local = label.GetSizeText + new Vector2(32, 16);
            // The press records the grip offset. The hold then moves the box each frame, keeping
            // that offset.
            panel.OnMousePress += StartWindowDrag;
            panel.OnMouseHold += WindowDrag;
            AddControl(panel);
        }
        /// <summary>
        /// Same header, but the label shares an inner collection with a right-aligned close icon.
        /// </summary>
        public void AddHeader(string text, Action skip_action)
        {
            Panel header = new(ContentRectangle.Zero, GraphicsCollection.Panel_dark_grey);
            header.Color = Color_header;
            header.use_multi_texture = true;
            ControlCollection header_col = new(ContentRectangle.Stretched);
            header.TransferContent(header_col);
            Label label = LabelPresets.GetDefaultBoldCenter(text, 16);
            label.Color = LabelPresets.Color_gold;
            header_col.Transfer(label);
            header.Size_local = label.GetSizeText + new Vector2(32, 16);
            header.OnMousePress += StartWindowDrag;
            header.OnMouseHold += WindowDrag;

            var _button = ButtonPresets.EngravingIcon(new ContentRectangle(0, 0, 42, 32, 1), GraphicsCollection.Icon_close);
            _button.horizontal_alignment = HorizontalAlignment.Right;
            _button.vertical_alignment = VerticalAlignment.Centre;
            _button.Margin_local = new FloatSpace(5, 15, 5, 6);
            // The close icon marks ReadyToClose, so the next Finished() poll returns true without
            // the completion delay. skip_action is not cleared, so it runs on each press.
            _button.OnButtonPress += () =>
            {
                finished = FinishState.ReadyToClose;
                skip_action.Invoke();
            };
            header_col.Transfer(_button);
            // The skip tooltip is attached when the mouse rests on the button.
            _button.OnMouseStillTime += () => AddSkipTooltip(_button);
            AddControl(header);
        }
        // Adds a description to the tutorial box.
        public void AddDescription(string text)
        {
            // Text wraps at 568 px. The panel adds 32x48, twice the 16x24 padding, so a full-width
            // description gives a panel 600 px wide.
            Panel panel = new(ContentRectangle.Zero, GraphicsCollection.Panel_paper);
            panel.Padding_local = new FloatSpace(16, 24);
            panel.use_multi_texture = true;
            panel.Color = Color_body;
            LongText label = LabelPresets.GetDefaultText(text, 15);
            label.Desired_width = 568;
            label.Color = LabelPresets.Color_silver;
            panel.TransferContent(label);
            panel.Size_local = label.GetSizeText;
            panel.Size_local += new Vector2(32, 48);
            // Stretch is set after the size has been measured, so the label fills whatever width
            // AutoSize later gives the panel.
            label.horizontal_alignment = HorizontalAlignment.Stretch;
            AddControl(panel);
        }
        // Sets a collection of tasks to be completed.
        public void SetTasks(params TutorialTask[] tasks)
        {
            // The array is stored for Update. The closures below capture the parameter itself, so
            // icons and text keep updating after Update sets the field to null.
            this.tasks = tasks;
            Panel panel = new(ContentRectangle.Zero, GraphicsCollection.Panel_paper);
            panel.Padding_local = new FloatSpace(16, 8);
            panel.use_multi_texture = true;
            panel.Color = Color_body;
            ControlCollection _collection = new(ContentRectangle.Stretched);
            panel.TransferContent(_collection);
            Vector2 size = Vector2.Zero;
            for (int i = 0; i < tasks.Length; i++)
            {
                // Each row is a three-column grid placed at the running height: a 50-px icon
                // column, a proportional text column and a 16-px spacer.
                Grid _grid = new(new ContentRectangle(0, size.Y, 0, 50, 1), 3, 1, SizeType.Proportion);
                _grid.SetColumn(0, SizeType.Absolute, 50);
                _grid.SetColumn(2, SizeType.Absolute, 16);
                _grid.horizontal_alignment = HorizontalAlignment.Stretch;
                Image icon = new(GraphicsCollection.Icon_false);
                icon.horizontal_alignment = HorizontalAlignment.Left;
                icon.vertical_alignment = VerticalAlignment.Centre;
                _grid.Transfer(icon, 0, 0);
                // _i copies the loop index so each closure sees its own task.
                int _i = i;
                // The icon switches to the checked graphic on the first frame the task reports
                // Finished, then stops checking.
                icon.OnUpdate += () =>
                {
                    if (!tasks[_i].Finished) return;
                    icon.Graphics = GraphicsCollection.Icon_true;
                    icon.OnUpdate.Clear();
                };
                ControlContainer _container = new(ContentRectangle.Stretched);
                _grid.Transfer(_container, 1, 0);
                // Static Text wins. Text_func is used only when Text is null.
                var _text = LabelPresets.GetDefaultText(tasks[i].Text ?? tasks[i].Text_func(), 16);
                _text.Desired_width = 418;
                _text.horizontal_alignment = HorizontalAlignment.Stretch;
                _text.vertical_alignment = VerticalAlignment.Centre;
                _text.Color = LabelPresets.Color_gold;
                _container.TransferContent(_text);
                if (tasks[i].Text_func != null)
                {
                    // Dynamic text is refreshed each frame, and a null result keeps the previous
                    // text. When the wrapped height changes, the row is resized to the new height
                    // + 20 and Rearrange restacks all rows and the box.
                    _text.OnUpdate += () =>
                    {
                        float old_height = _text.GetSizeText.Y;
                        _text.Text = tasks[_i].Text_func() ?? _text.Text;
                        float new_height = _text.GetSizeText.Y;
                        if (old_height == new_height) return;
                        _grid.Size_local = new Vector2(0, new_height + 20);
                        Rearrange(_collection);
                    };
                }
                var _size = _text.GetSizeText;
                _grid.Size_local = new Vector2(0, _size.Y + 20);
                // The panel width follows the widest row: text width plus 132, then 32 more after
                // the loop.
                size.X = Max(size.X, _size.X + 100 + 32);
                size.Y += _grid.Size_local.Y;
                _collection.Transfer(_grid);
            }
            // Adds 16 px of padding on each side horizontally and 8 px above and below. For
            // example, text heights 20 and 40 give rows of 40 and 60 at y 0 and 40, and a panel
            // height of 116.
            size.X += 32;
            size.Y += 16;
            panel.Size_local = size;
            AddControl(panel);
        }
        // Locates the item in BuildListUI and targets it with the selection arrow.
        // Only useful when the player can place the building.
        public void AddCurationHelp(BuildID build_id, EntityWithIcon entity)
        {
            // The build arrow is attached even when entity is null. Only the focus and completion
            // watcher below need the entity.
            AttachBuildArrow();
            bool _focus_set = false;
            if (entity == null) return;
            Main_control.OnUpdate += () =>
            {
                // Focus on the build list item is set once, as soon as the camera zoom reaches
                // map_zoom_threshold. The list animation is finished first so the item control is
                // in place.
                if (!_focus_set && Main.World.camera.Zoom >= GameWorld.map_zoom_threshold)
                {
                    BuildListUI.FinishAnimation();
                    var _item = BuildListUI.GetItemControl(entity);
                    if (_item != null) UIFocus.Get(_item, false);
                    _focus_set = true;
                }
                // The watcher stays active until the player is in build mode with this build id
                // and this entity's Threshold_id selected.
                if (!Main.World.Build_mode || Main.World.build_data.Build_id != build_id || Main.World.build_data.Entity_id != entity.Threshold_id) return;
                // Attaching again picks the closest limitation at this moment.
                if (Main.World.Limitations != null) AttachBuildArrow();
                // Clear removes every OnUpdate handler of the box, including any added by
                // AttachParentSelection.
                Main_control.OnUpdate.Clear();
            };
        }
        // Adds a next button by which the player can finish the current sequential task and advance to the next.
        public void AddNextButton(string text = "next", bool right = true, Action action = null)
        {
            // Puts one button in a two-column grid, on the right or the left as right says.
            // Pressing it marks ReadyToClose, runs action at most once and zeroes the completion
            // delay.
            Panel panel = new(ContentRectangle.Zero, GraphicsCollection.Panel_paper);
            panel.use_multi_texture = true;
            panel.Color = Color_body;
            Grid grid = new(ContentRectangle.Stretched, 2, 1, SizeType.Proportion);
            panel.TransferContent(grid);
            Button button = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetTutorial(text));
            button.OnButtonPress += () =>
            {
                finished = FinishState.ReadyToClose;
                action?.Invoke();
                action = null;
                Time_after_completion = 0;
            };
            grid.Transfer(button, right ? 1 : 0);
            panel.Size_local = new Vector2(200, 50);
            AddControl(panel);
        }
        // Adds next-back button to the tutorial.
        public void AddNextBackButtons(Action on_back, string text = "next", string back_override = null)
        {
            // Back sits on the left and next on the right. Both mark ReadyToClose, but only back
            // runs on_back (once) and zeroes the delay.
            Panel panel = new(ContentRectangle.Zero, GraphicsCollection.Panel_paper);
            panel.use_multi_texture = true;
            panel.Color = Color_body;
            Grid grid = new(ContentRectangle.Stretched, 2, 1, SizeType.Proportion);
            panel.TransferContent(grid);
            Button button = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetTutorial(text));
            button.OnButtonPress += () =>
            {
                finished = FinishState.ReadyToClose;
            };
            grid.Transfer(button, 1);
            Button back_button = ButtonPresets.Engraving(ContentRectangle.Stretched, back_override ?? Main.data.Localization.GetTutorial("back"));
            back_button.OnButtonPress += () =>
            {
                finished = FinishState.ReadyToClose;
                on_back?.Invoke();
                on_back = null;
                Time_after_completion = 0;
            };
            grid.Transfer(back_button, 0);
            // Content sizes are refreshed first so the panel width fits both captions plus 128.
            button.Content.TryUpdateSize();
            back_button.Content.TryUpdateSize();
            panel.Size_local = new Vector2(button.Content.Size_local.X + back_button.Content.Size_local.X + 128, 50);
            AddControl(panel);
        }
        // Adds next button if tasks aren't finished, otherwise it finishes and moves on.
        // On roll-back, tasks are rendered invalid again.
        public void AddNextButtonIfInvalid()
        {
            // finish_invalid ends true when every task is already finished, or when there are no
            // tasks. That blocks the auto-finish in Update, and the next button is shown at once.
            // Otherwise the button appears only when Update sees all tasks done; building is then
            // blocked and the box resized.
            finish_invalid = true;
            if (tasks != null)
            {
                for (int i = 0; i < tasks.Length; i++)
                {
                    // Tasks are updated here so their Finished flags are current before the check.
                    tasks[i].Update();
                    if (!tasks[i].Finished)
                    {
                        finish_invalid = false;
                        break;
                    }
                }
            }
            if (!finish_invalid) on_finish_task = () => { Main.World.build_data.BlockBuild(); AddNextButton(); AutoSize(); };
            else AddNextButton();
        }
        // Adds next-back button to the tutorial. If conditions are already met, then it just finishes, otherwise it displays next-back.
        // Back to back gives the back button back.
        public void AddNextBackButtonsIfInvalid(Action on_back)
        {
            // Same check as in AddNextButtonIfInvalid.
            finish_invalid = true;
            if (tasks != null)
            {
                for (int i = 0; i < tasks.Length; i++)
                {
                    tasks[i].Update();
                    if (!tasks[i].Finished)
                    {
                        finish_invalid = false;
                        break;
                    }
                }
            }
            if (finish_invalid)
            {
                AddNextBackButtons(on_back);
                return;
            }
            // While tasks are pending, only a back button is shown.
            AddSkipButton(Main.data.Localization.GetTutorial("back"), on_back);
            // Reads index 0 as the panel AddSkipButton just added, since AddControl moves each new
            // control there. The completion handler removes it later.
            var back = main_collection[0];
            // += keeps any handler already set. On completion, building is blocked and the back
            // button is swapped for the next-back pair.
            on_finish_task += () =>
            {
                Main.World.build_data.BlockBuild();
                main_collection.Remove(back);
                AddNextBackButtons(on_back);
                AutoSize();
            };
        }
        // Adds OK button which completes the tutorial.
        public void AddOkButton()
        {
            // Goes through AddSkipButton: pressing marks ReadyToClose, then FinishAndClose runs
            // on_finish and closes the box.
            AddSkipButton(Main.data.Localization.GetTutorial("got_it"), FinishAndClose);
        }
        // Adds a yes-no-like button.
        public void AddQuestionButton(string text_skip, string text_accept, Action on_accept)
        {
            // Skip (left) only marks ReadyToClose. Accept (right) runs on_accept once and zeroes
            // the delay, but leaves the state unchanged. Null captions fall back to the localized
            // skip and start texts.
            Panel panel = new(new ContentRectangle(0, 0, 200, 50, 1), GraphicsCollection.Panel_paper);
            panel.use_multi_texture = true;
            panel.Color = Color_body;
            Grid grid = new(ContentRectangle.Stretched, 2, 1, SizeType.Proportion);
            panel.TransferContent(grid);
            Button button = ButtonPresets.Engraving(ContentRectangle.Stretched, text_skip ?? Main.data.Localization.GetTutorial("skip"));
            button.OnButtonPress += () =>
            {
                finished = FinishState.ReadyToClose;
            };
            grid.Transfer(button, 0);
            Button next = ButtonPresets.Engraving(ContentRectangle.Stretched, text_accept ?? Main.data.Localization.GetTutorial("start"));
            next.OnButtonPress += () =>
            {
                on_accept?.Invoke();
                on_accept = null;
                Time_after_completion = 0;
            };
            grid.Transfer(next, 1);
            AddControl(panel);
        }
        // Adds a simple skip button
        public void AddSkipButton(string text, Action action)
        {
            // A fixed 200x50 panel holding one button. Pressing it marks ReadyToClose, runs action
            // once and zeroes the delay.
            Panel panel = new(new ContentRectangle(0, 0, 200, 50, 1), GraphicsCollection.Panel_paper);
            panel.use_multi_texture = true;
            panel.Color = Color_body;
            Button button = ButtonPresets.Engraving(ContentRectangle.Stretched, text);
            button.OnButtonPress += () =>
            {
                finished = FinishState.ReadyToClose;
                action?.Invoke();
                action = null;
                Time_after_completion = 0;
            };
            panel.TransferContent(button);
            AddControl(panel);
        }
        // Adds an image file, scaled to the width of the description text.
        public void AddImage(string path)
        {
            // A single frame, so AddFakeGif shows it without animation.
            AddFakeGif(1f, 0f, path);
        }
        // Adds images shown one after another like an animation: each stays frame_seconds and
        // blends into the next over its last fade_seconds. Missing files are left out.
        public void AddFakeGif(float frame_seconds, float fade_seconds, params string[] paths)
        {
            // Null paths are skipped, and when no frames are left nothing is added.
            List<CustomGraphics.SpriteDirectional> frames = new();
            for (int i = 0; i < paths.Length; i++)
                if (paths[i] != null)
                    frames.Add(new CustomGraphics.SpriteDirectional(GameData.ImageLoader.Get(paths[i]).GetTexture2D(Main.graphics.GraphicsDevice)));
            if (frames.Count == 0) return;

            Panel panel = new(ContentRectangle.Zero, GraphicsCollection.Panel_paper);
            panel.Padding_local = new FloatSpace(16, 24);
            panel.use_multi_texture = true;
            panel.Color = Color_body;
            ControlCollection _collection = new(ContentRectangle.Stretched);
            Image image = new Image(frames[0]);
            // Two images are stacked: the back one shows the current frame and the front one fades
            // in the next.
            Image next = new Image(frames[0]);
            // Frames are drawn at the description width of 568 px, keeping the first frame's
            // aspect ratio. For example, an 800x600 image becomes 568x426 and the panel 600x474.
            Vector2 size = new Vector2(568, 568f * frames[0].Height / frames[0].Width);
            image.Size_local = size;
            next.Size_local = size;
            next.Opacity = 0;
            _collection.Transfer(image);
            _collection.Transfer(next);
            panel.TransferContent(_collection);
            panel.Size_local = size + new Vector2(32, 48);
            if (frames.Count > 1)
            {
                // Timing uses a Stopwatch, so the animation follows real time, not game time or
                // tick speed.
                var watch = System.Diagnostics.Stopwatch.StartNew();
                panel.OnUpdate += () =>
                {
                    float time = (float)watch.Elapsed.TotalSeconds;
                    // frame counts whole periods. For example, frame_seconds 2, fade_seconds 0.5
                    // and 5.75 s elapsed give frame 2, passed 1.75 and overlay opacity (1.75 - 2 +
                    // 0.5) / 0.5 = 0.5. With fade_seconds 0, frames switch without blending.
                    int frame = (int)(time / frame_seconds);
                    float passed = time - frame * frame_seconds;
                    image.Graphics = frames[frame % frames.Count];
                    next.Graphics = frames[(frame + 1) % frames.Count];
                    next.Opacity = fade_seconds > 0 ? Math.Clamp((passed - frame_seconds + fade_seconds) / fade_seconds, 0f, 1f) : 0f;
                };
            }
            AddControl(panel);
        }
        public void AddControl(IControl control)
        {
            // MoveToBottom leaves the newest control at index 0, the lowest row in AutoSize's
            // layout; AddNextBackButtonsIfInvalid relies on this order.
            main_collection.Transfer(control);
            main_collection.MoveToBottom(control);
        }
        /// <summary>
        /// Adds the hint panel at the full box width and 50 px high while the selected user's
        /// parent is not parent and the panel has no Ui. It fades the panel out once that parent is
        /// selected. The Ui checks keep it from being added or closed twice.
        /// </summary>
        private void UpdateParentSelection(IControl control, WorldUser parent)
        {
            if (Main.World.selected.User_parent != parent && control.Ui == null)
            {
                main_collection.Transfer(control);
                main_collection.MoveToBottom(control);
                control.Size_local = new Vector2(main_collection.Size_local.X, 50);
            }
            else if (Main.World.selected.User_parent == parent && control.Ui != null)
            {
                control.CloseWithAnimation(true);
            }
        }
        private static void UpdateArrow(UISpriteRotatable arrow, Vector3 position, ref float size)
        {
            // Runs each frame for each arrow, and does nothing while no world is loaded or a save
            // is in progress.
            if (Main.World == null || !Main.World.loaded || WorldMaker.Saving != WorldMaker.State.None) return;
            Vector2 screen_position = Main.World.camera.WorldToScreen(position);
            // Targets within 100 px of the game view's edge count as off screen. The arrow is then
            // pinned inside that margin and turned toward the real point; for example, in a
            // 1280-wide view a target at X 1500 pins the arrow at X 1180.
            if (screen_position.X < 100 | screen_position.Y < 100 | screen_position.X > Main.game_view.Width - 100 || screen_position.Y > Main.game_view.Height - 100)
            {
                var temp = screen_position;
                screen_position.X = Math.Clamp(screen_position.X, 100, Main.game_view.Width - 100);
                screen_position.Y = Math.Clamp(screen_position.Y, 100, Main.game_view.Height - 100);
                arrow.angle = MathHelper.ToRadians(UserBase.GetAngle(screen_position, temp) * 360 + 90);
                arrow.SetAnimation(AnimationPresets.Location(screen_position, 0.1f));
            }
            else
            {
                // On screen, the arrow hovers above the target by 100 px times the camera zoom,
                // plus half its own scaled height, with a fixed 180-degree rotation.
                screen_position.Y -= 100 * Main.World.camera.Zoom + GraphicsCollection.Arrow.Height / 2f * arrow.Zoom;
                arrow.SetAnimation(AnimationPresets.Location(screen_position, 0.1f));
                arrow.angle = MathHelper.ToRadians(180);
            }
            // Scale pulses between 0.8 and 1.0 plus size, and brightness pulses over the same
            // range. Each frame, size shrinks by 0.01 times rfps.Last until it reaches 0.
            arrow.Zoom_local = (float)Math.Sin(Main.World.Real_time_total * 2) * 0.1f + 0.9f + size;
            arrow.Color = Color.White * ((float)Math.Sin(Main.World.Real_time_total * 2) * 0.1f + 0.9f);
            size -= (float)Main.rfps.Last * 0.01f;
            if (size < 0) size = 0;
        }
        // Creates a tutorial panel with its main window.
        private void GetMainControl(Vector2? location)
        {
            // The box starts transparent at last_position. The fade-in lasts 0.3 s; when location
            // is given, a 0.3 s move runs alongside and the box is clamped to the screen
            // afterwards.
            this.main_collection = new ControlCollection(ContentRectangle.Zero);
            this.main_collection.Absolute_position = true;
            this.main_collection.Location_local = last_position;
            this.main_collection.Opacity = 0;
            var animation = AnimationPresets.Opacity(1, 0.3f);
            if (location != null)
            {
                animation.Add(AnimationPresets.Location(location.Value, 0.3f));
                this.main_collection.OnAnimationEnd += ClampToScreen;
            }
            this.main_collection.SetAnimation(animation);
            this.main_collection.SetCloseAnimation(AnimationPresets.Opacity(0, 0.3f));
            // Closing the box closes every attached arrow and control.
            this.main_collection.OnClose += () =>
            {
                for (int i = 0; i < attached.Count; i++)
                {
                    attached[i].CloseWithAnimation(true);
                }
            };
        }
        // Clamps to screen, but it doesn't update the columns (to ensure persistency)
        private void ClampToScreen()
        {
            ControlPlacement.ClampToScreen(main_collection, Main.graphics.PreferredBackBufferWidth,
                Main.graphics.PreferredBackBufferHeight);
        }
        private void AutoSize()
        {
            // Lays the content out as a vertical stack, leaving the last item out of both loops.
            // The first pass lets each not-yet-stretched control raise min_width to its scaled
            // width, then stretches it so it counts only once, and sums the heights. The second
            // pass walks from Count-2 down to 0, so the earliest-added control sits at y 0 and
            // later ones go below it.
            float total_height = 0;
            for (int i = 0; i < main_collection.Count - 1; i++)
            {
                if (main_collection[i].horizontal_alignment != HorizontalAlignment.Stretch)
                {
                    min_width = Max(min_width, main_collection[i].Size_local.X * main_collection[i].Zoom_local);
                    main_collection[i].horizontal_alignment = HorizontalAlignment.Stretch;
                }
                main_collection[i].vertical_alignment = VerticalAlignment.Top;
                total_height += main_collection[i].Size_local.Y / main_collection[i].Zoom_local;
            }
            this.main_collection.Size_local = new Vector2(min_width, total_height);
            total_height = 0;
            for (int i = main_collection.Count - 2; i >= 0; i--)
            {
                main_collection[i].Location_local = new Vector2(0, total_height / main_collection[i].Zoom_local);
                total_height += main_collection[i].Size_local.Y / main_collection[i].Zoom_local;
            }
        }
        /// <summary>
        /// Returns the larger value truncated to int; for example, Max(600.7f, 200) is 600.
        /// </summary>
        private int Max(float a, float b) { return (int)(a > b ? a : b); }
        private void StartWindowDrag()
        {
            // Skipped while the box has no parent. The offset is the mouse position minus the
            // parent's global corner and the box's local position.
            if (main_collection.Parent == null) return;
            var rect = main_collection.Parent.GetRectangleGlobal();
            drag_offset = main_collection.Ui.Mouse.Position.ToVector2() - rect.global.Location - main_collection.Location_local;
        }
        private void WindowDrag()
        {
            // Moves the box so the grip offset recorded by StartWindowDrag stays under the cursor.
            if (main_collection.Parent == null) return;
            var rect = main_collection.Parent.GetRectangleGlobal();
            var pos = main_collection.Ui.Mouse.Position.ToVector2() - rect.global.Location - drag_offset;
            main_collection.Location_local = pos;
        }
        private void AddSkipTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTutorial("skip"));
        }
        private void Rearrange(ControlCollection collection)
        {
            // Restacks the task rows top to bottom by their current heights and sets the enclosing
            // panel's height to their sum plus 16, matching SetTasks. It then resizes the whole
            // box.
            float y = 0;
            for (int i = 0; i < collection.Count; i++)
            {
                collection.Items[i].Location_local = new Vector2(0, y);
                y += collection.Items[i].Size_local.Y;
            }
            collection.Parent.Size_local = new Vector2(collection.Parent.Size_local.X, y + 16);
            AutoSize();
        }
    }
}
