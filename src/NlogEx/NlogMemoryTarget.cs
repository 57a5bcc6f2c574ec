/*
 * Defines an NLog target that renders each log event through its layout and passes the resulting
 * text to any handlers subscribed to its event.
 */
using NLog;
using NLog.Targets;

namespace SmartEmgLib.NlogEx
{


    [Target("TextBoxTarget")]
    public sealed class NlogMemoryTarget : TargetWithLayout
    {
        public delegate void LogHnd(string message);
        public event LogHnd EvtNewMessage;

        public NlogMemoryTarget()
        {
        }

        protected override void Write(LogEventInfo logEvent)
        {
            string logMessage = this.Layout.Render(logEvent);
            EvtNewMessage?.Invoke(logMessage);
        }
    }
}
