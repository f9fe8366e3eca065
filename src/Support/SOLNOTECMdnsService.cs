using Crestron.SimplSharp;				// For Basic SIMPL# Classes
using System;
using System.Collections.Generic;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// One advertised service instance discovered via mDNS/Zeroconf.
    /// </summary>
    public class SOLNOTECMdnsService
    {
        private string _name;
        private string _service;
        private string _host;
        private string _address;
        private int _port;
        /// <summary>
        /// TXT keys match regardless of case, so "Model" and "model" find one entry. A dictionary
        /// assigned through Txt keeps its own comparer.
        /// </summary>
        private Dictionary<string, string> _txt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Name { get => _name; set => _name = value; }
        public string Service { get => _service; set => _service = value; }
        public string Host { get => _host; set => _host = value; }
        public string Address { get => _address; set => _address = value; }
        public int Port { get => _port; set => _port = value; }

        /// <summary>TXT record from the instance. Empty when none was advertised.</summary>
        public Dictionary<string, string> Txt { get => _txt; set => _txt = value; }

        public override string ToString()
        {
            return $"{Name} {Address}:{Port} ({Host})";
        }
    }
}
