/*
 * Sets up NLog at startup. It registers the memory target type and points the myDataDir layout
 * variable at the working directory. It subscribes the given handler to every memory target in the
 * loaded configuration, prints the first file target's resolved path to the console, and stores a
 * logger in the static MyLog field.
 */
using NLog;
using System.Linq;
using Logger = NLog.Logger;

namespace SmartEmgLib.NlogUtils
    {
    public class NlogHelper
    {
        public static Logger MyLog;

        //https://github.com/nlog/NLog/wiki/Configure-from-code
        //https://github.com/nlog/NLog/wiki#how-to-use-nlog-with-c
        public static void InitNlog(NlogEx.NlogMemoryTarget.LogHnd hnd)
        {
            NLog.LogManager.Setup().SetupExtensions(s => s.RegisterTarget<NlogEx.NlogMemoryTarget>("TextBoxTarget"));

            //set the directory to log the trace to the current folder.
            NLog.LogManager.Configuration.Variables["myDataDir"] = System.IO.Directory.GetCurrentDirectory();

            foreach (var x in NLog.LogManager.Configuration.AllTargets)
            {

                if (x.GetType() == typeof(NlogEx.NlogMemoryTarget))
                {
                    ((NlogEx.NlogMemoryTarget)x).EvtNewMessage += hnd;
                }
            }

            NLog.Targets.FileTarget fileTarget = NLog.LogManager.Configuration.AllTargets
                                        .FirstOrDefault(t => t is NLog.Targets.FileTarget) as NLog.Targets.FileTarget;
            // With no file target, the printed path is empty; otherwise the file name layout is
            // rendered against a bare Info-level event.
            string logFile = fileTarget == null ? string.Empty : fileTarget.FileName.Render(new NLog.LogEventInfo { Level = NLog.LogLevel.Info });

            System.Console.WriteLine($"LogPath:{logFile}");
            MyLog = NLog.LogManager.GetCurrentClassLogger();
            MyLog.Debug("Log INIT: OK");
        }
    }
}
