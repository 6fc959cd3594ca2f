/*
 * Drives the whole village tutorial. step and last_finished_step are shared with the section
 * tutorials, which read them and advance step. Prepare applies world limitations for the current
 * step and picks the section covering it. Update closes that section when it reports finished and
 * calls Prepare again. MapUpdate loads a saved map before the station section, and stepping past
 * End hands over to AdvisorTutorialSystem.
 */
using Sweet_Transit.World.Build;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World.User;
using Microsoft.Xna.Framework.Input;

namespace Sweet_Transit.World.Tutorial;

public class VillageTutorialSystem : TutorialSystem
{
    /// <summary>
    /// In this class the payload is only saved and loaded: a presence flag, then its length and
    /// bytes.
    /// </summary>
    public byte[] save;

    internal Steps step = Steps.Introduction;
    internal Steps last_finished_step = Steps.Introduction;

    public VillageTutorialSystem()
    {
        Curation = CuratedBuild.GetVillage();
    }

    public override void Update()
    {
        if (!Enabled) return;

        // Any step before the current one counts as finished. For example, moving to Roads (6)
        // raises last_finished_step to Warning (5).
        if (last_finished_step < step - 1) last_finished_step = step - 1;

        current.Update();

        if (current == null) return;
        if (!current.Finished()) return;

        current.Close();
        Prepare();
    }

    public override void Prepare()
    {
        Main.World.tutorial = true;
        Enabled = true;

        // A world with no city that is already past Decorations ends the tutorial instead of
        // rebuilding limitations.
        if (Main.World.cities.count == 0 && last_finished_step >= Steps.Decorations)
        {
            Disable();
            return;
        }

        SetLimitations();
        SelectStep();
    }

    public override void GetData(SavingHeader header, STMG.Utility.SavingStream stream)
    {
        stream += 4;

        stream += (int)step;
        stream += (int)last_finished_step;

        stream += save != null;
        if (save != null)
        {
            stream += save.Length;
            stream.AddBytes(save);
        }
    }

    public override void SetData(SavingHeader header, STMG.Utility.ReadingStream stream)
    {
        step = (Steps)(int)stream;
        last_finished_step = (Steps)(int)stream;

        // After the payload is read, a save whose last finished step is Attractiveness is moved
        // back one, to StationPlatforms.
        if ((bool)stream) save = stream.ReadBytes((int)stream);

        // general save fixes
        if (last_finished_step == Steps.Attractiveness) last_finished_step -= 1;
    }

    public void SetLimitations()
    {
        Main.World.Limitations.SetSelection(false);
        Main.World.Limitations.SetDestruction(false);

        Main.World.Limitations.SetHudTime(true);
        Main.World.Limitations.SetHudInfo(true);
        Main.World.Limitations.SetHudNotifications(true);

        // Features unlock by step: the build-mode HUD after Warehouse, city destruction after
        // Population, and station selection after StationInfo.
        Main.World.Limitations.SetHudBM(step > Steps.Warehouse);
        Main.World.Limitations.SetRoutes(false);
        Main.World.Limitations.SetTrainPresets(false);

        Main.World.Limitations.Problem_city = true;
        Main.World.Limitations.Problem_factory = false;

        Main.World.Limitations.D_warehouse = false;
        Main.World.Limitations.D_city = step > Steps.Population;
        Main.World.Limitations.D_factories = false;
        Main.World.Limitations.D_stations = false;
        Main.World.Limitations.D_rails = false;

        Main.World.Limitations.S_trains = false;
        Main.World.Limitations.S_warehouse = true;
        Main.World.Limitations.S_city = true;
        Main.World.Limitations.S_factories = false;
        Main.World.Limitations.S_stations = step > Steps.StationInfo;

        // These unlocks are reapplied on every Prepare, so a loaded save at or past Decorations or
        // Market gets them again. The market block needs a city.
        if (step >= Steps.Decorations)
        {
            int id = Main.data.CityDecorations["decor_fir"].Threshold_id;
            Main.World.threshold.City_decorations[id].Unlock();
            if (Main.World.cities.count>0) Main.World.cities.GetFirst().Threshold.City_decorations[id].Unlock();
        }
        if (step >= Steps.Market)
        {
            if (Main.World.cities.count > 0)
            {
                var city = Main.World.cities.GetFirst();
                int id = Main.data.ServiceBuildings["market"].Threshold_id;
                Main.World.threshold.Service_buildings[id].Unlock();
                city.Threshold.Service_buildings[id].Unlock();
                city.Threshold.Services[Main.data.Services["service_market"].Threshold_id].Unlock();
                Main.World.cities.GetFirst().Threshold.InvalidateRoads();
            }
        }

        Main.World.warehouse?.SetInfinite(true);
    }

    internal void GoBack()
    {
        // Example: from Roads (6) this gives Residences (4). From StationInfo (15) it gives Work
        // (13), which is then moved on to Storage (12).
        step -= 2;
        if (step == Steps.Work) step -= 1;
    }

    private void SelectStep()
    {
        if (last_finished_step < step-1) last_finished_step = step-1;

        // The ranges rely on enum order. MapUpdate gets no section tutorial and goes through
        // UpdateMap instead.
        if (step <= Steps.VillageUI) current = new VillageIntroductionTutorial(this);
        else if (step <= Steps.Water) current = new VillageResidencesTutorial(this);
        else if (step <= Steps.Work) current = new VillageGoodsTutorial(this);
        else if (step == Steps.MapUpdate) { UpdateMap(); return; }
        else if (step <= Steps.StationPlatforms) current = new VillageStationTutorial(this);
        else if (step <= Steps.End) current = new VillageEndTutorial(this);
        else
        {
            Disable();
            Main.World.SetTutorial(new AdvisorTutorialSystem());
        }
    }

    private void UpdateMap()
    {
        // When MapUpdate was finished before, the map is not reloaded and the tutorial moves
        // straight to StationInfo.
        if (last_finished_step >= step)
        {
            step++;
            Prepare();
            return;
        }

        // The map load is queued on Main.OnUpdateStart, while step advances and the station
        // section is prepared right away.
        Main.OnUpdateStart += ChangeMap;
        step++;
        Prepare();
    }

    private void ChangeMap()
    {
        // The camera position, zoom and first city name are read before loading and restored
        // afterwards.
        var look_at = Main.World.camera.look_at_position;
        var zoom = Main.World.camera.Zoom;
        string city_name = Main.World.cities[0].name;

        WorldMaker.Load(GameData.Data.GetAssemblySaveStream("TutorialVillageSta.save"));
        Main.World.SetTutorial(this);
        Main.World.time.update_speed = 1f;
        if (Main.World.state == GameWorld.State.Pause) Main.World.state = GameWorld.State.Play;
        
        UIPresets.HudTime.HudTimeUI.UI.GetButton();

        Main.World.camera.look_at_position = look_at;
        Main.World.camera.Zoom = zoom;

        Main.World.cities[0].name = city_name;
    }

    /// <summary>
    /// Order is significant: every comparison and every SelectStep range uses it. Values are also
    /// saved as ints, so inserting or reordering members changes what old saves load as.
    /// </summary>
    internal enum Steps
    {
        Introduction,
        Warehouse,
        VillageHall,
        VillageUI,

        Residences,
        Warning,
        Roads,
        Tooltip,
        Water,

        Goods,
        Fish,
        FishRoad,
        Storage,
        Work,

        MapUpdate,

        StationInfo,
        StationReach,
        StationPlatforms,

        Attractiveness,
        Decorations,
        Market,
        Population,

        End
    }
}
