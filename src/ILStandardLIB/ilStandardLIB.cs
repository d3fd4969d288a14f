using System.Resources;

namespace ILStandardLIB
{
    /// <summary>
    /// string resources of the library
    /// </summary>
    public class ilRsrcMngr
    {
        private readonly ResourceManager m_Rm = new ResourceManager("ILStandardLIB.Strings", typeof(ilRsrcMngr).Assembly);

        public string GetStrRsrc(string name)
        {
            return m_Rm.GetString(name);
        }
    }

    public static class ilStandardLIB
    {
        public static ilRsrcMngr RsrcMngr { get; } = new ilRsrcMngr();

        /// <summary>
        /// returns s up to the token and leaves in s what follows the token
        /// </summary>
        public static string StrUpToToken(ref string s, string token)
        {
            int i = s.IndexOf(token);
            string head = i < 0 ? s : s.Substring(0, i);
            s = i < 0 ? "" : s.Substring(i + token.Length);
            return head;
        }
    }
}
