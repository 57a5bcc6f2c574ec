/*
 * Merges per-stream EMG sample batches, each tagged with a stream id and a FrameId, into
 * synchronized frames holding one sample per stream. Batches reach PushValue either directly or
 * from Loop, which polls every SmEmg device on a pool thread. Until IsSynced, samples pile up in
 * _streamBuffers and CheckSync looks for a FrameId that every stream starts at; _fillGrid then
 * seeds _streamGrid, where row index is FrameId minus _master_FrameId. Afterwards AddDataToGrid
 * places samples, Process emits every row all streams have reached, filling gaps with the stream's
 * last sample, and results go to events, the queue or the saved buffer by mode.
 */
using SmartEmgLib.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SmartEmgLib._SmEmg
{
    public class SmFrameOrchestrator
    {
        /// <summary>
        /// Sizes every per-stream array, so StreamUid values must run from 0 to TotalNumStreams -
        /// 1; a larger id throws IndexOutOfRangeException in PushValue.
        /// </summary>
        public int TotalNumStreams;
        /// <summary>
        /// Static, so turning it on makes every instance print its grid and frame dumps to the
        /// console.
        /// </summary>
        public static bool DEBUG_ORCH = false;
        private DataModeE _dataOutMode;


        /// <summary>
        /// Last non-null sample taken from each stream's grid row; Process reuses its Sample when a
        /// FrameId is missing.
        /// </summary>
        public SmEmgFrameSample[] _backupSamples; // backup frame

        //per ogni sensore, frame in arrivo
        private List<SmEmgFrameSample>[] _streamBuffers; // stream frames buffer

        //griglia su cui vengono mappati i vari stream, master_frame_number è il valore relativo alla prima riga sarà poi sempre incrementato di 1
        private List<SmEmgFrameSample>[] _streamGrid; // stream frames ordered: pos0 = master_frame_number, pos1 = master_frame_number+1 ecc..
        /// <summary>
        /// When true, every sync frame built is also appended to _savedData.
        /// </summary>
        private bool _saveStream = false;
        /// <summary>
        /// Set only by CheckSync; from then on PushValue sends batches to the grid instead of
        /// _streamBuffers.
        /// </summary>
        public bool IsSynced { get; private set; }

        /// <summary>
        /// Static, unlike the other locks: queue and saved-data access is serialized across all
        /// instances.
        /// </summary>
        private static object _queueBufferLock = new object();
        private static object _savedDataLock = new object();

        //                       /------------> queue     dataMode = queue
        // sensor_01_stream --->|
        // sensor_02_stream --->|--> buf -----> event     dataMode = events
        //                       \ ---------> saved      - saveStream=true
        //
        public delegate void NewSyncFrameHnd(SmEmgSyncFrame[] response, ModuleOrchestratorStat stat);
        /// <summary>
        /// Raised by Loop in every mode except Events; in Events mode PushValue raises it as frames
        /// are built.
        /// </summary>
        public event NewSyncFrameHnd EvtNewSyncFramesReceived;
        /// <summary>
        /// Counts one event per call whatever the number of frames, and passes a fresh snapshot of
        /// all four counters.
        /// </summary>
        private void OnNewSyncFramesReceived(SmEmgSyncFrame[] frames)
        {
            _syncEvtFreq.UpdateEvent(1);
            EvtNewSyncFramesReceived?.Invoke(frames,
                new ModuleOrchestratorStat(_frameFreq.ActualFrequency, _frameFreq.TotalEvent,
                    _streamsFreq.ActualFrequency, _streamsFreq.TotalEvent,
                    _syncFreq.ActualFrequency, _syncFreq.TotalEvent,
                    _syncEvtFreq.ActualFrequency, _syncEvtFreq.TotalEvent
                 )
                 ) ;
        }

        /// <summary>
        /// Gates both event paths; when false, Loop neither buffers nor raises frames, while
        /// queueing and saving go on.
        /// </summary>
        public bool EnableSyncFrameEvt { set; get; } = true;

        /// <summary>
        /// Microseconds per sample; Process multiplies it by FrameId to stamp each sync frame's
        /// time.
        /// </summary>
        public double DataPeriod_us = -1;

        /// <summary>
        /// Loop polls, and may raise an event, every half of this period.
        /// </summary>
        public double EventPeriod_ms = -1;
        private int _evtRefreshFreq = -1;

        //stats vars
        private HiPrecisionFrequency _frameFreq = new HiPrecisionFrequency(0.5);
        /// <summary>
        /// Rate counters: _frameFreq counts samples, _streamsFreq batches, _syncFreq sync frames
        /// built and _syncEvtFreq events raised.
        /// </summary>
        private HiPrecisionFrequency _streamsFreq = new HiPrecisionFrequency(0.5);
        private HiPrecisionFrequency _syncFreq = new HiPrecisionFrequency(0.5);
        private HiPrecisionFrequency _syncEvtFreq = new HiPrecisionFrequency(0.5);


        /// <summary>
        /// Trick use an external lock in a class
        /// </summary>
        private object _streamBuffersLock = new object();
        /// <summary>
        /// Guards the grid and _master_FrameId once synced, while _streamBuffersLock guards the
        /// buffers before sync.
        /// </summary>
        private object _syncBuffersLock = new object();
        /// <summary>
        /// -1 means no candidate; otherwise the FrameId being tested for sync, and after sync the
        /// FrameId of grid row 0.
        /// </summary>
        int _master_FrameId = -1;

        /// <summary>
        /// Filled in Queue mode and drained by GetQueueFrames.
        /// </summary>
        private Queue<SmEmgSyncFrame> _queueBuffer = new Queue<SmEmgSyncFrame>();
        /// <summary>
        /// Filled while _saveStream is set; read without removal by GetSavedData.
        /// </summary>
        private Queue<SmEmgSyncFrame> _savedData = new Queue<SmEmgSyncFrame>();

        /// <summary>
        /// Clock for Loop's event schedule, restarted by Start.
        /// </summary>
        private Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// dataFreq and evtRefreshFreq are divisors in double arithmetic, so a zero gives an
        /// infinite period rather than an exception.
        /// </summary>
        public SmFrameOrchestrator(int totNumChannels, DataModeE dataMode, int evtRefreshFreq, int dataFreq   )
        {
            _dataOutMode = dataMode;
            TotalNumStreams = totNumChannels;

            // A frame lasts one sample period, as the samples' FrameId does; events follow
            // evtRefreshFreq. At 500 Hz and 100 Hz that gives 2,000 us per frame and 10 ms per event.
            DataPeriod_us = (1000.0 * 1000 / dataFreq);
            EventPeriod_ms = (1000.0 / evtRefreshFreq);

            _evtRefreshFreq = evtRefreshFreq;

            _streamBuffers = new List<SmEmgFrameSample>[totNumChannels];
            _streamGrid = new List<SmEmgFrameSample>[totNumChannels];
            _backupSamples = new SmEmgFrameSample[totNumChannels];

            // Only the buffers are allocated here; grid rows stay null until _fillGrid runs at
            // sync.
            for (int i = 0; i < totNumChannels; i++)
            {
                _streamBuffers[i] = new List<SmEmgFrameSample>();
            }
        }

        /// <summary>
        /// Written by Start and Stop and read by Loop as its run condition.
        /// </summary>
        bool _started = false;

        SmEmg[] _emgList;
        /// <summary>
        /// Takes effect only while stopped; a Start call while running ignores its argument, so the
        /// device list stays fixed for the run.
        /// </summary>
        public void Start( SmEmg[] emgList)
        {
            if (_started==false)
            {
                _emgList = emgList;
                _started = true;

                _stopwatch.Restart();
                _readTask = Task.Run(()=> Loop());
            }
        }
        /// <summary>
        /// Clears the flag and waits for Loop, which exits after finishing its current pass and
        /// sleep; returns true once the loop task has ended.
        /// </summary>
        public async Task<bool> Stop( bool clean = true)
        {
            Console.WriteLine($"STOP tid{Thread.CurrentThread.ManagedThreadId}");

            _started = false;
            if (_readTask != null)
            {
                await _readTask;
            }

            return true;
        }

        Task _readTask;
        /// <summary>
        /// Polls each device in turn and pushes its frames; outside Events mode it gathers the
        /// resulting sync frames in a local list, raised as one event per due tick. Ticks fall
        /// every EventPeriod_ms / 2 on the stopwatch: with a 10 ms period they are due at 0, 5, 10
        /// ms and so on, matching the 5 ms sleep below.
        /// </summary>
        void Loop()
        {
           double timeToNextEvent = 0;
            List<SmEmgSyncFrame> bufferSyncFrames = new List<SmEmgSyncFrame>();
            while (_started)
            {
                foreach (var item in _emgList)
                {
                    SmEmgFrame[] frames = item.GetQueueFrames();
                    SmEmgSyncFrame[] synFrames = PushValue(frames);
                    // In Events mode PushValue has raised them already, and with events off
                    // nothing would take them from the buffer.
                    if (synFrames != null && EnableSyncFrameEvt && _dataOutMode != DataModeE.Events)
                    {
                        bufferSyncFrames.AddRange(synFrames);
                    }
                }
                // The schedule advances by a fixed step rather than from the current time, so
                // after a stall several passes in a row fire until it catches up; a due tick with
                // nothing buffered just advances.
                if (_stopwatch.Elapsed.TotalMilliseconds > timeToNextEvent)
                {
                    timeToNextEvent += EventPeriod_ms/2;
                    if (EnableSyncFrameEvt)
                    {
                        SmEmgSyncFrame[] syncFrames = bufferSyncFrames.ToArray();
                        if (syncFrames != null && syncFrames.Length>0)
                        {
                            OnNewSyncFramesReceived(syncFrames);
                            bufferSyncFrames.Clear();
                        }
                    }
                }

                // Truncated to whole milliseconds: a 10 ms period sleeps 5 ms, a 1 ms period
                // sleeps 0, which only yields.
                Thread.Sleep((int)(EventPeriod_ms / 2) );
            }
        }
        /// <summary>
        /// Flattens device frames: each stream's samples go through the per-stream overload as a
        /// separate batch. Returns null, not an empty array, when no sync frame was built.
        /// </summary>
        public SmEmgSyncFrame[] PushValue(SmEmgFrame[] frames)
        {
            if (frames == null || frames.Length == 0) return null;

            List<SmEmgSyncFrame> ret = new List<SmEmgSyncFrame>();

            foreach (SmEmgFrame frame in frames)
            {
                foreach (SmEmgFrameStream stream in frame.Streams)
                {
                    SmEmgSyncFrame[] res = PushValue(stream.Samples.ToArray());
                    if (res!=null)
                    {
                        ret.AddRange(res);
                    }
                }
            }
            if (ret.Count > 0)
            {
                return ret.ToArray();
            }
            return null;
        }
        
        /// <summary>
        /// The batch must come from one stream: its id is taken from the first sample after
        /// sorting, and all samples are filed under it. Before sync the batch is buffered and null
        /// returned; after sync the frames Process builds are delivered by mode and returned.
        /// </summary>
        public SmEmgSyncFrame[] PushValue(SmEmgFrameSample[] frames)
        {
            if (frames == null || frames.Length == 0) return null;

            // Counted for statistics even before sync.
            _frameFreq.UpdateEvent2(frames.Length);
            _streamsFreq.UpdateEvent2(1);

            // Sorting lets CheckSync's scan meet this batch's ids in rising order.
            frames = frames.OrderBy(x => x.FrameId).ToArray();

            int streamId = frames[0].StreamUid;
            if (IsSynced == false)
            {
                // CheckSync runs after every buffered batch, so sync is reached on the batch that
                // completes a common start.
                lock (_streamBuffersLock)
                {
                    _streamBuffers[streamId].AddRange(frames);
                    CheckSync();
                }
            }
            else
            {
                lock (_syncBuffersLock)
                {
                    AddDataToGrid(frames, streamId);

                    // Null while any stream's grid row is empty.
                    SmEmgSyncFrame[] syncFrames = Process();
                    if (syncFrames != null)
                    {

                        // Counts frames built, not events.
                        _syncFreq.UpdateEvent(syncFrames.Length);

                        if (DEBUG_ORCH)
                        {
                            StringBuilder sb = new StringBuilder();
                            for (int i = 0; i < syncFrames.Length; i++)
                            {
                                sb.Append("[sync frames ] ");
                                var f = syncFrames[i];
                                sb.Append($"{string.Format("{0,4:F0}", f.FrameId)}, ");
                            }
                            sb.AppendLine();
                            Console.WriteLine("DBG SYNC FRAMES");
                            Console.WriteLine(sb.ToString());
                            Console.WriteLine("------------------------");
                        }


                        if (DEBUG_ORCH)
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("[sync frames produced] ");

                            for (int i =0; i < syncFrames.Length; i++)
                            {
                                var f = syncFrames[i];
                                sb.Append($"{string.Format("{0,4:F0}", f.FrameId)}, ");
                            }
                            sb.AppendLine();
                            Console.WriteLine(sb.ToString());
                            Console.WriteLine("------------------------");
                        }

                        //////////////////////////////////////////////
                        ///       Event mode
                        /////////////////////////////////////////////

                        if (EnableSyncFrameEvt)
                        {
                            // In Events mode frames are raised right here as they are built;
                            // Loop does not raise them again.
                            if (_dataOutMode == DataModeE.Events)
                            {
                                // Raised on the caller's thread while _syncBuffersLock is held, so
                                // handlers delay other synced pushes.
                                OnNewSyncFramesReceived(syncFrames);
                            }
                        }
                       
                        //////////////////////////////////////////////
                        ///       Queue mode
                        /////////////////////////////////////////////

                        if (_dataOutMode == DataModeE.Queue)
                        {
                            // Each sync frame is enqueued in order; GetQueueFrames takes them all
                            // at once.
                            lock (_queueBufferLock)
                            {
                                foreach (SmEmgSyncFrame sfr in syncFrames)
                                {
                                    _queueBuffer.Enqueue(sfr);
                                }
                            }
                        }
                        //////////////////////////////////////////////
                        ///       Save Data
                        /////////////////////////////////////////////

                        if (_saveStream)
                        {
                            // Saved frames accumulate until CleartSavedData or the next
                            // StartSaveStream clears them.
                            lock (_savedDataLock)
                            {
                                foreach (SmEmgSyncFrame sfr in syncFrames)
                                {
                                    _savedData.Enqueue(sfr);
                                }
                            }
                        }
                        // Returned in every mode, so Loop receives them even when they were also
                        // queued or saved.
                        return syncFrames;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// One console line per stream listing each grid entry's FrameId, with null marking a gap.
        /// </summary>
        private string DBG_StreamGrid()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < _streamGrid.Length; i++)
            {
                List<SmEmgFrameSample> stream = _streamGrid[i];
                sb.Append( $"[stream {i}] ");
                foreach (var item in stream)
                {
                    if (item != null)
                    {
                        sb.Append($"{string.Format("{0,4:F0}", item.FrameId)}, ");
                    }
                    else
                    {
                        sb.Append($"{string.Format("{0,4}", "null")}, ");
                    }
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }
        /// <summary>
        /// Builds one sync frame per FrameId that every stream has reached. The last entry of each
        /// grid row is always a real sample, since the grid only grows by padding up to a sample
        /// just placed, so the smallest last FrameId marks the common limit. Example: master 10
        /// with stream 0 ending at 14 and stream 1 at 12 gives maximumCommonId 12, frames for ids
        /// 10, 11 and 12, then master 13; at 2,000 us per sample frame 12 is stamped 24,000 us.
        /// </summary>
        public SmEmgSyncFrame[] Process()
        {
            // main signal builder method
            bool buildSignal = _streamGrid.All(stream => stream.Count > 0);

            if (buildSignal)
            {
                
                int maximumCommonId = _streamGrid.Min(stream => stream.Last().FrameId);
                if (DEBUG_ORCH)
                {
                    Console.WriteLine($"PROCESS  >> maximumCommonId:{maximumCommonId}");
                    Console.WriteLine(DBG_StreamGrid());
                }

                // At least 1, since every row is non-empty and its entries all have FrameId at or
                // above master.
                int numDataToProcess = maximumCommonId - _master_FrameId + 1;
                SmEmgSyncFrame[] ret = new SmEmgSyncFrame[numDataToProcess];

                for (int i = 0; i < numDataToProcess; i++)
                {
                    double[] samples = new double[TotalNumStreams];
                    int relativeFrameId = i + _master_FrameId;
                    double time = relativeFrameId * DataPeriod_us;
                    for (int j = 0; j < TotalNumStreams; j++)
                    {
                        // Row i holds FrameId master + i in every stream.
                        SmEmgFrameSample s = _streamGrid[j][i];
                        // At sync each row 0 holds a sample, so a backup exists before any gap is
                        // met; a gap repeats the previous value with no marker in the output.
                        if (s != null)
                        {
                            samples[j] = s.Sample;
                            _backupSamples[j] = s;
                        }
                        else
                        {
                            //missing element replaced with the older valur (_backupSample)
                            samples[j] = _backupSamples[j].Sample;
                        }
                        if (DEBUG_ORCH)
                        {
                            Console.WriteLine($"\t\tFOUND MISS FRAME  frameId() : {relativeFrameId} use instead:{ _backupSamples[j].FrameId}  [gridId:{i} streamId:{j}]");
                        }
                    }
                    SmEmgSyncFrame frame = new SmEmgSyncFrame(time, relativeFrameId, samples);
                    ret[i] = frame;

                }

                // prepare for next process
                for (int i = 0; i < TotalNumStreams; i++)
                {
                    // Every row has at least numDataToProcess entries, since its last FrameId is
                    // at least maximumCommonId; entries beyond stay for the next call.
                    _streamGrid[i].RemoveRange(0, numDataToProcess);
                }
                if (DEBUG_ORCH)
                {
                    Console.WriteLine("AFTER CLEANUP");
                    Console.WriteLine(DBG_StreamGrid());
                }
                // Row 0 now corresponds to the first FrameId not yet emitted.
                _master_FrameId += numDataToProcess;
                return ret;
            }

            return null;
        }

        /// <summary>
        /// Places each sample of the batch individually; a repeated FrameId in the batch leaves the
        /// later sample in place.
        /// </summary>
        public void AddDataToGrid(SmEmgFrameSample[] frames, int streamId)
        {
            if (DEBUG_ORCH)
            {
                string text = $"Frames arrived from stream[{streamId}]: ";
                foreach (SmEmgFrameSample frame in frames)
                {
                    text += $"{frame.FrameId}, ";
                }
                Console.WriteLine(text);
            }
            foreach (SmEmgFrameSample frame in frames)
            {
                AddDataToGrid(frame, streamId);
            }
        }
        // missing frame becouse bluetooth error are replaced with the previous good sample
        public void AddDataToGrid(SmEmgFrameSample frame, int streamId)
        {
            int i = frame.FrameId - _master_FrameId;
            if (DEBUG_ORCH)
            {
                Console.WriteLine($" AddDataToGrid >streamId:{streamId} frameID:{frame.FrameId}, master_frameID:{_master_FrameId}, gridID:{i}/_streamGrid[streamId].Count:{_streamGrid[streamId].Count}");
            }

            if (i >= 0)
            {
                if (i >= _streamGrid[streamId].Count)
                {
                    int nToAdd = i - _streamGrid[streamId].Count + 1;
                    for (int j = 0; j < nToAdd; j++)
                    {
                        _streamGrid[streamId].Add(null);
                    }
                }
                _streamGrid[streamId][i] = frame;
            }
        }

        /// <summary>
        /// Seeds each grid row from its buffer at sync: the row gets max FrameId minus master plus
        /// one null slots, then each sample lands at FrameId minus master. Example: master 7 and
        /// buffer ids 7, 8, 10 give [7, 8, null, 10]. Max throws on an empty buffer; CheckSync
        /// calls this only once every buffer starts at the master id.
        /// </summary>
        private void _fillGrid()
        {
            for (int i = 0; i < _streamBuffers.Length; i++)
            {
                List<SmEmgFrameSample> streamBuffer = _streamBuffers[i];
                int gridSize = streamBuffer.Max(frame => frame.FrameId) - _master_FrameId;
                // initialize empty grid with first common id queue size
                _streamGrid[i] = new List<SmEmgFrameSample>(gridSize);
                for (int j = 0; j <= gridSize; j++)
                {
                    _streamGrid[i].Add(null);
                }
                for (int j = 0; j < streamBuffer.Count; j++)
                {
                    SmEmgFrameSample frame = streamBuffer[j];
                    int index = frame.FrameId - _master_FrameId;
                    if (index >= 0)
                    {
                        _streamGrid[i][index] = frame;
                    }
                }
            }
        }
        /// <summary>
        /// Method that check if sync has been achieved and eventually build the grid used to map streams keeping note of missing samples
        /// </summary>
        public void CheckSync()
        {
            // sync doesn't start until all stream queues are filled at least with 1 frame
            if (!IsSynced)
            {
                // Computed before trimming; the final check below still tests first elements, so a
                // buffer emptied by trimming keeps sync from being declared.
                bool all = _streamBuffers.All(stream => stream.Count > 0);
                // The search runs only while no candidate is held; with a candidate left from an
                // earlier call, only the final check repeats.
                if ((_master_FrameId < 0) & all)
                {
                    // get the initial common frame present in every stream queue 
                    // taking the first element of the first stream, extract id and check
                    // against all other streams
                    for (int i = 0; i < TotalNumStreams; i++)
                    {
                        // The candidate is the largest first FrameId, the earliest id every stream
                        // could still contain; e.g. first ids 5 and 8 give 8.
                        SmEmgFrameSample streamFirstElement = _streamBuffers[i].First();
                        if (streamFirstElement.FrameId > _master_FrameId)
                        {
                            _master_FrameId = streamFirstElement.FrameId;

                        }
                    }
                    bool jump = false;
                    for (int i = 0; i < TotalNumStreams; i++)
                    {
                        if (_streamBuffers[i].Count > 0)
                        {
                            int j = 0;
                            // Stops at the candidate, leaving j as the number of older samples to
                            // remove below; if the candidate never appears, j reaches Count and
                            // the whole buffer is discarded.
                            for (int c = _streamBuffers[i].Count; j < c; j++)
                            {
                                SmEmgFrameSample frame = _streamBuffers[i][j];

                                if (frame.FrameId == _master_FrameId)
                                {
                                    break;
                                }
                                else if (frame.FrameId > _master_FrameId)
                                {
                                    // A later id seen before the candidate means this stream
                                    // skipped it, so the candidate cannot be common.
                                    jump = true;
                                }
                            }
                            // clear not needed elements
                            for (int k = 0; k < j; k++)
                            {
                                // NOTE possible optimization changing .net version and using "TakeWhile" method
                                _streamBuffers[i].RemoveAt(0);
                            }
                        }
                    }
                    // Cleared only after every stream was trimmed to the same candidate.
                    if (jump)
                    {
                        // Starting over lets the next call pick a new largest first id from the
                        // trimmed buffers. Example: stream 0 holding 5, 6, 9 against candidate 8
                        // is emptied and sets the flag, and sync waits for fresh samples in it.
                        _master_FrameId = -1;
                    }
                }
                if (_master_FrameId > -1)
                {
                    // FirstOrDefault makes an emptied buffer fail the test instead of throwing.
                    // When every buffer starts at the candidate, e.g. [8, 9] and [8], the grid is
                    // seeded and later batches bypass the buffers.
                    if (all && _streamBuffers.All(stream => stream.FirstOrDefault()?.FrameId == _master_FrameId))
                    {
                        // found common frame, grid orientation = common frame
                        _fillGrid();

                        IsSynced = true;
                    }
                }
            }
        }

        /// <summary>
        /// Drains the whole queue in one locked step and returns null when it is empty. With mv
        /// set, each returned frame is replaced by ConvertToMv using the gain the caller passes,
        /// not one stored here.
        /// </summary>
        public SmEmgSyncFrame[] GetQueueFrames(bool mv, SmEmg.AmpGainE gain)
        {

            SmEmgSyncFrame[] ret = null;
            lock (_queueBufferLock)
            {
                if (_queueBuffer.Count > 0)
                {
                    ret = _queueBuffer.ToArray();
                    _queueBuffer.Clear();

                    if (mv)
                    {
                        for (int i = 0; i < ret.Length; i++)
                        {
                            ret[i] = ret[i].ConvertToMv(gain);
                        }
                    }
                }
            }
            return ret;
        }

        public int FramesAvaliable { get {
                return _queueBuffer.Count;
            } }







        /// <summary>
        /// Earlier saved frames are discarded before saving resumes.
        /// </summary>
        public void StartSaveStream()
        {
            lock (_savedDataLock)
                _savedData.Clear();
            _saveStream = true;
        }
        /// <summary>
        /// Keeps what was saved so GetSavedData can read it afterwards.
        /// </summary>
        public void StopSaveStream()
        {
            _saveStream = false;
        }

        /// <summary>
        /// Unlike GetQueueFrames, it copies without removing, so repeated calls return earlier
        /// frames again until CleartSavedData empties the store; conversion to mV replaces entries
        /// in the returned array.
        /// </summary>
        public SmEmgSyncFrame[] GetSavedData(bool mv, SmEmg.AmpGainE gain)
        {
            SmEmgSyncFrame[] ret = null;
            lock (_savedDataLock)
            {
                if (_savedData.Count > 0)
                {
                    ret = _savedData.ToArray();
                    if (mv)
                    {
                        for (int i = 0; i<ret.Length; i++)
                        {
                            ret[i] = ret[i].ConvertToMv(gain);
                        }
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Empties the saved store under its lock; saving stays on or off as it was.
        /// </summary>
        public void CleartSavedData()
        {

            lock (_savedDataLock)
            {
                if (_savedData.Count > 0)
                {
                   _savedData.Clear();
                }
            }
        }
    }
}
