/*
 * Builds a user-agent string from a dictionary of seven known property keys and an optional list
 * of friendly names. The typed properties read and write the dictionary entries under those keys,
 * and return null for an absent key. Serialize writes the friendly names, each followed by a
 * space, then the set properties as key/value pairs in a fixed key order inside brackets. Entries
 * stored under any other key are never written. The builder field is replaced on every Serialize
 * call, so nothing from one call carries into the next.
 */
using System.Text;
using System.Collections.Generic;

namespace SolmeNex.GraphQL.Client
{
    /// <summary>
    /// User agent properties serialized as "Name/Value" pairs separated by semi-colons inside square brackets "[]", preceded by any friendly names.
    /// </summary>
    internal class FBUserAgent : Dictionary<string,string>
    {
        #region Encoded Property keys

        public const string APP_NAME = "FBAN";

        public const string APP_VERSION = "FBAV";

        public const string BUILD_VERSION = "FBBV";

        public const string DEVICE = "FBDV";

        public const string SYSTEM_NAME = "FBSN";

        public const string SYSTEM_VERSION = "FBSV";

        public const string LOCALE = "FBLC";

        /// <summary>
        /// Fixes the output order of the bracketed pairs; a key constant that is not yielded here
        /// is never serialized.
        /// </summary>
        private static IEnumerable<string> EncodedPropertyKeys()
        {
            yield return APP_NAME;
            yield return APP_VERSION;
            yield return BUILD_VERSION;
            yield return DEVICE;
            yield return SYSTEM_NAME;
            yield return SYSTEM_VERSION;
            yield return LOCALE;
        }
        #endregion

        #region Typed properties

        public string appName
        {
            get
            {
                return this.GetPropertyOrNull(APP_NAME);
            }
            set
            {
                this[APP_NAME] = value;
            }
        }

        public string appVersion
        {
            get
            {
                return this.GetPropertyOrNull(APP_VERSION);
            }
            set
            {
                this[APP_VERSION] = value;
            }
        }

        public string buildVersion
        {
            get
            {
                return this.GetPropertyOrNull(BUILD_VERSION);
            }
            set
            {
                this[BUILD_VERSION] = value;
            }
        }

        public string device
        {
            get
            {
                return this.GetPropertyOrNull(DEVICE);
            }
            set
            {
                this[DEVICE] = value;
            }
        }

        public string systemName
        {
            get
            {
                return this.GetPropertyOrNull(SYSTEM_NAME);
            }
            set
            {
                this[SYSTEM_NAME] = value;
            }
        }

        public string systemVersion
        {
            get
            {
                return this.GetPropertyOrNull(SYSTEM_VERSION);
            }
            set
            {
                this[SYSTEM_VERSION] = value;
            }
        }

        public string locale
        {
            get
            {
                return this.GetPropertyOrNull(LOCALE);
            }
            set
            {
                this[LOCALE] = value;
            }
        }

        /// <summary>
        /// Checks the key first because the dictionary indexer throws KeyNotFoundException for a
        /// missing key.
        /// </summary>
        private string GetPropertyOrNull(string key)
        {
            if (!ContainsKey(key)) return null;
            return this[key];
        }
        #endregion

        /// <summary>
        /// Starts empty, so by default Serialize writes only the bracketed part.
        /// </summary>
        public string[] friendlyNames = new string[]{};


        StringBuilder sb_;

        public string Serialize()
        {
            sb_ = new StringBuilder();
            AddFriendlyNames();
            AddEncodedProperties();
            return sb_.ToString();
        }

        private void AddFriendlyNames()
        {
            foreach(string friendlyName in friendlyNames)
            {
                sb_.Append(friendlyName);
                sb_.Append(" ");
            }
        }

        private void AddEncodedProperties()
        {
            sb_.Append("[");
            var first = true;
            foreach (string key in EncodedPropertyKeys())
            {
                // A key that is absent or set to null is skipped without a separator, so with
                // nothing set the bracketed part is "[]".
                if (!this.ContainsKey(key) || this[key] == null)
                {
                    continue;
                }
                if (!first)
                {
                    sb_.Append(";");
                }
                // Example: friendlyNames {"A"}, appName "X" and locale "y" serialize to "A
                // [FBAN/X;FBLC/y]".
                sb_.Append(key + "/" + this[key]);
                first = false;
            }
            sb_.Append("]");
        }
    }

}
