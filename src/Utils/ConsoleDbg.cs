/*
 * Debug logging helpers. ConsoleDbg sends numbered lines to a named NLog logger only when its
 * EnableDebug flag or a per-call force flag is set. DebugEx builds the same per-byte binary and
 * decimal dump as a string instead of logging it.
 */
using NLog;
using System.Linq;
using System.Text;

namespace SmartEmgLib.Utils
{
    class ConsoleDbg
    {
        static Logger AnotarLogger = NLog.LogManager.GetLogger("SmartEmgLib.Utils.ConsoleDbg");
        /// <summary>
        /// Static, so the row number is shared by all instances and keeps counting across them.
        /// </summary>
        private static long row = 0;
        public bool EnableDebug;

        public ConsoleDbg() { }
        public ConsoleDbg(bool enable)
        {
            this.EnableDebug = enable;
        }

        public void Dbg(byte d, string header = "", bool force = false)
        {
            Dbg($"{header}" + "b:" + BinaryHelper.ToBinary(d) + $" val:{d}", force);
        }
        public void DbgNL(bool force = false)
        {
            if(this.EnableDebug | force)
            {
                AnotarLogger.Debug("\n");
            }
        }
        public void Dbg(string str, bool force = false)
        {
            if (this.EnableDebug | force)
            {
                // Row 7 gives "  7> text"; the number is padded to three characters.
                string output = $"{$"{row}".PadLeft(3)}> {str}";

                AnotarLogger.Debug(output);
                row++;
            }
        }
        public void Dbg(byte[] arr, bool force = false)
        {
            // The blank line and size header ignore force, so they appear only when EnableDebug is
            // set, while each byte line honours force.
            DbgNL();
            int index = 0;
            Dbg($"size:{arr.Length}");
            foreach (var x in arr)
            {
                Dbg(x, $"{index}".PadLeft(3) + ") ", force);
                index++;
            }
        }
    }
    public static class DebugEx
    {
        public static string Dbg(this byte[] arr)
        {
            StringBuilder sb = new StringBuilder();
            int index = 0;
            sb.Append($"size:{arr.Length}");
            sb.Append(" >> ");
            foreach (var x in arr)
            {
                sb.Append(Dbg(x, $"{index}".PadLeft(3) + ") "));
                index++;
            }
            return sb.ToString();
        }
        public static string Dbg(this byte d, string header = "")
        {
            return ($"{header} b:{BinaryHelper.ToBinary(d)} val:{d}");
        }

    }
}
