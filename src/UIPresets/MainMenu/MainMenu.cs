/*
 * Runs the title screen through one static MainMenu instance. It loads a background save into the
 * live world, orbits the camera around it, and builds a front panel of buttons with side panels
 * for features and music. Sub-screens such as load, settings, credits and scenarios are pushed as
 * ControlChild entries through AddChild, which closes the front and side panels. Update prunes
 * those entries, pops the top one on Escape, and rebuilds the front once the stack empties. The
 * Start* methods and ContinueLast load a world, set the game state to InGame and close the menu.
 */
using STMG.UI.Control;
using STVisual.Utility;
using System;
using System.IO;
using System.Linq;
using Sweet_Transit.World;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using STMG.UI;
using STMG.Utility;
using Microsoft.Xna.Framework;

namespace Sweet_Transit.UIPresets.MainMenu
{
    public class MainMenu
    {
        /// <summary>
        /// Selects which button list the front panel shows. Scenarios is only a start mode: the
        /// constructor skips the front and side panels and opens the scenarios screen instead.
        /// </summary>
        public enum State
        {
            Main, NewGame, Scenarios, Tutorial
        }

        /// <summary>
        /// Length of the orbit offset from camera_center, fed to StaticParticleEntity.Rotate as
        /// (10, 0, 0).
        /// </summary>
        private const float camera_radius = 10f;
        /// <summary>
        /// Angle added per update, scaled by Main.rfps.Last / 60.
        /// </summary>
        private const float camera_speed = 0.001f;
        /// <summary>
        /// Scales the mouse's world offset from camera_center before it shifts the camera.
        /// </summary>
        private const float mouse_sensitivity = 0.005f;
        /// <summary>
        /// Divides the damping factor (1 - length) applied to the mouse shift in RotateCamera.
        /// </summary>
        private const float mouse_distance = 1f;

        /// <summary>
        /// The one live menu, set first thing in the constructor and cleared by Close. Static
        /// helpers such as AddChild do nothing while it is null.
        /// </summary>
        private static MainMenu main;
        public static bool Opened
        {
            get
            {
                return main != null && main.main_collection.Ui != null;
            }
        }

        private ControlCollection main_collection;
        private Panel front;
        private IControl features;
        private IControl player;
        /// <summary>
        /// Stack of sub-screens shown over the menu. The last entry receives Escape.
        /// </summary>
        private GrowArray<ControlChild> children;
        private ControlCollection front_collection;
        private Image front_trim;

        private Vector3 camera_center;
        private float camera_rotation;

        /// <summary>
        /// Which list front_collection currently shows. Escape in any state other than Main brings
        /// back the main list.
        /// </summary>
        private State state;
        /// <summary>
        /// State that GetFront uses when the child stack empties. OpenScenarios sets it to NewGame
        /// so leaving scenarios lands on the new-game list, and Update resets it to Main after the
        /// rebuild.
        /// </summary>
        private State last;


        /// <summary>
        /// The order matters: main must be set before anything reaches the static helpers, and
        /// main_collection must exist before LoadWorld subscribes RotateCamera to its OnUpdate.
        /// </summary>
        private MainMenu(State state)
        {
            main = this;
            children = new GrowArray<ControlChild>(2);
            GetMainControls();
            GetTransitionPlane();
            LoadWorld();

            main_collection.Transfer(InGameMainMenu.GetBlur());
            InGameMainMenu.GetBack(main_collection);

            // In Scenarios mode no front or side panels are built. When the scenarios child
            // closes, Update's rebuild creates them with last = NewGame.
            if (state != State.Scenarios)
            {
                GetLeft();
                GetRight();
                GetFront(state);
            }

            Main.ui_gui.Transfer(main_collection);

            Sweet_Transit.Helper.ColorController.SetMenuState();

            if (Main.keys.Last_game_pad)
                InputManager.SetGamePadOverride(true);

            if (state == State.Scenarios)
                OpenScenarios();
        }


