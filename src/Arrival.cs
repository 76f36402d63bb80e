/*
 * Lets a caravan arrival be dispatched once. Request marks it pending and merges kingdom and
 * origin into the visit. Take consumes it when not busy and picks an action from the visit's
 * state.
 */
namespace DailyCaravan;

internal sealed class Arrival
{
    private bool pending;

    internal bool Dispatched { get; private set; }
    /// <summary>True while a requested caravan waits to start.</summary>
    internal bool Pending => pending;

    /// <summary>
    /// Merge a caravan request. Does nothing once the active visit has been dispatched.
    /// </summary>
    internal void Request(Visit visit, int? kingdom = null,
        VisitOrigin origin = VisitOrigin.Unknown)
    {
        if (Dispatched)
            return;
        pending = true;
        // A finished visit keeps its recorded kingdom and origin. The request only marks it
        // pending so its outcome can be replayed.
        if (visit.Finished)
            return;
        // An invitation names its kingdom and replaces one chosen for a
        // scheduled caravan; otherwise the first named kingdom is kept.
        if (kingdom is int identity && (visit.kingdom < 0 ||
                origin == VisitOrigin.Invitation &&
                (visit.origin is VisitOrigin.Daily or VisitOrigin.Booking)))
            visit.kingdom = identity;
        // Origin only moves up the enum order, so a weaker later request cannot downgrade it.
        if (origin > visit.origin)
            visit.origin = origin;
    }

    /// <summary>Take the next action permitted by the game's current state.</summary>
    internal ArrivalAction Take(Visit visit, bool busy)
    {
        if (!pending || busy)
            return ArrivalAction.Wait;
        pending = false;
        Dispatched = true;
        // A declined visit or a reward already in the save needs nothing more.
        if (visit.declined || visit.rewardInSave)
            return ArrivalAction.Complete;
        return visit.Finished ? ArrivalAction.RestoreItem :
            ArrivalAction.StartVisit;
    }
}
