/*
 * Tracks the most recent navigation by its id and turns its completion report into an outcome.
 * Reports for an id that is stale, blocked, or not yet started are ignored. BeginRequest arms the
 * tracker, Starting adopts an id, DocumentReady marks the loaded document, and Complete classifies
 * the end.
 */
namespace Elvivia.Trade
{
    sealed class NavigationTracker
    {
        ulong active;
        bool awaitingStart = true;
        bool blocked;
        bool documentReady;

        internal void BeginRequest()
        {
            awaitingStart = true;
            blocked = false;
            documentReady = false;
        }

        internal bool Starting(ulong id, bool allowed)
        {
            // While waiting for a start, a repeated start of the id that is already active is
            // rejected, so the old navigation is not adopted again.
            if (awaitingStart && id == active) return false;
            if (awaitingStart || id != active) documentReady = false;
            active = id;
            awaitingStart = false;
            // A start that is not allowed marks the navigation blocked, so Current rejects its
            // later reports.
            blocked = !allowed;
            return true;
        }

        internal bool DocumentReady(ulong id)
        {
            if (!Current(id)) return false;
            documentReady = true;
            return true;
        }

        internal NavigationOutcome Complete(ulong id, bool success, string error,
            int httpStatus)
        {
            if (!Current(id)) return NavigationOutcome.Ignore;
            if (httpStatus >= 400) return NavigationOutcome.Failed;
            if (success) return NavigationOutcome.Ready;
            // A cancel counts as interrupted. So does an abort that comes after the document
            // loaded with a 2xx status. Any other unsuccessful end is Failed.
            if (error == "OperationCanceled" || (error == "ConnectionAborted"
                && documentReady && httpStatus >= 200 && httpStatus < 300))
                return NavigationOutcome.Interrupted;
            return NavigationOutcome.Failed;
        }

        bool Current(ulong id) { return !awaitingStart && !blocked && active == id; }
    }
}