        public static void Open(State state = State.Main)
        {
            // An existing live menu is reused and the state argument is then ignored. A new one is
            // built when none exists, or when the current one is closing or detached from the UI.
            if (main == null || main.main_collection.Closing || main.main_collection.Ui == null)
                main = new MainMenu(state);
        }

        public static void Close()
        {
            if (main == null)
                return;

            // The close animation only starts when the collection is still attached and not
            // already closing. The static is cleared in every case, so a following Open builds a
            // fresh instance even while the old one fades.
            if (main.main_collection.Ui != null && !main.main_collection.Closing)
                main.main_collection.CloseWithAnimation();

            main = null;
        }

        public static void OpenNewGame()
        {
            Close();
            NewGame.Open();
        }

        public void OpenScenarios()
        {
            // Makes Update rebuild the front with the new-game list once the scenarios screen
            // closes.
            last = State.NewGame;
            ControlChild child = ScenariosUI.Get();

            Main.ui_gui.Transfer(child.control);
            AddChild(child);
        }

        /// <summary>
        /// Closes the features panel, music player and front panel, and nulls each field. Update
        /// can then tell which of them to rebuild when the stack empties.
        /// </summary>
        public static void AddChild(ControlChild child)
        {
            if (main == null)
                return;

            if (main.features != null)
            {
                main.features.CloseWithAnimation();
                main.features = null;
            }

            if (main.player != null)
            {
                main.player.CloseWithAnimation();
                main.player = null;
            }

            main.children.Add(child);

            if (main.front != null)
            {
                main.front.CloseWithAnimation();
                main.front = null;
            }
        }

        private void LoadWorld()
        {
            // Loads the background save embedded in the assembly into Main.World. It then forces
            // the time of day, unpauses the world, drops the selection UI and closes other UI, so
            // the scene plays behind the menu.
            WorldMaker.Load(Data.GetAssemblySaveStream("Background.save"));

            Main.World.time.update_speed = 1f;
            Main.World.time.real_time_of_day = 0.65f;
            
            if (Main.World.state == GameWorld.State.Pause)
                Main.World.state = GameWorld.State.Play;

            if (Main.World.selected.User_parent != null)
                Main.World.UIRemove(Main.World.selected.User_parent);

            BuildMode.BuildListUI.Close();

            // Runs from the end so that, if Close removes entries from ui_gui, no unvisited entry
            // shifts into an index already passed.
            for (int i = Main.ui_gui.Count - 1; i >= 0; i--)
                if (Main.ui_gui[i] != main_collection)
                    Main.ui_gui[i].Close(false);

            Main.World.Tutorial.Disable();
            Main.World.Limitations.Set(false);
            Main.World.resource_cheats = true;
            // Read after the load, so the orbit centres on the background save's own camera
            // target.
            camera_center = Main.World.camera.look_at_position;
            main_collection.OnUpdate += RotateCamera;
        }

        private void RotateCamera()
        {
            // Stops the orbit once the game leaves the menu state or the menu starts closing, so
            // the camera of a newly loaded game is left alone.
            if (Main.game_state != GameState.Menu || main_collection.Closing)
                return;

            camera_rotation += (float)(camera_speed * Main.rfps.Last / 60d);
            // Wraps the angle at 2π so it stays bounded while growing every update.
            camera_rotation %= 2f * (float)Math.PI;
            Vector3 direction = (Main.mouse.mouse_world - camera_center) * mouse_sensitivity;
            float length = direction.Length();

            // Damps the mouse shift by its own size. A mouse 100 units off along x gives direction
            // (0.5, 0, 0), length 0.5, scaled by 0.5 to 0.25. At 200 units the length is 1 and the
            // shift drops to zero.
            direction *= (1 - length) / mouse_distance;

            direction += StaticParticleEntity.Rotate(new Vector3(camera_radius, 0f, 0f), camera_rotation);
            direction += camera_center;

            Main.World.camera.look_at_position = direction;
        }

        private void GetMainControls()
        {
            main_collection = InGameMainMenu.GetMainCollection();
            main_collection.OnUpdate += Update;
        }


