using Sweet_Transit.World;

namespace Sweet_Transit.Tests {
    // What the menu and the headless run do, in the game's own calls: a new world from settings
    // (NewGame.CreateNewGameBackground) and frames of the world's update (Program.RunConsole).
    public static class WorldDriver {
        public static NewWorldSettings Settings(uint seed, int size = 4) {
            var settings = new NewWorldSettings(Main.data.GameRules[0], Main.data.AdvancedTerrainGenerators[0], size, size, seed);
            settings.Generator.Reset();
            return settings;
        }

        public static GameWorld NewWorld(uint seed, int size = 4) {
            var settings = Settings(seed, size);
            if(settings.dirty)
                settings.Generator.Unload();
            WorldMaker.NewWorld(settings);
            return Main.World;
        }

        public static void Advance(int frames) => Main.World.ForceUpdate(frames);
    }
}
