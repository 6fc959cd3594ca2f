/*
 * Runs the expansion tutorial from Introduction through Route, building one TutorialBoxUI per
 * step; each box's next action advances system.step. Fuel, Coal and Chain block building; Fuel
 * selects a train and Coal selects the first factory to show. Chain waits for the player to open
 * the coal mine's production panels and hover one of them, and Route spawns a train and waits for
 * it to be put on the second route. One-time work such as clearing fuel, spawning the train and
 * attaching tasks runs only when system.last_finished_step is below step, so stepping back into a
 * finished step shows just the box.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.GameData;
using Sweet_Transit.Helper;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.Debug;
using Sweet_Transit.UIPresets.HudTime;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World.User;
using STMG.UI.Control;
using System;

namespace Sweet_Transit.World.Tutorial
{
	class ExpansionIntroductionTutorial : LinearTutorialBase
	{
		ExpansionTutorialSystem system;

		//
		Train train;

		public ExpansionIntroductionTutorial(ExpansionTutorialSystem system)
		{
			//Values
			this.system = system;

			//Set in the map
			StartAtACenter();

			//Start tasks
			GetNextTask();
		}
		//
		public override bool Finished()
		{
			// Finishes only when step has left the Introduction to Route range and no box is held,
			// e.g. after Route's next action.
			if ((system.step < ExpansionTutorialSystem.Steps.Introduction || system.step > ExpansionTutorialSystem.Steps.Route) && tooltip == null)
				return true;

			return false;
		}
		protected override void GetNextTask()
		{
			//Introduction
			if (system.step == ExpansionTutorialSystem.Steps.Introduction)
				GetIntro();

			//Fuel
			if (system.step == ExpansionTutorialSystem.Steps.Fuel)
				GetFuel();

			//Coal
			if (system.step == ExpansionTutorialSystem.Steps.Coal)
				GetCoal();

			//Chain
			if (system.step == ExpansionTutorialSystem.Steps.Chain)
				GetChain();

			//Route
			if (system.step == ExpansionTutorialSystem.Steps.Route)
				GetRoute();

			//Current task
			tooltip?.Show();
		}

		void GetIntro()
		{
			//Upgrade intro
			tooltip = new TutorialBoxUI(() => system.step++, 200);
			tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
			tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_intro"));
			tooltip.AddNextButton("next", true);
			tooltip.MoveToScreenCenter();
		}

		void GetFuel()
		{
			Main.World.build_data.BlockBuild();

			//Clear train fuel
			if (system.last_finished_step < system.step)
			{
				// Empties every train's fuel the first time the step is reached.
				Main.World.trains.Invoke((_train) =>
				{
					//Reset fuel
					_train.fuel.Clear();
				});
			}

			//
			if (Main.World.selected.User_parent is not Train)
				Main.World.selected.SelectAndTrack(Main.World.trains.GetFirst());

			//Position
			Vector2 coords = new Vector2(Main.graphics.PreferredBackBufferWidth / 2f + Main.ui_gui.Zoom * 200, Main.graphics.PreferredBackBufferHeight / 2f);

			//Upgrade intro
			tooltip = new TutorialBoxUI(() => system.step++, 200, coords);
			tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
			tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_fuel"));
			tooltip.AddNextBackButtons(system.GoBack, "next");
		}
		/// <summary>
		/// Selects and tracks factories[0] when it is not already the selected user.
		/// </summary>
		void GetCoal()
		{
			//
			Main.World.build_data.BlockBuild();

			//Update
			if (Main.World.selected.User_parent != Main.World.factories[0])
				Main.World.selected.SelectAndTrack(Main.World.factories[0]);

			//Upgrade intro
			tooltip = new TutorialBoxUI(() => system.step++, 200);
			tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
			tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_coal"));
			tooltip.AddNextBackButtons(system.GoBack, "next");
		}
		void GetChain()
		{
			//
			Main.World.build_data.BlockBuild();

			//Upgrade intro
			tooltip = new TutorialBoxUI(() => system.step++, 200);
			tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
			tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_chain"));

			//Set tasks
			if (system.last_finished_step < system.step)
				tooltip.SetTasks(new TutorialTask(GetChainText, ChainCompleted));

			//Add next/back button when not valid
			tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
			tooltip.Time_after_completion = 2;
		}
		/// <summary>
		/// Asks for the coal mine until a factory whose entity is named coal_mine is selected, then
		/// gives the chain task text.
		/// </summary>
		string GetChainText()
		{
			//Factory not selected
			if (Main.World.selected.User_parent is not FactoryUser factory || factory.entity.name != "coal_mine")
				return Main.data.Localization.GetTutorial("expansion_select_mine");

			//Open
			return Main.data.Localization.GetTutorial("expansion_chain_task");
		}
		/// <summary>
		/// Polled as the chain task's completion check; it moves in stages over several calls and
		/// returns true only once the mouse has rested for at least 0.2 on one of the production
		/// panels.
		/// </summary>
		bool ChainCompleted()
		{
			//Factory not selected
			if (Main.World.selected.User_parent is not FactoryUser factory || factory.entity.name != "coal_mine")
			{
				UIPresets.UIFocus.Close();

				//
				return false;
			}

			//Open chains
			if (!UIFocus.Opened)
			{
				// Because of the else if, a running List animation is cleared on one call and the
				// production panels are focused only on a later call.
				var element = Main.ui.GetTagged(UITag.List);

				//Clear station stats animation
				if (element != null && element.Current_animation != null)
					element.ClearAnimation();

				//Get element
				else if (element != null)
				{
					//Open chains
					element = Main.ui.GetTagged(UITag.ProductionPanels);
					if (element != null)
					{
						// Clears the animation on the panels' grandparent before focusing them.
						element.Parent.Parent.ClearAnimation();
						UIFocus.TryShow(UITag.ProductionPanels);
					}
				}
			}


			//Check mouse still time and if controls mouse
			if (Main.ui.GetTagged(UITag.ProductionPanels) is ControlCollection collection && Main.ui.Mouse.Still_time >= 0.2f)
			{
				//Check if inside
				for (int i = 0; i < collection.Count; i++)
				{
					// Only direct children of the panels collection count; a control nested deeper
					// is not matched.
					if (collection[i] == Main.ui.Mouse.Control)
					{
						return true;
					}
				}
			}


			//
			return false;
		}

		void GetRoute()
		{
			//Spawn train
			if (system.last_finished_step < system.step)
			{
				//Spawn
				train = SpawnATrain(system.Curation, "train");
				// The spawned train's name is built from the localized train word plus 741, and it
				// is the train the task and arrow track.
				train.name = $"{Main.data.Localization.GetTrainUI("train")} 741";
			}


			//New task
			tooltip = new TutorialBoxUI(() => system.step++, 200);
			tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
			tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_route"));

			//Set tasks
			if (system.last_finished_step < system.step)
			{
				//Attach arrow
				tooltip.AttachArrow(train);

				//
				string route_task = Main.data.Localization.GetTutorial("expansion_route_task");
				// Fills the placeholders with the second route's name and the new train's name.
				route_task = route_task.Replace("{name_a}", Main.World.routes[1].name);
				route_task = route_task.Replace("{name_b}", train.name);
				tooltip.SetTasks(new TutorialTask(route_task, RouteCompleted));

				//
				tooltip.Main_control.OnUpdate += () =>
				{
					//Train not selected
					if (Main.World.selected.User_parent != train)
						return;

					//Open
					var element = Main.ui.GetTagged(UITag.List);
					if (element != null)
						element.ClearAnimation();
					// Reached only once the train is selected; clearing OnUpdate afterwards means
					// the Trains focus is shown just once.
					UIPresets.UIFocus.TryShow(UITag.Trains);

					//
					tooltip.Main_control.OnUpdate.Clear();
				};
			}

			//Add next/back button
			tooltip.AddNextBackButtonsIfInvalid(system.GoBack);

		}
		/// <summary>
		/// Waits until the spawned train's route is routes[1]. It then records the step as
		/// finished, selects and tracks the train, and switches time to the faster speed.
		/// </summary>
		bool RouteCompleted()
		{
			//Modify
			if (train.Navigation.Route != Main.World.routes[1])
				return false;

			//Forward
			if (system.last_finished_step < system.step)
				system.last_finished_step = system.step;

			//Select
			Main.World.selected.SelectAndTrack(train);

			//Fast-forward time
			Main.World.time.update_speed = Defaults.time_speed_faster;
			HudTimeUI.UI.GetButton();

			//
			return true;
		}
	}
}