        private void Update()
        {
            // Quick-load is allowed only when no save is in progress and no acknowledge dialog is
            // open. Comparing the Main.World reference before and after the load shows whether a
            // new world actually replaced the backdrop. Only then does the game switch to InGame
            // and close the menu.
            if (Main.keys.QuickLoad() && WorldMaker.Saving == WorldMaker.State.None && !AknowledgeUI.Created)
            {
                GameWorld world = Main.World;
                WorldMaker.Load("Quick Save", true);

                if (Main.World != world)
                {
                    Main.game_state = GameState.InGame;
                    Close();
                    return;
                }
            }

            if (main_collection.Opacity != 1f) // Some animations are in progress
                return;

            // Sampled before pruning, so the rebuild below runs on exactly the update where the
            // stack goes from non-empty to empty, whether the child closed itself or was popped by
            // Escape.
            bool full = children.Count > 0;

            // Drops children whose control is closing or no longer attached.
            for (int i = children.Count - 1; i >= 0; i--)
                if (children[i].control.Closing || children[i].control.Ui == null)
                    children.RemoveAt(i);

            if (Main.keys.Escape() && !AknowledgeUI.Created)
            {
                if (children.Count > 0)
                {
                    // The top child handles Escape through close_action. It is popped only when
                    // can_close is set, so a child can keep itself open.
                    children.Last.close_action();

                    if (children.Last.can_close)
                        children.RemoveAt(children.Count - 1);
                }
                else if (state != State.Main)
                    PopulateCollection();
            }

            if (full && children.Count == 0)
            {
                // The side panels are rebuilt only when their fields are null. AddChild nulls
                // them, but GetRight may never have created the player.
                GetFront(last);

                if (features == null)
                    GetLeft();

                if (player == null)
                    GetRight();

                last = State.Main;
                Defaults.sound_open_ui_main_half.PlayUI();
            }
        }


        private void GetLeft()
        {
            features = FeaturesUI.Get();

            // In the non-compact layout the features panel is offset 100 px to the right.
            if (!Main.settings.compact_ui)
                features.Location_local = new Vector2(100f, 0f);

            main_collection.Transfer(features);
        }


        private void GetRight()
        {
            // Skips the music player when the volume or music level is zero or no song manager
            // exists. player stays null, and each rebuild tries again.
            if (Main.settings.volume * Main.settings.music == 0f || Main.sound_system.Song_manager == null)
                return;

            player = MusicPlayerUI.Get();
            main_collection.Transfer(player);
        }


        private void GetFront(State state)
        {
            // Five rows where rows 1 and 3 take the height of what they hold and rows 0, 2 and 4
            // share the rest: logo in row 1, front panel in row 3.
            Grid grid = new Grid(ContentRectangle.Stretched, 1, 5, SizeType.ContainFixed);
            grid.SetRow(1, SizeType.Present, 1f);
            grid.SetRow(3, SizeType.Present, 1f);
            main_collection.Transfer(grid);

            // Stays null in the compact UI. The OnClose handler uses ?. so closing the front panel
            // also fades the logo only when one exists.
            IControl _logo = null;
            if (!Main.settings.compact_ui)
            {
                _logo = GetLogo();
                grid.Transfer(_logo, 0, 1, 1, 1);
            }

            front = InGameMainMenu.GetFrontPanel();
            front.OnClose += () => _logo?.CloseWithAnimation();
            grid.Transfer(front, 0, 3, 1, 1);

            // Holds the buttons. The trim image is transferred after them, which the Count - 2
            // loops in the Populate methods rely on to keep the trim.
            front_collection = new ControlCollection(ContentRectangle.Stretched);
            front.TransferContent(front_collection);

            switch (state)
            {
                case State.NewGame:
                    PopulateNewGameCollection();
                    break;
                case State.Tutorial:
                    PopulateTutorialCollection();
                    break;
                default:
                    PopulateCollection();
                    break;
            }

            // On the first build the Populate call above runs while front_collection is empty, so
            // its closing loop does nothing.
            front_trim = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_main_trim);
            front_collection.Transfer(front_trim);

