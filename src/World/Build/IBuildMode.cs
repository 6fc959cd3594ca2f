/*
 * Build mode contract: build data, an icon entity, flags for validation and history recording, and
 * NeedsUpdate, Update, Apply, Invalidate and ValidateItems steps.
 */
using Sweet_Transit.Entity;

namespace Sweet_Transit.World.Build
{
    public interface IBuildMode
    {
        BuildData Build_data { get; }

        EntityWithIcon Entity { get; }

        bool Needs_validation { get; }
        bool Record_history { get; }

        bool NeedsUpdate();
        void Apply();
        void Update();

        void Invalidate();

        void ValidateItems();
    }
}
