// Stand-in for Lextm.SharpSnmpLib (not served by any registry here): the MIB object registry, reduced
// to a plain name-to-OID table read from the text files in a folder (the program ships "modules").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lextm.SharpSnmpLib.Mib
{
    public interface IObjectRegistry
    {
        uint[] Translate(string textual);
    }

    /// <summary>
    /// Each line of each file in the folder reads "MODULE::name OID" (e.g. "SNMPv2-MIB::sysDescr 1.3.6.1.2.1.1.1");
    /// blank lines and lines starting with '#' are skipped. Files are read again by Reload().
    /// </summary>
    public sealed class ReloadableObjectRegistry : IObjectRegistry
    {
        private readonly string _folder;
        private Dictionary<string, uint[]> _names = new Dictionary<string, uint[]>();

        public ReloadableObjectRegistry(string folder)
        {
            _folder = folder;
            Reload();
        }

        public void Reload()
        {
            var names = new Dictionary<string, uint[]>();
            foreach (var line in Directory.GetFiles(_folder).OrderBy(f => f).SelectMany(File.ReadLines))
            {
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || parts[0].StartsWith("#")) continue;
                names[parts[0]] = new ObjectIdentifier(parts[1]).ToNumerical();
            }
            _names = names;
        }

        /// <summary>"MODULE::name" to the numeric OID; its caller appends any instance numbers itself.</summary>
        public uint[] Translate(string textual)
        {
            if (!_names.TryGetValue(textual, out uint[] oid))
                throw new ArgumentException("Unknown object name: " + textual + " (not in " + _folder + ")");
            return oid;
        }
    }
}
