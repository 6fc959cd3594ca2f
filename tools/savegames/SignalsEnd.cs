using Microsoft.Xna.Framework;
using Sweet_Transit;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using STVisual.DefReader;
using static Tools;

// The signals tutorial's scenes for ObjRail, ObjChain, ObjMix (SignalsEndTutorial); each built on cleared land at `at`.
static class SignalsEnd
{
    public static void Make(DefValueArray curated, Vector3 at)
    {
    }
}
