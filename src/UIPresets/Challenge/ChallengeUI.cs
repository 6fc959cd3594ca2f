/*
 * Builds the scenario challenge HUD. It has a bottom-centred grid of action buttons (clear all,
 * remove trains, start run) and a separate top-centred panel with the scenario name, a problem
 * icon and a one-line problem or tip. Get creates the instance and hands back only the grid. The
 * instance stays reachable through the event handlers it registers. On every grid update, Update
 * picks the text and icon state, and SetProblem resizes the name panel to fit. Start sets
 * simulating, swaps the buttons for a ChallengeBar and passes a callback that rebuilds the buttons
 * (clearing simulating) when the simulation ends.
 */
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.HudTime;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.Tutorial;
using System;
using System.Collections.Generic;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Microsoft.Xna.Framework;

namespace Sweet_Transit.UIPresets.Challenge
{
    public class ChallengeUI
    {

        private const int Width = 600;
        private const int Height = 100;
        /// <summary>
        /// Internal so other UI code can position itself relative to the bar's bottom offset.
        /// </summary>
        internal const int Margin_bottom = 150;

        private Grid main_grid;
        private Panel panel_name;
        private Label label_name;
        private Label label_task;
        private Image problem;

        /// <summary>
        /// True from Start until the simulation callback rebuilds the buttons; while set, dynamic
        /// problem tips are suppressed.
        /// </summary>
        private bool simulating;

        /// <summary>
        /// The cast throws if the world's tutorial is not a ScenarioSystem, so this UI is only
        /// usable inside scenarios.
        /// </summary>
        private ScenarioSystem system;

        //Controls

        public IControl Main_control { get { return main_grid; } }


        private ChallengeUI(ScenarioEntity entity)
        {
            system = (ScenarioSystem)Main.World.Tutorial;
            GetMainControl();
            GetButtons(entity);
            GetName();
        }

        public static IControl Get(ScenarioEntity entity)
        {
            ChallengeUI panel = new ChallengeUI(entity);
            return panel.Main_control;
        }

        /// <summary>
        /// Runs on each grid update. Priority is: simulating shows the fallback tip, a non-empty
        /// dynamic tip shows as a problem with the icon, and otherwise the fallback tip shows with
        /// no icon.
        /// </summary>
        private void Update()
        {
            bool has_problem = false;

            string dynamic_tip = ChallengeSimulation.GetDynamicTip();

            if (simulating)
            {
                SetProblem("");
            }
            else if(dynamic_tip != "")
            {
                SetProblem(dynamic_tip);
                has_problem = true;
            }
            else
            {
                SetProblem("");
            }

            if (has_problem)
            {

                if(Main.World.state == GameWorld.State.Play)
                {
                    // The icon sits bottom-aligned in the shared row, so in Play state it is
                    // pushed 80 units further down, away from the task text.
                    problem.Location_local = new Vector2(0, 80);
                }
                else
                {
                    problem.Location_local = new Vector2();
                }

                // Uses the opacity value WorldProblemIcons computes instead of a fixed value.
                problem.Opacity = WorldProblemIcons.GetOpacity();
            }
            else
            {
                problem.Opacity = 0;
            }
        }

        private void GetMainControl()
        {
            // Six relative columns in one row. Buttons use columns 0, 2 and 3, so columns 1, 4 and
            // 5 act as empty spacing.
            this.main_grid = new Grid(new ContentRectangle(0, 0, Width, Height, 1f), 6, 1, SizeType.Relative);
            this.main_grid.horizontal_alignment = HorizontalAlignment.Center;
            this.main_grid.vertical_alignment = VerticalAlignment.Bottom;
            this.main_grid.Margin_local = new FloatSpace(0, 0, 0, Margin_bottom);
            this.main_grid.OnUpdate += Update;
        }

