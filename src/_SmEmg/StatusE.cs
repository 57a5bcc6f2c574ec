/*
 * Lists states, mostly pairs of an in-progress step and its finished result.
 */
namespace SmartEmgLib._SmEmg
{
    public enum StatusE { InSearch, SearchDone, InStatusUpdating, UpdateDone, InDisconnection, Disconnected, InConnection, Connected, InSyncing, Synced, InStarting, Started, Saving, InStopping, Stopped }
}
