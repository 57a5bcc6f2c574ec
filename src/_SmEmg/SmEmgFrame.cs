/*
 * Pairs an EMG id with its per-channel streams. ToString shows the id and the first sample of the
 * first stream, and tolerates a null Streams or an empty list.
 */
using System.Linq;
using System.Runtime.CompilerServices;

namespace SmartEmgLib._SmEmg
{
    public class SmEmgFrame
    {
        
        public int EmgId { get; set;}
        public SmEmgFrameStream[] Streams { get; set; }

        public SmEmgFrame(int id)
        {
            EmgId = id;
        }

        public SmEmgFrame(int emgId, SmEmgFrameStream[] streams)
        {
            EmgId = emgId;
            Streams = streams;
        }
        

        public override string ToString()
        {
            return string.Format(" EMG{0}: ch0{1} ", EmgId, Streams?.FirstOrDefault()?.Samples.FirstOrDefault());
        }


    }






}
