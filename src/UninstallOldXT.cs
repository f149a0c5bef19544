/*
 * Finds an installed product in the local machine's Windows Installer registry data and runs its
 * uninstaller quietly, then starts a quiet repair package. Main walks each per-user key, then its
 * Products key, then each product's InstallProperties, and matches the DisplayName and Contact
 * values against kDrasazoXT and kCompany. On a match it reads UninstallString, and
 * ExecuteUninstall turns that string into the static program and programArguments fields that
 * DoUninstall then runs. The shared static logger must be created before any helper runs, and
 * every step reports its progress and caught exceptions to the log.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using FileManager;

namespace ZaldaTra
{
    /// <summary>
    /// This class will uninstall the old IxleRix xt version.
    /// </summary>
    public class UninstallOldXT
    {
        /// <summary>
        /// Opened under HKEY_LOCAL_MACHINE; each direct child is one user's install data, and the
        /// product keys sit two levels below it.
        /// </summary>
        private const string kSoftwareInstallationFolder = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData";
        private const string kProducts = "Products";
        private const string kInstallProperties = "InstallProperties";
        private const string kDisplayName = "DisplayName";
        private const string kContact = "Contact";
        private const string kDrasazoXT = "DrasazoXT";
        private const string kCompany = "IxleRix";
        private const string logFileName = "TalmeRia.log";
        /// <summary>
        /// program and programArguments are written by ExecuteUninstall and read by DoUninstall, so
        /// they must be set in that order.
        /// </summary>
        private static string program = string.Empty;
        private static string programArguments = string.Empty;
        private const string nikonTISDKRepairInstall = @"NikonTiSDK.msi";
        private static ErrorLog logger;

        [STAThread]
        static void Main(string[] args)
        {
            //divert to the correct directory
            Directory.SetCurrentDirectory(Environment.GetEnvironmentVariable("ProgramFiles") + @"\ObsaRo\DrasazoXT\NewXMLFiles\");

            //If log file doesn't exist create it on a chance we're the first process executing
            if (!File.Exists(logFileName))
            {
                // The name is relative, so the file is created in the directory chosen just above,
                // beside where the repair package is looked for.
                FileStream fs = new FileStream(logFileName, FileMode.CreateNew);
                fs.Close();
            }
            // Assigned before the try because every method, including the catch blocks, writes
            // through this static field.
            logger = new ErrorLog(logFileName);

            try
            {



                bool found = false;
                //Run the old uninstall to remove the drivers
                // OpenSubKey returns null when the key is absent or cannot be read, so
                // GetSubKeyNames would throw. The catch logs that failure and the run ends with
                // "Uninstaller finished".
                RegistryKey userDataKey = Registry.LocalMachine.OpenSubKey(kSoftwareInstallationFolder);
                string[] subkeys = userDataKey.GetSubKeyNames();

                logger.WriteToLog("Searching (the registry for)and executing DrasazoXT's Uninstall string for IxleRix");
                // found is checked only here, and the break at a match leaves only the innermost
                // loop, so the rest of the current user key is still walked before the search
                // stops.
                foreach (string subkey in subkeys)
                {
                    if (found)
                    {
                        break;
                    }

                    logger.WriteToLog(" ");
                    logger.WriteToLog("***");
                    logger.WriteToLog("searching Key " + subkey);
                    RegistryKey subkeyRegistry = userDataKey.OpenSubKey(subkey);

                    string[] subsubkeyNames = subkeyRegistry.GetSubKeyNames();

                    foreach (string subsubkey in subsubkeyNames)
                    {
                        if (subsubkey == kProducts)
                        {
                            logger.WriteToLog("searching  " + subsubkey);
                            RegistryKey subsubkeyRegistry = subkeyRegistry.OpenSubKey(subsubkey);

                            string[] productKeys = subsubkeyRegistry.GetSubKeyNames();

                            foreach (string productKey in productKeys)
                            {
                                RegistryKey productKeyRegistry = subsubkeyRegistry.OpenSubKey(productKey);

                                string[] productSubKeys = productKeyRegistry.GetSubKeyNames();

                                foreach (string productSubKey in productSubKeys)
                                {

                                    if (productSubKey == kInstallProperties)
                                    {
                                        RegistryKey productSubKeyRegistry = productKeyRegistry.OpenSubKey(kInstallProperties);

                                        Object valueName = productSubKeyRegistry.GetValue(kDisplayName);
                                        Object valueCompany = productSubKeyRegistry.GetValue(kContact);

                                        if (valueName != null && valueCompany != null)
                                        {
                                            // The casts throw if either value is not a string, and
                                            // the outer catch then ends the whole search.
                                            if ((string)valueName == kDrasazoXT && (string)valueCompany == kCompany)
                                            {
                                                logger.WriteToLog("found product sub folder " + productSubKey + " for product " + productKey);
                                                logger.WriteToLog("Found DrasazoXT for  IxleRix");

                                                //We have found old DrasazoXT kill it....
                                                string uninstallString = (string)productSubKeyRegistry.GetValue("UninstallString");
                                                // Closed here because the break below skips the
                                                // Close after this if block.
                                                productSubKeyRegistry.Close();

                                                logger.WriteToLog("Uninstalling DrasazoXT....Uninstall string is  " + uninstallString);
                                                //We will get a string that has 
                                                //@"C:\MSOCache\All Users\{e77cd9e0-58e4-4149-91db-72bf1daf77b9}-106400200\Setup.exe" /uninstall ProductCode={e77cd9e0-58e4-4149-91db-72bf1daf77b9}
                                                //Call the uninstall 
                                                ExecuteUninstall(uninstallString);
                                                // ExecuteUninstall logs its own exceptions instead
                                                // of throwing, so the repair starts even if the
                                                // uninstall failed or timed out.
                                                ExecuteRepairOfNikonTISDK();
                                                found = true;
                                                break;
                                            }
                                        }
                                        productSubKeyRegistry.Close();
                                    }
                                }//We have found an install properties registry folder
                                productKeyRegistry.Close();
                            }//go through all products
                            subsubkeyRegistry.Close();
                        }
                    }//go key by key
                    subkeyRegistry.Close();
                }
                userDataKey.Close();
            }
            catch (Exception ex)
            {
                // Unlike the helpers, this logs the stack trace as well as the message.
                logger.WriteToLog(ex.Message + ex.StackTrace);
            }

            logger.WriteToLog("Uninstaller finished");
        }

        private static void ExecuteUninstall(string uninstallString)
        {
            try
            {
                // For "C:\App\Setup.exe /uninstall ProductCode={ABC}", the first space gives the
                // program "C:\App\Setup.exe", and the text from the first "{" gives "{ABC}", so
                // the arguments become "/q /x{ABC}".
                int programIndex = uninstallString.IndexOf(" ");
                int programArgumentIndex = uninstallString.IndexOf("{");
                // If the string has no space, IndexOf returns -1 and Substring throws, so nothing
                // is started and only the message is logged.
                program = uninstallString.Substring(0, programIndex);
                string programArgument = uninstallString.Substring(programArgumentIndex, uninstallString.Length - programArgumentIndex);
                programArguments = "/q /x" + programArgument;

                DoUninstall();

            }
            catch (Exception ex)
            {
                logger.WriteToLog(ex.Message);
            }
        }

        private static void DoUninstall()
        {
            try
            {

                logger.WriteToLog("Starting " + program + " " + programArguments + " at " + DateTime.Now);

                Process p = Process.Start(program, programArguments);
                // Polls every 500 ms for at most 240 rounds, so the wait is capped at about 120
                // seconds.
                for (int ii = 0; !p.HasExited && ii < 240; ++ii)
                {
                    Thread.Sleep(500);
                }
                // Close only releases the process handle, so an uninstaller still running after
                // the timeout keeps running on its own.
                p.Close();
                logger.WriteToLog("Finished " + program + " " + programArguments + " at " + DateTime.Now);
            }
            catch (Exception ex)
            {
                // Also catches the exception that a null result from Process.Start would cause at
                // HasExited.
                logger.WriteToLog(ex.Message);
            }
        }

        private static void ExecuteRepairOfNikonTISDK()
        {
            try
            {
                logger.WriteToLog("Repairing Nikon Ti SDK installation...");

                // The package name is relative to the working directory set in Main, and this
                // process is not waited for; the null-conditional call covers a null result from
                // Process.Start.
                Process.Start(nikonTISDKRepairInstall, "/q")?.Close();

            }
            catch (Exception ex)
            {
                logger.WriteToLog(ex.Message);
            }
        }
    }
}
