using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Metadata.W3cXsd2001;

namespace SmartEmgLib.Utils
{
    //https://stackoverflow.com/questions/1261248/net-serial-port-trouble-with-read-and-readbytes

    class StreamReaderUtils
    {
        /// <summary>
        /// Debug is off, so output appears only where force is passed.
        /// </summary>
        ConsoleDbg _clc = new ConsoleDbg(false);

        /// <summary>
        /// Read  a number of bytes.
        /// If after expire_ms  the count of byte is still not reached the method return the buffer.
        /// If the count of byte is reached the value of expire_ms is not used
        /// </summary>
        /// <param name="s">Stream where to read</param>
        /// <param name="count">size of the byte to read</param>
        /// <param name="expire_ms">tiemout read.</param>
        /// <returns></returns>
        public byte[] ReadUntil(ref Stream s, int count, int expire_ms)
        {
            // May return fewer than count bytes. On IOException or ObjectDisposedException, the
            // bytes gathered so far are still returned.
            byte[] data = new byte[count];
            var timer = new Timers.MicroSecondsTimer();
            int loops = 0;
            long elapsed = 0;
            int actualRead = 0;
            // Applies to each single Read, so the total time can exceed expire_ms by up to one
            // read timeout. It is set outside the try, so a stream without timeouts throws to the
            // caller.
            s.ReadTimeout = expire_ms;

            List<byte> ret = new List<byte>();
            timer.Start();
            try
            {
                while (ret.Count < count && elapsed < expire_ms)
                {
                    // Asks only for the bytes still missing, so the result never exceeds count; a
                    // read of 0 adds nothing and the loop waits for the time to run out.
                    actualRead = s.Read(data, 0, (count - ret.Count));
                    // data is reused each loop, so only the first actualRead bytes are fresh.
                    ret.AddRange(data.Take(actualRead));
                    loops++;
                    elapsed = timer.ElapsedMilliseconds;
                    _clc.Dbg($"loops:{loops} byteReadedTot:{ret.Count} readedThisLoop:{actualRead} elapsed:{elapsed}");
                    _clc.Dbg(data.Take(actualRead).ToArray());
                }
            }
            catch (IOException ie)
            {
                _clc.Dbg("IOException");
                _clc.Dbg(ie.ToString());
            }
            catch (ObjectDisposedException ode)
            {
                _clc.Dbg("Disposed Exception");
                _clc.Dbg(ode.ToString());
            }
            return ret.ToArray();
        }

        /// <summary>
        ///  Flush by reading until a data is received from send
        ///  keep in mind that on more recent serial interface (USB) the esp command send can echo.
        /// </summary>
        /// <param name="s">Stream where to read</param>
        /// <param name="expire_ms">tiemout read.</param>
        /// <param name="timeoutPriority">if true, stop at expire_ms even while data is still arriving</param>
        /// <param name="forceDebug">force the debug output</param>
        public void ActiveFlush(ref Stream s, int expire_ms, bool timeoutPriority = false, bool forceDebug = false)
        {
            // Everything read is discarded, in chunks of at most 500 bytes.
            const int RESPONSE_SIZE = 500;
            byte[] data = new byte[RESPONSE_SIZE];
            var timer = new Timers.MicroSecondsTimer();
            int loops = 0;
            long elapsed = 0;
            int actualRead = 0;
            int byteReadedTot = 0;
            int readed = 0;
            timer.Start();
            _clc.Dbg("[Active Flush]", forceDebug);
            

            try
            {
                s.ReadTimeout = expire_ms;
                // Without timeoutPriority, the loop goes on past expire_ms while reads still
                // return data, and stops only after a silent read once the time is up. readed
                // starts at 0, so an expire_ms of 0 or less skips the loop.
                while (/* time has not passed */(!timeoutPriority && readed > 0)
                    ||
                    /* (time has not passed)  */ (elapsed < expire_ms)
                   )
                {
                    try
                    {
                        // read the buffer until ms times of silence 
                        readed = s.Read(data, 0, RESPONSE_SIZE);
                    }
                    catch (IOException)
                    {
                        _clc.Dbg($"[IOException] readed > 0:{readed > 0} ,  elapsed < expire_ms:{elapsed < expire_ms}", forceDebug);

                        // A read timeout counts as silence, that is zero bytes.
                        readed = 0;
                    }

                    loops++;
                    byteReadedTot += readed;
                    elapsed = timer.ElapsedMilliseconds;
                }
                _clc.Dbg($"loops:{loops} byteReadedTot:{byteReadedTot} readedThisLoop:{readed} elapsed:{elapsed}", forceDebug);

                // One extra read after the loop can block up to expire_ms more; its bytes are also
                // dropped, and a timeout here lands in the catch below.
                readed = s.Read(data, 0, RESPONSE_SIZE);
            }
            catch (IOException ioe1)
            {
                _clc.Dbg($"[IOException] readed > 0:{readed > 0} ,  elapsed < expire_ms:{elapsed < expire_ms}", forceDebug);
                _clc.Dbg($"LAST readed:{readed}", forceDebug);
            }
            catch (ObjectDisposedException ode1)
            {
                _clc.Dbg($"[ObjectDisposedException] readed > 0:{readed > 0} ,  elapsed < expire_ms:{elapsed < expire_ms}", forceDebug);
                _clc.Dbg($"LAST readed:{readed}", forceDebug);
            }

            _clc.DbgNL(forceDebug);
        }





        //https://www.codeproject.com/Articles/9807/Convert-String-to-ByteArray-and-vice-versa
        public static byte[] GetStringToBytes(string value)
        {
            // Two hex digits per byte, e.g. "0AFF" gives { 0x0A, 0xFF }; GetBytesToString does the
            // reverse.
            return SoapHexBinary.Parse(value).Value;
        }

        public static string GetBytesToString(byte[] value)
        {
            var fixBuff = new SoapHexBinary(value);
            return fixBuff.ToString();
        }





    }
}