        private void GetButtons(ScenarioEntity entity)
        {
            // Also removes a ChallengeBar left from a finished run. Resetting simulating lets
            // Update show dynamic tips again.
            main_grid.ClearWithAnimation();
            simulating = false;

            Image panel_remove_shadow = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_challenge_shadow);
            main_grid.Transfer(panel_remove_shadow, 0, 0, 1, 1);
            Image panel_run_shadow = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_challenge_shadow);
            // One shadow sits under the remove button; this one spans columns 2–3 behind both
            // remove-trains and run.
            main_grid.Transfer(panel_run_shadow, 2, 0, 2, 1);


            Button remove = GetButton(Main.data.Localization.GetBuildMode("destroy"), GraphicsCollection.Icon_remove_mode);
            remove.OnButtonPress += Clear;
            main_grid.Transfer(remove, 0, 0, 1, 1);

            Button remove_trains = GetButton(Main.data.Localization.GetBuildMode("remove_trains"), GraphicsCollection.Icon_remove_trains);
            remove_trains.OnButtonPress += RemoveTrains;
            main_grid.Transfer(remove_trains, 2, 0, 1, 1);

            Button run = GetButton(Main.data.Localization.GetTutorial("start"), GraphicsCollection.Icon_test_play);
            // The closure keeps entity so Start can pass it on and the end-of-run callback can
            // rebuild these same buttons.
            run.OnButtonPress += () => { Start(entity); };
            main_grid.Transfer(run, 3, 0, 1, 1);
            run.SetTag((short)UITag.ScenarioPlay);
        }

        private Button GetButton(string text, ISpriteUI sprite)
        {
            // Buttons start at zoom 0 and animate to full size over 0.2, with the reverse
            // animation when closed; hovering still shows the text as a tooltip.
            Button _button = ButtonPresets.Icon(ContentRectangle.Stretched, sprite);
            _button.OnMouseStillTime += () => { TooltipPreset.AttachSimpleAbove(_button, text); };
            _button.Zoom_local = 0;
            _button.SetAnimation(AnimationPresets.Zoom(1f, 0.2f));
            _button.SetCloseAnimation(AnimationPresets.Zoom(0f, 0.2f));
            return _button;
        }

        private void Clear()
        {
            // Cancelling the confirmation does nothing; only confirming runs ClearAction.
            IControl aknowledge = AknowledgeUI.Get(Main.data.Localization.GetBuildMode("destroy"), Main.data.Localization.GetBuildMode("destroy_info"), () => { }, ClearAction);
            Main.ui_tooltip.Transfer(aknowledge);
        }

        private void ClearAction()
        {
            RemoveTrains();
            Main.World.ClearManMade();

            //Clear history because destroying everything
            Main.World.build_data.history.Clear();
        }

        /// <summary>
        /// Destroys all trains, resets every spawner, forces the world into Pause, then refreshes
        /// the HUD time button after the state change.
        /// </summary>
        private void RemoveTrains()
        {
            Main.World.trains.Destroy();

            for (int i = 0; i < Main.World.train_spawners.Count; i++)
            {
                Main.World.train_spawners[i].Reset();
            }

            Main.World.state = GameWorld.State.Pause;
            HudTimeUI.UI.GetButton();
        }

        private void Start(ScenarioEntity entity)
        {
            simulating = true;
            // The simulation object is not stored here; it drives the bar and calls back to
            // restore the buttons.
            new ChallengeSimulation(GetBar(), () => { GetButtons(entity); }, entity);
        }

        private ChallengeBar GetBar()
        {
            main_grid.ClearWithAnimation();

            ChallengeBar bar = new ChallengeBar(system.Entity.Stars);
            // The bar spans every column and row, replacing the whole button layout during the
            // run.
            main_grid.Transfer(bar.Main_control, 0, 0, main_grid.Columns_count, main_grid.Rows_count);
            return bar;
        }

        private void GetName()
        {
            ScenarioSystem scenario = (ScenarioSystem)Main.World.Tutorial;

            label_name = LabelPresets.GetDefaultBoldCenter(scenario.Entity.Translated_name, 20f);
            label_name.Color = LabelPresets.Color_gold;

            // Added to ui_gui rather than main_grid, so it is placed independently at the top.
            // Clicking it toggles the scenario_tips setting that GetNextTip reads.
            panel_name = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_challenge_shadow);
            panel_name.horizontal_alignment = HorizontalAlignment.Center;
            panel_name.vertical_alignment = VerticalAlignment.Top;
            panel_name.Margin_local = new FloatSpace(64);
            panel_name.OnMousePress += () => { Main.settings.scenario_tips = !Main.settings.scenario_tips; };

            // Row 0 is a fixed 40 for the title; row 1 is shared by the problem icon and the task
            // label, which overlap.
            Grid name_content = new Grid(ContentRectangle.Stretched, 1, 2, SizeType.Relative);
            name_content.SetRow(0, SizeType.Absolute, 40);
            name_content.Margin_local = new FloatSpace(36);

            panel_name.TransferContent(name_content);
            name_content.Transfer(label_name, 0, 0, 1, 1);

            problem = new Image(GraphicsCollection.Icon_problems);
            problem.horizontal_alignment = HorizontalAlignment.Center;
            problem.vertical_alignment = VerticalAlignment.Bottom;
            problem.Location_local = new Vector2(0, 0);
            name_content.Transfer(problem, 0, 1, 1, 1);

            // Placeholder text, replaced at once by the SetProblem call at the end.
            label_task = LabelPresets.GetDefaultCenter("Task", 16);
            label_task.Color = LabelPresets.Color_gold;
            name_content.Transfer(label_task, 0, 1, 1, 1);

            Main.ui_gui.Transfer(panel_name);

            SetProblem("");
        }

        /// <summary>
        /// Example: title text 200×24 is clamped to 200×40; a non-empty line adds 106, giving
        /// height 146. A task text 300 wide then widens it to 300, and the padding of 72 makes the
        /// width 372. With an empty line the height becomes 116.
        /// </summary>
        private void SetProblem(string text)
        {
            Vector2 size = label_name.GetSizeText;

            if(size.X < 40)
            {
                size.X = 40;
            }

            if(size.Y < 40)
            {
                size.Y = 40;
            }

            // Empty input means "no problem", so a tip may still appear in its place.
            if(text == "")
            {
                text = GetNextTip();
            }

            if (text == "")
            {
                size.Y += 76;
            }
            else
            {
                size.Y += 106;
            }


            label_task.Text = text;

            float problem_width = label_task.GetSizeText.X;
            if (size.X < problem_width)
            {
                size.X = problem_width;
            }

            size.X += 72;
            panel_name.Size_local = size;
        }

        private string GetNextTip()
        {
            // Tips show only when the setting is on and the saved score is still below the star
            // threshold at index 2.
            if (!Main.settings.scenario_tips || system.Entity.Stars[2] <= Main.data.Scenario_data.Get(system.Entity.name).Score)
            {
                return "";
            }

            // In build mode the tip names the bound undo, redo and remove keys; otherwise it names
            // the build-mode and pause keys.
            if (Main.World.Build_mode)
            {
                return Main.data.Localization.GetMod("tip_undo").Replace("{undo}", Main.keys.GetKey((int)Input.SpecificKeys.Build_Undo)).
                    Replace("{redo}", Main.keys.GetKey((int)Input.SpecificKeys.Build_Redo)).Replace("{remove}", Main.keys.GetKey((int)Input.SpecificKeys.Build_Remove_Toggle));
            }
           
            return Main.data.Localization.GetMod("tip_bm").Replace("{key}", Main.keys.GetKey((int)Input.SpecificKeys.Build_Mode_Toggle)).
                Replace("{pause}", Main.keys.GetKey((int)Input.SpecificKeys.Toggle_Pause));
        }

    }
}
