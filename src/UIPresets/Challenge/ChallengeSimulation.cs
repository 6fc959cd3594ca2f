/*
 * Runs a scored challenge in the live world, driven entirely by the bar's update and close events.
 * Start clears trains, resets and disables spawners, and saves the world's speed and camera.
 * StartSequence then eases the camera to a whole-map view over Transition_time, Simulate advances
 * the world in capped batches until Simulation_steps is reached while summing spawner counters
 * into Result, and EndSequence eases the camera back. Each stage unsubscribes itself and
 * subscribes the next, ShowResult opens a result box, and End restores the saved world state when
 * the bar closes.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.Helper;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World;
using System;
using TrainData = Sweet_Transit.World.TrainData;

namespace Sweet_Transit.UIPresets.Challenge;

public class ChallengeSimulation
{
    /// <summary>
    /// Total world steps run by Simulate, nominally spread over Target_seconds; Transition_time is
    /// the length in seconds of each camera move.
    /// </summary>
    public const int Simulation_steps = 5000;
    public const int Target_seconds = 7;
    public const float Transition_time = 3;
    public int Result { get; private set; }

    ScenarioEntity entity;
    ChallengeBar bar;
    TutorialBoxUI ui;

    /// <summary>
    /// step counts world steps run so far; update_speed is the world speed End restores; time is
    /// the seconds elapsed in the current camera move; pause records that the world was paused
    /// before Start, so End leaves it paused.
    /// </summary>
    int step;
    float update_speed;
    float time;
    bool pause;

    /// <summary>
    /// The camera values saved before Start, and the whole-map view the camera moves to and back
    /// from.
    /// </summary>
    float camera_zoom;
    float target_zoom;
    Vector3 camera_position;
    Vector3 target_position;
    Action on_end;

    public ChallengeSimulation(ChallengeBar bar, Action on_end, ScenarioEntity entity)
    {
        this.bar = bar;
        this.on_end = on_end;
        this.entity = entity;

        Start();
        // Start does its setup at once; the camera move begins on the bar's next update, and
        // closing the bar at any stage runs End.
        bar.Main_control.OnUpdate += StartSequence;
        bar.Main_control.OnClose += End;
    }
    void Start()
    {
        // Nothing is set up if the bar is already closing or not shown.
        if (bar.Main_control.Closing || bar.Main_control.Ui == null)
        {
            return;
        }

        if (Main.World.state == GameWorld.State.Pause)
        {
            pause = true;
            Main.World.state = GameWorld.State.Play;
        }

        camera_position = Main.World.camera.look_at_position;
        target_position = Main.World.Center;
        camera_zoom = Main.World.camera.Zoom;

        GetTargetZoom();

        // Clears the selection and destroys every train so the run starts empty; spawners are
        // reset and kept off until the camera move finishes.
        Main.World.selected.Select(null);
        Main.World.trains.Destroy();

        for (int i = 0; i < Main.World.train_spawners.Count; i++)
        {
            Main.World.train_spawners[i].Reset();
            Main.World.train_spawners[i].enabled = false;
        }

        // The world runs at speed 1 during the move; End restores the old speed.
        update_speed = Main.World.time.update_speed;
        Main.World.time.update_speed = 1;

        // Hides the HUD time and BM elements for the run and leaves build mode.
        Main.World.Limitations.SetHudTime(false);
        Main.World.Limitations.SetHudBM(false);
        if (Main.World.Build_mode)
        {
            Main.World.ToggleBuildMode();
        }
    }
    void GetTargetZoom()
    {
        // The baseline sits just above the map zoom threshold; the fit below can only raise it.
        target_zoom = Defaults.Map_zoom_threshold * World.Camera.ZoomFactor() * 1.01f;

        Vector2[] ends = new Vector2[4];
        // Projects the four ground-plane corners of the world to screen to measure how much screen
        // the whole map takes at the current zoom.
        ends[0] = Main.World.camera.WorldToScreen(Vector3.Zero);
        ends[1] = Main.World.camera.WorldToScreen(new Vector3(Main.World.World_size.X, 0, 0));
        ends[2] = Main.World.camera.WorldToScreen(new Vector3(0, 0, Main.World.World_size.Y));
        ends[3] = Main.World.camera.WorldToScreen(new Vector3(Main.World.World_size.X, 0, Main.World.World_size.Y));

        // min starts at 10000 px and max at -10000 px, so the corners replace them; min stays at
        // 10000 only when every corner lies beyond it, and max at -10000 likewise.
        Vector2 min = Vector2.One * 10000;
        Vector2 max = -Vector2.One * 10000;

        for (int i = 0; i < ends.Length; i++)
        {
            if (ends[i].X < min.X)
            {
                min.X = ends[i].X;
            }
            if (ends[i].X > max.X)
            {
                max.X = ends[i].X;
            }
            if (ends[i].Y < min.Y)
            {
                min.Y = ends[i].Y;
            }
            if (ends[i].Y > max.Y)
            {
                max.Y = ends[i].Y;
            }
        }

        float width = max.X - min.X;
        float height = max.Y - min.Y;

        // Dividing by the current zoom gives the map's size per unit of zoom, and the view size
        // over that gives the zoom at which the map just fills each axis; the smaller one wins so
        // the whole map fits. Example: a 2000 by 1000 px box at zoom 2 becomes 1000 by 500, and a
        // 1920 by 1080 view gives 1.92 and 2.16, so 1.92.
        width /= Main.World.camera.Zoom;
        height /= Main.World.camera.Zoom;

        width = Main.game_view.Width / width;
        height = Main.game_view.Height / height;
        float fit_zoom = width < height ? width : height;
        if (fit_zoom > target_zoom)
        {
            target_zoom = fit_zoom;
        }
    }

    void StartSequence()
    {
        if (Main.World == null || !Main.World.loaded || bar.Main_control.Closing || bar.Main_control.Ui == null)
        {
            return;
        }

        time += GetFrameTime();
        // Eased blend from the saved camera to the whole-map view, with m going from 0 to 1 over
        // Transition_time.
        float m = Keyframe.EaseInOut(time / Transition_time);
        Main.World.camera.look_at_position = camera_position * (1 - m) + target_position * m;
        Main.World.camera.Zoom = camera_zoom * (1 - m) + target_zoom * m;

        if (time < Transition_time)
        {
            return;
        }

        // When the move ends, spawners come on and the world is set to Freeze, which Simulate
        // switches to Play only around each batch. time is reset for the return move.
        for (int i = 0; i < Main.World.train_spawners.Count; i++)
        {
            Main.World.train_spawners[i].enabled = true;
        }
        Main.World.state = GameWorld.State.Freeze;
        Main.World.time.update_speed = 4;

        time = 0;
        bar.Main_control.OnUpdate -= StartSequence;
        bar.Main_control.OnUpdate += Simulate;
    }
    /// <summary>
    /// Cap on steps per frame, growing by 3 per second of frame time so the run starts slowly.
    /// </summary>
    float max_steps = 1;
    void Simulate()
    {
        if (Main.World == null || !Main.World.loaded || bar.Main_control.Closing || bar.Main_control.Ui == null)
        {
            return;
        }

        Main.World.state = GameWorld.State.Play;
        float f = GetFrameTime();

        // Steps for this frame, rounded: at 1/60 s, 5000 / 7 / 60 is about 11.9, giving 12. The
        // cap starts near 1 and grows 0.05 per frame at that rate, so it stays below 12 for
        // roughly the first 3.7 seconds, and the run takes longer than Target_seconds.
        int forwards = (int)((f * Simulation_steps / Target_seconds) + 0.5f);

        if (step < Simulation_steps)
        {
            max_steps += f * 3f;
            if (forwards > max_steps)
            {
                forwards = (int)max_steps;
            }

            Main.World.ForceUpdate(forwards);
            // step can pass Simulation_steps on the last batch, so the fraction given to the bar
            // can slightly exceed 1.
            step += forwards;

            Main.World.state = GameWorld.State.Freeze;
            // Result is recomputed from scratch on each frame as the total of every spawner's
            // counter, not accumulated.
            Result = 0;
            for (int i = 0; i < Main.World.train_spawners.Count; i++)
            {
                Result += Main.World.train_spawners[i].counter;
            }

            bar.SetProgress(Result, step / (float)Simulation_steps);
        }
        else
        {
            // Once all steps have run, the world is paused at speed 1, and the return move takes
            // over on the next update.
            bar.Main_control.OnUpdate -= Simulate;
            bar.Main_control.OnUpdate += EndSequence;

            Main.World.state = GameWorld.State.Pause;
            Main.World.time.update_speed = 1;
        }
    }
    void EndSequence()
    {
        if (Main.World == null || !Main.World.loaded || bar.Main_control.Closing || bar.Main_control.Ui == null)
        {
            return;
        }

        time += GetFrameTime();
        float m = Keyframe.EaseInOut(time / Transition_time);
        // Same easing as StartSequence with the endpoints swapped, returning to the saved camera;
        // time restarts from 0 because StartSequence reset it.
        Main.World.camera.look_at_position = target_position * (1 - m) + camera_position * m;
        Main.World.camera.Zoom = target_zoom * (1 - m) + camera_zoom * m;

        if (time < Transition_time)
        {
            return;
        }

        bar.Main_control.OnUpdate -= EndSequence;
        ShowResult();
    }
    /// <summary>
    /// Star bands use the bar's thresholds: below Star_1 means no stars, Star_3 or more means
    /// three, and anything between means two or one. Each band below three adds a tip.
    /// </summary>
    void ShowResult()
    {
        ui = new TutorialBoxUI(End, 600);

        if (Result < bar.Star_1)
        {
            ui.AddHeader(Main.data.Localization.GetGeneral("not_efficient"));
            GetText("no_stars", entity.Tip1());

            ui.AddNextBackButtons(GoToMainMenu, "continue", Main.data.Localization.GetMainMenu("exit"));
        }
        else
        {
            ui.AddHeader(Main.data.Localization.GetGeneral("congratulations"));

            if (Result >= bar.Star_3)
            {
                ui.AddDescription(Main.data.Localization.GetGeneral("3_stars"));
            }
            else if (Result >= bar.Star_2)
            {
                GetText("2_stars", entity.Tip3());
            }
            else
            {
                GetText("1_star", entity.Tip2());
            }

            // The stored score is replaced only when beaten; a failed save is swallowed so the
            // result box still opens.
            ScenarioData.Highscore last = Main.data.Scenario_data.Get(entity.name);

            if (Result > last.Score)
            {
                Main.data.Scenario_data.Add(entity.name, Result);

                try
                {
                    Main.data.Scenario_data.Save();
                }
                catch { }
            }

            // For built_in scenarios outside edit mode, the category's star total unlocks the
            // three achievements at 20, 40 and 60, each only if still locked.
            if (entity.Category == "built_in" && !Main.World.edit_mode)
            {
                int stars = Main.data.Scenario_data.GetStars(entity.Category);
                if (stars >= 20 && !Main.World.Achievements.Get("ach_scenario_1").unlocked)
                {
                    ColorController.SetAchievement();
                    Main.World.Achievements.Get("ach_scenario_1").Unlock();
                    Main.World.Achievements.Save();
                }

                if (stars >= 40 && !Main.World.Achievements.Get("ach_scenario_2").unlocked)
                {
                    ColorController.SetAchievement();
                    Main.World.Achievements.Get("ach_scenario_2").Unlock();
                    Main.World.Achievements.Save();
                }

                if (stars >= 60 && !Main.World.Achievements.Get("ach_scenario_3").unlocked)
                {
                    ColorController.SetAchievement();
                    Main.World.Achievements.Get("ach_scenario_3").Unlock();
                    Main.World.Achievements.Save();
                }
            }

            ui.AddNextBackButtons(GoToMainMenu, "continue", Main.data.Localization.GetMainMenu("exit"));

            // The next button appears only when a following scenario exists.
            if (entity.Next.Entity != null)
            {
                ui.AddSkipButton(Main.data.Localization.GetTutorial("next"), StartNext);
            }
        }

        ui.MoveToScreenCenter();
        ui.Show();

        // Validate then polls the box on every bar update.
        bar.Main_control.OnUpdate += Validate;
    }
    /// <summary>
    /// Appends the scenario tip on a new line or, when the scenario has none, the generated tip,
    /// which may be empty.
    /// </summary>
    void GetText(string text, string tip)
    {
        string text_str = Main.data.Localization.GetGeneral(text);

        if (tip != null)
        {
            text_str = text_str + "\n" + tip;
        }
        else
        {
            text_str += GetDynamicTip();
        }

        ui.AddDescription(text_str);
    }
    /// <summary>
    /// Returns the first matching tip as a new line. That is a connection tip if any live train
    /// last failed with NoPath, else a signals tip if fewer than 3 rail signals are built in total,
    /// else an empty string.
    /// </summary>
    internal static string GetDynamicTip()
    {
        // Scans up to Capacity and skips empty slots.
        for (int i = 0; i < Main.World.trains.Capacity; i++)
        {
            if (Main.World.trains[i] != null && Main.World.trains[i].Navigation.Last_problem == TrainData.TrainNavigation.Problem.NoPath)
            {
                return "\n" + Main.data.Localization.GetMod("tip_connect");
            }
        }

        int built_signals = 0;
        for (int i = 0; i < Main.World.threshold.Rail_signals.Length; i++)
        {
            built_signals += Main.World.threshold.Rail_signals[i].Built;
        }

        if (built_signals < 3)
        {
            return "\n" + Main.data.Localization.GetMod("tip_more_signals");
        }

        return "";
    }
    /// <summary>
    /// Runs End directly if no box exists; once the box reports finished, it is closed and polling
    /// stops.
    /// </summary>
    void Validate()
    {
        if (ui == null)
        {
            bar.Main_control.OnUpdate -= Validate;
            End();
            return;
        }

        if (ui.Finished())
        {
            bar.Main_control.OnUpdate -= Validate;
            ui.Close();
        }
    }
    /// <summary>
    /// Both exits detach End from the bar's close event first, so closing the bar while leaving
    /// does not run End's restore steps.
    /// </summary>
    void GoToMainMenu()
    {
        ui?.Close();
        bar.Main_control.OnClose -= End;
        Main.GoToMainMenu(MainMenu.MainMenu.State.Scenarios);
    }
    void StartNext()
    {
        ui?.Close();
        bar.Main_control.OnClose -= End;
        MainMenu.MainMenu.StartScenario(entity.Next.Entity);
    }
    /// <summary>
    /// Restores what Start changed: spawners on, the saved speed, Play unless the world was paused
    /// before, and the HUD elements. If the world is gone or not loaded, nothing is restored and
    /// on_end is skipped. Otherwise it calls on_end and detaches itself, so a later bar close does
    /// not repeat it.
    /// </summary>
    void End()
    {
        ui?.Close();
        if (Main.World == null || !Main.World.loaded)
        {
            return;
        }

        for (int i = 0; i < Main.World.train_spawners.Count; i++)
        {
            Main.World.train_spawners[i].enabled = true;
        }
        Main.World.time.update_speed = update_speed;

        if (!pause)
        {
            Main.World.state = GameWorld.State.Play;
        }

        Main.World.Limitations.SetHudTime(true);
        Main.World.Limitations.SetHudBM(true);
        on_end?.Invoke();

        bar.Main_control.OnClose -= End;
    }
    /// <summary>
    /// Frame time is capped at 1/60 s, so a slow frame stretches the moves and the simulation
    /// instead of jumping: at 30 fps each frame counts as 1/60 s, and a 3 second move takes 6.
    /// </summary>
    float GetFrameTime()
    {
        return Math.Min(bar.Frame_time, 1f / 60f);
    }
}
