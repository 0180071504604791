// Stand-in for the vendor assembly Hxzt (reads the installed tax software's settings; not in the repo):
// the settings file of an installed tax software, key=value lines named like the properties.
// The default installs are <TAXDEVICE_HOME>/BW and <TAXDEVICE_HOME>/HX (the program folder when unset).
using System;
using System.Collections.Generic;
using System.IO;

namespace Hxzt
{
    public abstract class SoftSetting
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal static string Home
        {
            get { return Environment.GetEnvironmentVariable("TAXDEVICE_HOME") ?? AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>Settings of the software installed in folder (its default install when empty).</summary>
        protected SoftSetting(string folder, string name)
        {
            Directory = string.IsNullOrEmpty(folder) ? Path.Combine(Home, name) : folder;
            var file = Path.Combine(Directory, name + ".ini");
            if (!File.Exists(file))
                return;
            foreach (var line in File.ReadAllLines(file))
            {
                int i = line.IndexOf('=');
                if (i > 0)
                    values[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
        }

        internal static bool Installed(string name)
        {
            return File.Exists(Path.Combine(Home, name, name + ".ini"));
        }

        public string Directory { get; private set; }

        protected string Get(string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : string.Empty;
        }
    }
}
