/*
 * Tests SmFrameOrchestrator with two streams in queue mode. Frames come out only once both streams
 * have reached a common frame id, and a stream lacking an id repeats its last value. Samples
 * builds values that show their origin, and queued frames must match those pushed out.
 */
using System.Linq;
using SmartEmgLib._SmEmg;
using Xunit;

namespace SmartEmgLib.Tests
{
    public class OrchestratorTests
    {
        static SmEmgFrameSample[] Samples(int streamId, params int[] frameIds)
        {
            // Each sample's time is id × 2000 µs and its value is 100 × stream + id. Stream 1 at
            // id 13 thus gives 113 at 26000 µs.
            return frameIds.Select(id => new SmEmgFrameSample(id * 2000L, 100 * streamId + id, streamId, 2000)).ToArray();
        }

        [Fact]
        public void Streams_AreAlignedOnTheirFirstCommonFrame_AndAMissingSampleRepeatsTheLastOne()
        {
            var orchestrator = new SmFrameOrchestrator(2, DataModeE.Queue, 30, 500);

            Assert.Null(orchestrator.PushValue(Samples(0, 10, 11, 12, 13)));
            // Stream 1 has no 10 or 12, so 11 is the first id both streams share.
            Assert.Null(orchestrator.PushValue(Samples(1, 11, 13)));
            Assert.True(orchestrator.IsSynced);
            var frames = orchestrator.PushValue(Samples(0, 14)).Concat(orchestrator.PushValue(Samples(1, 14))).ToArray();

            Assert.Equal(new[] { 11, 12, 13, 14 }, frames.Select(f => f.FrameId));
            // One sample period (500 Hz) apart, at the time of their samples, whatever the event rate.
            Assert.Equal(new double[] { 22000, 24000, 26000, 28000 }, frames.Select(f => f.Time_us));
            Assert.Equal(new double[] { 11, 111 }, frames[0].Samples);
            // Frame 12 is absent from stream 1, so its last value, 111, is repeated.
            Assert.Equal(new double[] { 12, 111 }, frames[1].Samples);
            Assert.Equal(new double[] { 13, 113 }, frames[2].Samples);
            Assert.Equal(new double[] { 14, 114 }, frames[3].Samples);
            // The same frames, in the same order, are also held in the queue.
            Assert.Equal(frames, orchestrator.GetQueueFrames(false, SmEmg.AmpGainE.HighGain));
        }

        [Fact]
        public void AStreamThatEndsBeforeAnotherBegins_WaitsForTheCommonFrame()
        {
            var orchestrator = new SmFrameOrchestrator(2, DataModeE.Queue, 30, 500);

            Assert.Null(orchestrator.PushValue(Samples(0, 10, 11)));
            // Stream 0 ends at 11 and stream 1 begins at 20, so no common id exists yet.
            Assert.Null(orchestrator.PushValue(Samples(1, 20, 21)));
            Assert.False(orchestrator.IsSynced);
            Assert.Null(orchestrator.PushValue(Samples(0, 20, 21)));

            Assert.True(orchestrator.IsSynced);
            // Ids 10 and 11 of stream 0 are never output; output starts at 20, the first shared
            // id.
            Assert.Equal(new[] { 20, 21, 22 }, orchestrator.PushValue(Samples(0, 22)).Concat(orchestrator.PushValue(Samples(1, 22))).Select(f => f.FrameId));
        }
    }
}
