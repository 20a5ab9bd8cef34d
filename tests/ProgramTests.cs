/*
 * Runs the built warranty exe under Mono as a separate process and checks its exit codes and the
 * files and registry values it leaves behind. A run with "2" and a date stores the date, and a
 * later run with "1" reads it back and writes it to the shared date file, so runs within one test
 * share state through root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace CASLExec.Tests
{
    /// <summary>
    /// Starts the built exe under Mono, each test with its own local application data and registry folders.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        // tests/bin/<configuration>/net10.0 -> src/bin/<configuration>/net48
        private static readonly string buildFolder = Path.Combine(AppContext.BaseDirectory, "../../../../src/bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48");

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own temp folder, which
        /// Dispose deletes.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Only the partial-copy test repoints this.
        /// </summary>
        private string exeFolder = buildFolder;

        private string dateFile => Path.Combine(root, "data/MellaDor/HP Support Framework/Warranty/HPCASL.dat");

        private int run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono");
            start.ArgumentList.Add(Path.Combine(exeFolder, "Warranty.CASLExec.exe"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            // Pointing application data and the Mono registry into root keeps one test's stored
            // date and registry values from reaching another.
            start.Environment["XDG_DATA_HOME"] = Path.Combine(root, "data");
            start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            start.Environment["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                // On Unix the exit code is reduced to one byte, so an exit of -1 reads as 255.
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void DateSetIsWrittenToTheSharedFile()
        {
            Assert.Equal(0, run("2", "20240105"));
            Assert.Equal(0, run("1"));
            Assert.Equal("20240105", File.ReadAllText(dateFile));
        }

        [Fact]
        public void WithoutTheSupportFrameworkTheFileIsWrittenDirectly()
        {
            // Only the exe and hpCasl.dll are copied, leaving the support framework's library
            // behind.
            exeFolder = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
            foreach (string file in new[] { "Warranty.CASLExec.exe", "hpCasl.dll" })
            {
                File.Copy(Path.Combine(buildFolder, file), Path.Combine(exeFolder, file));
            }

            Assert.Equal(0, run("2", "20240105"));
            // The date file's folder doesn't exist yet, so the read-back exits 1 and writes
            // nothing.
            Assert.Equal(1, run("1"));
            Assert.False(File.Exists(dateFile));

            Directory.CreateDirectory(Path.GetDirectoryName(dateFile));
            Assert.Equal(0, run("1"));
            Assert.Equal("20240105", File.ReadAllText(dateFile));
        }

        [Fact]
        public void MismatchedReadBackIsMarkedInvalid()
        {
            // The set still exits 0, but the trailing character makes the read-back differ, so the
            // date goes under an "Invalid" registry value.
            Assert.Equal(0, run("2", "20240105x"));

            XElement value = XDocument.Load(Path.Combine(root,
                "registry/LocalMachine/software/wow6432node/mellador/caslexec/values.xml")).Root.Element("value");
            Assert.Equal("Invalid", (string)value.Attribute("name"));
            Assert.Equal("20240105", value.Value);
        }

        [Fact]
        public void UnparsableDateSetsNothing()
        {
            // "2024" can't be parsed, so no setting is stored and the next read exits 1.
            Assert.Equal(1, run("2", "2024"));
            Assert.Equal(1, run("1"));
            Assert.False(File.Exists(dateFile));
        }

        [Fact]
        public void OtherArgumentsExitWithMinusOne()
        {
            // No argument, an unknown one, and "2" without a date all exit -1.
            Assert.Equal(255, run());
            Assert.Equal(255, run("7"));
            Assert.Equal(255, run("2"));
        }
    }
}
