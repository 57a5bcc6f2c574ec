/*
 * Coordinates a group of Bluetooth EMG sensors through the stages search, online check, connect,
 * optional clock sync, start, save and stop, and exposes one Status value with derived flags to
 * bound views through property-change notifications. A caller fills SmEmgList with
 * AddBluetoothDeviceToEmgList and then calls ConnectAsync, SyncAll_Sync when SyncMode is
 * SyncThenStart, StartAllEmg, StopAllEmg and finally DisconnectSync. Each sensor reports back
 * through events, and one barrier per stage counts those reports. The report that completes a
 * barrier moves Status on and raises the manager event for that stage. Once every sensor has
 * started, a new SmFrameOrchestrator gathers their frames, and the frame and save methods read
 * from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using InTheHand.Net.Sockets;

using NLog;
using SmartEmgLib.Utils;

namespace SmartEmgLib._SmEmg
{
    /// <summary>
    /// Instance holds one shared manager created when the type loads, so every caller that uses it
    /// sees the same list, status and orchestrator.
    /// </summary>
    public class SmEmgManager : System.ComponentModel.INotifyPropertyChanged
    {
        public static SmEmgManager Instance = new SmEmgManager();
        /// <summary>
        /// Read twice: AddBluetoothDeviceToEmgList attaches the per-frame handler only in Events
        /// mode, and StartAllEmg sets the static SmEmg.EnableQueue from it. Set it before adding
        /// devices, because changing it later leaves the handlers already attached as they are.
        /// </summary>
        public DataModeE McuMode = DataModeE.Queue;
        /// <summary>
        /// Passed to each new orchestrator. In Events mode, EmgOnEvtNewDataReceived also pushes
        /// every incoming stream into the orchestrator.
        /// </summary>
        public DataModeE OrchestratorMode = DataModeE.Queue;
        int _numStarted;
        /// <summary>
        /// Null until the first complete start, and replaced at every later start.
        /// IsFramesAvaliable and the frame, buffer and save methods use it without a null check.
        /// </summary>
        public SmFrameOrchestrator Orchestrator;
        /// <summary>
        /// Holds the last filtered result of SearchDevices_Sync. A search that finds nothing
        /// returns null but leaves the previous array in place.
        /// </summary>
        private BluetoothDeviceInfo[] _searchedDevices;
        /// <summary>
        /// One entry per checked address, each a pair of connection flag and battery reading, as
        /// CheckStatTask builds it.
        /// </summary>
        private int[][] _updatedStatus;
        /// <summary>
        /// A snapshot taken by BufferizeAllFrameAvaliable, so that GetBufferizedFrame can fetch
        /// single frames by index afterwards.
        /// </summary>
        private SmEmgSyncFrame[] _buffer;
        private static Logger AnotarLogger = LogManager.GetLogger("SmartEmgLib._SmEmg.SmEmgManager");

        /// <summary>
        /// Each barrier counts per-sensor reports for one stage. The connect barrier's maximum is
        /// the list size, set in ConnectAsync. The other barriers' maximum is the number of
        /// successful connections, set in Check_IsManagerConnected, so sensors that failed to
        /// connect never hold up a later stage.
        /// </summary>
        private readonly ThreadSafeBarrier _barrierSync = new ThreadSafeBarrier();
        private readonly ThreadSafeBarrier _barrierStart = new ThreadSafeBarrier();
        private readonly ThreadSafeBarrier _barrierFirstByte = new ThreadSafeBarrier();
        private readonly ThreadSafeBarrier _barrierStop = new ThreadSafeBarrier();
        private readonly ThreadSafeBarrier _barrierDisconnect = new ThreadSafeBarrier();
        private readonly ThreadSafeBarrier _barrierConnect = new ThreadSafeBarrier();
        /// <summary>
        /// Counted by the two connect handlers and reset at the start of every ConnectAsync.
        /// </summary>
        private readonly ThreadSafeCounter _successfulConnections = new ThreadSafeCounter();
        private readonly ThreadSafeCounter _failedConnection = new ThreadSafeCounter();

        #region notify

        /// <summary>
        /// The handler is copied to a local first, so a listener that unsubscribes between the null
        /// check and the call cannot cause a null invocation.
        /// </summary>
        public virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Public

        /// <summary>
        /// Each of these flags compares Status with one value and has no backing field. The Status
        /// setter raises their change notifications.
        /// </summary>
        public bool InSearch => Status == StatusE.InSearch;
        public bool InConnection => Status == StatusE.InConnection;
        public bool InDisconnection => Status == StatusE.InDisconnection;
        public bool InSyncing => Status == StatusE.InSyncing;
        public bool InStarting => Status == StatusE.InStarting;
        public bool InStopping => Status == StatusE.InStopping;
        public bool SearchDone => Status == StatusE.SearchDone;
        public bool UpdateDone => Status == StatusE.UpdateDone;
        public bool Connected => Status == StatusE.Connected;
        public bool Disconnected => Status == StatusE.Disconnected;
        public bool Synced => Status == StatusE.Synced;
        public bool Started => Status == StatusE.Started;
        public bool Stopped => Status == StatusE.Stopped;
        public bool Saving => Status == StatusE.Saving;

        /// <summary>
        /// True si [#in search or connection y disconnection o sync o start o stop]
        /// </summary>
        public bool Busy => InSearch || InConnection || InDisconnection || InSyncing || InStarting || InStopping;

        /// <summary>
        /// True in the states where sensors hold an open link. Synced and InSyncing are not among
        /// them.
        /// </summary>
        public bool Online =>
            Connected || Started || Stopped || InStarting || InStopping ||
            Saving;

        /// <summary>
        /// Gets a value indicating whether [initialize state].
        /// </summary>
        /// <value><c>true</c> if [initialize state]; otherwise, <c>false</c>.</value>
        public bool InitState => Disconnected || SearchDone || UpdateDone;

        /// <summary>
        /// None of the Can flags store anything; all are computed from Status and SyncMode. In C#,
        /// &amp;&amp; binds tighter than ||, and CanStart below relies on that.
        /// </summary>
        public bool CanSearch => !Busy && InitState;
        public bool CanUpdateStatus => !Busy && InitState;
        public bool CanConnect => !Busy && InitState && Connected == false;
        /// <summary>
        /// Disconnecting is allowed only from Connected, Stopped or Synced, and never while busy.
        /// </summary>
        public bool CanDisconnect => !Busy && Disconnected == false && (Connected || Stopped || Synced);
        public bool CanSync => !Busy && Connected && NeedSyncBeforeStart;
        public bool CanSave => Started;
        /// <summary>
        /// Worked cases: under SyncThenStart, Connected alone gives false until Synced; under
        /// SyncOnStart, Connected gives true; Stopped gives true in either mode, so a stopped run
        /// can be restarted.
        /// </summary>
        public bool CanStart => !Busy && (Started == false && (NeedSyncBeforeStart && Synced || NeedSyncBeforeStart == false && Connected || Stopped));
        public bool CanStop => !Busy && Started;

        /// <summary>
        /// Resets the status. Should be used for testing porpois...
        /// </summary>
        public void ResetStatus()
        {
            // The value goes through the setter, so every derived flag raises its notification.
            Status = StatusE.Disconnected;
        }

        /// <summary>
        /// The initial value Disconnected puts the manager in InitState, so search, status update
        /// and connect are all allowed before anything has run.
        /// </summary>
        StatusE _status = StatusE.Disconnected;

        public StatusE Status
        {
            get => _status;
            // The setter is private, so only the manager's own stage methods and event handlers
            // move the state machine.
            private set
            {
                // Assigning the same state again raises nothing. StartAllEmg relies on this when
                // it sets InStarting again after a sync has moved Status to Synced.
                if (_status == value) return;
                _status = value;
                // Every derived flag is notified here because none of them has a setter of its
                // own. A new property computed from Status must be added to this list, or bound
                // views will not refresh.
                OnPropertyChanged(nameof(InSearch));
                OnPropertyChanged(nameof(Busy));
                OnPropertyChanged(nameof(CanSearch));
                OnPropertyChanged(nameof(CanUpdateStatus));
                OnPropertyChanged(nameof(CanConnect));
                OnPropertyChanged(nameof(CanDisconnect));
                OnPropertyChanged(nameof(CanSync));
                OnPropertyChanged(nameof(CanStart));
                OnPropertyChanged(nameof(CanStop));
                OnPropertyChanged(nameof(CanEdit));

                OnPropertyChanged(nameof(InConnection));
                OnPropertyChanged(nameof(InDisconnection));
                OnPropertyChanged(nameof(InSyncing));
                OnPropertyChanged(nameof(InStarting));
                OnPropertyChanged(nameof(Online));
                OnPropertyChanged(nameof(InStopping));

                OnPropertyChanged(nameof(SearchDone));
                OnPropertyChanged(nameof(InitState));
                OnPropertyChanged(nameof(UpdateDone));

                OnPropertyChanged(nameof(Connected));
                OnPropertyChanged(nameof(Disconnected));
                OnPropertyChanged(nameof(Synced));

                OnPropertyChanged(nameof(Started));
                OnPropertyChanged(nameof(CanSave));
                OnPropertyChanged(nameof(Stopped));
                // Writes a debug line to the console on every status change, before Saving is
                // notified.
                OnSavingChanged();
                OnPropertyChanged(nameof(Saving));

                OnPropertyChanged(nameof(StatusInt));
                OnPropertyChanged(nameof(Status));
            }
        }

        /// <summary>
        /// Recomputed from SyncMode. The SyncMode setter raises its notification.
        /// </summary>
        public bool NeedSyncBeforeStart => SyncMode == SyncModeE.SyncThenStart;

        /// <summary>
        /// The numeric form of Status, notified together with it.
        /// </summary>
        public int StatusInt => (int)Status;

        /// <summary>
        /// Set to the start barrier's count when every sensor has started, and back to 0 when all
        /// have stopped.
        /// </summary>
        public int NumStarted
        {
            get { return _numStarted; }
            set
            {
                if (_numStarted == value)
                    return;
                _numStarted = value;
                OnPropertyChanged(nameof(NumStarted));
            }
        }

        void OnSavingChanged()
        {
            Console.WriteLine($"Busy:{Busy} Started:{Started} Saving:{Saving}");
        }

        /// <summary>
        /// Editing is allowed whenever no stage is running and acquisition is not started.
        /// </summary>
        public bool CanEdit => Busy == false && Started == false;



        /// <summary>
        /// Starts as an empty list. AddBluetoothDeviceToEmgList fills it in place and ClearAllEmgs
        /// empties it, so neither raises a notification for SmEmgList.
        /// </summary>
        List<SmEmg> _SmEmgList = new List<SmEmg>();

        public List<SmEmg> SmEmgList
        {
            get { return _SmEmgList; }
            set
            {
                // Equals on a List compares references, so assigning the same instance again
                // raises no notification.
                if (Equals(SmEmgList, value)) return;
                _SmEmgList = value;
                OnPropertyChanged(nameof(SmEmgList));
            }
        }

        SmEmg.AmpGainE _gain = SmEmg.AmpGainE.HighGain;
        SyncModeE _SyncMode = SyncModeE.SyncThenStart;
        /// <summary>
        /// These defaults are overwritten by StartAllEmg. DataFrequency also sets the time step in
        /// saved files, and both values size the orchestrator's timing.
        /// </summary>
        int _DataFrequency = 100;
        int _EventsFrequency = 100;
        SmEmg.ChannelsE _channels = SmEmg.ChannelsE.CH0_1;

        public SmEmg.AmpGainE Gain
        {
            get { return _gain; }
            set
            {
                if (_gain == value) return;
                _gain = value;
                OnPropertyChanged(nameof(Gain));
            }
        }

        public SyncModeE SyncMode
        {
            get { return _SyncMode; }
            set
            {
                if (_SyncMode == value) return;
                _SyncMode = value;
                // SyncMode feeds NeedSyncBeforeStart, CanSync and CanStart, so all three are
                // notified along with it.
                OnPropertyChanged(nameof(NeedSyncBeforeStart));

                OnPropertyChanged(nameof(CanSync));
                OnPropertyChanged(nameof(CanStart));
                OnPropertyChanged(nameof(SyncMode));
            }
        }

        public int DataFrequency
        {
            get { return _DataFrequency; }
            set
            {
                if (_DataFrequency == value) return;
                _DataFrequency = value;
                OnPropertyChanged(nameof(DataFrequency));
            }
        }

        public int EventsFrequency
        {
            get { return _EventsFrequency; }
            set
            {
                if (_EventsFrequency == value) return;
                _EventsFrequency = value;
                OnPropertyChanged(nameof(EventsFrequency));
            }
        }

        public SmEmg.ChannelsE Channels
        {
            get { return _channels; }
            // Only StartAllEmg changes the channel selection, and NumChannels is notified with it.
            private set
            {
                if (_channels == value) return;
                _channels = value;
                OnPropertyChanged(nameof(NumChannels));
                OnPropertyChanged(nameof(Channels));
            }
        }

        /// <summary>
        /// CH0_1 gives SmEmg.MAX_CHANNELS channels per sensor, and any other value gives 1. The
        /// orchestrator width and the saved column count both multiply by this.
        /// </summary>
        public int NumChannels => Channels == SmEmg.ChannelsE.CH0_1 ? SmEmg.MAX_CHANNELS : 1;


        /// <summary>
        /// Prints every flag to the console, to inspect the state machine by hand.
        /// </summary>
        public void DbgStatus()
        {
            Console.WriteLine("-- status --");
            Console.WriteLine($"InSearch:{InSearch}");
            Console.WriteLine($"InConnection:{InConnection}");
            Console.WriteLine($"InDisconnection:{InDisconnection}");
            Console.WriteLine($"InSyncing:{InSyncing}");
            Console.WriteLine($"InStarting:{InStarting}");
            Console.WriteLine($"InStopping:{InStopping}");

            Console.WriteLine("--");

            Console.WriteLine($"Connected:{Connected}");
            Console.WriteLine($"Disconnected:{Disconnected}");
            Console.WriteLine($"Synced:{Synced}");
            Console.WriteLine($"Started:{Started}");
            Console.WriteLine($"Stopped:{Stopped}");
            Console.WriteLine($"Saving:{Saving}");
            Console.WriteLine($"Busy:{Busy}");
            Console.WriteLine($"Online:{Online}");

            Console.WriteLine("--");

            Console.WriteLine($"CanSearch:{CanSearch}");
            Console.WriteLine($"CanConnect:{CanConnect}");
            Console.WriteLine($"CanDisconnect:{CanDisconnect}");
            Console.WriteLine($"CanSync:{CanSync}");

            Console.WriteLine($"CanSave:{CanSave}");
            Console.WriteLine($"CanStart:{CanStart}");
            Console.WriteLine($"CanStop:{CanStop}");

            Console.WriteLine("-------");
            Console.WriteLine();
            Console.WriteLine();
        }

        #endregion

        #region Delegates

        /// <summary>
        /// SmEmgHnd delegate
        /// </summary>
        /// <param name="emg">The emg.</param>
        public delegate void SmEmgHnd(SmEmg emg);

        public delegate void SmEmgStatusHnd(SmEmg emg, SmEmgStatus status);

        /// <summary>
        /// ConnectionHnd delegate
        /// </summary>
        /// <param name="successfulConnection">Número de conexiones exitosas</param>
        public delegate void ConnectionHnd(int successfulConnection);

        /// <summary>
        /// SolettaHnd delegate
        /// </summary>
        /// <param name="soletta">i.soletta.</param>
        public delegate void SolettaHnd(SmEmg soletta);

        public delegate void GenericHnd(SmEmgManager sender);
        #endregion

        /// <summary>
        /// Occurs when [evt emg item_ connection status changed].
        /// </summary>
        public event SmEmgHnd EvtEmgItem_ConnectionStatusChanged;

        public event SmEmgStatusHnd EvtEmgItem_StatusUpdated;

        /// <summary>
        /// Occurs when [EVT item_ Sync finished].
        /// </summary>
        public event SmEmg.SyncHnd EvtEmgItem_Synced;

        /// <summary>
        /// Occurs when [evt emg item_ data timeout].
        /// </summary>
        public event SmEmgHnd EvtEmgItem_DataTimeout;

        /// <summary>
        /// Occurs when [evt emg item_ stream error].
        /// </summary>
        public event SmEmgHnd EvtEmgItem_StreamError;

        /// <summary>
        /// Occurs when [evt emg item_ new data received].
        /// </summary>
        public event SmEmg.NewFrameHnd EvtEmgItem_NewFrameReceived;

        public event SmEmg.NewCalibHnd EvtEmgItem_CalibFinished;

        /// <summary>
        /// Occurs when [evt emg manager connected].
        /// </summary>
        public event ConnectionHnd EvtEmgManager_Connected;

        /// <summary>
        /// Occurs when [evt emg manager dis connected].
        /// </summary>
        public event GenericHnd EvtEmgManager_DisConnected;

        /// <summary>
        /// Occurs when [evt emg manager started].
        /// </summary>
        public event GenericHnd EvtEmgManager_Started;

        /// <summary>
        /// Occurs when [evt emg manager stopped].
        /// </summary>
        public event GenericHnd EvtEmgManager_Stopped;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Forwards to the static SmEmg.ResetAll, which affects every sensor object, not just those
        /// in the list.
        /// </summary>
        public void ResetCounters()
        {
            SmEmg.ResetAll();
        }

        /// <summary>
        /// The address is parsed as a hexadecimal number, with no separators allowed. Input that is
        /// not valid hex returns null.
        /// </summary>
        public static BluetoothDeviceInfo getNewBluetoothDeviceInfo(string addr)
        {
            // A value over 64 bits or one containing separators fails the parse. For example,
            // "1A2B" parses to 0x1A2B, while "1A:2B" returns null.
            if (!UInt64.TryParse(addr, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture.NumberFormat, out var address))
                return null;
            return new BluetoothDeviceInfo(new InTheHand.Net.BluetoothAddress(address));
        }

        /// <summary>
        /// Runs the Bluetooth search on the calling thread. It moves Status to InSearch, then to
        /// SearchDone when devices are found, or back to Disconnected when the search returns null.
        /// </summary>
        public BluetoothDeviceInfo[] SearchDevices_Sync(string filter = "")
        {

            Status = StatusE.InSearch;

            var devices = SmBluetoothCOM.Search();

            if (devices == null)
            {
                AnotarLogger.Warn("Bluetooth:No devices FOUND  ");
                Status = StatusE.Disconnected;
                return null;
            }

            List<BluetoothDeviceInfo> devicesW = new List<BluetoothDeviceInfo>();

            foreach (var dev in devices)
            {
                string auxName = dev.DeviceName;
                // The match is a case-insensitive substring test. For example, filter "emg" keeps
                // a device named "SmartEMG-01". An empty filter keeps every device.
                if (auxName.ToLower().Contains(filter.ToLower()) || filter.Length == 0)
                {
                    AnotarLogger.Info($"[X] Bluetooth: {auxName.PadRight(20)} -   Device FOUND  ");
                    devicesW.Add(dev);
                }
                else
                {
                    AnotarLogger.Info($"[ ] Bluetooth: {auxName.PadRight(20)} -");
                }
            }

            Status = StatusE.SearchDone;

            // Only devices that match the filter are stored and returned.
            _searchedDevices = devicesW.ToArray();

            return _searchedDevices;
        }

        /// <summary>
        /// Status is set to InSearch before the task starts, so callers see Busy at once. They read
        /// the result with GetSearchedDevices once SearchDone is raised.
        /// </summary>
        public void SearchDevices_ASync(string filter = "")
        {
            Status = StatusE.InSearch;
            Task.Factory.StartNew(() =>
            {
                SearchDevices_Sync(filter);
            });
        }

        public BluetoothDeviceInfo[] GetSearchedDevices()
        {
            return _searchedDevices;
        }

        /// <summary>
        /// Blocks the calling thread on .Result until every address has been tried. It then sets
        /// UpdateDone and keeps the result for GetUpdatedStatus.
        /// </summary>
        public int[][] CheckOnlineSync_Instance(string[] macAddresses)
        {
            Status = StatusE.InStatusUpdating;
            var result = Task.Run(async () =>
            {
                return await CheckOnlineSync(macAddresses);
            }).Result;

            Status = StatusE.UpdateDone;
            _updatedStatus = result;
            return result;
        }

        /// <summary>
        /// Status changes to InStatusUpdating at once, and the blocking check runs on a background
        /// task.
        /// </summary>
        public void CheckOnlineASync_Instance(string[] macAddresses)
        {
            Status = StatusE.InStatusUpdating;
            Task.Factory.StartNew(() =>
            {
                CheckOnlineSync_Instance(macAddresses);
            });
        }

        public int[][] GetUpdatedStatus()
        {
            return _updatedStatus;
        }

        /// <summary>
        /// Starts one check per address before awaiting any of them, so the connections are tried
        /// at the same time. Results keep the order of the input array.
        /// </summary>
        private async static Task<int[][]> CheckOnlineSync(string[] macAddresses)
        {
            var tasks = new List<Task<int[]>>();
            for (int i = 0; i < macAddresses.Length; i++)
            {
                AnotarLogger.Debug("CheckOnline:" + macAddresses[i]);
                var ctask = CheckStatTask(macAddresses[i]);
                tasks.Add(ctask);
            }
            await Task.WhenAll(tasks.ToArray());

            var returnValue = new int[macAddresses.Length][];
            //iterar resultados
            for (int i = 0; i < macAddresses.Length; i++)
            {
                returnValue[i] = tasks[i].Result;
            }

            return returnValue;
        }

        /// <summary>
        /// Result codes: {-2,-1} for an address that does not parse, {1,battery} when the
        /// connection succeeds, and {-1,-1} when it fails. The temporary SmEmg gets no handlers, is
        /// never added to SmEmgList, and is disconnected before returning.
        /// </summary>
        private async static Task<int[]> CheckStatTask(string macAddress)
        {
            var btDevice = getNewBluetoothDeviceInfo(macAddress);
            if (btDevice == null)
            {
                return new int[] { -2 ,-1};
            }
            var emg = new SmEmg(btDevice);
            AnotarLogger.Debug($"EmgID:{emg.Id} Connecting...");

            var succeed = await Task.Run(async () => await emg.ConnectAsync(false));

            int battery = -1;
            if (succeed)
            {
                emg.AskBattery_Sync(out battery);
            }
            AnotarLogger.Debug($"EmgID:{emg.Id} Connected:{succeed} battery :{emg.Battery}");
            emg.Disconnect();
            return new int[] { (succeed ? 1 : -1), battery };
        }

        /// <summary>
        /// Addresses that do not parse are dropped without a log entry. If none parse, the device
        /// overload receives an empty array and returns false.
        /// </summary>
        public bool AddBluetoothDeviceToEmgList(string[] addressees, bool demo)
        {
            List<BluetoothDeviceInfo> dev = new List<BluetoothDeviceInfo>();

            foreach (var address in addressees)
            {
                var device = getNewBluetoothDeviceInfo(address);
                if (device != null)
                {
                    dev.Add(device);
                }
            }

            return AddBluetoothDeviceToEmgList(dev.ToArray(), demo);
        }

        public bool AddBluetoothDeviceToEmgList(BluetoothDeviceInfo[] devices, bool demo)
        {
            // Handlers are detached from the previous sensors, which are then removed, before the
            // empty check. Passing an empty array therefore still clears the list and returns
            // false.
            if (SmEmgList != null && SmEmgList.Count > 0)
            {
                ClearAllEmgs();
            }

            ResetCounters();

            SmEmg auxEmg;

            AnotarLogger.Info("[AddBluetoothDeviceToEmgList]");

            if (devices.Length == 0)
                return false;

            AnotarLogger.Info($"Number of BluetoothDevice selected:{devices.Length}.");

            SmEmg.ResetAll();

            foreach (var dev in devices)
            {
                // Each SmEmg gets the manager's handlers before it is added. The frame handler is
                // attached only when McuMode is Events.
                auxEmg = new SmEmg(dev);
                AnotarLogger.Info($"[EMG{auxEmg.Id}] Init...");

                auxEmg.Demo = demo;

                //Add EVents.

                AddEvtToEmg(ref auxEmg, McuMode == DataModeE.Events);

                SmEmgList.Add(auxEmg);

                AnotarLogger.Debug($"[EMG{auxEmg.Id}] Address:{auxEmg.BluetoothDevice.DeviceAddress}");
                AnotarLogger.Debug($"[EMG{auxEmg.Id}]Init - DONE");
            }
            return true;
        }

        /// <summary>
        /// Removes the sensors' handlers and empties the list. It does not disconnect them;
        /// DisconnectSync does that before calling here.
        /// </summary>
        public void ClearAllEmgs()
        {
            for (int i = 0; i < SmEmgList.Count; i++)
            {
                var aux = SmEmgList[i];
                AnotarLogger.Info("Clear Events from emg:", aux.Id);
                ClearEmgEvt(ref aux);
            }
            SmEmgList.Clear();
        }

        /// <summary>
        /// The await only ensures every connect attempt has returned. Status moves to Connected or
        /// Disconnected inside Check_IsManagerConnected, when the last sensor's report arrives.
        /// </summary>
        public async Task ConnectAsync()
        {
            if (CanConnect == false)
                return;

            Status = StatusE.InConnection;
            _successfulConnections.Reset();
            _failedConnection.Reset();
            // The maximum is set before the reset, so the barrier expects one report from each
            // listed sensor.
            _barrierConnect.SetMax(SmEmgList.Count);
            _barrierConnect.Reset();

            AnotarLogger.Debug("Connection...");

            var tasks = new List<Task>();
            foreach (var emg in SmEmgList)
            {
                var task = emg.ConnectAsync(true);
                tasks.Add(task);
            }
            await Task.WhenAll(tasks.ToArray());
        }
        private void Check_IsManagerConnected()
        {
            // The connect phase counts as complete only when every sensor in SmEmgList has
            // reported once, either through EmgOnConnected or EmgOnEvtConnectionError. Whichever
            // report arrives last runs the block below, once.
            if (_barrierConnect.SetAndTest())
            {
                AnotarLogger.Info("All device Connected");
                AnotarLogger.Info($"{_successfulConnections.GetCount()} devices connected");
                AnotarLogger.Info($"{_failedConnection.GetCount()} devices fail!");

                // The shared SmEmg timer restarts only after every sensor has reported, so timing
                // starts from a common point.
                SmEmg.RestartTimer();
                AnotarLogger.Trace("Main Timer Restarted");

                //Configure
                int numberEmgSuccessfully = (int)_successfulConnections.GetCount();

                _barrierDisconnect.SetMax(numberEmgSuccessfully);
                _barrierSync.SetMax(numberEmgSuccessfully);
                _barrierStart.SetMax(numberEmgSuccessfully);
                _barrierStop.SetMax(numberEmgSuccessfully);
                _barrierFirstByte.SetMax(numberEmgSuccessfully);

                //reset
                _barrierDisconnect.Reset();
                _barrierSync.Reset();
                _barrierStart.Reset();
                _barrierStop.Reset();
                _barrierFirstByte.Reset();

                //Set new state
                if (numberEmgSuccessfully > 0)
                    Status = StatusE.Connected;
                else
                    Status = StatusE.Disconnected;

                //eVENT:  put after setStatatus
                EvtEmgManager_Connected?.Invoke(numberEmgSuccessfully);

            }
        }

        /// <summary>
        /// Runs on the calling thread and blocks for at least 500 ms. After disconnecting, it
        /// detaches handlers and empties the list, so a new connection needs
        /// AddBluetoothDeviceToEmgList again.
        /// </summary>
        public void DisconnectSync()
        {
            if (CanDisconnect)
            {
                AnotarLogger.Info("Disconnection...");

                Status = StatusE.InDisconnection;

                var emgList = SmEmgList;

                if (Started)
                {
                    foreach (var emg in emgList)
                        emg.StopSync(false);

                    Thread.Sleep(500);
                }

                foreach (var emg in emgList)
                    emg.Disconnect();

                // Disconnect requests have been issued to every sensor; the pause comes before
                // their handlers are detached.
                Thread.Sleep(500);

                ClearAllEmgs();

                //eVENT
                
                Status = StatusE.Disconnected;

                AnotarLogger.Debug("Disconnection - DONE");
                EvtEmgManager_DisConnected?.Invoke(this);
            }
        }
        /// <summary>
        /// Counts one disconnect report; no status change follows from it.
        /// </summary>
        private void Check_IsManagerDisConnected()
        {
            _barrierDisconnect.SetAndTest();
        }

        /// <summary>
        /// Runs a sync with the defaults: 10 iterations, a 1.5 ms maximum delta and the LastValue
        /// algorithm.
        /// </summary>
        public bool[] SyncAll_SyncDefaut()
        {
            return SyncAll_Sync();
        }

        /// <summary>
        /// Returns one result per sensor without a connection error, in list order, or null when
        /// neither condition allows a sync. Status becomes Synced even if some sensors report
        /// failure.
        /// </summary>
        public bool[] SyncAll_Sync(int syncIters = 10, double maxDelta_ms = 1.5,
                                   SmEmg.SyncDelayAlgE alg = SmEmg.SyncDelayAlgE.LastValue)
        {
            // Besides a sync on its own, this is the sync that a start makes in SyncOnStart mode.
            if (CanSync || InStarting && SyncMode == SyncModeE.SyncOnStart)
            {
                Status = StatusE.InSyncing;
                AnotarLogger.Debug($"Sync [iters:{syncIters}, maxDelay:{maxDelta_ms:F3}, alg:{alg} ]...");
                var successfulSync = new List<bool>();
                int i = 0;
                foreach (var emg in SmEmgList)
                {
                    if (emg.ConnectionError == false)
                    {
                        AnotarLogger.Debug($"{i}) SYNC emg:{emg.Id} ...");
                        // Sensors are synced one after another on the calling thread, so the total
                        // time grows with the number of sensors.
                        successfulSync.Add(emg.SyncTimer(syncIters, maxDelta_ms, alg));
                        AnotarLogger.Debug($"{i}) SYNC emg:{emg.Id} DONE");
                        i++;
                    }
                }
                //eVENT
                Status = StatusE.Synced;
                return successfulSync.ToArray();
            }
            return null;
        }

        /// <summary>
        /// Casts the integers to the enum and byte types. The byte cast wraps in the default
        /// unchecked context, for example 300 becomes 44.
        /// </summary>
        public async Task StartAllEmg(int gain, int sampleFrequency = 500, double filterCutoff = 50,
                                bool filterEnabled = true, int ch = 2,
                                int numberOfSamplesForFrame = 10, int guiFrequency = 30)
        {
            StartAllEmg((SmEmg.AmpGainE)gain, sampleFrequency, filterCutoff,
                         filterEnabled, (SmEmg.ChannelsE)ch, (byte)numberOfSamplesForFrame, guiFrequency);
        }

        /// <summary>
        /// Stores the run settings, runs the sync when SyncMode is SyncOnStart, and issues
        /// StartAsync to each sensor without a connection error. Status moves to Started later, in
        /// Check_IsManagerStarted, after every counted sensor has reported.
        /// </summary>
        public async Task StartAllEmg(SmEmg.AmpGainE gain, int sampleFrequency = 500, double filterCutoff = 50,
                                bool filterEnabled = true, SmEmg.ChannelsE ch = SmEmg.ChannelsE.CH0_1,
                                byte numberOfSamplesForFrame = 10, int guiFrequency = 30, bool demo = false,
                               int syncIters = 10, double maxDelta_ms = 1.5,
                                   SmEmg.SyncDelayAlgE alg = SmEmg.SyncDelayAlgE.LastValue)
        {
            AnotarLogger.Debug("[Start]");
            if (Busy)
                return;

            Status = StatusE.InStarting;

            DataFrequency = sampleFrequency;
            EventsFrequency = guiFrequency;
            Channels = ch;
            Gain = gain;
            if (SyncMode == SyncModeE.SyncOnStart)
            {
                SyncAll_Sync(syncIters, maxDelta_ms, alg);
                // SyncAll_Sync leaves Status at Synced, so the starting state is restored here.
                Status = StatusE.InStarting;
            }

            //Reiniciar Barrearas
            SmEmg.EnablePacketEvents = false;

            // The stage barriers are reset so this run counts only its own reports, which keeps a
            // start after a stop working.
            _barrierStart.Reset();
            _barrierStop.Reset();
            _barrierFirstByte.Reset();

            // Buffer indices run on across sensors. Example: with two indices per sensor and three
            // healthy sensors, they receive {0,1}, {2,3} and {4,5}. A sensor with a connection
            // error takes none, and the sensors after it shift down.
            int c = 0;
            int bufferIndices = ch == SmEmg.ChannelsE.CH0_1 ? SmEmg.MAX_CHANNELS : 1;

            SmEmg.EnablePacketEvents = false;

            // EnableQueue is static, so this choice applies to every SmEmg object at once.
            switch (McuMode)
            {
                case DataModeE.Queue:
                    SmEmg.EnableQueue = true;
                    break;
                case DataModeE.Events:
                    SmEmg.EnableQueue = false;
                    break;
            }

            foreach (var iSmEmg in SmEmgList)
            {
                if (iSmEmg.ConnectionError == false)
                {
                    int[] buffer_index = new int[bufferIndices];
                    for (int b = 0; b < buffer_index.Length; b++)
                        buffer_index[b] = c++;

                    AnotarLogger.Debug($"emg{iSmEmg.Id} changeGain");
                    iSmEmg.ChangeGain(gain);
                    AnotarLogger.Debug($"emg{iSmEmg.Id} startingAsync.,..");
                    iSmEmg.StartAsync(buffer_index, sampleFrequency, filterCutoff, filterEnabled, ch, numberOfSamplesForFrame, guiFrequency, demo);
                }
            }
        }

        /// <summary>
        /// Runs once, on the report that completes the start barrier. The new orchestrator has
        /// NumStarted * NumChannels streams; for example, two sensors with NumChannels 2 give 4. An
        /// earlier orchestrator is stopped and awaited before it is replaced.
        /// </summary>
        private async Task Check_IsManagerStarted()
        {

            if (_barrierStart.SetAndTest())
            {
                AnotarLogger.Debug("All EMG Started");



                NumStarted = (int)_barrierStart.GetCount();
                if (Orchestrator != null)
                    await Orchestrator.Stop(true);
                Orchestrator = new SmFrameOrchestrator(NumStarted * NumChannels, OrchestratorMode, EventsFrequency, DataFrequency);
                // The orchestrator receives every listed sensor, while its width counts only the
                // sensors that reported a start.
                Orchestrator.Start(SmEmgList.ToArray());
                // Frames reach the orchestrator, and callers are told Started, only once it runs.
                if (McuMode == DataModeE.Events)
                    SmEmg.EnablePacketEvents = true;
                Status = StatusE.Started;
                EvtEmgManager_Started?.Invoke(this);
            }
        }

        /// <summary>
        /// Returns at once if a stage is running. Otherwise it only requests the stop; Status moves
        /// to Stopped when the last counted sensor reports.
        /// </summary>
        public void StopAllEmg()
        {
            AnotarLogger.Info("[StopAllEmg]");
            if (Busy) return;

            Status = StatusE.InStopping;
            _barrierStop.Reset();

            // Sensors whose connection failed had their handlers removed in
            // EmgOnEvtConnectionError, so they send no stop report. This matches the stop
            // barrier's maximum, which counts only successful connections.
            foreach (var iEmg in SmEmgList)
            {
                AnotarLogger.Debug($"EMG{iEmg.Id} Stopping...", iEmg.Id);
                iEmg.StopAsync();
            }

        }

        private void Check_IsManagerStopped()
        {
            // Runs once, on the report that completes the stop barrier.
            if (_barrierStop.SetAndTest())
            {
                AnotarLogger.Info("All EMG Stopped!!");

                //eVENT
                Status = StatusE.Stopped;
                NumStarted = 0;
                EvtEmgManager_Stopped?.Invoke(this);
            }
        }

        #region changes on the run
        /// <summary>
        /// Sends the new gain to every sensor in any state. The stored Gain also sets the mV
        /// conversion that later frame reads use.
        /// </summary>
        public void ChangeGain(SmEmg.AmpGainE g)
        {
            Gain = g;
            foreach (var iEmg in SmEmgList)
            {
                iEmg.ChangeGain(g);
            }
        }

        /// <summary>
        /// Each sensor's calibration result comes back through EvtCalibFinished and is forwarded as
        /// EvtEmgItem_CalibFinished.
        /// </summary>
        public void DoBaseline()
        {
            foreach (var iEmg in SmEmgList)
            {
                iEmg.StartCalib();
            }
        }

        public void SetFilterStatus(bool status)
        {
            foreach (var iEmg in SmEmgList)
            {
                iEmg.SetFilterStatus(status);
            }
        }

        public void SetFilterCutOff(double freq)
        {
            foreach (var iEmg in SmEmgList)
            {
                iEmg.SetFilterCutoffFreq(freq);
            }
        }
        #endregion

        /// <summary>
        /// Every handler the manager needs for stage tracking is attached here. Without
        /// EvtConnected and EvtConnectionError, the connect barrier would never close.
        /// </summary>
        public void AddEvtToEmg(ref SmEmg emg, bool enableFrameEvt)
        {
            emg.EvtConnected += EmgOnConnected;
            emg.EvtConnectionError += EmgOnEvtConnectionError;
            emg.EvtDisconnected += EmgOnEvtDisconnected;
            emg.EvtSyncFinished += EmgOnEvtSyncFinished;
            emg.EvtStarted += EmgOnEvtStarted;
            emg.EvtStoppped += EmgOnEvtStopped;
            emg.EvtFirstByte += EmgOnEvtFirstByte;
            emg.EvtStreamError += EmgOnEvtStreamError;
            emg.EvtDataTimeout += EmgOnEvtDataTimeout;
            emg.EvtStatusUpdate += EmgOnEvtStatusUpdate;

            if (enableFrameEvt)
                emg.EvtNewDataReceived += EmgOnEvtNewDataReceived;

            emg.EvtCalibFinished += EmgOnEvtCalibFinished;
        }

        /// <summary>
        /// Removes every handler, including the frame handler. Removing a delegate that was never
        /// attached has no effect on a C# event, so this is valid in either McuMode.
        /// </summary>
        public void ClearEmgEvt(ref SmEmg emg)
        {
            emg.EvtConnected -= EmgOnConnected;
            emg.EvtConnectionError -= EmgOnEvtConnectionError;
            emg.EvtDisconnected -= EmgOnEvtDisconnected;
            emg.EvtSyncFinished -= EmgOnEvtSyncFinished;
            emg.EvtStarted -= EmgOnEvtStarted;
            emg.EvtStoppped -= EmgOnEvtStopped;
            emg.EvtFirstByte -= EmgOnEvtFirstByte;
            emg.EvtStreamError -= EmgOnEvtStreamError;
            emg.EvtDataTimeout -= EmgOnEvtDataTimeout;
            emg.EvtStatusUpdate -= EmgOnEvtStatusUpdate;
            emg.EvtNewDataReceived -= EmgOnEvtNewDataReceived;
            emg.EvtCalibFinished -= EmgOnEvtCalibFinished;
        }

        #region EvtsHandler
        /// <summary>
        /// The battery and serial queries run on this event's thread before the success is counted.
        /// The manager therefore reaches Connected only after each sensor has answered them.
        /// </summary>
        private void EmgOnConnected(SmEmg emg)
        {
            int batt;
            AnotarLogger.Info("EVT Connected", emg.Id);

            emg.AskBattery_Sync(out batt);
            emg.GetSerialAndProducId();

            _successfulConnections.Increment();
            EvtEmgItem_ConnectionStatusChanged?.Invoke(emg);

            Check_IsManagerConnected();
        }

        /// <summary>
        /// The failure still counts toward the connect barrier. Its handlers are removed so the
        /// sensor sends no reports in later stages.
        /// </summary>
        private void EmgOnEvtConnectionError(object sender, System.Net.Sockets.SocketException socketException)
        {
            SmEmg emg = sender as SmEmg;
            AnotarLogger.Error("EVT Connection Error !", emg.Id);

            AnotarLogger.Error("Socket Message: " + socketException.Message + "!", emg.Id);

            _failedConnection.Increment();
            ClearEmgEvt(ref emg);
            EvtEmgItem_ConnectionStatusChanged?.Invoke(emg);

            Check_IsManagerConnected();
        }

        private void EmgOnEvtDisconnected(SmEmg emg)
        {
            AnotarLogger.Info("EVT Disconnected.", emg.Id);
            Check_IsManagerDisConnected();
        }

        private void EmgOnEvtSyncFinished(SmEmg sender, object[] compensations)
        {
            //eVENT
            EvtEmgItem_Synced?.Invoke(sender, compensations);
        }

        /// <summary>
        /// The handler is awaited inside the event's invocation, so the orchestrator swap in
        /// Check_IsManagerStarted completes within it.
        /// </summary>
        private async Task EmgOnEvtStarted(SmEmg emg)
        {
            AnotarLogger.Info($"EVT Started emg:{emg.Id}.");
            await Check_IsManagerStarted();
        }

        private void EmgOnEvtStopped(SmEmg emg)
        {
            AnotarLogger.Info($"EVT Stopped emg:{emg.Id}..");
            Check_IsManagerStopped();
        }

        private void EmgOnEvtFirstByte(SmEmg emg)
        {
            AnotarLogger.Info("EVT First byte received.", emg.Id);
        }

        private void EmgOnEvtDataTimeout(SmEmg emg)
        {

            AnotarLogger.Warn("EVT Data timeout.", emg.Id);
            EvtEmgItem_DataTimeout?.Invoke(emg);
        }

        private void EmgOnEvtStreamError(object sender, System.Net.Sockets.SocketException ex)
        {
            SmEmg emg = sender as SmEmg;

            AnotarLogger.Error("EVT Stream error.", emg.Id);
            EvtEmgItem_StreamError?.Invoke(emg);
        }
        private void EmgOnEvtStatusUpdate(SmEmg sender, SmEmgStatus status)
        {
            //eVENT
            EvtEmgItem_StatusUpdated?.Invoke(sender, status);
        }

        /// <summary>
        /// Listeners get each frame first. In Events orchestrator mode, each stream's samples are
        /// then pushed into the Orchestrator created at start.
        /// </summary>
        private void EmgOnEvtNewDataReceived(SmEmg sender, SmEmgResponse response)
        {
            //eVENT
            EvtEmgItem_NewFrameReceived?.Invoke(sender, response);
            if (OrchestratorMode == DataModeE.Events)
            {
                foreach (var iStream in response.Frame.Streams)
                {
                    Orchestrator.PushValue(iStream.Samples.ToArray());
                }
            }
        }

        private void EmgOnEvtCalibFinished(SmEmg sender, double[] calib)
        {
            //eVENT
            EvtEmgItem_CalibFinished?.Invoke(sender, calib);
        }
        /// <summary>
        /// Returns the calibration at the same index as the matching stream id. For example, a
        /// sensor with StreamId {2,3} and streamId 3 returns Calib[1]. If no sensor has the id, it
        /// logs an error and returns 0.
        /// </summary>
        public double GetCalib(int streamId)
        {
            foreach (var iSmEmg in SmEmgList)
            {
                for (int i = 0; i < iSmEmg.StreamId.Length; i++)
                {
                    if (iSmEmg.StreamId[i] == streamId)
                    {
                        return iSmEmg.Calib[i];
                    }
                }
            }
            AnotarLogger.Error("No calib value");
            return 0;
        }
        #endregion
        #region Save and Load


        /// <summary>
        /// Writes one EMG_SN&lt;serial&gt;.ini per sensor, so two sensors that report the same
        /// serial map to the same file.
        /// </summary>
        public static void RegisterDevices(SmEmg[] items, string ConfigDir)
        {
            foreach (var iEmg in items)
            {
                var c = iEmg.toSmEmgConfig();

                var file = System.IO.Path.Combine(ConfigDir, string.Format("EMG_SN{0}.ini", c.Serial));
                c.SaveIni(file, true);
            }
        }
        public static void UpdateDevices(SmEmgConfig[] items, string ConfigDir, bool onlyIfModified = false)
        {
            foreach (var iEmg in items)
            {
                var file = System.IO.Path.Combine(ConfigDir, string.Format("EMG_SN{0}.ini", iEmg.Serial));

                // When onlyIfModified is false, every item is written; when true, only items
                // flagged Modified are written.
                if ((onlyIfModified == false) || (onlyIfModified && iEmg.Modified))
                {
                    iEmg.SaveIni(file, true);
                }
            }
        }
        public static SmEmgConfig[] GetRegisterDevices(string ConfigDir)
        {
            List<SmEmgConfig> configs = new List<SmEmgConfig>();

            // Every file in the folder is passed to ReadIni, not just the EMG_SN ones. Only
            // results that are not null are kept.
            foreach (var iFile in System.IO.Directory.GetFiles(ConfigDir))
            {
                var a = SmEmgConfig.ReadIni(iFile);
                if (a != null)
                    configs.Add(a);
            }

            return configs.ToArray();
        }

        public static void DeRegisterDevices(SmEmgConfig[] items, string ConfigDir)
        {
            foreach (var iEmg in items)
            {
                var file = System.IO.Path.Combine(ConfigDir, string.Format("EMG_SN{0}.ini", iEmg.Serial));
                // Items whose file does not exist are skipped.
                if (System.IO.File.Exists(file))
                    System.IO.File.Delete(file);
            }
        }


        /// <summary>
        /// Needs a completed start, because Orchestrator is null before the first one.
        /// </summary>
        public bool IsFramesAvaliable => Orchestrator.FramesAvaliable > 0;
        public SmEmgSyncFrame[] GetAllFrameAvaliable(bool mV)
        {
            // Conversion to mV uses the gain currently stored, not necessarily the gain in use
            // when the frames were recorded.
            return Orchestrator.GetQueueFrames(mV, Gain);
        }

        public int BufferizeAllFrameAvaliable(bool mV)
        {
            // The snapshot replaces any earlier one. Valid indices for GetBufferizedFrame are 0 up
            // to the returned count minus 1, and a null read gives 0.
            _buffer = GetAllFrameAvaliable(mV);
            if (_buffer == null)
                return 0;

            return _buffer.Length;
        }

        public float[] GetBufferizedFrame(int i)
        {
            // An index at or beyond the snapshot length returns null instead of throwing.
            if (i < _buffer.Length)
                return _buffer[i].toFloatArray();
            else
                return null;
        }

        /// <summary>
        /// Devuelve los datos da adquisicion guardados, en mV o ADC codes
        /// </summary>
        /// <param name="mV"></param>
        /// <returns></returns>
        public SmEmgSyncFrame[] GetSavedFrames(bool mV)
        {
            return Orchestrator.GetSavedData(mV, Gain);
        }
        public void StartSave()
        {
            AnotarLogger.Info("[StartSave]");
            // Saving replaces Started as the status while recording, and StopSave sets it back to
            // Started.
            Status = StatusE.Saving;
            Orchestrator.StartSaveStream();
        }
        public void StopSave()
        {
            AnotarLogger.Info("[StopSave]");
            Orchestrator.StopSaveStream();
            Status = StatusE.Started;
        }

        public void SaveFile(string dir, string filename = "emg", bool format_mV = true)
        {
            var emgData = GetSavedFrames(format_mV);
            // The column count uses the number of listed sensors times NumChannels, not only the
            // sensors that started.
            SaveOnFileSync(dir, filename, emgData, this.SmEmgList.Count, this.NumChannels, DataFrequency, Gain, format_mV);
        }

        void SaveOnFileSync(string dir, string name, SmEmgSyncFrame[] emgData, int nEmg, int nChannels, double freq, SmEmg.AmpGainE gain, bool en_mV)
        {
            try
            {
                // One row per sync frame: the time in ms from the first row, then the values of
                // every channel of every sensor, with a dot as decimal point whatever the culture.
                var aux = en_mV ? "_mV" : "";
                string arch = name + "_sync_ms_" + aux + ".csv";
                double timer_ms = 0;
                // freq is a double, so the division is floating point. For example, 500 Hz gives 2
                // ms per row, so the first column reads 0, 2, 4 and so on.
                double inc_ms = (1000 / freq);
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(System.IO.Path.Combine(dir, arch)))
                {
                    foreach (var frame in emgData)
                    {
                        sw.Write(string.Format("{0};", timer_ms).Replace(",", "."));
                        timer_ms = timer_ms + inc_ms;
                        // Only the first nEmg * nChannels samples of each frame are written. For
                        // example, three sensors with two channels give six columns.
                        var values = frame.Samples.Take(nEmg * nChannels).Select(v => string.Format("{0}", v).Replace(",", "."));
                        sw.Write(string.Join(",", values));
                        sw.Write("\n");
                    }
                }
            }
            catch (Exception ex)
            {
                // The arguments are logged with the exception, and throw; rethrows it with its
                // original stack trace.
                var msg = string.Format("Exception occurred in 'Void SaveOnFileSync(String, String, SmEmgSyncFrame[], Int32, Int32, Double, AmpGainE, Boolean)'.  dir '{0}' name '{1}' emgData '{2}' nEmg '{3}' nChannels '{4}' freq '{5}' gain '{6}' en_mV '{7}'", dir, name, emgData, nEmg, nChannels, freq, gain, en_mV);
                if (AnotarLogger.IsErrorEnabled)
                    AnotarLogger.Error(ex, msg);
                throw;
            }
        }

        /// <summary>
        /// Takes per-sensor frame lists and regroups them per channel. It writes one time-stamped
        /// file per channel, aligns all channels to the latest first timestamp, trims them to equal
        /// length, and writes one combined file.
        /// </summary>
        void SaveOnFileSyncOLd(string dir, string name, List<SmEmgFrame[]> emgData, int nEmg, int nChannels, double freq, SmEmg.AmpGainE gain, bool en_mV)
        {
            List<string> filenames = new List<string>();
            #region Get channels
            //Organize data per channel
            List<SmEmgFrameSample>[] channels = new List<SmEmgFrameSample>[nEmg * nChannels];
            for (int i = 0; i < channels.Length; i++)
            {
                channels[i] = new List<SmEmgFrameSample>();
            }

            for (int e = 0; e < nEmg; e++)
            {
                foreach (var iFrame in emgData[e])
                {
                    for (int c = 0; c < nChannels; c++)
                    {
                        // Channels are laid out sensor by sensor. For example, with two channels
                        // per sensor, sensor 1 channel 0 goes to index 2.
                        var idx = (e * nChannels) + c;
                        var muv = iFrame.Streams[c].Samples;
                        channels[idx].AddRange(muv);
                    }
                }
            }
            #endregion

            #region Local save
            for (int e = 0; e < nEmg; e++)
            {
                for (int c = 0; c < nChannels; c++)
                {
                    var aux = en_mV ? "_mV" : "";
                    // Each per-channel file keeps the raw microsecond time next to each sample.
                    string arch1 = string.Format("{0}_e{1}_ch{2}_us_{3}.csv", name, e, c, aux);

                    using (System.IO.StreamWriter sw_t = new System.IO.StreamWriter(System.IO.Path.Combine(dir, arch1)))
                    {
                        var idx = (e * nChannels) + c;
                        foreach (var i in channels[idx])
                        {
                            var muv = i.Sample;
                            var savit = string.Format("{0}", muv).Replace(",", ".");
                            sw_t.Write(string.Format("{0},{1}\n", i.Time_us, savit));
                        }
                    }
                }
            }
            #endregion

            #region Align time
            //trim packets initing
            long[] beginings = new long[channels.Length];
            // Each channel's first timestamp is collected, and the latest of them becomes the
            // common starting point.
            for (int i = 0; i < channels.Length; i++)
            {
                beginings[i] = channels[i].First().Time_us;
            }
            var maxT = beginings.Max();

            long[] indexes = new long[channels.Length];
            for (int i = 0; i < channels.Length; i++)
            {
                // Counts the leading samples before maxT. Example: with maxT 200 and times 100,
                // 150, 200, the count is 2, and the skip below drops 100 and 150.
                for (int j = 0; j < channels[i].Count; j++)
                {
                    if (channels[i][j].Time_us >= maxT)
                        break;

                    indexes[i] = j + 1;
                }
            }

            for (int i = 0; i < channels.Length; i++)
            {
                channels[i] = channels[i].Skip((int)indexes[i]).ToList();
            }

            #endregion

            #region Cut by min size
            //min Size
            var min = channels.Min(lst => lst.Count);
            // After alignment, all channels are cut to the shortest length, so each combined row
            // has one sample per channel.
            for (int i = 0; i < channels.Length; i++)
            {
                channels[i] = channels[i].Take(min).ToList();
            }
            #endregion

            #region Save all samples in milliseconds sync
            var aux1 = en_mV ? "_mV" : "";
            string arch2 = name + "_sync_ms_" + aux1 + ".csv";
            double timer_ms = 0;
            double inc_ms = (1000 / freq);
            int bufflen = channels.Length;
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(System.IO.Path.Combine(dir, arch2)))
            {
                // After the trim, every channel has as many samples as the first one.
                for (int f = 0; f < channels.First().Count; f++)
                {
                    sw.Write(string.Format("{0};", timer_ms));
                    timer_ms = timer_ms + inc_ms;
                    for (int c = 0; c < bufflen; c++)
                    {
                        var muv = channels[c][f].Sample;
                        if (en_mV)
                            muv = Esp32AdcFixer.Get_mV(gain, muv);
                        sw.Write(string.Format("{0}", muv).Replace(",", "."));
                        if (c != bufflen - 1)
                            sw.Write(",");
                    }
                    sw.Write("\n");
                }
            }
            #endregion
        }
        #endregion
    }
}
