namespace STMG.Utility
{
    /// <summary> Back/forward list of visited folders, like a file browser's. </summary>
    public class PathHistory
    {
        private readonly List<string> paths = new List<string>();
        private int current = -1;

        /// <summary> Visits path: the forward part of the history is dropped. </summary>
        public void Append(string path)
        {
            if (current >= 0 && paths[current] == path)
                return;
            paths.RemoveRange(current + 1, paths.Count - current - 1);
            paths.Add(path);
            current = paths.Count - 1;
        }

        /// <summary> The previous path, or null at the start. </summary>
        public string GoBack() => current > 0 ? paths[--current] : null;

        /// <summary> The next path, or null at the end. </summary>
        public string GoForward() => current < paths.Count - 1 ? paths[++current] : null;
    }
}
