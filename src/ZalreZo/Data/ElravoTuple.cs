/*
 * Mutable tuples of two to five typed items. Each can be read and written by property, by 1-based
 * index through Set, or as a whole object list through GetAsList and SetFromList. Every size
 * repeats the same members, and only the two-item version implements IElravoTuple.
 */
using System;
using System.Collections.Generic;

namespace ZalreZo.Data {
#region Tuple classes

  /// <summary>
  /// Only this size implements IElravoTuple; the larger ones offer the same members without the
  /// interface.
  /// </summary>
  public class ElravoTuple<T1, T2> : IElravoTuple {
    public ElravoTuple() { }

    public ElravoTuple(T1 aValue1, T2 aValue2) {
      Item1 = aValue1;
      Item2 = aValue2;
    }
    public T1 Item1 { get; set; }
    public T2 Item2 { get; set; }
    /// <summary>
    /// Always 2 here; SetFromList uses it to check the list size.
    /// </summary>
    public int GetDimensions() {
      return 2;
    }
    public IList<object> GetAsList() {
      // Returns a new list on each call with value-type items boxed, so editing the list does not
      // change the tuple.
      return new List<object> { Item1, Item2 };
    }
    /// <summary>
    /// Indexes are 1-based, so 1 sets Item1 and 0 throws. A value of the wrong type throws
    /// InvalidCastException, and null for a value-type item throws NullReferenceException.
    /// </summary>
    public void Set(int aIndex, object aValue) {
      switch (aIndex) {
        case 1:
          Item1 = (T1)aValue;
          return;
        case 2:
          Item2 = (T2)aValue;
          return;
        default:
          throw new IndexOutOfRangeException("Invalid Item index for Tuple setter");
      }
    }

    public void SetFromList(IList<object> aValues) {
      // The list must hold exactly as many entries as the tuple has items, and index 0 goes to
      // Item1.
      if (aValues.Count != this.GetDimensions()) {
        throw new ArgumentException("Wrong sized list for ElravoTuple");
      }
      // Items are assigned in order, so a failing cast on a later item leaves the earlier items
      // already changed.
      Item1 = (T1)aValues[0];
      Item2 = (T2)aValues[1];
    }
  }

  /// <summary>
  /// Same pattern with three items, but not an IElravoTuple.
  /// </summary>
  public class ElravoTuple<T1, T2, T3> {
    public ElravoTuple() { }

    public ElravoTuple(T1 aValue1, T2 aValue2, T3 aValue3) {
      Item1 = aValue1;
      Item2 = aValue2;
      Item3 = aValue3;
    }

    public T1 Item1 { get; set; }
    public T2 Item2 { get; set; }
    public T3 Item3 { get; set; }
    public int GetDimensions() {
      return 3;
    }
    public IList<object> GetAsList() {
      // A fresh boxed copy of the items, in order.
      return new List<object> { Item1, Item2, Item3 };
    }
    /// <summary>
    /// Requires exactly three entries, and a bad cast partway leaves the earlier items set.
    /// </summary>
    public void SetFromList(IList<object> aValues) {
      if (aValues.Count != this.GetDimensions()) {
        throw new ArgumentException("Wrong sized list for ElravoTuple");
      }
      Item1 = (T1)aValues[0];
      Item2 = (T2)aValues[1];
      Item3 = (T3)aValues[2];
    }
    /// <summary>
    /// Uses 1-based indexes; 0 or anything above 3 throws IndexOutOfRangeException.
    /// </summary>
    public void Set(int aIndex, object aValue) {
      switch (aIndex) {
        case 1:
          Item1 = (T1)aValue;
          return;
        case 2:
          Item2 = (T2)aValue;
          return;
        case 3:
          Item3 = (T3)aValue;
          return;
        default:
          throw new IndexOutOfRangeException("Invalid Item index for Tuple setter");
      }
    }
  }

  /// <summary>
  /// Four-item variant with the same rules as the smaller ones.
  /// </summary>
  public class ElravoTuple<T1, T2, T3, T4> {
    public ElravoTuple() { }

    public ElravoTuple(T1 aValue1, T2 aValue2, T3 aValue3, T4 aValue4) {
      Item1 = aValue1;
      Item2 = aValue2;
      Item3 = aValue3;
      Item4 = aValue4;
    }

    public T1 Item1 { get; set; }
    public T2 Item2 { get; set; }
    public T3 Item3 { get; set; }
    public T4 Item4 { get; set; }
    public int GetDimensions() {
      return 4;
    }
    public IList<object> GetAsList() {
      return new List<object> { Item1, Item2, Item3, Item4 };
    }
    /// <summary>
    /// Exactly four entries are required, assigned in order.
    /// </summary>
    public void SetFromList(IList<object> aValues) {
      if (aValues.Count != this.GetDimensions()) {
        throw new ArgumentException("Wrong sized list for ElravoTuple");
      }
      Item1 = (T1)aValues[0];
      Item2 = (T2)aValues[1];
      Item3 = (T3)aValues[2];
      Item4 = (T4)aValues[3];
    }
    /// <summary>
    /// Accepts indexes 1 to 4.
    /// </summary>
    public void Set(int aIndex, object aValue) {
      switch (aIndex) {
        case 1:
          Item1 = (T1)aValue;
          return;
        case 2:
          Item2 = (T2)aValue;
          return;
        case 3:
          Item3 = (T3)aValue;
          return;
        case 4:
          Item4 = (T4)aValue;
          return;
        default:
          throw new IndexOutOfRangeException("Invalid Item index for Tuple setter");
      }
    }
  }

  /// <summary>
  /// Five-item variant with the same rules.
  /// </summary>
  public class ElravoTuple<T1, T2, T3, T4, T5> {
    public ElravoTuple() { }

    public ElravoTuple(T1 aValue1, T2 aValue2, T3 aValue3, T4 aValue4, T5 aValue5) {
      Item1 = aValue1;
      Item2 = aValue2;
      Item3 = aValue3;
      Item4 = aValue4;
      Item5 = aValue5;
    }

    public T1 Item1 { get; set; }
    public T2 Item2 { get; set; }
    public T3 Item3 { get; set; }
    public T4 Item4 { get; set; }
    public T5 Item5 { get; set; }
    public int GetDimensions() {
      return 5;
    }
    public IList<object> GetAsList() {
      return new List<object> { Item1, Item2, Item3, Item4, Item5 };
    }
    /// <summary>
    /// Exactly five entries are required.
    /// </summary>
    public void SetFromList(IList<object> aValues) {
      if (aValues.Count != this.GetDimensions()) {
        throw new ArgumentException("Wrong sized list for ElravoTuple");
      }
      Item1 = (T1)aValues[0];
      Item2 = (T2)aValues[1];
      Item3 = (T3)aValues[2];
      Item4 = (T4)aValues[3];
      Item5 = (T5)aValues[4];
    }
    /// <summary>
    /// Accepts indexes 1 to 5; anything else throws IndexOutOfRangeException.
    /// </summary>
    public void Set(int aIndex, object aValue) {
      switch (aIndex) {
        case 1:
          Item1 = (T1)aValue;
          return;
        case 2:
          Item2 = (T2)aValue;
          return;
        case 3:
          Item3 = (T3)aValue;
          return;
        case 4:
          Item4 = (T4)aValue;
          return;
        case 5:
          Item5 = (T5)aValue;
          return;
        default:
          throw new IndexOutOfRangeException("Invalid Item index for Tuple setter");
      }
    }
  }

  #endregion Tuple classes

}
