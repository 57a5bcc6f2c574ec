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
            // Throws if Streams is null or the first stream is empty.
            return string.Format(" EMG{0}: ch0{1} ", EmgId, Streams[0].Samples[0]);
        }


    }






}
