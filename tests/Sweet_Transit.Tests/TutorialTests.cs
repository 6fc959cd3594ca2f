using STMG.UI.Control;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.World.User;
using Xunit;

namespace Sweet_Transit.Tests {
    [Collection("Game")]
    public class TutorialTests {
        // The Expansion tutorial's chain step (ExpansionIntroductionTutorial.ChainCompleted) waits for the selected
        // coal mine's panel (UITag.List), focuses its production panels (UITag.ProductionPanels, whose grandparent
        // holds the column animation it stops) and waits for the mouse on one of their rows. The panels need the
        // game's window, so the game is started as Program.Main starts it; the headless start is restored after.
        [Fact]
        public void The_chain_step_finds_the_production_panels_on_the_selected_coal_mines_panel() {
            var data = Main.data;
            var game = new Main();
            try {
                game.RunOneFrame();
                while(Main.game_state == GameState.Loading)
                    game.RunOneFrame();
                MainMenu.StartExpansionTutorial();
                FactoryUser mine = null;
                for(int i = 0; i < Main.World.factories.count; i++)
                    if(Main.World.factories[i].entity.name == "coal_mine")
                        mine = Main.World.factories[i];
                Main.World.selected.Select(mine);
                for(int i = 0; i < 30; i++)
                    game.RunOneFrame();

                IControl panel = Main.World.UIGet(mine);
                var chain = Main.ui.GetTagged(UITag.ProductionPanels) as ControlCollection;
                Assert.NotNull(chain);
                Assert.Same(panel, Main.ui.GetTagged(UITag.List));
                Assert.NotNull(chain.Parent.Parent);
                Assert.True(chain.Count > 0, "the coal row");
            } finally {
                // The game is not disposed: that would shut the sound device that the headless tests play on.
                Main.graphics = null;
                Main.data = data;
                // The window's last mouse position was over the UI: the headless tests after this one build
                // with the mouse.
                Main.mouse.on_ui = false;
            }
        }
    }
}
