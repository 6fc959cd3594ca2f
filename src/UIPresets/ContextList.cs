/*
 * Collects controls into a vertical stack that builds a context list. Each added control is pushed
 * to the bottom of the stack, and any Panel among them gets the dark grey style. GetControl should
 * run after all additions: it stretches every entry to the list width, gives the first entry a
 * metal background and the second a dark grey curved one, then sizes the stack. The line, stats
 * and description helpers wrap tooltip presets in gold text.
 */
using STMG;
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.Tooltips;
using STMG.Utility;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STVisual.Utility;
using UI = STMG.UI;

namespace Sweet_Transit.UIPresets
{
    public class ContextList : IUIList
    {
        private Stack main_stack;

        public ContextList()
        {
            main_stack = new Stack(ContentRectangle.Zero);
            main_stack.Content_direction = Stack.Direction.Up;
            main_stack.horizontal_alignment = HorizontalAlignment.Stretch;
        }

        /// <summary>
        /// With a single entry, only the metal background is applied. Controls that are not Panels
        /// keep their own graphics.
        /// </summary>
        public IControl GetControl()
        {
            for (int i = 0; i < main_stack.Count; i++)
            {
                main_stack[i].horizontal_alignment = HorizontalAlignment.Stretch;
            }
            if (main_stack.Count > 1)
            {
                if (main_stack[0] is UI.Control.Panel input)
                {
                    input.Graphics = GraphicsCollection.Panel_metal_background;
                }
                if (main_stack[1] is UI.Control.Panel input1)
                {
                    input1.Graphics = GraphicsCollection.Panel_dark_grey_curve;
                }
            }
            else if (main_stack.Count == 1)
            {
                if (main_stack[0] is UI.Control.Panel input)
                {
                    input.Graphics = GraphicsCollection.Panel_metal_background;
                }
            }

            main_stack.TryUpdateSize();
            return main_stack;
        }

        /// <summary>
        /// Only Panels are restyled here; GetControl can later override this style for the first
        /// two entries.
        /// </summary>
        public void AddControl(IControl control)
        {
            if (control is Panel panel)
            {
                panel.Graphics = GraphicsCollection.Panel_dark_grey;
            }

            main_stack.Transfer(control);
            main_stack.MoveToBottom(control);
        }

        public void AddLine(string text, float height = 0)
        {
            AddControl(TooltipPreset.GetLine(text, LabelPresets.Color_gold, height));
        }

        public void AddStats(int count, params TooltipListItem[] items)
        {
            AddControl(TooltipPreset.GetStats(count, LabelPresets.Color_gold, items));
        }

        public void AddDescription(string text)
        {
            // Descriptions are built 400 wide.
            AddControl(TooltipPreset.GetDescription(text, 400, LabelPresets.Color_gold));
        }

    }
}
