/*
 * Turns a raw byte stream into per-channel sample streams. Decode appends each incoming block to a
 * queue and walks it one byte at a time through a state machine: it searches for a head byte,
 * collects a data frame, or collects a three-byte battery frame, and checks each complete frame
 * with an additive checksum modulo 128. The timestamp of a valid data frame closes the interval
 * begun by the previous frame. The previous frame's buffered samples are spread evenly across that
 * interval, optionally passed through a per-channel first-order IIR filter, and appended to the
 * current streams. When asked, Decode hands those streams over and starts fresh ones, updating
 * sample, error and samples-per-second counters along the way.
 */
using NLog;
using SmartEmgLib.Timers;
using SmartEmgLib.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SmartEmgLib._SmEmg
{
    class SmEmgDecoder
    {
        private static Logger AnotarLogger = LogManager.GetLogger("SmartEmgLib._SmEmg.SmEmgDecoder");


        /// <summary>
        /// Data frame layout: four head bytes that together carry a 27-bit timestamp, then two
        /// bytes per sample per channel, then one checksum byte.
        /// </summary>
        const byte FRAME_HEAD_SIZE = 4;
        const byte SAMPLE_SIZE = 2;
        const byte FRAME_TAIL_SIZE = 1;
        /// <summary>
        /// Example: 10 samples on 4 channels gives 4 + 10*2*4 + 1 = 85 bytes.
        /// </summary>
        readonly int _dataFrameSize;
        /// <summary>
        /// Battery frame: the 0x81 head, one value byte, one checksum byte.
        /// </summary>
        const int BATTERY_FRAME_SIZE = 3;



        readonly int _numberOfSamples;
        readonly int _numberOfChannels;
        readonly int _emgId;
        readonly int[] _streamUid;
        /// <summary>
        /// Samples from valid data frames since construction, counted even when a frame only sets
        /// the first timestamp.
        /// </summary>
        public int GlobalSamplesCount = 0;
        /// <summary>
        /// Counts checksum failures and bytes with the top bit set inside a frame. Stray bytes met
        /// while searching for a head count too, but only once the first frame has been seen.
        /// </summary>
        public int GlobalErrorsCount = 0;


        /// <summary>
        /// Samples of the latest valid frame as [channel, sample index], kept until the next
        /// frame's timestamp closes their interval.
        /// </summary>
        readonly double[,] _bufferedSamples;

        // Decoding
        byte[] _decodeBufferTmp ;
        /// <summary>
        /// Holds the frame being assembled; it is sized for a data frame, which is never shorter
        /// than the 3-byte battery frame.
        /// </summary>
        int _decodeBufferTmpIdx;
        /// <summary>
        /// Position in _dataStreamQueue of the next byte to examine; bytes before it stay queued
        /// until a valid frame lets _cleanQueue drop them.
        /// </summary>
        int _queueIdx;
        DecodeStatus _decodeStatus;

        /// <summary>
        /// Timestamps of the previous and current valid frame, in ticks the code scales by 0.1 to
        /// milliseconds; -1 means no previous frame since the last error.
        /// </summary>
        long _t1 = -1;
        long _t2 = -1;

        /// <summary>
        /// Bytes received but not yet trimmed by a completed frame.
        /// </summary>
        readonly List<byte> _dataStreamQueue = new List<byte>();

        ConsoleDbg _clc = new ConsoleDbg();
        public int _localSamplesCount = 0;
        /// <summary>
        /// Samples counted during the last window of at least one second.
        /// </summary>
        public int SampleFreq = 0;
        public int Battery { get; set; }


        MicroSecondsTimer _timer;
        /// <summary>
        /// Timer reading in ms at which the current samples-per-second window began.
        /// </summary>
        double _freqTmpTimer;


        enum CMD
        {
            Frame,
            FrameErr,
        }





        SmEmgFrameStream[] _streams;
        IIRFilter[] _filters;
        bool _firstFrameReceived;
        int _samplingFrequency;
        int _expectedTimePeriod_us;
        bool _demo;

        public bool Debug
        {
            get
            {
                return _clc.EnableDebug;
            }
            set
            {
                _clc.EnableDebug = value;
            }
        }

        /// <summary>
        /// streamUid must hold at least channels entries. Any exception is logged twice, once
        /// plainly and once with all the arguments, then rethrown.
        /// </summary>
        public SmEmgDecoder(int numberOfSamples, int channels, int emgId, int[] streamUid, ref MicroSecondsTimer timer, int samplingFrequency, double filterCutoff, bool filterEnabled, bool demo, int battery)
        {

            try
            {
                try
                {
                    _firstFrameReceived = false;
                    GlobalSamplesCount = 0;
                    GlobalErrorsCount = 0;
                    _localSamplesCount = 0;
                    _numberOfSamples = numberOfSamples;
                    _numberOfChannels = channels;
                    _emgId = emgId;
                    _streamUid = streamUid;
                    _dataFrameSize = FRAME_HEAD_SIZE + (numberOfSamples * SAMPLE_SIZE * channels) + FRAME_TAIL_SIZE;
                    _decodeBufferTmp = new byte[_dataFrameSize];
                    _bufferedSamples = new double[channels, numberOfSamples];
                    _timer = timer;
                    _samplingFrequency = samplingFrequency;
                    // Integer division: 1000 Hz gives 1000 µs, 3000 Hz gives 333 µs, and 0 throws
                    // DivideByZeroException.
                    _expectedTimePeriod_us = (1000000 / samplingFrequency);
                    _demo = demo;
                    _demoCounter = 0;
                    _initNewStreams();
                    _clc.EnableDebug = false;
                    Battery = battery;
                    AnotarLogger.Debug("Creating array of filters...");
                    AnotarLogger.Debug("Creating filters...");
                    CreateFilters(filterCutoff);
                    EnableFilter = filterEnabled;
                    AnotarLogger.Debug("Filters created");

                }
                catch (Exception ex)
                {
                    AnotarLogger.ErrorException(ex.Message, ex);
                    throw;
                }
            }
            catch (Exception ex)
            {
                var m = String.Format("Exception occurred in 'Void .ctor(Int32, Int32, Int32, Int32[], MicroSecondsTimer&, Int32, Double, Boolean, Boolean, Int32)'.  numberOfSamples '{0}' channels '{1}' emgId '{2}' streamUid '{3}' timer '{4}' samplingFrequency '{5}' filterCutoff '{6}' filterEnabled '{7}' demo '{8}' battery '{9}'", numberOfSamples, channels, emgId, streamUid, timer, samplingFrequency, filterCutoff, filterEnabled, demo, battery);
                if (AnotarLogger.IsErrorEnabled) AnotarLogger.ErrorException(m, ex);

                throw;
            }
        }

        /// <summary>
        /// Replaces every channel's filter with a new one, discarding the old filters' state;
        /// SetFilterCutoff adjusts the existing filters instead.
        /// </summary>
        public void CreateFilters(double f_cutoff)
        {
            try
            {
                _filters = new IIRFilter[_numberOfChannels];
                for (int ch = 0; ch < _numberOfChannels; ch++)
                {
                    _filters[ch] = IIRFilter.FirstOrder(f_cutoff, _samplingFrequency);
                }
            }
            catch (Exception ex)
            {
                var m = String.Format("Exception occurred in 'Void CreateFilters(Double)'.  f_cutoff '{0}'", f_cutoff);
                if (AnotarLogger.IsErrorEnabled) AnotarLogger.ErrorException(m, ex);

                throw;
            }
        }

        /// <summary>
        /// Each filter keeps its last output, so the samples that follow carry on without a jump.
        /// </summary>
        public void SetFilterCutoff(double f_cutoff)
        {
            foreach (var filter in _filters)
            {
                filter.SetCutOffFreq(f_cutoff, _samplingFrequency);
            }
        }

        int _demoCounter;
        /// <summary>
        /// Fresh streams reuse the configured uids; the previous array stays with whoever received
        /// it from Decode.
        /// </summary>
        private void _initNewStreams()
        {
            _streams = new SmEmgFrameStream[_numberOfChannels];
            for (int i = 0; i < _numberOfChannels; i++)
            {
                _streams[i] = new SmEmgFrameStream(_streamUid[i]);
            }
        }


        /// <summary>
        /// Appends the first readed bytes of buf, and a partial frame carries over to the next
        /// call. Returns the accumulated streams, then starts new ones, only when returnValue is
        /// true and channel 0 has samples; otherwise returns null and keeps accumulating.
        /// </summary>
        public SmEmgFrameStream[] Decode(byte[] buf, int readed, bool returnValue)
        {
            try
            {
                var block = buf.Take(readed).ToArray();
                _dataStreamQueue.AddRange(block);

                // Each pass consumes one byte, except after a bad byte inside a frame, which is
                // re-read once in SearchHead, so the loop ends when the queue is exhausted.
                while (_queueIdx < _dataStreamQueue.Count)
                {
                    var currentByte = _dataStreamQueue[_queueIdx];

                    switch (_decodeStatus)
                    {
                        case DecodeStatus.SearchHead:
                            bool isHead = false;

                            if (IsHeadOf_DataFrame(currentByte))
                            {
                                isHead = true;
                                _decodeStatus = DecodeStatus.Frame;
                            }
                            else if (IsHeadOf_BatteryFrame(currentByte))
                            {
                                isHead = true;
                                _decodeStatus = DecodeStatus.Battery;
                            }

                            // The head byte goes to index 0 because it carries timestamp bits and
                            // is part of the checksum sum.
                            if (isHead)
                            {
                                for (int i = 0; i < _decodeBufferTmp.Length; i++)
                                    _decodeBufferTmp[i] = 0;
                                _decodeBufferTmpIdx = 0;
                                _decodeBufferTmp[_decodeBufferTmpIdx++] = currentByte;
                            }
                            else
                            {
                                _resetDecodeStreamOnError();
                                if (_firstFrameReceived)
                                {
                                    GlobalErrorsCount++;
                                }
                                else
                                {
                                    // Before the first frame, non-head bytes count as start-up
                                    // noise and are not errors, until more than a frame's length
                                    // of queue has been scanned.
                                    if (_queueIdx > this._dataFrameSize)
                                    {
                                        _firstFrameReceived = true;
                                    }
                                }
                            }

                            _queueIdx++;
                            break;

                        case DecodeStatus.Frame:
                            if (!IsValidFrameByte(currentByte))
                            {
                                // The byte is read again as a possible head of the next frame.
                                _resetDecodeStreamOnError();
                                GlobalErrorsCount++;

                                continue;
                            }
                            // Index _dataFrameSize-1 holds the checksum, so the byte stored there
                            // completes the frame.
                            if (_decodeBufferTmpIdx < _dataFrameSize-1)
                            {
                                _decodeBufferTmp[_decodeBufferTmpIdx++] = currentByte;
                                _queueIdx++;
                            }
                            else if (_decodeBufferTmpIdx == _dataFrameSize -1 )
                            {
                                _decodeBufferTmp[_decodeBufferTmpIdx++] = currentByte;
                                _queueIdx++;

                                if (ValidateCrcMod128(_decodeBufferTmp))
                                {
                                    _firstFrameReceived = true;
                                    _t2 = _extractTime();

                                    // The first valid frame after start or an error only records
                                    // its timestamp, because no buffered samples yet have a known
                                    // start time.
                                    if (_t1 > 0)
                                    {
                                        _DecodeSamplesInFrameAndAddToStreams(ref _streams);
                                    }

                                    _localSamplesCount += _numberOfSamples;
                                    GlobalSamplesCount += _numberOfSamples;
                                    // Order matters: the previous frame's samples are emitted
                                    // first, then this frame's samples overwrite the buffer, and
                                    // only then does _t1 advance.
                                    _bufferizeSamples();
                                    _t1 = _t2;

                                    _resetDecodeStream();
                                    // Only completed frames trim the queue; consumed bytes are
                                    // removed and _queueIdx goes back to 0.
                                    _cleanQueue();

                                }
                                else
                                {
                                    GlobalErrorsCount++;
                                    // After a checksum failure the next good frame restarts the
                                    // time base, and the samples of the frame buffered before it
                                    // are never emitted.
                                    _resetDecodeStreamOnError();
                                }
                            }
                            else
                            {
                                AnotarLogger.Trace("YOU SHOULD NOT BE HERE");

                            }



                            break;

                        case DecodeStatus.Battery:
                            if (!IsValidFrameByte(currentByte))
                            {
                                // The byte is read again as a possible head of the next frame.
                                _resetDecodeStreamOnError();
                                GlobalErrorsCount++;

                                continue;

                            }


                            if (_decodeBufferTmpIdx < BATTERY_FRAME_SIZE - 1)
                            {
                                _decodeBufferTmp[_decodeBufferTmpIdx++] = currentByte;
                                _queueIdx++;

                            }
                            else if (_decodeBufferTmpIdx == BATTERY_FRAME_SIZE -1)
                            {
                                _decodeBufferTmp[_decodeBufferTmpIdx++] = currentByte;
                                _queueIdx++;

                                if (ValidateCrcMod128(_decodeBufferTmp, BATTERY_FRAME_SIZE))
                                {
                                    // Every byte after the head passed IsValidFrameByte, so
                                    // Battery ranges from 0 to 127.
                                    Battery = _decodeBufferTmp[1];
                                    _resetDecodeStream();
                                    _cleanQueue();

                                }
                                else
                                {
                                    GlobalErrorsCount++;
                                    _resetDecodeStreamOnError();
                                }
                            }
                            else
                            {
                                AnotarLogger.Trace("YOU SHOULD NOT BE HERE");
                            }


                            break;

                        default:
                            break;
                    }

                    // Checked once per byte, so a window closes at the first byte processed after
                    // one second, and SampleFreq keeps its old value while no data arrives.
                    if ((_timer.Elapsed.TotalMilliseconds - _freqTmpTimer) >= 1000)
                    {
                        SampleFreq = _localSamplesCount;
                        _localSamplesCount = 0;
                        _freqTmpTimer = _timer.Elapsed.TotalMilliseconds;
                    }
 
                }

                if (_streams[0].Samples.Count > 0 & returnValue)
                {
                    var b =  _streams;
                    _initNewStreams();
                    return b;
                }

                return null;
            }
            catch (Exception ex)
            {
                var m = String.Format("Exception occurred in 'SmEmgFrameStream[] Decode(Byte[], Int32, Boolean)'.  buf '{0}' readed '{1}' returnValue '{2}'", buf, readed, returnValue);
                if (AnotarLogger.IsErrorEnabled) AnotarLogger.ErrorException(m, ex);

                throw;
            }
        }

        void _cleanQueue()
        {
            try
            {
                _dataStreamQueue.RemoveRange(0, _queueIdx);
                _queueIdx = 0;
            }
            catch (Exception ex)
            {
                var m = String.Format("Exception occurred in 'Void _cleanQueue()'. ");
                if (AnotarLogger.IsErrorEnabled) AnotarLogger.ErrorException(m, ex);

                throw;
            }
        }



        /// <summary>
        /// Spreads the buffered samples evenly from _t1 to _t2. Example: _t1 = 1000 and _t2 = 1100
        /// with 10 samples give deltaTime 10 ms and 1 ms per sample.
        /// </summary>
        void _DecodeSamplesInFrameAndAddToStreams(ref SmEmgFrameStream[] streams)
        {


            double deltaTime = (0.1 * (_t2 - _t1));

            double deltaTimeOfEachSample = deltaTime / _numberOfSamples;

            for (int ch = 0; ch < _numberOfChannels; ch++)
            {

                SmEmgFrameSample[] samp = new SmEmgFrameSample[_numberOfSamples];
                for (int i = 0; i < _numberOfSamples; i++)
                {
                    // Continuing the example, sample 3 gets 1000 * (100 + 3) = 103000 µs.
                    long time = (long)(1000 * (_t1 * 0.1 + (deltaTimeOfEachSample * i)));
                    double sample = _bufferedSamples[ch, i];

                    // The demo counter check below keeps reading the raw value.
                    SmEmgFrameSample s = new SmEmgFrameSample(time, EnableFilter ? _filters[ch].GetValue(sample) : sample, streams[ch].StreamUid, _expectedTimePeriod_us);

                    // In demo mode channel 0 is expected to count up by one modulo 4096; a jump is
                    // recorded as SkipedPacket and the counter resynchronises. Example: counter 10
                    // and sample 14 expect 11, so SkipedPacket is 3. Counter 4094 and sample 2
                    // expect 4095, so it is 2 + 4096 - 4095 = 3.
                    if (_demo && ch == 0)
                    {
                        _demoCounter = (_demoCounter + 1) % 4096;
                        if (sample != _demoCounter)
                        {
                            if (sample > _demoCounter)
                            {
                                s.SkipedPacket = (int)sample - _demoCounter;
                            }
                            else
                            {
                                s.SkipedPacket = ((int)sample + 4096 - _demoCounter);
                            }
                            _demoCounter = (int)sample;

                        }



                        
                    }

                    double calcDiffTime = deltaTime * 1000;
                    // Positive when samples arrive faster than expected. Example: 1000 µs
                    // expected, with 10 samples spanning 9.5 ms, gives 950 µs each and (1000 -
                    // 950) / 1000 * 100 = 5%.
                    s.deviation_perc = ((_expectedTimePeriod_us - (calcDiffTime/_numberOfSamples))/_expectedTimePeriod_us)*100;

                    samp[i] = s;
                }
                streams[ch].Samples.AddRange(samp);
            }




        }

        /// <summary>
        /// Samples are interleaved by channel. With 4 channels, sample 1 of channel 2 sits at 4 +
        /// 1*8 + 2*2 = 16 and 17.
        /// </summary>
        void _bufferizeSamples()
        {
            int dataPosition = _numberOfChannels * SAMPLE_SIZE;

            for (int sampleNumber = 0; sampleNumber < (_numberOfSamples); sampleNumber++)
            {
                for (int ch = 0; ch < (_numberOfChannels); ch++)
                {
                    var s_id = FRAME_HEAD_SIZE + sampleNumber * dataPosition + ch * SAMPLE_SIZE;
                    var s_id2 = s_id + 1;

                    short sample = Compose(_decodeBufferTmp, s_id, s_id2);


                    
                    _bufferedSamples[ch, sampleNumber] = sample;

                }
            }
        }

        void _resetDecodeStream()
        {
            _decodeBufferTmpIdx = 0;
            _decodeStatus = DecodeStatus.SearchHead;
        }

        /// <summary>
        /// Also clears _t1, so the next valid frame only restarts timing instead of closing an
        /// interval across the gap.
        /// </summary>
        void _resetDecodeStreamOnError()
        {
            _resetDecodeStream();
            _t1 = -1;
        }


        /// <summary>
        /// Computes b0 * 64 OR b1. Example: 0x02 and 0x05 give 0x80 | 0x05 = 133. Both bytes are
        /// below 0x80, so the result is at most 8191 and never negative.
        /// </summary>
        short Compose(byte[] buff, int idx0, int idx1)
        {
            return (short)((buff[idx0] << 6) | buff[idx1]);
        }

        /// <summary>
        /// Same formula as the overload above, taking the two bytes directly.
        /// </summary>
        short Compose(byte b0, byte b1)
        {
            return (short)(b1 | (b0 << 6));
        }

        /// <summary>
        /// Only bytes below 0x80 may follow a head.
        /// </summary>
        bool IsValidFrameByte(byte b0)
        {
            return (b0 & 0x80) == 0;
        }

        /// <summary>
        /// Any byte from 0xC0 to 0xFF starts a data frame; its low six bits are the top bits of the
        /// timestamp.
        /// </summary>
        bool IsHeadOf_DataFrame(byte b0)
        {
            return ((b0 & 0XC0) == 0xC0);
        }

        /// <summary>
        /// 0x81 has the top bit set but not bit 6, so it matches neither a data head nor a frame
        /// body byte.
        /// </summary>
        bool IsHeadOf_BatteryFrame(byte b0)
        {
            return b0 == 0x81;
        }

        long _extractTimeOld()
        {
            return ((_decodeBufferTmp[1] << 21) | (_decodeBufferTmp[2] << 14) | (_decodeBufferTmp[3] << 7) | (_decodeBufferTmp[4]));
        }

        /// <summary>
        /// Example: bytes 0xC0, 0x00, 0x07, 0x68 give 7 * 128 + 104 = 1000.
        /// </summary>
        long _extractTime()
        {

            return ((_decodeBufferTmp[0] & 0X3F ) << 21) | ((_decodeBufferTmp[1]& 0x7F) << 14) | ((_decodeBufferTmp[2]&0x7F) << 7) | ((_decodeBufferTmp[3]&0x7F));
        }

        enum DecodeStatus
        {
            SearchHead,
            Frame,
            Battery,
            Start
        }

        public bool EnableFilter = true;

        //Decoding help 
        public static byte CrcMod128(ref byte[] buff, bool skipLast = false)
        {
            // Sums bytes as unsigned values and returns the sum modulo 128; skipLast leaves out a
            // trailing checksum byte. Example: 0xC0 and 0x10 sum to 208, giving 80.
            int crc = 0;

            var len = skipLast ? buff.Length - 1 : buff.Length;

            for (int i = 0; i < len; i++)
            {
                byte b = buff[i];
                crc += b;
            }
            
            var k = (byte)(crc % 128);
            return k;
        }

        /// <summary>
        /// Checks the whole buffer, which for a data frame is exactly one frame long.
        /// </summary>
        public static bool ValidateCrcMod128(byte[] buff)
        {
            return ValidateCrcMod128(buff, buff.Length);
        }

        /// <summary>
        /// The sum of the first len-1 bytes modulo 128 must equal byte len-1. Example: head 0x81
        /// and value 50 sum to 179, so the checksum byte must be 51.
        /// </summary>
        public static bool ValidateCrcMod128(byte[] buff, int len)
        {
            int crc = 0;
            for (int i = 0; i < len - 1; i++)
            {
                byte b = buff[i];
                crc += b;
            }
            var k = (byte)(crc % 128);
            if (buff.Length == 0)
                return false;
            else
                return k == buff[len - 1];
        }


 

    }
}
