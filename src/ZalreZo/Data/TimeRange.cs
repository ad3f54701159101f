/*
 * A period from Start to End, both included. Ranges sort by start, then by end.
 */
using System;

namespace ZalreZo.Data {
  public class TimeRange : IComparable<TimeRange> {
    public DateTime Start { get; set; }
    public DateTime End { get; set; }

    public TimeRange(DateTime aStart, DateTime aEnd) {
      Start = aStart;
      End = aEnd;
    }

    public int CompareTo(TimeRange aOther) {
      int lResult = Start.CompareTo(aOther.Start);
      return lResult != 0 ? lResult : End.CompareTo(aOther.End);
    }

    /// <summary>
    /// Ranges that only touch at one end count as overlapping.
    /// </summary>
    public bool OverlapsWith(TimeRange aOther) {
      return Start <= aOther.End && aOther.Start <= End;
    }

    /// <summary>
    /// Widens this range to cover the other one as well.
    /// </summary>
    public void MergeWith(TimeRange aOther) {
      if (aOther.Start < Start) {
        Start = aOther.Start;
      }
      if (aOther.End > End) {
        End = aOther.End;
      }
    }

    public bool Contains(TimeRange aOther) {
      return Start <= aOther.Start && aOther.End <= End;
    }
  }
}
