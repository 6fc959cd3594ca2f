/*
 * Drives lighting states through the CUESDK wrapper. Initialise must run first, because it sets
 * the shared corsair flag that gates TrySetState, TrySetStacktState and SetAchievement.
 * SetGameState picks the strongest sampled state for a base layer and a stacked layer, and
 * SetMenuState replaces both with a menu state. The last names sent are cached, so repeated frames
 * queue no duplicate background calls.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.Native.Corsair;
using Sweet_Transit.Threading;

namespace Sweet_Transit.Helper
{
    public static class ColorController
    {
        private static bool corsair;

        public static void Initialise()
        {
            InitialiseCorsair();
        }

        public static void SetGameState(int[] samples, int[] samples_stack)
        {
            // Index 0 is never a candidate: the scan starts at 1, and the strict > keeps the
            // earliest of equal maxima. With samples [9, 3, 7, 5], index moves from 1 to 2 and
            // stays there, so the 9 is ignored. Both arrays need at least two entries.
            int index = 1;
            int index_stack = 1;
            for (int i = 2; i < samples.Length; i++)
            {
                if (samples[i] > samples[index])
                    index = i;
            }

            for (int i = 2; i < samples_stack.Length; i++)
            {
                if (samples_stack[i] > samples_stack[index_stack])
                    index_stack = i;
            }

            // The stacked layer is shown only when its peak at least matches the base peak.
            if (samples_stack[index_stack] >= samples[index])
            {
                TrySetState(Main.data.Color_states[index].Name);
                TrySetStacktState(Main.data.Color_states_stack[index_stack].Name);
            }
            else
            {
                // Resetting the cache after clearing lets the same stack name be sent again the
                // next time the stack wins.
                CUESDK.ClearStateStack();
                last_stack_state = "";
                TrySetState(Main.data.Color_states[index].Name);
            }
        }

        public static void SetMenuState()
        {
            CUESDK.ClearStateStack();
            // As in SetGameState, the cleared stack state is sent again when the game comes back.
            last_stack_state = "";
            TrySetState("SWTN_Menu");
        }

        public static void SetAchievement()
        {
            if (corsair)
                CUESDK.SetEvent("SDKL_SplashBlue");
        }

        private static string last_state;
        private static string last_stack_state;

        public static void TrySetState(string name)
        {
            if (last_state == name || !corsair)
                return;
            // The cache is updated when the call is queued, not when it runs.
            last_state = name;
            ThreadWorker.Background_tasks.Add(() => CUESDK.SetState(name), true);
        }

        public static void TrySetStacktState(string name)
        {
            if (last_stack_state == name || !corsair)
                return;
            last_stack_state = name;
            ThreadWorker.Background_tasks.Add(() => CUESDK.SetStateStack(name), true);
        }

        private static void InitialiseCorsair()
        {
            CUESDK.PerformProtocolHandshake();
            bool control = CUESDK.RequestControl();
            if (!control)
                return;

            // corsair stays false if control is refused or SetGame returns false, so the gated
            // methods then queue nothing.
            corsair = CUESDK.SetGame();
        }
    }
}
