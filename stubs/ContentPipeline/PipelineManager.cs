// A stand-in for MonoGame's content pipeline (PipelineManager, TargetPlatform): no package served here builds
// content, so BuildContent builds nothing and says so by throwing; the game's font loader catches it and keeps
// any .xnb already there.
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content.Pipeline {
    public enum TargetPlatform {
        Windows = 0,
    }
}

namespace MonoGame.Framework.Content.Pipeline.Builder {
    public class PipelineManager {
        public string ProjectDirectory { get; }
        public string OutputDirectory { get; }
        public string IntermediateDirectory { get; }
        public Microsoft.Xna.Framework.Content.Pipeline.TargetPlatform Platform { get; set; }
        public GraphicsProfile Profile { get; set; }

        public PipelineManager(string projectDir, string outputDir, string intermediateDir) {
            ProjectDirectory = projectDir;
            OutputDirectory = outputDir;
            IntermediateDirectory = intermediateDir;
        }

        public void BuildContent(string sourceFilepath) {
            throw new NotSupportedException($"The MonoGame content pipeline does not run on this machine; {sourceFilepath} was not built.");
        }
    }
}
