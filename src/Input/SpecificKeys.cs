/*
 * Enumerates named input actions. They cover fullscreen, camera navigation, rotation, pause, quick
 * save and quick load, panel toggles, build-mode actions, music, game speed and debug switches. It
 * also has ten selection groups, each with a matching assign action.
 */
using System;
using Microsoft.Xna.Framework.Input;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets;
using Sweet_Transit.World;

namespace Sweet_Transit.Input
{
    /// <summary>
    /// Marked Serializable. Members are numbered from 0 in declaration order, so inserting or
    /// reordering a member changes the value of every member after it.
    /// </summary>
    [Serializable]
    public enum SpecificKeys
    {

        Fullscreen,

        //navigation helper
        Navigation_Left,
        Navigation_Right,
        Navigation_Up,
        Navigation_Down,
        Navigation_Rotate_Left,
        Navigation_Rotate_Right,
        Navigation_Zoom,
        Navigation_ZoomIn,
        Navigation_ZoomOut,
        Navigation_Focus,

        /// <summary>
        /// Rotate_Right has the value 11 and comes straight after the eleven entries for fullscreen
        /// and navigation (0 to 10).
        /// </summary>
        Rotate_Right,
        Rotate_Left,
        Toggle_Pause,
        Change_variation,
        Quick_Save,
        Quick_Load,
        Toggle_Route,
        Toggle_Train_Preset,
        Toggle_Upgrade,
        Toggle_Progression,
        Toggle_Stats,
        Toggle_Blueprints,
        Save_Blueprint,
        Select_Warehouse,
        Console,
        Build_Remove_Open,
        Build_Mode_Toggle,
        Build_View_Toggle,
        Build_UI_Toggle,
        Build_Remove_Toggle,
        Build_Remove_Toggle_General,
        Build_Flip_Blueprint,
        Build_Undo,
        Build_Redo,
        View_Pollution,
        Song_Next,
        Song_Previous,
        Selection_Cycle,
        Speed_Normal,
        Speed_Fast,
        Speed_Faster,
        Debug_no_Hud,
        Debug_edit_Mode,
        Escape,
        Build_Precise,
        /// <summary>
        /// Selection_Group_0 to Selection_Group_9 are consecutive, from 46 to 55, so group n equals
        /// Selection_Group_0 + n. For example, Selection_Group_3 is 49.
        /// </summary>
        Selection_Group_0,
        Selection_Group_1,
        Selection_Group_2,
        Selection_Group_3,
        Selection_Group_4,
        Selection_Group_5,
        Selection_Group_6,
        Selection_Group_7,
        Selection_Group_8,
        Selection_Group_9,
        /// <summary>
        /// The assign actions run from 56 to 65, so Assign_Selection_Group_n is always
        /// Selection_Group_n + 10.
        /// </summary>
        Assign_Selection_Group_0,
        Assign_Selection_Group_1,
        Assign_Selection_Group_2,
        Assign_Selection_Group_3,
        Assign_Selection_Group_4,
        Assign_Selection_Group_5,
        Assign_Selection_Group_6,
        Assign_Selection_Group_7,
        Assign_Selection_Group_8,
        Assign_Selection_Group_9,

        /// <summary>
        /// The three dynamic debug actions close the list at 66 to 68. New members added after them
        /// leave every existing value unchanged.
        /// </summary>
        Debug_unload_dynamic,
        Debug_toggle_dynamic,
        Debug_reload_dynamic,
    }
}
