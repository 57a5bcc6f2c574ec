/*
 * Drives one Bluetooth EMG sensor over a serial-port stream. It connects, sends single-byte and
 * CRC-terminated commands, aligns the sensor's timer with a shared host timer, and runs a
 * background task that decodes incoming bytes into frames. A lock object serializes the
 * command/response exchanges on the stream, so the battery-polling thread, the sampling task and
 * the public command methods don't interleave bytes. The sampling task started by StartAsync reads
 * until Started turns false. On each pass it applies gain and filter changes that were queued
 * through flags. It publishes frames through an event, an optional queue and an optional
 * saved-frame buffer. State changes reach callers through INotifyPropertyChanged and the typed
 * events.
 */
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using NLog;
using SmartEmgLib.Timers;
using SmartEmgLib.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using static System.String;

namespace SmartEmgLib._SmEmg
{
    /// <summary>
    /// Each instance owns one Bluetooth client and stream. The main timer, the ID counters,
    /// MainTimeRef and the packet/queue switches are static and shared by every instance.
    /// </summary>
    public class SmEmg : INotifyPropertyChanged
    {
        /// <summary>
        /// Selects which inputs the sensor streams. When sizing the decoder and building the start
        /// command, any value other than CH0 or CH1 is treated as both channels.
        /// </summary>
        public enum ChannelsE
        {
            CH0,
            CH1,
            CH0_1
        }

        /// <summary>
        /// SyncTimer sets Sync only when the validation criterion is met; a failed sync reply sets
        /// SyncError.
        /// </summary>
        public enum SyncStatusE
        {
            NotSync,
            Sync,
            SyncError
        }

        /// <summary>
        /// The numeric value is sent as-is as the payload byte of the gain command, so renumbering
        /// these members changes what the sensor receives.
        /// </summary>
        public enum AmpGainE
        {
            MaxGain = 0,
            HighGain = 1,
            MedGain = 2,
            LowGain = 3,
        }

        /// <summary>
        /// Chooses how SyncTimer derives the compensation sent with each sync request: the latest
        /// measured one-way delay, or the integer mean of that value and the average of all delays
        /// measured so far.
        /// </summary>
        public enum SyncDelayAlgE
        {
            LastValue,
            LastValuePlusAverage
        }

        public delegate void GenericHnd(SmEmg sender);

        /// <summary>
        /// Used for EvtStarted. OnStarted invokes it without awaiting, so the Task a handler
        /// returns is not observed here.
        /// </summary>
        public delegate Task GenericAsyncHnd(SmEmg sender);

        public delegate void NewCalibHnd(SmEmg sender, double[] calib);

        public delegate void NewFrameHnd(SmEmg sender, SmEmgResponse response);

        public delegate void NewStatusHnd(SmEmg sender, SmEmgStatus status);

        public delegate void SocketExceptionHnd(object sender, SocketException ex);

        /// <summary>
        /// syncList holds SyncResponse and ValidationResponse objects mixed together, in the order
        /// the exchanges happened.
        /// </summary>
        public delegate void SyncHnd(SmEmg sender, object[] syncList);

        #region Events

        public event GenericHnd EvtConnected;
        public event GenericHnd EvtDisconnected;
        public event SyncHnd EvtSyncFinished;
        public event GenericAsyncHnd EvtStarted;
        public event GenericHnd EvtStoppped;
        public event GenericHnd EvtFirstByte;

        /// <summary>
        /// Raised only while the static EnablePacketEvents is true, and always from the sampling
        /// task's thread.
        /// </summary>
        public event NewFrameHnd EvtNewDataReceived;
        public event NewStatusHnd EvtStatusUpdate;
        public event SocketExceptionHnd EvtConnectionError;
        public event SocketExceptionHnd EvtStreamError;
        /// <summary>
        /// Raised once per read timeout in the sampling loop, before the loop decides whether to
        /// give up.
        /// </summary>
        public event GenericHnd EvtDataTimeout;

        public event NewCalibHnd EvtCalibFinished;

        #endregion Events

        #region EventHandling

        /// <summary>
        /// Like every handler in this region, this runs on whichever thread raises it, here the
        /// sampling task, so UI subscribers must marshal the call themselves.
        /// </summary>
        private void OnNewDataReceived(SmEmgResponse response)
        {
            EvtNewDataReceived?.Invoke(this, response);
        }

        private void OnConnected()
        {
            EvtConnected?.Invoke(this);
        }

        private void OnConnectionError(SocketException ex)
        {
            EvtConnectionError?.Invoke(this, ex);
        }

        private void OnStatusUpdate(SmEmgStatus status)
        {
            EvtStatusUpdate?.Invoke(this, status);
        }

        /// <summary>
        /// Clears _isStarting so that a later non-forced CmdStop is accepted. It writes _started
        /// directly, so no PropertyChanged for Started is raised at start.
        /// </summary>
        private void OnStarted()
        {
            _started = true;
            _isStarting = false;
            EvtStarted?.Invoke(this);
            AnotarLogger.Trace("OnStarted");
        }

        private void OnFirstByte()
        {
            EvtFirstByte?.Invoke(this);
        }

        /// <summary>
        /// Writes the field directly as well, so stopping through this path raises EvtStoppped but
        /// no Started property notification.
        /// </summary>
        private void OnStopped()
        {
            _started = false;
            EvtStoppped?.Invoke(this);
        }

        private void OnConnectionClosed()
        {
            EvtDisconnected?.Invoke(this);
        }

        private void OnStreamError(SocketException ex)
        {
            EvtStreamError?.Invoke(this, ex);
        }

        private void OnDataTimeout()
        {
            EvtDataTimeout?.Invoke(this);
        }

        private void OnCalibFinished(double[] calib)
        {
            EvtCalibFinished?.Invoke(this, calib);
        }

        private void OnSyncFinished(object[] syncList)
        {
            EvtSyncFinished?.Invoke(this, syncList);
        }

        #endregion EventHandling

        /// <summary>
        /// Result of one sync exchange. ChannelDelay_us is half the measured round trip in
        /// microseconds, and Compensation_us is the offset that was added to the requested timer
        /// value.
        /// </summary>
        public class SyncResponse
        {
            public double ChannelDelay_us;
            public double Compensation_us;

            public bool Valid;

            public SyncResponse(bool valid, double channelDelay_us, double compensation_us)
            {
                Valid = valid;
                ChannelDelay_us = channelDelay_us;
                Compensation_us = compensation_us;
            }
        }

        /// <summary>
        /// MCUTimer_us is the sensor's reported timer converted to microseconds. Delta_us is that
        /// value minus the host timer corrected by the one-way delay. The constructor leaves
        /// InRange false; SyncTimer sets it.
        /// </summary>
        public class ValidationResponse
        {
            public double ChannelDelay_us;
            public double Delta_us;

            public bool InRange;
            public double MCUTimer_us;
            public bool Valid;

