using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace SpellBrigadeCoopPause
{
    /// Logging through BepInEx's log plus a file next to it, so a session can be reviewed
    /// after the game. If the game dies outright, BepInEx's log may say nothing; the last STEP line
    /// in the file shows what was being attempted.
    internal static class ModLog
    {
        /// <summary>
        /// Both stay null until Init. Before that, messages reach neither log. If the file fails to
        /// open, only the BepInEx log gets them.
        /// </summary>
        private static ManualLogSource _log;
        private static StreamWriter _file;

        /// Last line of a session that exited on purpose.
        public const string CleanExit = "clean exit";

        public static string FilePath => Path.Combine(Paths.BepInExRootPath, "SpellBrigadeCoopPause.log");
        public static string PreviousFilePath => Path.Combine(Paths.BepInExRootPath, "SpellBrigadeCoopPause.prev.log");

        /// The last step of the session before this one, when that session did not exit cleanly: where
        /// the game was cut off. Null when the previous session exited cleanly, or when there is no
        /// previous log to compare against.
        public static string PreviousCrashStep { get; private set; }

        public static void Init(ManualLogSource log)
        {
            _log = log;
            try
            {
                // Keeps the previous file and finds its last step: anything other than the clean-exit
                // marker means that session was cut off there.
                if (File.Exists(FilePath))
                {
                    // Copied before the FileMode.Create below empties the file. In the other
                    // order, the previous session's lines would be lost.
                    File.Copy(FilePath, PreviousFilePath, true);
                    string lastStep = null;
                    foreach (string l in File.ReadAllLines(FilePath))
                    {
                        // ToFile writes "time level msg" with level "STEP " (trailing space), so a
                        // step line holds " STEP  " and the message follows it. Example:
                        // "12:00:01.234 STEP  Load: done" gives "Load: done".
                        int i = l.IndexOf(" STEP  ", StringComparison.Ordinal);
                        if (i >= 0)
                        {
                            const int Prefix = 7;
                            lastStep = l.Substring(i + Prefix, l.Length - i - Prefix).Trim();
                        }
                    }
                    // A file with no STEP line, or whose last step is the clean-exit marker,
                    // leaves PreviousCrashStep null.
                    if (lastStep != null && lastStep != CleanExit)
                    {
                        PreviousCrashStep = lastStep;
                    }
                }
            }
            catch (Exception e) { log.LogWarning($"Could not read the previous {FilePath}: {e.Message}"); }
            try
            {
                // AutoFlush puts each line on disk at once, so the lines before a crash are kept.
                // FileShare.ReadWrite lets the file be opened while the game runs.
                _file = new StreamWriter(
                    new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    AutoFlush = true,
                };
                _file.WriteLine($"SpellBrigadeCoopPause {Plugin.Version} log, started {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                if (PreviousCrashStep != null)
                {
                    _file.WriteLine("Previous session did not exit cleanly; its last step was: " + PreviousCrashStep
                        + " (log kept as SpellBrigadeCoopPause.prev.log)");
                }
            }
            catch (Exception e) { log.LogWarning($"Could not open {FilePath}: {e.Message}"); }
        }

        /// <summary>
        /// These four also reach the BepInEx log; Step goes only to the file.
        /// </summary>
        public static void Info(string msg) { _log?.LogInfo(msg); ToFile("INFO ", msg); }
        public static void Warn(string msg) { _log?.LogWarning(msg); ToFile("WARN ", msg); }
        public static void Error(string msg) { _log?.LogError(msg); ToFile("ERROR", msg); }
        public static void Debug(string msg) { _log?.LogDebug(msg); ToFile("DEBUG", msg); }

        /// A step about to be attempted. The last one in the log is the crash site.
        public static void Step(string msg) => ToFile("STEP ", msg);

        /// <summary>
        /// One set serves all the Once methods and is never cleared, so each key logs once per game
        /// process. StepOnce prefixes "step:" so its keys cannot clash with InfoOnce and WarnOnce,
        /// which share keys with each other.
        /// </summary>
        static readonly HashSet<string> Once = new HashSet<string>();

        /// First time per key, for code that runs every frame: a bad frame keeps reporting the same
        /// condition, and the file is for reading.
        public static void StepOnce(string key, string msg)
        {
            if (Once.Add("step:" + key)) { Step(msg); }
        }

        public static void InfoOnce(string key, string msg)
        {
            if (Once.Add(key)) { Info(msg); }
        }

        public static void WarnOnce(string key, string msg)
        {
            if (Once.Add(key)) { Warn(msg); }
        }

        /// Once per `seconds` per key, for failures that repeat.
        static readonly Dictionary<string, float> Throttle = new Dictionary<string, float>();

        /// <summary>
        /// The time is stored only when a line is written. Example with 10 s: errors at 5, 12 and
        /// 15 are logged at 5 and 15.
        /// </summary>
        public static void ErrorThrottled(string key, Exception ex, float now, float seconds = 10f)
        {
            if (Throttle.TryGetValue(key, out float last) && now - last < seconds) { return; }
            Throttle[key] = now;
            Error($"[{key}] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
        }

        static void ToFile(string level, string msg)
        {
            if (_file == null) { return; }
            try
            {
                // The lock keeps lines from different threads whole. The empty catch keeps a
                // failing write from reaching the caller.
                lock (_file) { _file.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {msg}"); }
            }
            catch { }
        }
    }
}