            InGameMainMenu.SetFrontAnimation(front);
        }

        private void PopulateCollection()
        {
            state = State.Main;
            // Closes every entry except the last, which MoveToTop below keeps as the trim image.
            for (int i = front_collection.Count - 2; i >= 0; i--)
                front_collection[i].CloseWithAnimation();

            // Buttons are spaced 50 px apart and separators take 90 px. Without "continue", the
            // positions are: new_game 50, tutorial 100, separator 190, load 240, settings 290,
            // credits 340, separator 430, exit 480. A last save shifts all of them down by 50.
            float y = 50f;

            if (WorldMaker.GetLastSavePath() != null)
            {
                front_collection.Transfer(InGameMainMenu.GetButton("continue", y, ContinueLast));
                y += 50f;
            }
            
            front_collection.Transfer(InGameMainMenu.GetButton("new_game", y, PopulateNewGameCollection));
            y += 50f;
            front_collection.Transfer(InGameMainMenu.GetButton("tutorial", y, PopulateTutorialCollection));
            y += 90f;
            front_collection.Transfer(InGameMainMenu.GetSeparatorA(y));
            y += 50f;
            front_collection.Transfer(InGameMainMenu.GetButton("load_game", y, Load));
            y += 50f;
            front_collection.Transfer(InGameMainMenu.GetButton("settings", y, GetSettings));
            y += 50f;
            front_collection.Transfer(InGameMainMenu.GetButton("credits", y, GetCredits));
            y += 90f;
            front_collection.Transfer(InGameMainMenu.GetSeparatorB(y));
            y += 50f;
            front_collection.Transfer(InGameMainMenu.GetButton("exit_game", y, InGameMainMenu.Exit));

            IControl contact_buttons = InGameMainMenu.GetContactButtons();
            if (contact_buttons != null)
                front_collection.Transfer(contact_buttons);

            front_collection.Transfer(InGameMainMenu.GetVersionInfo());
            if (front_trim != null)
                front_collection.MoveToTop(front_trim);
        }

        private void PopulateNewGameCollection()
        {
            state = State.NewGame;
            last = State.Main;

            // With no save games and no scenarios, the sub-list is skipped and the new-world
            // screen opens directly.
            if (Main.data.SaveGames.Length + Main.data.Scenarios.Length == 0)
            {
                OpenNewGame();
                return;
            }

            for (int i = front_collection.Count - 2; i >= 0; i--)
                front_collection[i].CloseWithAnimation();

            float y = 50f;

            front_collection.Transfer(InGameMainMenu.GetButton("new_world", y, OpenNewGame));
            y += 50f;
            front_collection.Transfer(InGameMainMenu.GetButton("scenarios", y, OpenScenarios));

            for (int i = 0; i < Main.data.SaveGames.Length; i++)
            {
                // Copies the index so each lambda captures its own value. The for-loop variable is
                // shared by every iteration.
                int _i = i;
                y += 50f;
                front_collection.Transfer(InGameMainMenu.GetButton(Main.data.SaveGames[i].name, y, () => StartSave(Main.data.SaveGames[_i].Path)));
            }

            y += 90f;
            front_collection.Transfer(InGameMainMenu.GetSeparatorB(y));

            y += 50f;
            front_collection.Transfer(InGameMainMenu.GetButton("return", y, PopulateCollection));

            y += 50f;

            IControl contact_buttons = InGameMainMenu.GetContactButtons();
            if (contact_buttons != null)
                front_collection.Transfer(contact_buttons);

            front_collection.Transfer(InGameMainMenu.GetVersionInfo());

            if (front_trim != null)
                front_collection.MoveToTop(front_trim);
        }