            public ValidationResponse(bool valid, double channelDelay_us, double mcuTimer_us, double delta_us)
            {
                Valid = valid;
                ChannelDelay_us = channelDelay_us;
                MCUTimer_us = mcuTimer_us;
                Delta_us = delta_us;
            }
        }

        private class MyConsts
        {
            private static readonly Guid MyServiceUuid = new Guid("{00112233-4455-6677-8899-aabbccddeeff}");
        }

        #region Static

        public static long MainTimeRef = -1;

        #endregion Static

        #region Fields

        public const int PRODUCT_ID = 101;

        #endregion Fields

        #region Static

        /// <summary>
        /// Static, so switching it affects the read loop of every sensor at once.
        /// </summary>
        public static bool EnablePacketEvents { get; set; } = false;

        /// <summary>
        /// When true, every decoded frame is also appended to the instance's _frameQueue. The queue
        /// keeps growing until GetQueueFrames drains it.
        /// </summary>
        public static bool EnableQueue { get; set; } = false;

        #endregion Static

        #region Fodyobservable

        public const int MAX_CHANNELS = 2;

        private int _numberOfSamplesForFrame;

        //-------------------------------------------------
        private int _sampleFrequency;

        private bool _connected;
        private bool _connectionError;
        private int[] _streamId;
        private SyncStatusE _syncStatus;
        private AmpGainE _gain;
        private ushort _productId;
        private uint _serial;
        private double[] _calibData;
        private SmEmgStatus _status;
        public bool Demo = false;
        private bool _reset;
        private BluetoothDeviceInfo _bluetoothDevice;

        #endregion Fodyobservable

        #region implementable

        /// <summary>
        /// Receive buffer for the sampling loop. Each Read fills at most 5000 bytes, and the
        /// decoder is given only the count actually read.
        /// </summary>
        private readonly byte[] _blueBuff = new byte[5000];

        //auxiliar independent timer ( no mcu comunication)
        private MicroSecondsTimer _auxTimer = new MicroSecondsTimer();

        /// <summary>
        /// Performs the timed fixed-length reads and flushes used by the command/response exchanges
        /// outside the sampling loop.
        /// </summary>
        private readonly StreamReaderUtils _readerH = new StreamReaderUtils();
        /// <summary>
        /// Static counter that hands out Id values in construction order. ResetAll restarts it at
        /// zero, so instances built afterwards can repeat earlier IDs.
        /// </summary>
        private static int _globalEmgID;
        private static int _globalStreamUID;

        //thread counter
        private static int _threadUID;

        private BluetoothClient _bclient;

        private Stream _stream;
        private bool _started;
        /// <summary>
        /// True from the start of StartAsync until OnStarted runs after the start command has been
        /// written; while it is set, CmdStop refuses non-forced stops.
        /// </summary>
        private bool _isStarting;
        /// <summary>
        /// True while the sampling task runs. StopSync polls it to wait for the task to finish.
        /// </summary>
        private bool _alive;
        /// <summary>
        /// Reset at every start, so the first-byte handling in _firstByteTest runs once per
        /// sampling session.
        /// </summary>
        private bool _firstByteArrived;

        /// <summary>
        /// Gain waiting to be applied by the read loop; it is meaningful only while _changeGain is
        /// set.
        /// </summary>
        private AmpGainE _ampGainToSet = AmpGainE.HighGain;
        private byte _lastDemoValue = 0;
        /// <summary>
        /// Frames recorded while _saveStream is on. The queue object also serves as its own lock
        /// between the sampling task and the public accessors.
        /// </summary>
        private Queue<SmEmgFrame> _savedData = new Queue<SmEmgFrame>();

        private double _treqTmpTimer;

        //NLOG-----------------------------------
        private static readonly Logger AnotarLogger = LogManager.GetLogger("SmartEmgLib._SmEmg.SmEmg");

        /// <summary>
        /// Static and shared by all sensors, so timestamps and sync targets use one time base.
        /// RestartTimer resets it for every instance at once.
        /// </summary>
        private static MicroSecondsTimer _mainTimer = new MicroSecondsTimer();

        /// <summary>
        /// Guards the command/response exchanges on _stream. The battery thread tries it for only
        /// _timeoutLock (1 ms) and skips that round if another caller holds it.
        /// </summary>
        private object _channelBusy = new object();
        private TimeSpan _timeoutLock = TimeSpan.FromMilliseconds(1);

        private SmEmgDecoder _decoder;
        private SmEmgCalib _calib;
        private int _n_channels;
        /// <summary>
        /// These change flags are set by public methods and consumed at the top of the next
        /// read-loop pass, so a change waits at least until the current Read returns.
        /// </summary>
        private bool _changeGain;
        private bool _changeFilterStatus;
        private bool _changeFreqCutOff;
        private bool _filterStatus;
        private double _filterFreq;
        /// <summary>
        /// When set, the sampling task calls Disconnect itself after it has flushed the stream and
        /// raised EvtStoppped.
        /// </summary>
        private bool _disconnectInThread;
        /// <summary>
        /// Non-generic queue shared between the sampling task and GetQueueFrames; every access
        /// locks its SyncRoot.
        /// </summary>
        private Queue _frameQueue = new Queue();

        //---------------------------------------------------
        private int _battery;
        private Thread _lowPriorityThread;

        /// <summary>
        /// Kept as a field so that Monitor.TryEnter can set it by ref; it is reset to false before
        /// each attempt.
        /// </summary>
        private bool _lockTaken;
        private bool _saveStream;

        #endregion implementable

        /// <summary>
        /// Takes the next ID from the static counter. No connection is opened until ConnectAsync is
        /// called.
        /// </summary>
        public SmEmg(BluetoothDeviceInfo blinfo)
        {
            Id = _globalEmgID++;
            BluetoothDevice = blinfo;
        }

        /// <summary>
        /// The char is narrowed to its low byte, so only single-byte characters reach the sensor
        /// unchanged.
        /// </summary>
        private void SendCmd(char c)
        {
            SendCmd((byte)c);
        }

        private void SendCmd(byte b)
        {
            var buff = new[] { b };
            SendCmd(buff);
        }

