/*
 * Runs the train lesson of the basics tutorial for the steps from TrainsIntro to TrainsFollow.
 * GetNextTask builds one box for the current system.step, and each box's continue delegate
 * advances the step. The wood train spawned in the intro is kept in system.train_a, and every
 * later check refers to it: selecting it, renaming and recoloring it, setting its route to the
 * first route, and following it with the camera. Spawning and tasks depend on whether
 * last_finished_step is below the current step.
 */
using System;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World.User;
using Microsoft.Xna.Framework;
using STMG.UI.Control;

namespace Sweet_Transit.World.Tutorial;

internal class BasicsTrainsTutorial : LinearTutorialBase
{
	private BasicsTutorialSystem system;

	public BasicsTrainsTutorial(BasicsTutorialSystem system)
	{
		this.system = system;
		StartAtACenter();
		GetNextTask();
	}

	public override bool Finished()
	{
		// Steps TrainsIntro through TrainsFollow belong to this lesson. Outside them, it counts as
		// finished once the tooltip is gone.
		if (system.step > BasicsTutorialSystem.Steps.TrainsFollow || system.step < BasicsTutorialSystem.Steps.TrainsIntro)
		{
			return tooltip == null;
		}
		return false;
	}

	protected override void GetNextTask()
	{
		if (system.step == BasicsTutorialSystem.Steps.TrainsIntro)
		{
			GetIntro();
		}
		else if (system.step == BasicsTutorialSystem.Steps.TrainsInfo)
		{
			GetInfo();
		}
		else if (system.step == BasicsTutorialSystem.Steps.TrainsNavigation)
		{
			GetNavigation();
		}
		else if (system.step == BasicsTutorialSystem.Steps.TrainsFollow)
		{
			GetFollow();
		}
		tooltip?.Show();
	}

	private void GetIntro()
	{
		// Unlocks trains, clears the selection and leaves build mode so that the intro starts from
		// the normal view.
		Main.World.Limitations.S_trains = true;
		Main.World.selected.Deselect();
		if (Main.World.Build_mode)
		{
			Main.World.ToggleBuildMode();
		}
		if ((int)system.last_finished_step < (int)system.step)
		{
			// On a first visit the camera is set to a fixed point and zoom, the wood train is
			// spawned with the tutorial name, and the box sits right of center by 200 scaled by
			// the UI zoom.
			Main.World.camera.look_at_position = new Vector3(78f, 0f, 84f);
			Main.World.camera.Zoom = 1f;
			Vector2 box_position = new Vector2(Main.graphics.PreferredBackBufferWidth / 2f + 200f * Main.ui_gui.Zoom, Main.graphics.PreferredBackBufferHeight / 2f);
			system.train_a = SpawnATrain(system.Curation, "train_wood");
			system.train_a.name = Main.data.Localization.GetTutorial("train_name");
			tooltip = new TutorialBoxUI(delegate
			{
				system.step = (BasicsTutorialSystem.Steps)((int)system.step + 1);
			}, 200, box_position);
		}
		else
		{
			// On a revisit with no remembered train, the curation's last train is adopted if its
			// final wagon's entity is named wagon_flat_f10.
			if (system.train_a == null && system.Curation.last_train != null)
			{
				WagonUser[] wagons = system.Curation.last_train.wagons;
				if (wagons[wagons.Length - 1].entity.name == "wagon_flat_f10")
				{
					system.train_a = system.Curation.last_train;
				}
			}
			tooltip = new TutorialBoxUI(delegate
			{
				system.step = (BasicsTutorialSystem.Steps)((int)system.step + 1);
			});
		}
		tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
		tooltip.AddDescription(Main.data.Localization.GetTutorial("trains_intro"));
		// Without a train there is nothing to select, so the box shows only text and buttons.
		if (system.train_a != null)
		{
			tooltip.SetTasks(new TutorialTask(Main.data.Localization.GetTutorial("trains_intro_task"), IntroCompleted));
		}
		tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
	}

	private bool IntroCompleted()
	{
		return Main.World.selected.User_parent == system.train_a;
	}