        private void PopulateTutorialCollection()
        {
            state = State.Tutorial;
            last = State.Main;

            for (int i = front_collection.Count - 2; i >= 0; i--)
                front_collection[i].CloseWithAnimation();

            float y = 50f;

            front_collection.Transfer(InGameMainMenu.GetButton("tutorial_basics", y, StartBasicsTutorial));
            y += 50f;
            front_collection.Transfer(InGameMainMenu.GetButton("tutorial_village", y, StartVillageBuildingTutorial));
            y += 50f;
            front_collection.Transfer(InGameMainMenu.GetButton("tutorial_expansion", y, StartExpansionTutorial));
            y += 50f;
            // The menu starts the signals tutorial with no previous SignalsTutorialSystem.
            front_collection.Transfer(InGameMainMenu.GetButton("tutorial_signals", y, () => StartSignalsTutorial(null)));

            y += 90f;
            front_collection.Transfer(InGameMainMenu.GetSeparatorB(y));

            y += 50f;
            front_collection.Transfer(InGameMainMenu.GetButton("return", y, PopulateCollection));

            y += 50f;

            IControl contact_buttons = InGameMainMenu.GetContactButtons();
            if (contact_buttons != null)
                front_collection.Transfer(contact_buttons);

            front_collection.Transfer(InGameMainMenu.GetVersionInfo());

            if (front_trim != null)
                front_collection.MoveToTop(front_trim);
        }


        /// <summary>
        /// The logo fades in from opacity 0 and fades out on close. On each size change its zoom is
        /// the window height divided by 1800, capped at 1: a height of 900 gives 0.5 and 2160 gives
        /// 1.
        /// </summary>
        public static IControl GetLogo()
        {
            Image _logo = new Image(GraphicsCollection.Logo);
            _logo.horizontal_alignment = HorizontalAlignment.Center;
            _logo.vertical_alignment = VerticalAlignment.Center;

            _logo.Opacity = 0f;
            _logo.SetAnimation(AnimationPresets.Opacity(1f));
            _logo.SetCloseAnimation(AnimationPresets.Opacity(0f));

            _logo.OnSizeChange += () =>
            {
                float ratio = Main.window.GHeight / 1800f;
                _logo.Zoom_local = ratio > 1f ? 1f : ratio;
            };

            return _logo;
        }


        /// <summary>
        /// Runs StartSave, which loads the world and closes the menu, then replaces the tutorial
        /// with a ScenarioSystem, clears the selection and frames the world centre at zoom 0.3.
        /// </summary>
        public static void StartScenario(ScenarioEntity scenario)
        {
            StartSave(scenario.Path);
            Main.World.SetTutorial(new World.Tutorial.ScenarioSystem(scenario));
            Main.World.selected.Select(null);
            Main.World.camera.look_at_position = Main.World.Center;
            Main.World.camera.Zoom = 0.3f;
        }

        public static void StartSave(string path)
        {
            // Resets play time and the cheated flag after loading, and unpauses at speed 1. An
            // advisor tutorial in the save gets fresh AdvisorData with its timings prepared. Close
            // comes last, after game_state is InGame.
            WorldMaker.Load(path, true);
            Main.World.time.ClearPlayTime();
            Main.World.cheated = false;
            GameWorldTransition.GetOpen();
            Main.World.time.update_speed = 1f;

            if (Main.World.state == GameWorld.State.Pause)
                Main.World.state = GameWorld.State.Play;

            HudTime.HudTimeUI.UI.GetButton();

            Main.game_state = GameState.InGame;

            Main.World.time.use_fake_time_of_day = true;

            if (Main.World.Tutorial is World.Tutorial.AdvisorTutorialSystem tutorial)
            {
                tutorial.data = new World.Tutorial.AdvisorData();
                tutorial.data.PrepareTimings();
            }

            Close();
        }

        /// <summary>
        /// Follows the same sequence as StartSave, but loads an embedded save and installs a new
        /// tutorial system on it.
        /// </summary>
        public static void StartBasicsTutorial()
        {
            WorldMaker.Load(Data.GetAssemblySaveStream("TutorialBasics.save"));
            Main.World.SetTutorial(new Sweet_Transit.World.Tutorial.BasicsTutorialSystem());
            Main.World.time.ClearPlayTime();
            Main.World.cheated = false;
            GameWorldTransition.GetOpen();
            Main.World.time.update_speed = 1f;

            if (Main.World.state == GameWorld.State.Pause)
                Main.World.state = GameWorld.State.Play;

            HudTime.HudTimeUI.UI.GetButton();

            Main.game_state = GameState.InGame;

            Main.World.time.use_fake_time_of_day = true;

            Close();
        }

