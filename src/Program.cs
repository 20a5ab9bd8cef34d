using System;
using HP.SupportAssistant.ServiceManager.Interfaces;
using hpCasl;
using System.IO;
using Microsoft.Win32;
using System.Globalization;

namespace CASLExec
{
    static class Program
    {
        /// <summary>
        /// Stays -1 when no argument, an unknown action, or action 2 without a date is given.
        /// </summary>
        private static int exitCode = -1;
        /// <summary>
        /// Fixed en-US format and calendar so dates are always Gregorian yyyyMMdd regardless of the
        /// machine's culture, e.g. 5 Jan 2024 -&gt; "20240105".
        /// </summary>
        private static DateTimeFormatInfo normDate = new CultureInfo("en-US").DateTimeFormat;

        private const int GETWSD = 1;
        private const int SETWSD = 2;


        /// <summary>
        /// Warranty.CASLExec.exe start point
        /// 1            returns the CASL WSD date into the WSD shared folder
        /// 2 yyyyMMdd   writes the WSD date to CASL and reads it back.  Marks the date invalid in the registry if the check fails
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                // A non-numeric first argument throws here and ends the process with an unhandled
                // exception rather than exit code -1.
                int action = Convert.ToInt32(args[0]);
                switch (action)
                {
                    case GETWSD:
                        exitCode = (int)getWSD();
                        break;

                    case SETWSD:
                        if (args.Length > 1)
                        {
                            string wsdDate = args[1];
                            exitCode = (int)setWSD(wsdDate);
                        }
                        break;
                    default:
                        break;
                }
            }
            Environment.Exit(exitCode);
        }


        private static string convertDateFromCASL4_0(DateTime dateTime)
        {
            return dateTime.ToString("yyyyMMdd", normDate);
        }

        /// <summary>
        /// Covert a date in format yyyyMMdd to a DateTime  
        /// </summary>
        /// <param name="date">date in format yyyyMMdd</param>
        /// <returns>the date, or 1/1/0001 if conversion failed</returns>
        private static DateTime convertDateToCASL4_0(string date)
        {
            try
            {
                // Fewer than 8 characters, non-digits or an impossible date like month 13 throw
                // and fall through to the 1/1/0001 failure value. Extra characters after the
                // eighth are ignored.
                int y = Convert.ToInt32(date.Substring(0, 4));
                int m = Convert.ToInt32(date.Substring(4, 2));
                int d = Convert.ToInt32(date.Substring(6, 2));
                return (new DateTime(y, m, d, normDate.Calendar));
            }
            catch
            {
                return (new DateTime(1, 1, 1, normDate.Calendar));
            }
        }

        /// <summary>
        /// Takes the input value into CASL (Diags.Warranty)
        /// Compares the input date to the date read back from CASL
        /// </summary>
        /// <returns> command exit value 
        /// markCASLInvalid is called if the CASL date differs from the input date 
        /// </returns>
        private static enReturnCode setWSD(string wsdDate)
        {
            enReturnCode exitValue = enReturnCode.efailure;
            try
            {
                DateTime diskExpirationDate = convertDateToCASL4_0(wsdDate);

                // 1/1/0001 is the failure value from convertDateToCASL4_0, so an unparsable
                // argument skips the write and returns efailure.
                if (!diskExpirationDate.Equals(new DateTime(1, 1, 1, normDate.Calendar)))
                {
                    exitValue = Command.Set("Diags.Warranty", diskExpirationDate);

                    if (exitValue == enReturnCode.enone)
                    {
                        object returnedDate = null;
                        // A read failure or a non-DateTime value leaves the mismatch unrecorded;
                        // only the Get return code reaches the exit code.
                        exitValue = Command.Get("Diags.Warranty", ref returnedDate);   //read back to verify date was set in CASL

                        if (exitValue == enReturnCode.enone && returnedDate is DateTime)
                        {
                            string returnCASLDate = convertDateFromCASL4_0((DateTime)returnedDate);

                            // Ordinal string compare in yyyyMMdd form, so an argument like
                            // "2024-1-5" that parsed differently would still be flagged here even
                            // if the stored date matches.
                            if (!returnCASLDate.Equals(wsdDate))
                            {                                       //post a message under HKLM\Software\MellaDor\CASLExec\Invalid
                                // The registry value holds the date read back from CASL, not the
                                // requested one, although the parameter is named wsdDate.
                                markCASLInvalid(returnCASLDate);
                            }
                        }
                    }
                }
                return (exitValue);
            }
            catch
            {
                return enReturnCode.efailure;
            }
        }

        /// <summary>
        /// Reads Diags.Warranty from CASL.  Calls, writeCASLDateToFile()
        /// </summary>
        private static enReturnCode getWSD()
        {
            string caslDate;

            enReturnCode exitValue = enReturnCode.efailure;
            object objWSD = null;

            try
            {
                exitValue = Command.Get("Diags.Warranty", ref objWSD);
                if (exitValue == enReturnCode.enone && objWSD is DateTime)
                {
                    caslDate = convertDateFromCASL4_0((DateTime)objWSD);
                    // The file is written only on a successful DateTime read; a failed write
                    // throws and returns efailure.
                    writeCASLDateToFile(caslDate);
                }

                return exitValue;
            }
            catch
            {
                return enReturnCode.efailure;
            }
        }

        /// <summary>
        /// Writes the CASLdate to HP Support Framework\Warranty\HPCASL.dat - the warranty shared folder
        /// </summary>
        /// <param name="date"></param>
        private static void writeCASLDateToFile(string date)
        {
            string casl = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            casl += @"\MellaDor\HP Support Framework\Warranty\HPCASL.dat";
            string[] fileLocations = { casl };

            try
            {
                writeHPSFFiles(date, fileLocations);
            }
            catch
            {
                // Fallback when the shared library is missing or throws; the date file is then
                // written directly, and its errors are passed to the caller.
                writeAllFiles(fileLocations, date);
            }
        }

        /// <summary>
        /// Writes the date through the HPSF libraries. Exceptions are passed to the caller.
        /// </summary>
        /// <param name="date">Date to be writted</param>
        /// <param name="files">The shared files path</param>
        private static void writeHPSFFiles(string date, string[] files)
        {
            ServiceInterface si = new ServiceInterface();
            si.saveWarrantyDate(date, files);
        }

        /// <summary>
        /// Writes a file without the use of HPSF libraries - used when HP Support Assistant has not been installed yet
        /// </summary>
        /// <param name="fLocations">Warrantly date file names</param>
        /// <param name="date">Date to be written</param>
        private static void writeAllFiles(string[] fLocations, string date)
        {
            StreamWriter writerSW = null;

            for (int i = 0; i < fLocations.Length; i++)
            {
                // Each file is overwritten with only the date text. The first failing path
                // ends the loop and its error is passed to the caller.
                writerSW = new StreamWriter(fLocations[i]);
                writerSW.Write(date);
                writerSW.Close();
            }
        }

        /// <summary>
        /// Registry errors, such as lacking rights to HKLM, are swallowed so the exit code stays
        /// that of the CASL read.
        /// </summary>
        private static void markCASLInvalid(string wsdDate)
        {
            try
            {
                RegistryKey savedKey = Registry.LocalMachine.CreateSubKey(@"Software\" + get64BitPath() + @"MellaDor\CASLExec");
                savedKey.SetValue("Invalid", wsdDate);
                savedKey.Close();
            }
            catch
            {
            }
        }

        private static string get64BitPath()
        {
            try
            {
                // In a 64-bit process the Wow6432Node segment is added by hand so the key lands in
                // the same place a 32-bit process would see; a 32-bit process gets the redirection
                // from the registry instead.
                if (IntPtr.Size == 8)
                {
                    return @"Wow6432Node\";
                }
                return "";
            }
            catch
            {
                return "";
            }
        }
    }
}
