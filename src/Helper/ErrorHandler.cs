using System.Runtime.ExceptionServices;
using System.Text;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Helper
{
    /// <summary>
    /// Carries an error from a worker thread to the main thread, and reports the error that ends
    /// the game: into the log, a crash report in the game's Crash folder and the telemetry connection.
    /// </summary>
    public static class ErrorHandler
    {
        /// <summary>
        /// The first error recorded; once set, waits that check it give up.
        /// </summary>
        public static Exception crash;
        /// <summary>
        /// Guards recording and reporting, so errors of several threads at once are taken one by one.
        /// </summary>
        public static object mutex;

        private static bool thrown;

        /// <summary>
        /// Rethrows, on the calling (main) thread, an error that a worker recorded, keeping its
        /// type and stack, so the start-up code's handler sees it. It throws once.
        /// </summary>
        public static void CheckForCrash()
        {
            Exception e = crash;
            if (e == null || thrown) return;
            thrown = true;
            ExceptionDispatchInfo.Capture(e).Throw();
        }

        /// <summary>
        /// game_ended false: a worker failed; the error is kept for CheckForCrash and logged.
        /// game_ended true: the game stops on it; a crash report is written and sent.
        /// </summary>
        public static void HandleError(Exception e, bool game_ended)
        {
            lock (mutex)
            {
                if (!game_ended)
                {
                    if (crash != null) return;
                    crash = e;
                    Program.WriteLog("Error on thread " + Thread.CurrentThread.ManagedThreadId + ":");
                    Program.WriteLog(e.ToString());
                    return;
                }
                crash ??= e;
                thrown = true;

                StringBuilder report = new StringBuilder();
                report.AppendLine(DateTime.Now.ToString("u"));
                report.AppendLine(e.ToString());
                Directory.CreateDirectory(Data.crash_path);
                File.WriteAllText(Path.Combine(Data.crash_path, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".txt"), report.ToString());
                if (Main.connection != null && Main.connection.Connected)
                    Main.connection.SendCrash(report.ToString());
            }
        }
    }
}
