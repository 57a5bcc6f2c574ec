/*
 * Immutable snapshot of four rate-and-count pairs, built by SmFrameOrchestrator each time it
 * raises a sync-frame event, from its sample, stream-batch, sync-frame and event counters.
 */
namespace SmartEmgLib._SmEmg
{
    public class ModuleOrchestratorStat
    {
        /// <summary>
        /// Arguments come in rate-then-count order for each pair; swapping two pairs still
        /// compiles, since their types match.
        /// </summary>
        public ModuleOrchestratorStat(double frameFrequency, int totalFrames, double streamFrequency, int totalStreams, double syncFrequency, int totalSync, double syncEvtFrequency, int totalSyncEvt)
        {
            FrameFrequency = frameFrequency;
            TotalFrames = totalFrames;

            StreamFrequency = streamFrequency;
            TotalStreams = totalStreams;

            SyncFrequency = syncFrequency;
            TotalSync = totalSync;

            SyncEvtFrequency = syncEvtFrequency;
            TotalSyncEvt = totalSyncEvt;
        }

        public double FrameFrequency { get; private set; }
        public int TotalFrames { get; private set; }

        public double StreamFrequency { get; private set; }
        public int TotalStreams { get; private set; }

        public double SyncFrequency { get; private set; }
        public int TotalSync { get; private set; }

        public double SyncEvtFrequency { get; private set; }
        public int TotalSyncEvt { get; private set; }

        public bool Hdr { get; private set; }
    }

}
