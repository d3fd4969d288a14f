/*
 * Defines exception types for impossible states and for user messages, helpers that throw them,
 * and small string and stream utilities.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace ILStandardLIB
{
    /// <summary>
    /// A state that should not happen.
    /// </summary>
    public class ShouldNotHappenException : Exception
    {
        public ShouldNotHappenException(string msg) : base(msg) { }
    }

    /// <summary>
    /// A message meant for the user.
    /// </summary>
    public class UserMessageException : Exception
    {
        public UserMessageException(string msg) : base(msg) { }
    }

    public static class ilLIB
    {
        public static void ThrowExceptionSNH(string msg)
        {
            throw new ShouldNotHappenException(msg);
        }

        public static void MessageException(string msg)
        {
            throw new UserMessageException(msg);
        }

        public static void MessageExceptionRsrc(string rsrcName)
        {
            // The message text comes from the library's string resources, looked up by name.
            MessageException(ilStandardLIB.RsrcMngr.GetStrRsrc(rsrcName));
        }

        /// <summary>
        /// value of key in data of "key=value" pairs split by separator; "" when absent
        /// </summary>
        public static string ReadToken(string key, string data, string separator)
        {
            foreach (string pair in data.Split(new string[] { separator }, StringSplitOptions.None))
            {
                int eq = pair.IndexOf('=');
                // Only the first '=' splits, the key is trimmed and the value is kept whole:
                // ReadToken("Id", "Title=A;Id=7", ";") gives "7". The check eq > 0 skips pairs
                // that have no key, and the first match wins.
                if (eq > 0 && pair.Substring(0, eq).Trim() == key)
                    return pair.Substring(eq + 1);
            }
            return "";
        }

        public static void StreamToFile(MemoryStream ms, string path)
        {
            File.WriteAllBytes(path, ms.ToArray());
        }

        public static MemoryStream SerializeObject(object obj)
        {
            MemoryStream ms = new MemoryStream();
            // Serialize leaves the position at the end; StreamToFile uses ToArray, which ignores
            // the position.
            new BinaryFormatter().Serialize(ms, obj);
            return ms;
        }
    }
}
