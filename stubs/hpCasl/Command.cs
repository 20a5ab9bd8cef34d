// Stand-in for the CASL settings layer, which reads and writes the machine's firmware settings (a
// device). Each setting is kept in a file under the local application data folder instead, so a
// date set by one run is read back by the next.
using System;
using System.IO;

namespace hpCasl
{
    public enum enReturnCode
    {
        enone = 0,
        efailure = 1
    }

    public static class Command
    {
        private static string settingFile(string name)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "hpCasl");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }

        public static enReturnCode Set(string name, DateTime value)
        {
            File.WriteAllText(settingFile(name), value.Ticks.ToString());
            return enReturnCode.enone;
        }

        public static enReturnCode Get(string name, ref object value)
        {
            string file = settingFile(name);
            if (!File.Exists(file))
            {
                return enReturnCode.efailure;
            }
            value = new DateTime(Convert.ToInt64(File.ReadAllText(file)));
            return enReturnCode.enone;
        }
    }
}
