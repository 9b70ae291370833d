using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace ObmeTia
{
    /// <summary>
    /// Reads the gateway's JSON: objects come as Dictionary&lt;string,object&gt;, arrays as object[].
    /// Each reader takes object, so that the items of A read directly, and gives the default where
    /// the field is missing or null.
    /// </summary>
    static class Json
    {
        public static object Parse(string text)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text);
        }

        public static Dictionary<string, object> D(object value)
        {
            return value as Dictionary<string, object>;
        }

        static object Field(object o, string key)
        {
            var d = D(o);
            return d != null && d.TryGetValue(key, out var value) ? value : null;
        }

        public static string S(object o, string key, string fallback)
        {
            var value = Field(o, key);
            return value == null ? fallback : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool B(object o, string key)
        {
            return Field(o, key) is bool value && value;
        }

        public static int I(object o, string key, int fallback = 0)
        {
            var value = Field(o, key);
            return value == null ? fallback : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public static long L(object o, string key, long fallback = 0)
        {
            var value = Field(o, key);
            return value == null ? fallback : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        public static object[] A(object o, string key)
        {
            return Field(o, key) as object[] ?? new object[0];
        }
    }
}