        public static void StartVillageBuildingTutorial()
        {
            WorldMaker.Load(Data.GetAssemblySaveStream("TutorialVillage.save"));
            Main.World.SetTutorial(new Sweet_Transit.World.Tutorial.VillageTutorialSystem());
            Main.World.time.ClearPlayTime();
            Main.World.cheated = false;
            GameWorldTransition.GetOpen();
            Main.World.time.update_speed = 1f;

            if (Main.World.state == GameWorld.State.Pause)
                Main.World.state = GameWorld.State.Play;

            HudTime.HudTimeUI.UI.GetButton();

            Main.game_state = GameState.InGame;

            Main.World.time.use_fake_time_of_day = true;

            Close();
        }

        public static void StartExpansionTutorial()
        {
            WorldMaker.Load(Data.GetAssemblySaveStream("TutorialExpansion.save"));
            Main.World.SetTutorial(new Sweet_Transit.World.Tutorial.ExpansionTutorialSystem());
            Main.World.time.ClearPlayTime();
            Main.World.cheated = false;
            GameWorldTransition.GetOpen();
            Main.World.time.update_speed = 1f;

            if (Main.World.state == GameWorld.State.Pause)
                Main.World.state = GameWorld.State.Play;

            HudTime.HudTimeUI.UI.GetButton();

            Main.game_state = GameState.InGame;

            Main.World.time.use_fake_time_of_day = true;

            Close();
        }

        /// <summary>
        /// The previous signals tutorial, or null, is passed through to the new
        /// SignalsTutorialSystem.
        /// </summary>
        public static void StartSignalsTutorial(World.Tutorial.SignalsTutorialSystem last)
        {
            WorldMaker.Load(Data.GetAssemblySaveStream("TutorialSignals.save"));
            Main.World.SetTutorial(new Sweet_Transit.World.Tutorial.SignalsTutorialSystem(last));
            Main.World.time.ClearPlayTime();
            Main.World.cheated = false;
            GameWorldTransition.GetOpen();
            Main.World.time.update_speed = 1f;

            if (Main.World.state == GameWorld.State.Pause)
                Main.World.state = GameWorld.State.Play;

            HudTime.HudTimeUI.UI.GetButton();

            Main.game_state = GameState.InGame;

            Close();
        }


        /// <summary>
        /// Does nothing when no last save path exists. Unlike StartSave, it keeps the save's play
        /// time, cheated flag, speed and pause state.
        /// </summary>
        private static void ContinueLast()
        {
            string last = WorldMaker.GetLastSavePath();

            if (last == null)
                return;

            WorldMaker.Load(last, true);
            GameWorldTransition.GetOpen();

            HudTime.HudTimeUI.UI.GetButton();

            Main.game_state = GameState.InGame;

            Close();
        }

        private void Load()
        {
            // Sub-screens go into the root ui_gui rather than main_collection. AddChild then hides
            // the front and side panels and records the child so Escape and Update can manage it.
            ControlChild child = LoadSaveUI.GetLoad();

            Main.ui_gui.Transfer(child.control);
            AddChild(child);
        }

        private void GetSettings()
        {
            ControlChild child = SettingsUI.Get();

            Main.ui_gui.Transfer(child.control);
            AddChild(child);
        }

        private void GetCredits()
        {
            ControlChild child = CreditsUI.Get();

            Main.ui_gui.Transfer(child.control);
            AddChild(child);
        }
        private void GetTransitionPlane()
        {
            // A full-screen black image placed in the tooltip layer and closed at once, so its
            // opacity close animation fades the view in from black.
            Image ui = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_empty);
            ui.Color = Color.Black;
            ui.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.5f));

            Main.ui_tooltip.Transfer(ui);
            ui.CloseWithAnimation();
        }
    }
}
