namespace DailyCaravan;

/// <summary>
/// Gates one day's supplemental caravan. Requests gather while it is pending, and the first Take
/// that finds the game idle dispatches it; after that, every request is ignored.
/// </summary>
sealed class Arrival
{
  bool pending;

  internal bool Dispatched { get; private set; }

  /// <summary>True while a requested caravan waits to start.</summary>
  internal bool Pending => pending;

  /// <summary>Merge a caravan request. Does nothing once the active visit has been dispatched.</summary>
  internal void Request(Visit visit, int? kingdom = null, VisitOrigin origin = VisitOrigin.Unknown)
  {
    if (Dispatched)
      return;
    pending = true;
    // A finished visit keeps its recorded kingdom and origin. The request only marks it pending so
    // its outcome can be replayed.
    if (visit.Finished)
      return;
    // An invitation names its kingdom and replaces one chosen for a
    // scheduled caravan; otherwise the first named kingdom is kept.
    if (kingdom != null
        && (visit.kingdom < 0
          || (origin == VisitOrigin.Invitation
            && (visit.origin == VisitOrigin.Daily || visit.origin == VisitOrigin.Booking))))
      visit.kingdom = kingdom.Value;
    // Origin only rises in enum order, so the highest-ranked request seen wins.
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
    return visit.Finished ? ArrivalAction.RestoreItem : ArrivalAction.StartVisit;
  }
}
