/*
 * Access to a tuple's items without knowing their types: by 1-based index or as a list.
 */
using System.Collections.Generic;

namespace ZalreZo.Data {
  public interface IElravoTuple {
    int GetDimensions();
    IList<object> GetAsList();
    void Set(int aIndex, object aValue);
    void SetFromList(IList<object> aValues);
  }
}
