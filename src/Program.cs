/*
 * Starts the game process, handles crashes that escape the game, and wraps the Steamworks API.
 * Main sets the culture and prevents sleep, lets ReadArgs short-circuit into a headless run, then
 * runs the game. On any escaping exception it writes a log, and out-of-memory crashes lower
 * graphics settings and relaunch the executable. SteamManager must be initialised before its other
 * calls, and its Update must be pumped so that registered callbacks and call results fire. The
 * Workshop upload goes from item creation to a meta file, an item update and a polled progress
 * bar, sharing the static ui and mod fields, while achievements are bridged by hooking their
 * unlock callbacks to Steam.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.Helper;
using Sweet_Transit.World;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using STVisual.Threading;
using Sweet_Transit.UIPresets;
using Steamworks;
using Tooltips = Sweet_Transit.UIPresets.Tooltips;

namespace Sweet_Transit {
    public static class Program{
        /// <summary>
        /// Built lazily by WriteLog and stays null until something is logged; SaveLog then writes
        /// an empty string.
        /// </summary>
        static StringBuilder log = null;
        [STAThread]
        static void Main(params string[] args) {
            GameSettings.TryGetLanguage();//The Steam language check needs to happen before setting the thread
            ThreadWorkers.auto_set_culture = true;
            ThreadWorkers.SetDefaultCulture();
            ErrorHandler.mutex = new();
            Platform.PreventSleep();
            try {
                // A false return means a command-line mode already did its own work (the headless
                // run), so the game itself is never constructed.
                if (!ReadArgs(args))
                    return;
                using Main main = new();
                main.Run();
            } catch(Exception e) {
                // Message and stack trace go first; the two game-specific exception types then add
                // what they carry about the failing data or definition file and path.
                WriteLog(e.Message);
                WriteLog(e.StackTrace);
                if(e is GameData.LoadingException load) {
                    WriteLog(load.Problem);
                    WriteLog(load.Data);
                }else if(e is STVisual.DefReader.DefReaderException def) {
                    WriteLog(def.File);
                    WriteLog(def.Path);
                }
                // A failure to write the log is swallowed so it cannot interrupt the crash
                // handling below.
                try {
                    SaveLog();
                }catch { }
                // Out of memory is handled by stepping graphics down and restarting instead of
                // reporting. Shadows and lights at any level other than Off or Low are switched
                // off, and texture resolution drops one step (High to Medium, Medium to Low). The
                // settings are saved first so the relaunched process reads them.
                if (e is OutOfMemoryException) {
                    if (Sweet_Transit.Main.settings.shadows != ShadowsResolution.Off)
                        if (Sweet_Transit.Main.settings.shadows == ShadowsResolution.Low)
                            Sweet_Transit.Main.settings.shadows = ShadowsResolution.Low;
                        else
                            Sweet_Transit.Main.settings.shadows = ShadowsResolution.Off;
                    if (Sweet_Transit.Main.settings.lights != ShadowsResolution.Off)
                        if (Sweet_Transit.Main.settings.lights == ShadowsResolution.Low)
                            Sweet_Transit.Main.settings.lights = ShadowsResolution.Low;
                        else
                            Sweet_Transit.Main.settings.lights = ShadowsResolution.Off;
                    if (Sweet_Transit.Main.settings.texture_resolution != TextureResolution.Low)
                        if (Sweet_Transit.Main.settings.texture_resolution == TextureResolution.High)
                            Sweet_Transit.Main.settings.texture_resolution = TextureResolution.Medium;
                        else
                            Sweet_Transit.Main.settings.texture_resolution = TextureResolution.Low;
                    Sweet_Transit.Main.settings.Save();
                    // The running assembly is the .dll, so the launcher name is derived by
                    // swapping the extension to .exe on Windows and dropping it elsewhere.
                    Process process = new() { StartInfo = { FileName = Assembly.GetExecutingAssembly().Location.Replace(".dll", OperatingSystem.IsWindows() ? ".exe" : ""), WindowStyle = ProcessWindowStyle.Hidden } };
                    // The crashed process blocks until the relaunched game exits, then returns
                    // without reaching the final SaveLog; the log was already written above.
                    process.Start();
                    process.WaitForExit();
                    return;
                } else {
                    // Every other exception goes to the shared error handler, after which control
                    // falls through to SaveLog below.
                    ErrorHandler.HandleError(e, true);
                }
            }
            // Reached after a normal exit or a handled error; it overwrites the log file, with an
            // empty string if nothing was logged.
            SaveLog();
        }
        /// <summary>
        /// Appends one line to the in-memory log and echoes it to the console; nothing reaches disk
        /// until SaveLog. A null message, such as a missing stack trace, becomes a blank line.
        /// </summary>
        public static void WriteLog(string message) {
            log = log ?? new StringBuilder();
            log.AppendLine(message);
            Console.WriteLine(message);
        }
        public static void SaveLog() {
            // Writes the whole log to log.txt under the app-data folder, replacing any earlier
            // file.
            File.WriteAllText(Data.GetAppDataPath() + "log.txt", log?.ToString() ?? string.Empty);
        }
        /// <summary>
        /// Scans the arguments in order and ignores unknown ones. It returns true to continue a
        /// normal launch, or false once the headless mode has run.
        /// </summary>
        static bool ReadArgs(params string[] args) {
            for (int i = 0; i < args.Length; i++) {
                // Turns on developer tools and keeps scanning the remaining arguments.
                if (args[i] == "-dev_tools_449") {
                    Data.dev_tools = true;
                    continue;
                }
                // Headless mode initialises without graphics, loads the save named "Quick Save",
                // advances the world through RunConsole and stops the normal launch; arguments
                // after it are never read.
                if(args[i] == "-no_graphics") {
                    Sweet_Transit.Main.InitialiseForTests();
                    WorldMaker.Load("Quick Save", true);
                    RunConsole();
                    return false;
                }
            }
            return true;
        }
        static void RunConsole() {
            // Calls ForceUpdate on the loaded world with 60 as its argument once, then returns to
            // Main, which exits without starting the game.
            Sweet_Transit.Main.World.ForceUpdate(60);
        }
    }
    /// <summary>
    /// Static bridge to Steamworks. The upload flow keeps its progress window and target mod in
    /// static fields, so a second upload started meanwhile replaces them.
    /// </summary>
    public static class SteamManager {
        /// <summary>
        /// Created by Initialize only after a successful Init, and null otherwise. The two call
        /// results are reused for every create and update request.
        /// </summary>
        static Callback<GameOverlayActivated_t> game_overlay_activated = null;
        static CallResult<CreateItemResult_t> item_created = null;
        static CallResult<SubmitItemUpdateResult_t> item_updated = null;
        /// <summary>
        /// The mod and progress window of the current upload. GetProgressUI sets them, and
        /// OnItemCreated, OnItemUpdated and UpdateUploadProgress read them.
        /// </summary>
        static ModItem mod = null;
        static WaitUI ui = null;
        static AppId_t app_id = (AppId_t)0u;//Steam app id placeholder
        /// <summary>
        /// True only when Init succeeded and Steam reports a Steam Deck.
        /// </summary>
        public static bool Steam_deck { get; private set; } = false;
        #region Functions
        /// <summary>
        /// If Steam asks to relaunch the game through the client, or the client is not running, the
        /// process exits at once. A failed Init returns quietly, leaving the Steam Deck flag false
        /// and no callbacks registered.
        /// </summary>
        public static void Initialize() {
            if (SteamAPI.RestartAppIfNecessary(app_id) || !SteamAPI.IsSteamRunning()) {
                Environment.Exit(Environment.ExitCode);
                return;
            }
            if (!SteamAPI.Init()) 
                return;
            Steam_deck = SteamUtils.IsSteamRunningOnSteamDeck();
            game_overlay_activated = Callback<GameOverlayActivated_t>.Create(OnGameOverlayActivated);
            item_created = CallResult<CreateItemResult_t>.Create(OnItemCreated);
            item_updated = CallResult<SubmitItemUpdateResult_t>.Create(OnItemUpdated);
        }
        /// <summary>
        /// RunCallbacks is what dispatches the overlay callback and the create and update call
        /// results, so none of those handlers run unless this is called repeatedly.
        /// </summary>
        public static void Update() {
            if (!SteamAPI.IsSteamRunning())
                return;
            SteamAPI.RunCallbacks();
        }
        public static void Exit() {
            // Any exception from shutdown is swallowed so exit can finish.
            try {
                SteamAPI.Shutdown();
            } catch { }
        }
        #endregion
        #region Steam
        public static ulong GetPlayerID() {
            return SteamUser.GetSteamID().m_SteamID;
        }
        public static string GetPlayerName() {
            return SteamFriends.GetPersonaName();
        }
        #endregion
        #region Stats
        public static void StoreStats() {
            SteamUserStats.StoreStats();
        }
        #endregion
        #region Achivements
        /// <summary>
        /// Reconciles one game achievement with its Steam state. If Steam cannot report it, nothing
        /// is linked. If Steam already has it, the local condition is dropped so it is never
        /// checked again. If the game has it but Steam does not, Steam is told, leaving StoreStats
        /// to the caller. Otherwise a later unlock sets and stores it on Steam.
        /// </summary>
        public static void AttachAchievement(Achievement achievement) {
            if (!SteamUserStats.GetAchievement(achievement.Code, out bool unlocked))
                return;
            if (unlocked) {
                achievement.Invalidate();
                return;
            }
            if (achievement.unlocked) {
                SteamUserStats.SetAchievement(achievement.Code);
                return;
            }
            achievement.on_unlock += delegate() {
                Achieve(achievement.Code);
            };
        }
        public static void ResetAchievement(Achievement achievement) {
            SteamUserStats.ClearAchievement(achievement.Code);
        }
        /// <summary>
        /// Refreshes stats from Steam whenever the overlay is shown or hidden.
        /// </summary>
        static void OnGameOverlayActivated(GameOverlayActivated_t pCallback) {
            SteamUserStats.RequestCurrentStats();
        }
        static void Achieve(string name) {
            SteamUserStats.SetAchievement(name);
            SteamUserStats.StoreStats();
        }
        #endregion
        #region Workshop
        /// <summary>
        /// A workshop_id of -2 shows no Workshop controls and -1 offers to create a new item. Any
        /// other value opens that item's Workshop page, with an update button added only for local
        /// mods.
        /// </summary>
        public static void AddWorkshopInfo(Tooltips.TooltipPreset tooltips, ModItem mod) {
            if (mod.workshop_id == -2L)
                return;
            if (mod.workshop_id == -1L) {
                tooltips.AddControl(GetCreateAModButton(mod));
                return;
            }
            tooltips.AddControl(GetWorkshopButton(mod));
            if (mod.Local)
                tooltips.AddControl(GetUpdateModButton(mod));
        }
        /// <summary>
        /// Each button builder wraps a localized engraved button in a dark panel 50 high and as
        /// wide as its label plus 32. The button is enabled only if Steam was running when it was
        /// built.
        /// </summary>
        static STMG.UI.Control.IControl GetCreateAModButton(ModItem mod) {
            var control = ButtonPresets.Engraving(STMG.UI.Control.ContentRectangle.Stretched, Main.data.Localization.GetMod("add_to_workshop"));
            control.OnButtonPress += delegate () {
                AskCreateWorkshopItem(mod);
            };
            control.Enabled = SteamAPI.IsSteamRunning();
            STMG.UI.Control.Panel container = new(new(0, 0, ((STMG.UI.Control.Label)control.Content).GetSizeText.X + 32, 50), GraphicsCollection.Panel_dark_grey) { use_multi_texture = true };
            container.TransferContent(control);
            return container;
        }
        static STMG.UI.Control.IControl GetWorkshopButton(ModItem mod) {
            var control = ButtonPresets.Engraving(STMG.UI.Control.ContentRectangle.Stretched, Main.data.Localization.GetMod("open_workshop"));
            control.OnButtonPress += delegate () {
                SteamFriends.ActivateGameOverlayToWebPage($"steam://url/CommunityFilePage/{mod.workshop_id}");
            };
            control.Enabled = SteamAPI.IsSteamRunning();
            STMG.UI.Control.Panel container = new(new(0, 0, ((STMG.UI.Control.Label)control.Content).GetSizeText.X + 32, 50), GraphicsCollection.Panel_dark_grey) { use_multi_texture = true };
            container.TransferContent(control);
            return container;
        }
        static STMG.UI.Control.IControl GetUpdateModButton(ModItem mod) {
            var control = ButtonPresets.Engraving(STMG.UI.Control.ContentRectangle.Stretched, Main.data.Localization.GetMod("update"));
            control.OnButtonPress += delegate () {
                AskUpdateWorkshopItem(mod);
            };
            control.Enabled = SteamAPI.IsSteamRunning();
            STMG.UI.Control.Panel container = new(new(0, 0, ((STMG.UI.Control.Label)control.Content).GetSizeText.X + 32, 50), GraphicsCollection.Panel_dark_grey) { use_multi_texture = true };
            container.TransferContent(control);
            return container;
        }
        /// <summary>
        /// Shows a confirmation dialog; the second callback starts the update and the first does
        /// nothing.
        /// </summary>
        static void AskUpdateWorkshopItem(ModItem mod) {
            var control = AknowledgeUI.Get(Main.data.Localization.GetMod("update"), Main.data.Localization.GetMod("update_info"), delegate () { }, delegate () {
                UpdateWorkshopItem(mod);
            });
            Main.ui_tooltip.Transfer(control);
        }
        /// <summary>
        /// Reuses the existing item id and uploads the mod folder. It stores the mod and game
        /// versions, concatenated, as metadata and uses the mod version as the change note. A
        /// preview larger than 1048576 bytes ends the flow before submission, filling the bar and
        /// showing a failure notice.
        /// </summary>
        static void UpdateWorkshopItem(ModItem mod) {
            GetProgressUI(mod);
            ui.UpdateLabel(Main.data.Localization.GetMod("uploading"));
            var handle = SteamUGC.StartItemUpdate(app_id, (PublishedFileId_t)(ulong)mod.workshop_id);
            SteamUGC.SetItemContent(handle, mod.Path);
            SteamUGC.SetItemMetadata(handle, mod.Mod_version.ToString() + mod.Game_version.ToString());
            if (mod.GetPreview(out string path)) {
                if (new FileInfo(path).Length > 1048576) {
                    ui.UpdateProgress(1);
                    var control = AknowledgeUI.Get("Failed", $"Preview image is above 1MB.", null, null);
                    Main.ui_tooltip.Transfer(control);
                    return;
                }
                SteamUGC.SetItemPreview(handle, path);
            }
            // Steam answers later through OnItemUpdated; progress polling starts from 0 and is not
            // awaited.
            item_updated.Set(SteamUGC.SubmitItemUpdate(handle, mod.Mod_version.ToString()));
            _ = UpdateUploadProgress(handle, 0);
        }
        /// <summary>
        /// Opens the progress window and records the mod. The window closes itself on its first
        /// update after reporting completion, and the ui field is then cleared.
        /// </summary>
        static void GetProgressUI(ModItem mod) {
            ui = new("Uploading");
            Main.ui_tooltip.Transfer(ui.Main_control);
            SteamManager.mod = mod;
            ui.Main_control.OnUpdate += delegate () {
                if (!ui.Completed)
                    return;
                ui.Main_control.OnUpdate.Clear();
                ui.Main_control.CloseWithAnimation();
                ui = null;
                mod = null;
            };
        }
        static void AskCreateWorkshopItem(ModItem mod) {
            var control = AknowledgeUI.Get(Main.data.Localization.GetMod("add_to_workshop"), Main.data.Localization.GetMod("add_to_workshop_info"), delegate () {
            }, delegate () {
                CreateWorkshopItem(mod);
            });
            Main.ui_tooltip.Transfer(control);
        }
        /// <summary>
        /// Only requests a new item; the rest of the upload continues in OnItemCreated when Steam
        /// answers.
        /// </summary>
        static void CreateWorkshopItem(ModItem mod) {
            GetProgressUI(mod);
            ui.UpdateLabel(Main.data.Localization.GetMod("creating_new"));
            item_created.Set(SteamUGC.CreateItem(app_id, EWorkshopFileType.k_EWorkshopFileTypeCommunity));
        }
        /// <summary>
        /// A failure shows the explanation and stops the upload. On success the new id is written
        /// to the mod and to a meta file in its folder, replacing any old file, and the legal
        /// agreement page opens if needed. The first full upload is then submitted with title,
        /// description plus version, content, metadata and an optional preview.
        /// </summary>
        static void OnItemCreated(CreateItemResult_t result, bool failure) {
            if (result.m_eResult != EResult.k_EResultOK) {
                var control = AknowledgeUI.Get("Failed", GetExplanation(result.m_eResult), null, null);
                Main.ui_tooltip.Transfer(control);
                return;
            }
            long id = (long)result.m_nPublishedFileId.m_PublishedFileId;
            mod.workshop_id = id;
            if (result.m_bUserNeedsToAcceptWorkshopLegalAgreement)
                SteamFriends.ActivateGameOverlayToWebPage($"steam://url/CommunityFilePage/{mod.workshop_id}");
            //Save meta file
            string meta_path = mod.Path + Data.Sp + "meta";
            if (File.Exists(meta_path))
                File.Delete(meta_path);
            STVisual.IO.SavingStream stream = new(16);
            stream += id;
            using(FileStream file_stream = File.Create(meta_path)) {
                stream.Write(file_stream);
            }
            //Update item
            ui.UpdateProgress(0.1f);
            ui.UpdateLabel(Main.data.Localization.GetMod("uploading"));
            var handle = SteamUGC.StartItemUpdate(app_id, result.m_nPublishedFileId);
            SteamUGC.SetItemTitle(handle, mod.Translated_name);
            SteamUGC.SetItemDescription(handle, $"{mod.Description}\n\nVersion: {mod.Mod_version}");
            SteamUGC.SetItemContent(handle, mod.Path);
            SteamUGC.SetItemMetadata(handle, mod.Mod_version.ToString() + mod.Game_version.ToString());
            if(mod.GetPreview(out string path))
                SteamUGC.SetItemPreview(handle, path);
            item_updated.Set(SteamUGC.SubmitItemUpdate(handle, mod.Mod_version.ToString()));
            // Progress starts at 0.1 so the bar does not fall back below the creation step.
            _ = UpdateUploadProgress(handle, 0.1f);
        }
        /// <summary>
        /// Polls Steam every 10 ms until the upload reports processed &gt;= total with a non-zero
        /// total, or the window is gone. The bar shows processed/total minus 0.01, never below min,
        /// so it stays short of full until OnItemUpdated sets 1; 50 of 100 shows 0.49. Each pass
        /// moves min toward 0.2: from 0 it becomes 0.004, then about 0.0078.
        /// </summary>
        static async Task UpdateUploadProgress(UGCUpdateHandle_t handle, float min) {
            ui.UpdateProgress(min);
            while(true) {
                SteamUGC.GetItemUpdateProgress(handle, out ulong processed, out ulong total);
                if(total == 0 || processed == 0) 
                    ui?.UpdateProgress(min);
                else 
                    ui?.UpdateProgress(Math.Max((float)processed / total - 0.01f, min));
                if (processed >= total && total > 0|| ui is null)
                    return;
                if(min < 0.2f)
                    min += (0.2f - min) * (0.2f - min) * 0.1f;
                await Task.Delay(10);
            }
        }
        /// <summary>
        /// Fills the bar and opens the item's page before checking the result; a failure also shows
        /// the explanation.
        /// </summary>
        static void OnItemUpdated(SubmitItemUpdateResult_t result, bool failure) {
            ui.UpdateProgress(1);
            SteamFriends.ActivateGameOverlayToWebPage($"steam://url/CommunityFilePage/{mod.workshop_id}");
            if (result.m_eResult != EResult.k_EResultOK) {
                var control = AknowledgeUI.Get("Failed", GetExplanation(result.m_eResult), null, null);
                Main.ui_tooltip.Transfer(control);
                return;
            }
        }
        /// <summary>
        /// Maps Workshop upload results to text for the user; any code not listed gets a generic
        /// message.
        /// </summary>
        static string GetExplanation(EResult error) {
            return error switch {
                EResult.k_EResultInsufficientPrivilege => "You are currently restricted from uploading content due to a hub ban, account lock, or community ban. You need to contact Steam Support.",
                EResult.k_EResultBanned => "You do not have permission to upload content to this hub because you have an active VAC or Game ban.",
                EResult.k_EResultTimeout => "The operation took longer than expected. Try again later.",
                EResult.k_EResultNotLoggedOn => "You are not currently logged into Steam.",
                EResult.k_EResultServiceUnavailable => "The workshop server hosting the content is having issues. Try again later.",
                EResult.k_EResultInvalidParam => "One of the submission fields contains something not being accepted by that field.",
                EResult.k_EResultAccessDenied => "There was a problem trying to save the title and description. Access was denied.",
                EResult.k_EResultAccountActivityLimitExceeded => "You have exceeded Steam Cloud quota. Remove some items and try again.",
                EResult.k_EResultFileNotFound => "The uploaded file could not be found.",
                EResult.k_EResultDuplicateRequest => "The file was already successfully uploaded.",
                EResult.k_EResultDuplicateName => "You already have a Steam Workshop item with that name.",
                EResult.k_EResultServiceReadOnly => "Due to a recent password or email change, you are not allowed to upload new content. Usually this restriction will expire in 5 days, but can last up to 30 days if the account has been inactive recently.",
                _ => "There was an error.",
            };
        }
        #endregion
    }
}
