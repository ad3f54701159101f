/*
 * Dictionary whose entries keep the order they were added in, as long as none is removed.
 */
using System.Collections.Generic;

namespace ZalreZo.Data {
  public class ListDictionary<TKey, TValue> : Dictionary<TKey, TValue> {
  }
}