	private void GetInfo()
	{
		if (system.train_a == null && (int)system.last_finished_step < (int)system.step)
		{
			system.train_a = SpawnATrain(system.Curation, "train_wood");
		}
		tooltip = new TutorialBoxUI(delegate
		{
			system.step = (BasicsTutorialSystem.Steps)((int)system.step + 1);
		});
		tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
		tooltip.AddDescription(Main.data.Localization.GetTutorial("trains_info"));
		if (system.train_a != null)
		{
			tooltip.SetTasks(new TutorialTask(GetInfoTextA, InfoCompletedA), new TutorialTask(GetInfoTextB, InfoCompletedB));
		}
		tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
		// When the train is already selected, the name field is highlighted and the box is kept
		// above it. The update handler waits for the rename check, then clears the handlers and
		// moves the highlight to the color control.
		if (system.train_a != null && Main.World.selected.User_parent == system.train_a)
		{
			UIFocus.TryShow(UITag.SelectionName);
			Main.ui_tooltip.MoveToTop(tooltip.Main_control);
			tooltip.Main_control.OnUpdate += delegate
			{
				if (InfoCompletedA())
				{
					tooltip.Main_control.OnUpdate.Clear();
					UIFocus.TryShow(UITag.TrainColor);
					Main.ui_tooltip.MoveToTop(tooltip.Main_control);
				}
			};
		}
	}

	private bool InfoCompletedA()
	{
		if (IntroCompleted())
		{
			if (system.train_a != null)
			{
				// Renamed means that the name differs from the localized default name given at
				// spawn.
				return system.train_a.name != Main.data.Localization.GetTutorial("train_name");
			}
			// When there is no train, the task cannot be checked and counts as done.
			return true;
		}
		return false;
	}

	private string GetInfoTextA()
	{
		// Until the train is selected again, the task shows the selection instruction instead.
		if (!IntroCompleted())
		{
			return Main.data.Localization.GetTutorial("trains_intro_task");
		}
		return Main.data.Localization.GetTutorial("trains_info_task_a");
	}

	private bool InfoCompletedB()
	{
		if (IntroCompleted())
		{
			if (system.train_a != null)
			{
				// Recolored means that the tint is no longer white.
				return system.train_a.tint != Color.White;
			}
			return true;
		}
		return false;
	}

	private string GetInfoTextB()
	{
		if (!IntroCompleted())
		{
			return Main.data.Localization.GetTutorial("trains_intro_task");
		}
		return Main.data.Localization.GetTutorial("trains_info_task_b");
	}

	private void GetNavigation()
	{
		if (system.train_a == null && (int)system.last_finished_step < (int)system.step)
		{
			system.train_a = SpawnATrain(system.Curation, "train_wood");
		}
		string tutorial = Main.data.Localization.GetTutorial("trains_navigation");
		// The description names the first route, which is the route the train must be given.
		tutorial = tutorial.Replace("{name}", Main.World.routes[0].name);
		tooltip = new TutorialBoxUI(delegate
		{
			system.step = (BasicsTutorialSystem.Steps)((int)system.step + 1);
		});
		tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
		tooltip.AddDescription(tutorial);
		if ((int)system.last_finished_step < (int)system.step && system.train_a != null)
		{
			tooltip.SetTasks(new TutorialTask(GetNavigationText, NavigationCompleted));
		}
		tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
		if (system.train_a != null && Main.World.selected.User_parent == system.train_a)
		{
			UIFocus.TryShow(UITag.TrainRoute);
		}
	}

	private bool NavigationCompleted()
	{
		// Compares by reference with routes[0]; this task is attached only when train_a is set.
		return system.train_a.Navigation.Route == Main.World.routes[0];
	}

	private string GetNavigationText()
	{
		if (!IntroCompleted())
		{
			return Main.data.Localization.GetTutorial("trains_intro_task");
		}
		return Main.data.Localization.GetTutorial("trains_navigation_task");
	}

	private void GetFollow()
	{
		string tutorial = Main.data.Localization.GetTutorial("trains_follow");
		tutorial = tutorial.Replace("{keys}", Main.keys.GetKey(10));
		tooltip = new TutorialBoxUI(delegate
		{
			system.step = (BasicsTutorialSystem.Steps)((int)system.step + 1);
		});
		tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
		tooltip.AddDescription(tutorial);
		if ((int)system.last_finished_step < (int)system.step && system.train_a != null)
		{
			tooltip.SetTasks(new TutorialTask(Main.data.Localization.GetTutorial("trains_follow_task"), FollowCompleted));
		}
		tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
	}

	private bool FollowCompleted()
	{
		// Following counts when the camera tracks the train itself or any wagon whose parent is
		// that train.
		WagonUser wagonUser = Main.World.camera.tracking as WagonUser;
		if (wagonUser == null || wagonUser.parent != system.train_a)
		{
			return Main.World.camera.tracking == system.train_a;
		}
		return true;
	}
}
