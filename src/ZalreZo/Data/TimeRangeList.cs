/*
 * List of time ranges: Normalize sorts them and merges overlapping neighbours in place, and
 * ContainsRange asks whether any single range covers a given range.
 */
using System;
using System.Collections.Generic;

namespace ZalreZo.Data {
  /// <summary>
  /// periods of time: a general structure useful for elravo license information, for example
  /// </summary>
  public class TimeRangeList : List<TimeRange> {

    public void Normalize() {
      TimeRangeList result = new TimeRangeList();

      result.AddRange(this);
      result.Sort();

      this.Clear();

      foreach (TimeRange r in result) {
        // Each sorted range is merged into the last kept range when the two overlap and appended
        // otherwise, which relies on TimeRange's sort order.
        if (Count == 0 || !r.OverlapsWith(this[Count - 1])) {
          Add(r);
          continue;
        }

        this[Count - 1].MergeWith(r);
      }
    }

    public bool ContainsRange(TimeRange pRange) {
      foreach (TimeRange tr in this) {
        if (tr.Contains(pRange)) {
          return true;
        }
      }
      return false;
    }

  }

}
