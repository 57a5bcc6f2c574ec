namespace SmartEmgLib._SmEmg
{
    /// <summary>
    /// Captured data reaches callers either through a queue or through raised events.
    /// </summary>
    public enum DataModeE
    {
        Queue,
        Events
    }

    /// <summary>
    /// Decides whether streaming waits for sensor alignment to finish first.
    /// </summary>
    public enum SyncModeE
    {
        /// <summary>
        /// No example synchro
        /// </summary>
        NoSync,
        /// <summary>
        /// Wait until the synchro is performed, so examples are aligned, and then start streaming
        /// </summary>
        SyncThenStart,
        /// <summary>
        /// Start streaming before the end of synchro, examples might not be aligned during the sync procedure.
        /// </summary>
        SyncOnStart
    }
}
