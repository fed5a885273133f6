using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;

namespace DALRORO.Profiler.Common
{
    public class AssemblyFullName
    {
        /// <summary>
        /// Creates an instance from a full name as computed by Type.AssemblyQualifiedName and similar properties.
        /// </summary>
        /// <param name="fullname">String that represents Name, Version, Culture and PublicKeyToken.</param>
        public AssemblyFullName(string fullname)
        {
            // Expects "Name, Version=..., Culture=..., PublicKeyToken=..." in that order; any
            // other shape yields the empty defaults below.
            var m = s_FullNameRx.Match(fullname);
            if (!m.Success)
            {
                Name = "";
                Version = new Version(0, 0, 0, 0);
                Culture = CultureInfo.InvariantCulture;
                PublicKeyToken = null;
                return;
            }
            try { Name = m.Groups[1].Value; }
            catch { }
            try { Version = new Version(m.Groups[2].Value); }
            catch { }
            // "neutral" maps to the invariant culture; an unknown culture name throws and leaves
            // Culture null.
            try { Culture = m.Groups[3].Value == "neutral" ? CultureInfo.InvariantCulture : new CultureInfo(m.Groups[3].Value); }
            catch { }
            // The literal "null" means an unsigned assembly and becomes a null token.
            try { PublicKeyToken = m.Groups[4].Value == "null" ? null : m.Groups[4].Value; }
            catch { }
        }
        private static Regex s_FullNameRx = new Regex(@"([^,]+),\s*Version=([^,]+),\s*Culture=([^,]+),\s*PublicKeyToken=(.+)");

        /// <summary>
        /// The assembly name, as returned by AssemblyName.Name
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Assembly version, as returned by AssemblyName.Version
        /// </summary>
        public Version Version { get; private set; }

        /// <summary>
        /// Culture, as returned by AssemblyName.CultureInfo
        /// </summary>
        public CultureInfo Culture { get; private set; }

        /// <summary>
        /// Assembly public key token, as returned by AssemblyName.GetPublicKeyToken()
        /// </summary>
        public String PublicKeyToken { get; private set; }
    }
}
