/*
 * Maps integer text keys to strings and remembers the last successful lookup as a one-entry cache;
 * each mutating member clears that cache before it changes the dictionary.
 */
using System;
using System.Collections.Generic;
using ZalreZo.Manifests;
using ZalreZo.Qml;
using ZalreZo.StaticUtils;
using ZalreZo;
using ZalreZo.Data;
using System.Resources;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.Resources.Tools;

namespace Elravo.Localization
{
    [Serializable]
    public class LanguageTextsDictionary : Dictionary<int, string>
    {
        /// <summary>
        /// Needed for deserialization; only the dictionary entries are restored, so the cache
        /// starts out invalid.
        /// </summary>
        public LanguageTextsDictionary(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }


        public LanguageTextsDictionary() : base()
        {
            
        }


        public Boolean IsCacheValid
        {
            get;
            set;
        }


        public Int32 CachedKey
        {
            get;
            set;
        }


        public string CachedValue
        {
            get;
            set;
        }


        /// <summary>
        /// A missing key returns aDefault without touching the cache, and a stored null value also
        /// yields aDefault.
        /// </summary>
        public string this[Int32 aKey, string aDefault] 
        {
            get
            {
                if (IsCacheValid && aKey == CachedKey)
                {
                    return CachedValue ?? aDefault;
                }
                string lValue;
                if (!TryGetValue(aKey, out lValue))
                {
                    return aDefault;
                }
                IsCacheValid = true;
                CachedKey = aKey;
                CachedValue = lValue;
                return lValue ?? aDefault;
            }
        }


        /// <summary>
        /// These members hide the base members rather than override them, so changes made through a
        /// Dictionary&lt;int, string&gt; or interface reference skip them and do not clear the
        /// cache.
        /// </summary>
        public new void Add(int key, string value)
        {
            IsCacheValid = false;
            base.Add(key, value);
        }


        public new void Clear()
        {
            IsCacheValid = false;
            base.Clear();
        }


        public new Boolean Remove(int key)
        {
            IsCacheValid = false;
            return base.Remove(key);
        }


        /// <summary>
        /// A missing key throws KeyNotFoundException from the base indexer before the cache is
        /// updated.
        /// </summary>
        public new string this[int key]
        {
            get
            {
                if (IsCacheValid && key == CachedKey)
                {
                    return CachedValue;
                }
                CachedValue = base[key];
                CachedKey = key;
                IsCacheValid = true;
                return CachedValue;
            }
            set
            {
                IsCacheValid = false;
                base[key] = value;
            }
        }
    }
}
