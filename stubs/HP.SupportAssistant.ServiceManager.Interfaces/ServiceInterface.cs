// Replaces the support framework's library: only what the warranty tool calls.
using System.IO;

namespace HP.SupportAssistant.ServiceManager.Interfaces
{
    public class ServiceInterface
    {
        /// <summary>
        /// Writes the date text into each file given, making its folder where there is none.
        /// </summary>
        public void saveWarrantyDate(string date, string[] files)
        {
            foreach (string file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, date);
            }
        }
    }
}
