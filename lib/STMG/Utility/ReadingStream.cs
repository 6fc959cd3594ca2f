namespace STMG.Utility
{
    public class ReadingStream : STVisual.IO.ReadingStream
    {
        public ReadingStream(byte[] data) : base(data)
        {
        }

        public ReadingStream(string path) : base(path)
        {
        }

        /// <summary> Reads a file another process may still be writing: retried until it opens. </summary>
        public static ReadingStream GetSafe(string path)
        {
            while (true)
            {
                try
                {
                    using FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    byte[] bytes = new byte[file.Length];
                    file.ReadExactly(bytes);
                    return new ReadingStream(bytes);
                }
                catch (IOException) when (File.Exists(path))
                {
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary> Same bytes, own position, so threads can read parts of one buffer at once. </summary>
        public ReadingStream GetThreadCopy() => new ReadingStream(data) { pos = pos };
    }
}
