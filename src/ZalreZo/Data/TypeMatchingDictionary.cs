/*
 * Values keyed by type; GetBestMatch finds the entry of the given type or of its nearest
 * registered base type.
 */
using System;
using System.Collections.Generic;

namespace ZalreZo.Data {
  public class TypeMatchingDictionary<T> : Dictionary<Type, T> {
    /// <summary>
    /// Walks from the type up its base types; default(T) when none of them is registered.
    /// </summary>
    public T GetBestMatch(Type aType) {
      for (Type lType = aType; lType != null; lType = lType.BaseType) {
        T lValue;
        if (TryGetValue(lType, out lValue)) {
          return lValue;
        }
      }
      return default(T);
    }
  }
}
