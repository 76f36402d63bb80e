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
    internal bool Pending => pending;

    internal void Request(Visit visit, int? kingdom = null,
        VisitOrigin origin = VisitOrigin.Unknown)
    {
        if (Dispatched)
            return;
        pending = true;
        if (visit.Finished)
            return;
        if (kingdom is int identity && (visit.kingdom < 0 ||
                origin == VisitOrigin.Invitation &&
                (visit.origin is VisitOrigin.Daily or VisitOrigin.Booking)))
            visit.kingdom = identity;
        // Origin only moves up the enum order, so a weaker later request cannot downgrade it.
        if (origin > visit.origin)
            visit.origin = origin;
    }

    internal ArrivalAction Take(Visit visit, bool busy)
    {
        if (!pending || busy)
            return ArrivalAction.Wait;
        pending = false;
        Dispatched = true;
        if (visit.declined || visit.rewardInSave)
            return ArrivalAction.Complete;
        return visit.Finished ? ArrivalAction.RestoreItem :
            ArrivalAction.StartVisit;
    }
}
