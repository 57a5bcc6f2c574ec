/*
 * Pairs a decoded frame with its status, both fixed at construction.
 */
namespace SmartEmgLib._SmEmg
{
    public class SmEmgResponse
    {
        public readonly SmEmgFrame Frame;
        public readonly SmEmgStatus Status;

        public SmEmgResponse(SmEmgFrame frame, SmEmgStatus status)
        {
            this.Frame = frame;
            this.Status = status;
        }
    }
}
