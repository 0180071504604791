using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.TaxDevice;

namespace DB.Tests
{
    /// <summary>
    /// A new config folder for clientdb.dll, and an HX tax software "installed" in a temp folder
    /// (TAXDEVICE_HOME of the device stand-ins), so the device id that Db stamps on rows is known.
    /// </summary>
    public class DbFixture : IDisposable
    {
        private readonly List<string> folders = new List<string>();

        public string Folder { get; }

        public string DeviceId { get; }

        public DbFixture()
        {
            var home = NewFolder();
            Directory.CreateDirectory(Path.Combine(home, "HX"));
            File.WriteAllLines(Path.Combine(home, "HX", "HX.ini"), new[] { "TaxCode=91110108MA01TEST0X", "MachineNumber=661000000001" });
            Environment.SetEnvironmentVariable("TAXDEVICE_HOME", home);

            Folder = NewFolder();
            UseFolder(Folder);
            Db.GetInstance();
            DeviceId = AbstractTaxDevice.GetTaxDevice().TaxCardSettingId;
        }

        public string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "DB.Tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            folders.Add(folder);
            return folder;
        }

        /// <summary>Points the program's config folder (and so Db's file) at folder.</summary>
        public void UseFolder(string folder)
        {
            ConfigFileHelper.Folder = folder;
        }

        public SQLiteConnection Open(string folder)
        {
            var connection = new SQLiteConnection("Data Source=" + Path.Combine(folder, "clientdb.dll"));
            connection.Open();
            return connection;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TAXDEVICE_HOME", null);
            foreach (var folder in folders)
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
