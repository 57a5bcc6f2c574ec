/*
 * Averages each channel's samples over a timed window to produce a per-channel offset. Start arms
 * the window. The first Calib call after Start stamps the start time and replaces the per-channel
 * lists, and every call appends the channels' current samples. The call that finds more than the
 * window elapsed computes the averages, disarms and returns true. GetCalibData returns those
 * averages, or zeros until a window completes.
 */
using SmartEmgLib.Timers;
using System.Collections.Generic;
using System.Linq;


namespace SmartEmgLib._SmEmg
{
    public class StreamD   
    {
        /// <summary>
        /// Samples gathered for one channel during the current window.
        /// </summary>
        public List<double> Data = new List<double>();
    }
    
    class SmEmgCalib
    {
        /// <summary>
        /// Per-channel averages from the last completed window; all zeros until one completes.
        /// </summary>
        double[] _calibData;
        bool _startCalib;
        int _calibTime_ms;
        StreamD[] _calibList;
        SmEmgFrameStream[] _calib;
        bool _calibFirstLoop;
        /// <summary>
        /// Timer reading in ms taken by the first Calib call of the window.
        /// </summary>
        double _startCalib_ms;
        long _startTimeGlobal_ms;
        long _startTime_ms;
        int _nChannels;
        MicroSecondsTimer _mainTimer;

        public SmEmgCalib(MicroSecondsTimer mainTimer, int nChannels)
        {
            _mainTimer = mainTimer;
            _nChannels = nChannels;
            _calibList = new StreamD[nChannels];
            _calibData = new double[nChannels];
            for (int i = 0; i < nChannels; i++)
            {
                _calibData[i] = 0;
            }

        }

        /// <summary>
        /// The clock starts at the next Calib call, not here. Calling Start during a window
        /// restarts it with empty lists.
        /// </summary>
        public void Start(int ms = 1000)
        {
            _calibTime_ms = ms;
            _startCalib = true;
            _calibFirstLoop = false;

        }

        private void _initStream()
        {        
            for (int i = 0; i < _calibList.Length; i++)
            {
                _calibList[i] = new StreamD();
            }

        }

        /// <summary>
        /// Returns true when calib was already done
        /// </summary>
        /// <param name="streams"></param>
        /// <returns></returns>
        public bool Calib(SmEmgFrameStream[] streams)
        {
            
            if (_startCalib)
            {



                if (!_calibFirstLoop)
                {
                    _startCalib_ms = Now_ms();
                    _calibFirstLoop = true;

                    _initStream();
                }

                //add samples in order to do the calibration average
                for (int i = 0; i < _nChannels; i++)
                {
                    // streams must hold at least _nChannels entries; each call adds its whole
                    // batch, so the average weighs every sample equally, not every call.
                    _calibList[i].Data.AddRange(streams[i].GetSampleAsArrayofDouble());
                }


                // Strictly greater: with the default 1000 ms, a call at 1000.0 ms keeps collecting
                // and one at 1000.1 ms finishes.
                if (Now_ms() - _startCalib_ms > _calibTime_ms)
                {
                    _startCalib = false;
                    _calibFirstLoop = false;
                    var t = new List<double>();
                    foreach (var current in _calibList)
                    {
                        // Average throws InvalidOperationException on an empty list, so every
                        // channel needs at least one sample in the window.
                        t.Add(current.Data.Average());
                    }
                    _calibData = t.ToArray();

                    return true;
                }
            }

            // Also returned while no window is armed, so calls before Start do nothing.
            return false;

        }
        public double[] GetCalibData()
        {
            return _calibData;
        }


        double Now_ms()
        {
            return  _mainTimer.Elapsed.TotalMilliseconds;
        }


    }
}