        /// <summary>
        /// A write failure, including one on a closed or null stream, is printed to the console and
        /// swallowed, so callers cannot tell from this call whether the bytes were sent.
        /// </summary>
        private void SendCmd(byte[] buff)
        {
            try
            {
                _stream.Write(buff, 0, buff.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Sends the bare battery request with no CRC byte. This method does not wait for a reply;
        /// AskBattery_Sync reads it separately.
        /// </summary>
        private void CmdBattery()
        {
            byte cmd = 0x42;
            var buff = new byte[] { cmd };
            SendCmd(buff);
        }

        #region Command

        /// <summary>
        /// A timer value of zero is what makes CmdSync label the request as a validation.
        /// _sendValidationAndResponse then decodes the reply as the sensor's timer.
        /// </summary>
        private void CmdSyncValidation()
        {
            CmdSync(0);
        }

        private void CmdSync(long timer_us)
        {
            try
            {
                string msg;
                if (timer_us != 0)
                {
                    msg = "----SYNC ";
                }
                else
                {
                    msg = "----SYNC VALIDATION ";
                }

                // Converts to 100 us units and splits the low 28 bits into four 7-bit groups, most
                // significant first, so every payload byte stays below 0x80. Example: 123456 us
                // gives 1234, sent as B=0, C=0, D=9, E=0x52 (9·128 + 82 = 1234).
                ulong timer_100us = (ulong)(timer_us / 100);
                byte cmd = 0x53;
                byte B = (byte)((timer_100us >> 21) & 0x7F);
                byte C = (byte)((timer_100us >> 14) & 0x7F);
                byte D = (byte)((timer_100us >> 07) & 0x7F);
                byte E = (byte)((timer_100us) & 0x7F);

                var buff = new byte[]{
                    cmd,
                    B,
                    C,
                    D,
                    E,
                    0x00
                };
                // The trailing zero reserves the slot that receives the CrcMod128 check byte; the
                // same pattern is used by every CRC-terminated command here.
                buff[buff.Length - 1] = SmEmgDecoder.CrcMod128(ref buff);
                msg = $"{msg}  [timer: {timer_100us} ({Join(",", buff)})]";
                AnotarLogger.Trace(msg);
                SendCmd(buff);
            }
            catch (Exception e)
            {
                var tmp = $"Exception occurred in 'Void CmdSync(Int64)'.  timer_us '{timer_us}'";
                if (AnotarLogger.IsErrorEnabled)
                    AnotarLogger.ErrorException(tmp, e);
                // The error is logged and rethrown, so an exception escapes SyncTimer and the
                // channel lock is released by its finally.
                throw;
            }
        }

        //START CMD-------------------------------------
        private void
            CmdStart(int frequency = 500, ChannelsE ch = ChannelsE.CH0, byte numberOfSamplesForFrame = 10, bool demo = false)
        {
            try
            {
                byte cmd = (byte)'G'; //command
                // Sent in 10 Hz units and truncated: 500 and 505 Hz both become 50. Inputs above
                // 2559 Hz no longer fit the byte and wrap.
                byte freq = (byte)(frequency / 10); //frequency in 10 HZ mutiples

                byte frameLen = numberOfSamplesForFrame;
                byte dc = 0x02;
                // The channel code is 0, 1 or 2 for CH0, CH1 and both; demo mode shifts each code
                // by three, giving 3, 4 or 5.
                switch (ch)
                {
                    case ChannelsE.CH0:
                        {
                            dc = 0x00;
                            if (demo == true) dc = 0x03;
                            break;
                        }
                    case ChannelsE.CH1:
                        {
                            dc = 0x01;
                            if (demo == true) dc = 0x04;
                            break;
                        }
                    default:
                        {
                            dc = 0x02;
                            if (demo == true) dc = 0x05;
                            break;
                        }
                }

                var buff = new byte[]
                    {
                cmd,
                freq,
                frameLen,
                dc, //ch
                0x00
            };
                buff[buff.Length - 1] = SmEmgDecoder.CrcMod128(ref buff);
                SendCmd(buff);
            }
            catch (Exception e)
            {
                var tmp = $"Exception occurred in 'Void CmdStart(Int32, ChannelsE, Byte, Boolean)'.  frequency '{frequency}' ch '{ch}' numberOfSamplesForFrame '{numberOfSamplesForFrame}' demo '{demo}'";
                if (AnotarLogger.IsErrorEnabled)
                    AnotarLogger.ErrorException(tmp, e);
                throw;
            }
        }

        private void CmdDemo()
        {
            Demo = true;
            char cmd = 'D';
            SendCmd(cmd);
        }

        /// <summary>
        /// A non-forced stop is sent only while sampling is running and not mid-start; force skips
        /// both checks. Clearing Started also ends the sampling loop once its current Read returns.
        /// </summary>
        private void CmdStop(bool force = false)
        {
            AnotarLogger.Trace($"Stopping EMG{Id}...    [ -istarting:{_isStarting}, Started:{Started}, force:{force}]");
            if ((!_isStarting & Started) || force)
            {
                char cmd = 'A';
                SendCmd(cmd);
                Started = false;
                AnotarLogger.Trace($"Stopped EMG{Id}.");
            }
            else
            {
                AnotarLogger.Trace("Can't Stop!!   ((!_isStarting & Started) | force) = false ");
            }
        }

        /// <summary>
        /// The local Gain property is updated right after the write, without waiting for any
        /// acknowledgment from the sensor.
        /// </summary>
        private void CmdSetGain(AmpGainE amp)
        {
            byte cmd = 0x4C;
            byte val = (byte)amp;
            var buff = new byte[] { cmd, val, 0x00 };
            buff[buff.Length - 1] = SmEmgDecoder.CrcMod128(ref buff);
            AnotarLogger.Trace("Set Gain");
            AnotarLogger.Trace(DebugEx.Dbg(buff));
            SendCmd(buff);
            Gain = amp;
        }

        private void CmdBlink()
        {
            byte cmd = 0x46;
            var buff = new[] { cmd };
            AnotarLogger.Trace("Blink");
            SendCmd(buff);
        }

        private void CmdGetFullSerial()
        {
            byte cmd = 0x52;
            var buff = new byte[] { cmd };
            AnotarLogger.Trace("read Serial");
            SendCmd(buff);
        }

        /// <summary>
        /// Packs the class's product ID constant (two bytes) and the serial (four bytes) in
        /// BitConverter's machine byte order, then appends the CRC. The method then blocks for one
        /// second before returning.
        /// </summary>
        private void CmdWriteFullSerial(int pid, uint serial)
        {
            byte[] serial_bytes = BitConverter.GetBytes(serial);
            byte[] pid_bytes = BitConverter.GetBytes(PRODUCT_ID);
            byte cmd = 0x4D;
            var buff = new[] { cmd, pid_bytes[0], pid_bytes[1], serial_bytes[0], serial_bytes[1], serial_bytes[2], serial_bytes[3], (byte)0x00 };
            buff[buff.Length - 1] = SmEmgDecoder.CrcMod128(ref buff);
            AnotarLogger.Trace("read Serial");
            SendCmd(buff);
            Thread.Sleep(1000);
        }

        #endregion Command

        /// <summary>
        /// Sends the read command and reads an eight-byte reply while holding the channel lock,
        /// then parses the reply outside the lock. On a bad CRC, a short reply or a first byte of
        /// 131, it returns {0, 0} and leaves ProductId and Serial unchanged. Otherwise bytes 1–2
        /// give the product ID and bytes 3–6 the serial, both decoded by BitConverter and stored in
        /// the properties.
        /// </summary>
        public uint[] GetSerialAndProducId()
        {
            Monitor.Enter(_channelBusy);
            var cmdLen = 8;
            byte[] response;
            try
            {
                CmdGetFullSerial();
                response = _readerH.ReadUntil(ref _stream, cmdLen, 1500);
            }
            finally
            {
                Monitor.Exit(_channelBusy);
            }
            if (!SmEmgDecoder.ValidateCrcMod128(response) || (response.Length < cmdLen || response[0] == 131))
            {
                AnotarLogger.Trace($"Serial Error | validation:{SmEmgDecoder.ValidateCrcMod128(response)} " +
                    $"byteReaded:{response.Length}/{cmdLen}");
                return new uint[2];
            }
            else
            {
                ProductId = (BitConverter.ToUInt16(new[] { response[1], response[2] }, 0));
                Serial = (BitConverter.ToUInt32(new[] { response[3], response[4], response[5], response[6] }, 0));
                AnotarLogger.Trace($"ProductId {ProductId} [{PRODUCT_ID}]");
                AnotarLogger.Trace($"Serial {Serial}");
                return new uint[2] { ProductId, Serial };
            }
        }

        /// <summary>
        /// A serial of zero returns {0, 0} without contacting the device. Otherwise it writes the
        /// values and immediately reads them back under the lock. It returns what the sensor
        /// reports, so callers compare the result with the value they requested; the ProductId and
        /// Serial properties are not updated here.
        /// </summary>
        public uint[] WriteSerialAndProducId(uint serial)
        {
            var len = Convert.ToInt64(Math.Pow(2, 32));
            if ((serial < len) && (serial > 0))
            {
                Monitor.Enter(_channelBusy);
                var cmdLen = 8;
                byte[] response;
                try
                {
                    CmdWriteFullSerial(PRODUCT_ID, serial);
                    CmdGetFullSerial();
                    response = _readerH.ReadUntil(ref _stream, cmdLen, 1500);
                }
                finally
                {
                    Monitor.Exit(_channelBusy);
                }
                if (!SmEmgDecoder.ValidateCrcMod128(response) || (response.Length < cmdLen || response[0] == 130))
                {
                    AnotarLogger.Trace($"Serial Error | validation:{SmEmgDecoder.ValidateCrcMod128(response)} " +
                        $"byteReaded:{response.Length}/{cmdLen}");
                    return new uint[2];
                }
                else
                {
                    var productId = (BitConverter.ToUInt16(new[] { response[1], response[2] }, 0));
                    var readSerial = (BitConverter.ToUInt32(new[] { response[3], response[4], response[5], response[6] }, 0));
                    AnotarLogger.Trace($"ProductId {productId} [{PRODUCT_ID}]");
                    AnotarLogger.Trace($"Serial {readSerial} [{serial} ]");
                    return new uint[2] { productId, readSerial };
                }
            }
            return new uint[2];
        }

        /// <summary>
        /// Does nothing when not connected; otherwise it blocks until the channel lock is free.
        /// </summary>
        public void BlinkDevice()
        {
            if (Connected)
            {
                Monitor.Enter(_channelBusy);
                CmdBlink();
                Monitor.Exit(_channelBusy);
            }
        }

        /// <summary>
        /// Aligns the sensor's timer with the shared main timer. It forces a stop, flushes the
        /// stream and sends an initial sync. Each round then sends one compensated sync and three
        /// validations. Rounds stop when at least two of the three validations fall within
        /// maxDelta_ms, or after syncIters rounds. A true result only means that no sync reply
        /// failed; SyncStatus tells whether the delta criterion was met.
        /// </summary>
        public bool SyncTimer(int syncIters, double maxDelta_ms, SyncDelayAlgE alg)
        {
            var cmdLen = 6;
            Monitor.Enter(_channelBusy);
            var syncList = new List<object>();
            try
            {
                _mainTimer.StartThreadSafe();
                _auxTimer.StartThreadSafe();
                // The auxiliary timer is restarted so that round-trip measurements are independent
                // of the shared main time base.
                _auxTimer.Restart();
                Thread.Sleep(2);
                // Streaming data would mix with the sync replies on the same stream, so sampling
                // is force-stopped first. Monitor is reentrant, so StopAsync can take the lock
                // this thread already holds.
                StopAsync(force: true);
                _readerH.ActiveFlush(ref _stream, 50);

                // The wait's outcome is only reported on the console; synchronization continues
                // either way.
                if (ThreadWaitUntil.WaitUntilPosOrExpired(ref _started, ref _auxTimer, 5000))
                {
                    Console.WriteLine("Expired");
                }

                var channelDelays = new List<double>();

                var exitFlag = false;

                var i = 0;

                // The initial request asks for host time plus 100,000,000 us (100 s). Its measured
                // delay seeds channelDelays, so the first loop pass has a value to compensate
                // with.
                var initialSync = _startSyncTimerOnMCU(cmdLen);
                channelDelays.Add(initialSync.ChannelDelay_us);

                while ((!exitFlag) && (i < syncIters))
                {
                    // The starting value of 1000 us survives only when alg matches neither case.
                    long compensation = 1000;
                    switch (alg)
                    {
                        case SyncDelayAlgE.LastValue:
                            compensation = (long)channelDelays.Last();
                            break;

                        case SyncDelayAlgE.LastValuePlusAverage:
                            // The sum is cast to long before the integer division. Example: a last
                            // delay of 4001 us and an average of 3000 us give 7001 / 2 = 3500 us.
                            compensation = (long)(channelDelays.Last() + channelDelays.Average()) / 2;
                            break;

                        default:
                            break;
                    }

                    var rSync = _sendSyncAndResponse(compensation, cmdLen);

                    // A failed sync returns early; the channel lock is released on the way out.
                    if (!rSync.Valid)
                    {
                        // EvtSyncFinished is not raised on this path, and the responses collected
                        // so far are discarded.
                        SyncStatus = SyncStatusE.SyncError;
                        return false;
                    }

                    syncList.Add(rSync);
                    channelDelays.Add(rSync.ChannelDelay_us);

                    var inRange = 0;
                    // Each validation delay is also added to channelDelays, so the
                    // LastValuePlusAverage mean includes validation round trips as well as sync
                    // ones.
                    for (int j = 0; j < 3; j++)
                    {
                        var rVal = _sendValidationAndResponse(cmdLen);
                        // Delta_us is converted to milliseconds before the comparison. Example:
                        // −1500 us becomes 1.5 ms and counts only if maxDelta_ms exceeds 1.5.
                        if (Math.Abs(rVal.Delta_us / 1000) < maxDelta_ms)
                        {
                            inRange++;
                            rVal.InRange = true;
                        }
                        syncList.Add(rVal);
                        channelDelays.Add(rVal.ChannelDelay_us);
                    }

                    if (inRange >= 2)
                    {
                        exitFlag = true;
                        SyncStatus = SyncStatusE.Sync;
                    }
                    i++;
                }
            }
            finally
            {
                Monitor.Exit(_channelBusy);
            }

            AnotarLogger.Trace("OnSyncFinished");
            // The event fires after the lock has been released, so its handlers can issue commands
            // on this sensor.
            OnSyncFinished(syncList.ToArray());
            return true;
        }

        /// <summary>
        /// Times the round trip of a validation request on the auxiliary timer and takes half of it
        /// as the one-way delay. Example: main timer 10,000,000 us, round trip 8000 us and a sensor
        /// value of 99,970 units give t_mcu = 9,997,000. The host estimate is 10,000,000 − 4000 =
        /// 9,996,000, so Delta_us = +1000.
        /// </summary>
        private ValidationResponse _sendValidationAndResponse(int cmdLen)
        {
            try
            {
                // TotalMilliseconds × 1000 yields fractional microseconds, the unit used by every
                // delay in the sync code.
                var t_aux1 = _auxTimer.Elapsed.TotalMilliseconds * 1000;
                CmdSyncValidation();

                var response = _readerH.ReadUntil(ref _stream, cmdLen, 1000);

                var t_aux2 = _auxTimer.Elapsed.TotalMilliseconds * 1000;

                var t_main = GetMainTimerLong_us();

                var t_delta = t_aux2 - t_aux1;
                var t_channel = t_delta / 2;
                bool valid = true;
                // An invalid reply leaves the timer and delta at zero, and the response is marked
                // not valid.
                double t_mcu = 0;
                double t_mcu_comp = 0;
                if (!SmEmgDecoder.ValidateCrcMod128(response) || (response.Length < cmdLen))
                {
                    AnotarLogger.Trace($"Sync Error | validation:{SmEmgDecoder.ValidateCrcMod128(response)} " +
                        $"byteReaded:{response.Length}/{cmdLen}");
                    valid = false;
                }
                else
                {
                    t_mcu = _composeSyncTimer_100us(response) * 100;
                    t_mcu_comp = t_mcu - (t_main - t_channel);
                }

                var rt = new ValidationResponse(valid, t_delta / 2,
                t_mcu, t_mcu_comp);
                return rt;
            }
            catch (Exception e)
            {
                var tmp = $"Exception occurred in 'ValidationResponse _sendValidationAndResponse(Int32)'.  cmdLen '{cmdLen}'";
                if (AnotarLogger.IsErrorEnabled)
                    AnotarLogger.ErrorException(tmp, e);
                throw;
            }
        }

        /// <summary>
        /// Sets the sensor's timer to host time plus a 100 s offset; see SyncTimer for how the
        /// result is used.
        /// </summary>
        private SyncResponse _startSyncTimerOnMCU(int cmdLen)
        {
            return _sendSyncAndResponse(100000000, cmdLen);
        }

        /// <summary>
        /// Truncates the main timer's elapsed time to whole microseconds.
        /// </summary>
        private long GetMainTimerLong_us()
        {
            return (long)(_mainTimer.Elapsed.TotalMilliseconds * 1000);
        }

        /// <summary>
        /// Reverses CmdSync's packing: reply bytes 1–4 are 7-bit groups, most significant first.
        /// Example: 0, 0, 9, 0x52 gives 9&lt;&lt;7 | 82 = 1234. Callers check the reply length
        /// first, because a reply shorter than five bytes would make the indexing throw.
        /// </summary>
        private long _composeSyncTimer_100us(byte[] buff)
        {
            buff = buff.Skip(1).Take(4).ToArray();
            var _100us = buff[3] |
            buff[2] << 7 |
            buff[1] << 14 |
            buff[0] << 21;

            return _100us;
        }

        /// <summary>
        /// Asks the sensor to set its timer to the current host time plus the compensation, which
        /// SyncTimer derives from the measured channel delay. Half of the round trip on the
        /// auxiliary timer becomes ChannelDelay_us. An invalid reply also sets SyncStatus to
        /// SyncError here.
        /// </summary>
        private SyncResponse _sendSyncAndResponse(long channelCompensation_us,
            int cmdLen)
        {
            var t_main = GetMainTimerLong_us();
            var t_aux1 = _auxTimer.Elapsed.TotalMilliseconds * 1000;

            long t_req = t_main + channelCompensation_us;

            CmdSync(t_req);

            var response = _readerH.ReadUntil(ref _stream, cmdLen, 1000);
            var t_aux2 = _auxTimer.Elapsed.TotalMilliseconds * 1000;

            var tDelta = t_aux2 - t_aux1;
            bool valid = true;
            if (!SmEmgDecoder.ValidateCrcMod128(response) || (response.Length < cmdLen))
            {
                AnotarLogger.Trace($"Sync Error | validation:{SmEmgDecoder.ValidateCrcMod128(response)} " +
                    $"byteReaded:{response.Length}/{cmdLen}");
                SyncStatus = SyncStatusE.SyncError;
                valid = false;
            }

            var rt = new SyncResponse(valid, tDelta / 2, channelCompensation_us);
            return rt;
        }

        /// <summary>
        /// Single-channel modes use one channel; every other value uses MAX_CHANNELS.
        /// </summary>
        private void _updateNOfChannels(ChannelsE ch)
        {
            _n_channels = MAX_CHANNELS;
            switch (ch)
            {
                case ChannelsE.CH0:
                    _n_channels = 1;
                    break;

                case ChannelsE.CH1:
                    _n_channels = 1;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Returns as soon as the sampling task is queued. Inside the task, a SocketException
        /// becomes EvtStreamError and an ObjectDisposedException becomes EvtStoppped; other
        /// exceptions do not reach the caller. The task builds a new decoder and calibrator, sends
        /// the start command and then reads until Started turns false.
        /// </summary>
        public void StartAsync(int[] streamId, int sampleFrequency = 500,
            double filterCutoff = 50, bool filterEnabled = true, ChannelsE ch = ChannelsE.CH0_1,
            byte numberOfSamplesForFrame = 10, int guiFrequency = 30, bool demo = false)
        {
            try
            {
                _alive = true;
                _isStarting = true;
                bool dbg = false;
                // tid tags every trace line from this task, so concurrent sessions can be told
                // apart in the log.
                var uid = _threadUID++;
                var tid = $"*t{uid}* ";
                _disconnectInThread = false;

                Task.Run(() =>
                {
                    try
                    {
                        AnotarLogger.Trace(tid + "Starting...");
                        int n;
                        NumberOfSamplesForFrame = numberOfSamplesForFrame;
                        SampleFrequency = sampleFrequency;
                        _updateNOfChannels(ch);

                        StreamId = streamId;
                        // The array holds one value per active channel and stays at zeros until a
                        // calibration completes.
                        Calib = new double[_n_channels];

                        _firstByteArrived = false;

                        AnotarLogger.Trace(tid + "Creating Decoder...");
                        // The decoder shares the static main timer by ref and starts from the
                        // current Battery value.
                        _decoder = new SmEmgDecoder(NumberOfSamplesForFrame, _n_channels, Id, StreamId,
                            ref _mainTimer, sampleFrequency, filterCutoff, filterEnabled, demo, Battery);
                        AnotarLogger.Trace(tid + "Decoder created.");
                        AnotarLogger.Trace(tid + "Creating calib....");
                        _calib = new SmEmgCalib(_mainTimer, _n_channels);

                        AnotarLogger.Trace(tid + "Calib created.");

                        AnotarLogger.Trace(tid + "CMD START.");
                        // The lock covers only the start command write; the reads below run
                        // without it.
                        Monitor.Enter(_channelBusy);
                        CmdStart(sampleFrequency, ch, numberOfSamplesForFrame, demo);
                        Monitor.Exit(_channelBusy);
                        // EvtStarted fires as soon as the command is written, before any sample
                        // data has arrived.
                        OnStarted();

                        // Calibration is restarted for every sampling session.
                        _calib.Start(1000);
                        lock (_savedData)
                            _savedData.Clear();

                        // The 5000 ms timeout covers the wait for the first byte; _firstByteTest
                        // shortens it once data flows.
                        _stream.ReadTimeout = 5000;
                        // Integer milliseconds between decoder outputs: 30 Hz gives 1000 / 30 = 33
                        // ms. A guiFrequency of 0 throws inside the task.
                        var refreshTime = 1000 / guiFrequency;

                        var prevTime = _mainTimer.Elapsed.TotalMilliseconds;
                        int errCount = 0;
                        do
                        {
                            try
                            {
                                //-----Interal configuration updates--------------
                                if (_changeGain)
                                {
                                    // The lock keeps the gain command from interleaving with a
                                    // battery request from the polling thread.
                                    Monitor.Enter(_channelBusy);
                                    CmdSetGain(_ampGainToSet);
                                    Monitor.Exit(_channelBusy);
                                    _changeGain = false;
                                }

                                if (_changeFilterStatus)
                                {
                                    _decoder.EnableFilter = _filterStatus;
                                    _changeFilterStatus = false;
                                }

                                if (_changeFreqCutOff)
                                {
                                    _decoder.SetFilterCutoff(_filterFreq);
                                    _changeFreqCutOff = false;
                                }

                                // Blocks until data arrives or ReadTimeout expires; a timeout
                                // surfaces as the IOException handled below.
                                n = _stream.Read(_blueBuff, 0, _blueBuff.Length);
                                // A read of 0 bytes means the sensor closed the link.
                                if (n == 0) Started = false;

                                // Any successful read resets the count of consecutive timeouts.
                                errCount = 0;
                                _firstByteTest();

                                var currTime = _mainTimer.Elapsed.TotalMilliseconds;
                                // exitTime becomes true once more than refreshTime ms have passed
                                // since prevTime. prevTime advances only on such passes, and a
                                // pass may yield no response, which the null check handles.
                                var exitTime = currTime - prevTime > refreshTime;

                                var response = _decoder.Decode(_blueBuff, n, exitTime);

                                if (response != null)
                                {
                                    // When the calibrator reports true, Calib is replaced with its
                                    // data and EvtCalibFinished is raised from this thread.
                                    if (_calib.Calib(response))
                                    {
                                        Calib = _calib.GetCalibData();
                                        OnCalibFinished(Calib);
                                    }
                                    // A new status snapshot is built for every decoded response,
                                    // carrying the decoder's counters and battery value.
                                    var s = new SmEmgStatus(_decoder.GlobalErrorsCount, _decoder.GlobalSamplesCount,
                                       _decoder.SampleFreq, _calib.GetCalibData(), _decoder.Battery);
                                    var sFrame = new SmEmgFrame(Id, response);
                                    var sResponse = new SmEmgResponse(sFrame, s);
                                    // Status raises PropertyChanged on the sampling task's thread.
                                    Status = s;//updating current status of Emg
                                    if (_saveStream)
                                        lock (_savedData)
                                            _savedData.Enqueue(sFrame);
                                    if (EnableQueue)
                                        lock (_frameQueue.SyncRoot)
                                        {
                                            _frameQueue.Enqueue(sFrame);
                                        }
                                    if (EnablePacketEvents)
                                        OnNewDataReceived(sResponse);
                                }

                                if (exitTime) prevTime = currTime;
                            }
                            catch (System.IO.IOException)
                            {
                                // errCount is checked before it is incremented, so three timeouts
                                // in a row are tolerated and the fourth sets Started false. Every
                                // timeout still raises EvtDataTimeout.
                                var tHard = 2;
                                AnotarLogger.Trace($"{tid} IOException Main thread [readTimeout]   errCout{errCount}/{tHard}", dbg);
                                if (errCount > tHard)
                                {
                                    Started = false;
                                    AnotarLogger.Trace(">>>Started = false", dbg);
                                }
                                errCount++;
                                OnDataTimeout();
                            }
                        } while (Started);

                        // Drains the bytes still in flight after the loop ends, so the next
                        // command exchange starts from a clean stream.
                        _readerH.ActiveFlush(ref _stream, 1000, false, true);
                        AnotarLogger.Trace($"{tid} OnStopped()", dbg);
                        OnStopped();

                        // Disconnecting here runs only after the flush and EvtStoppped, so the
                        // link closes after the session has wound down.
                        if (_disconnectInThread)
                        {
                            _disconnectInThread = false;
                            Disconnect();
                        }
                    }
                    catch (SocketException e)
                    {
                        AnotarLogger.Trace("Stream Error", dbg);
                        OnStreamError(e);
                    }
                    catch (ObjectDisposedException)
                    {
                        // Disconnect closed the link while sampling.
                        OnStopped();
                    }

                    AnotarLogger.Trace(tid + " Last Instruction", dbg);
                    // Reached when the task ends normally or through one of the two handled
                    // exceptions; any other exception leaves _alive true.
                    _alive = false;
                });

                // Logged right after the task is queued, not when it actually exits.
                AnotarLogger.Trace(tid + " ThreadExited", dbg);
            }
            catch (Exception e)
            {
                var tmp = $"Exception occurred in 'Void StartAsync(Int32[], Int32, Double, Boolean, ChannelsE, Byte, Int32, Boolean)'.  streamId '{streamId}' sampleFrequency '{sampleFrequency}' filterCutoff '{filterCutoff}' filterEnabled '{filterEnabled}' ch '{ch}' numberOfSamplesForFrame '{numberOfSamplesForFrame}' guiFrequency '{guiFrequency}' demo '{demo}'";
                if (AnotarLogger.IsErrorEnabled)
                    AnotarLogger.ErrorException(tmp, e);
                throw;
            }
        }

        /// <summary>
        /// Runs once per session, on the first successful read. It ensures the main timer runs and
        /// sets ReadTimeout to the time of five samples, with a floor of 500 ms. Example: 500 Hz
        /// gives 5/500·1000 = 10 ms, raised to 500; 5 Hz gives 1000 ms.
        /// </summary>
        private void _firstByteTest()
        {
            if (!_firstByteArrived)
            {
                _mainTimer.StartThreadSafe();

                var timeout = (int)((5 / ((double)SampleFrequency)) * 1000);
                _stream.ReadTimeout = timeout < 500 ? 500 : timeout;
                _firstByteArrived = true;
                OnFirstByte();
            }
        }

        /// <summary>
        /// Creates the client on the caller's thread and connects on a pool thread using the
        /// standard serial-port service. On success it opens the stream, raises EvtConnected and
        /// can start the battery-polling thread. On a SocketException it disposes the client, sets
        /// ConnectionError and returns false; other exception types propagate through the returned
        /// task.
        /// </summary>
        public async Task<bool> ConnectAsync(bool startLowThread = true)
        {
            _bclient = new BluetoothClient();

            return await Task.Run(() =>
            {
                // Rebuilds the address from its string form before connecting.
                var emgAddress = BluetoothAddress.Parse(BluetoothDevice.DeviceAddress.ToString());
                var emgService = BluetoothService.SerialPort;
                try
                {
                    _bclient.Connect(emgAddress, emgService);
                    _stream = _bclient.GetStream();
                    Connected = true;
                    ConnectionError = false;
                    OnConnected();

                    if (startLowThread)
                    {
                        _lowPriorityThread = new Thread(LowPriorityThreadLoop);
                        _lowPriorityThread.Start();
                    }

                    return true;
                }
                catch (SocketException e)
                {
                    AnotarLogger.Error(e.Message);

                    AnotarLogger.Error(e.StackTrace);
                    _bclient.Dispose();
                    Connected = false;
                    ConnectionError = true;

                    OnConnectionError(e);

                    return false;
                }
            });
        }

        /// <summary>
        /// The null-conditional calls let this run before ConnectAsync has ever been called.
        /// Setting Connected false ends the polling loop's condition, and Abort interrupts the
        /// polling thread if it is sleeping.
        /// </summary>
        public void Disconnect()
        {
            _bclient?.Close();
            _stream?.Dispose();
            _bclient?.Dispose();
            Connected = false;
            ConnectionError = false;
            _lowPriorityThread?.Abort();
            AnotarLogger.Trace("Disconnected!");
            OnConnectionClosed();
        }

        /// <summary>
        /// Only sends the stop command. The sampling task notices Started is false after its
        /// current Read, then flushes and raises EvtStoppped.
        /// </summary>
        public void StopAsync(bool force = false, bool disconnectInThread = false)
        {
            Monitor.Enter(_channelBusy);
            _disconnectInThread = disconnectInThread;
            CmdStop(force);
            Monitor.Exit(_channelBusy);
        }

        /// <summary>
        /// Always forces the stop, then spins without sleeping until the sampling task clears
        /// _alive or 1500 ms of main-timer time have passed.
        /// </summary>
        public void StopSync(bool disconnectInThread = false)
        {
            Monitor.Enter(_channelBusy);
            _disconnectInThread = disconnectInThread;
            CmdStop(force: true);
            Monitor.Exit(_channelBusy);
            var start_ms = _mainTimer.Elapsed.TotalMilliseconds;
            var elapsed_ms = _mainTimer.Elapsed.TotalMilliseconds - start_ms;
            while (_alive && elapsed_ms < 1500)
            {
                elapsed_ms = _mainTimer.Elapsed.TotalMilliseconds - start_ms;
            }
        }

        /// <summary>
        /// Returns null rather than an empty array when nothing is queued. Otherwise it copies and
        /// clears the queue in one locked step, so no frame is returned twice.
        /// </summary>
        public SmEmgFrame[] GetQueueFrames()
        {
            SmEmgFrame[] resultArray = null;
            lock (_frameQueue.SyncRoot)
            {
                if (_frameQueue.Count > 0)
                {
                    resultArray = _frameQueue.Cast<SmEmgFrame>().ToArray();
                    _frameQueue.Clear();
                }
            }
            return resultArray;
        }

        /// <summary>
        /// Resets only the static counters and MainTimeRef; existing instances keep their IDs, and
        /// new ones start again from zero.
        /// </summary>
        public static void ResetAll()
        {
            _globalEmgID = 0;
            _globalStreamUID = 0;
            MainTimeRef = -1;
        }

        /// <summary>
        /// Affects every instance, and any earlier sync against the main timer then refers to the
        /// old zero point.
        /// </summary>
        public static void RestartTimer()
        {
            _mainTimer.Restart();
        }

        /// <summary>
        /// Asks the client directly, unlike Connected, which only tracks this class's own calls. It
        /// throws if ConnectAsync has never run.
        /// </summary>
        public bool realConnected()
        {
            return _bclient.Connected;
        }

        /// <summary>
        /// Clears old frames before enabling recording, so a new recording never mixes with a
        /// previous one.
        /// </summary>
        public void StartSaveStream()
        {
            lock (_savedData)
                _savedData.Clear();
            _saveStream = true;
        }

        public void StopSaveStream()
        {
            _saveStream = false;
        }

        /// <summary>
        /// Returns a copy of the recorded frames and leaves the buffer intact.
        /// </summary>
        public SmEmgFrame[] GetSavedData()
        {
            lock (_savedData)
                return _savedData.Cast<SmEmgFrame>().ToArray();
        }

        public void CleartSavedData()
        {
            lock (_savedData)
                _savedData.Clear();
        }

        /// <summary>
        /// Only queues the change. If it is called while not sampling, the flag stays set and is
        /// applied on the first loop pass of the next StartAsync, overriding that call's
        /// filterEnabled argument.
        /// </summary>
        public void SetFilterStatus(bool status)
        {
            _changeFilterStatus = true;
            _filterStatus = status;
        }

        /// <summary>
        /// Same deferral as SetFilterStatus: a cutoff set while idle replaces the next StartAsync's
        /// filterCutoff on its first loop pass.
        /// </summary>
        public void SetFilterCutoffFreq(double freq)
        {
            _changeFreqCutOff = true;
            _filterFreq = freq;
        }

        /// <summary>
        /// Polls the battery about every 5 s (ten 500 ms sleeps) while Connected. While sampling it
        /// only sends the request. Otherwise it reads the reply itself, stores Battery and raises
        /// EvtStatusUpdate. A round is skipped if the channel lock isn't free within 1 ms.
        /// Exceptions are logged and rethrown on this dedicated thread.
        /// </summary>
        public void LowPriorityThreadLoop()
        {
            try
            {
                var sleep_ms = 500;
                var sleeps = 5000 / sleep_ms;
                while (Connected)
                {
                    _lockTaken = false;
                    Monitor.TryEnter(_channelBusy, _timeoutLock, ref _lockTaken);
                    if (_lockTaken == true)
                    {
                        var couldAck = false;
                        try
                        {
                            if (Started)
                            {
                                AskBattery_ASync();
                            }
                            else
                            {
                                int b;
                                if (AskBattery_Sync(out b))
                                {
                                    Battery = b;
                                    couldAck = true;
                                }
                                else
                                {
                                    AnotarLogger.Trace("Error on battery status");
                                }
                            }
                        }
                        finally
                        {
                            Monitor.Exit(_channelBusy);
                        }

                        //notify status
                        if (couldAck == true)
                        {
                            var sts = new SmEmgStatus(Battery);
                            OnStatusUpdate(sts);
                        }
                    }
                    else
                    {
                        AnotarLogger.Trace("Monitor already taken.");
                    }
                    // Checking Connected before each sleep lets a disconnect end the wait within
                    // one 500 ms step.
                    for (var i = 0; i < sleeps; i++)
                    {
                        if (Connected)
                        {
                            Thread.Sleep(sleep_ms);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var tmp = "Exception occurred in 'Void LowPriorityThreadLoop()'. ";
                if (AnotarLogger.IsErrorEnabled)
                    AnotarLogger.ErrorException(tmp, e);
                throw;
            }
        }

        public void AskBattery_ASync()
        {
            CmdBattery();
        }

        /// <summary>
        /// Takes no lock itself; the polling loop calls it while holding the channel lock. It
        /// expects a three-byte reply with the charge in byte 1, capped at 100. On failure battery
        /// stays −1 and the method returns false.
        /// </summary>
        public bool AskBattery_Sync(out int battery)
        {
            battery = -1;
            var cmdLen = 3;
            CmdBattery();

            var response = _readerH.ReadUntil(ref _stream, cmdLen, 600);
            if (!SmEmgDecoder.ValidateCrcMod128(response) || (response.Length < cmdLen))
            {
                AnotarLogger.Trace($"Battery Error | validation:{SmEmgDecoder.ValidateCrcMod128(response)} " +
                $"byteReaded:{response.Length}/{cmdLen}");
                return false;
            }
            ushort charge = response[1];
            if (charge > 100)
            {
                charge = 100;
            }
            Battery = charge;
            battery = charge;
            return true;
        }

        /// <summary>
        /// _calib is created by StartAsync, so calling this before the first start throws.
        /// </summary>
        public void StartCalib()
        {
            _calib.Start(1000);
        }

        /// <summary>
        /// When not sampling, the gain command is sent at once under the lock; while sampling it is
        /// deferred to the read loop. The check uses _started, which is set only after the start
        /// command is sent, so a call during startup goes straight to the device.
        /// </summary>
        public void ChangeGain(AmpGainE ampGain)
        {
            if (!_started)
            {
                Monitor.Enter(_channelBusy);
                CmdSetGain(ampGain);
                Monitor.Exit(_channelBusy);
                return;
            }

            _ampGainToSet = ampGain;
            _changeGain = true;
        }

        /// <summary>
        /// Writes the frames kept since StartSaveStream, one stream per active channel.
        /// </summary>
        public void SaveStream(string path)
        {
            // Works from a snapshot of the saved frames, so frames arriving during the write are
            // not included.
            var record = new SmEmgFileRecord(_n_channels, SampleFrequency);
            foreach (var frame in GetSavedData())
                record.AddFrame(frame);
            record.ToFile(path);
        }

        public SmEmgConfig toSmEmgConfig()
        {
            // Serial is cast to int, so values above int.MaxValue become negative in the config.
            return new SmEmgConfig(ProductId, (int)Serial, BluetoothDevice.DeviceAddress.ToString(), "Emg", true);
        }

        #region Fodyobservable get/set

        public int Id { get; }

        /// <summary>
        /// The setter notifies only on a real change; OnStarted and OnStopped write the field
        /// directly and skip this notification.
        /// </summary>
        public bool Started
        {
            get => _started;
            private set
            {
                if (_started == value) return;
                _started = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Started)));
            }
        }

        public int NumberOfSamplesForFrame
        {
            get => _numberOfSamplesForFrame;
            private set
            {
                if (_numberOfSamplesForFrame == value) return;
                _numberOfSamplesForFrame = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(NumberOfSamplesForFrame)));
            }
        }

        public int SampleFrequency
        {
            get => _sampleFrequency;
            private set
            {
                if (_sampleFrequency == value) return;
                _sampleFrequency = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(SampleFrequency)));
            }
        }

        public bool Connected
        {
            get => _connected;
            private set
            {
                if (_connected == value) return;
                _connected = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Connected)));
            }
        }

        public bool ConnectionError
        {
            get => _connectionError;
            private set
            {
                if (_connectionError == value) return;
                _connectionError = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(ConnectionError)));
            }
        }

        /// <summary>
        /// Equals compares array references here, so assigning a new array with the same contents
        /// still notifies. StreamIdStr is announced first because it derives from this value.
        /// </summary>
        public int[] StreamId
        {
            get => _streamId;
            private set
            {
                if (Equals(StreamId, value)) return;
                _streamId = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(StreamIdStr)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(StreamId)));
            }
        }

        public string StreamIdStr => (StreamId == null) ? "" : string.Join(" | ", StreamId);

        public SyncStatusE SyncStatus
        {
            get => _syncStatus;
            private set
            {
                if (_syncStatus == value) return;
                _syncStatus = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(SyncStatus)));
            }
        }

        public AmpGainE Gain
        {
            get => _gain;
            private set
            {
                if (_gain == value) return;
                _gain = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Gain)));
            }
        }

        public ushort ProductId
        {
            get => _productId;
            private set
            {
                if (_productId == value) return;
                _productId = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(ProductId)));
            }
        }

        public UInt32 Serial
        {
            get => _serial;
            private set
            {
                if (_serial == value) return;
                _serial = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Serial)));
            }
        }

        /// <summary>
        /// Same reference comparison as StreamId, so every completed calibration notifies both
        /// Calib and CalibStr.
        /// </summary>
        public double[] Calib
        {
            get => _calibData;
            private set
            {
                if (Equals(Calib, value)) return;
                _calibData = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(CalibStr)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Calib)));
            }
        }

        /// <summary>
        /// Values are rounded to whole numbers, for example 12.6 becomes "13".
        /// </summary>
        public string CalibStr => (Calib == null) ? "" : string.Join(" | ", Calib.Select(c => $"{c:F0}"));

        public SmEmgStatus Status
        {
            get => _status;
            set
            {
                if (Equals(_status, value)) return;
                _status = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Status)));
            }
        }

        public BluetoothDeviceInfo BluetoothDevice
        {
            get => _bluetoothDevice;
            private set
            {
                if (Equals(_bluetoothDevice, value)) return;
                _bluetoothDevice = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(MacAddressStr)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(BluetoothDevice)));
            }
        }

        /// <summary>
        /// Throws if BluetoothDevice is null; the constructor assigns it from its argument.
        /// </summary>
        public string MacAddressStr => BluetoothDevice.DeviceAddress.ToString();

        public int Battery
        {
            get => _battery;
            private set
            {
                if (_battery == value) return;
                _battery = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Battery)));
            }
        }

        #endregion Fodyobservable get/set
        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised on whichever thread changed the value, often the sampling task or a pool thread.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }

        #endregion
    }
}
