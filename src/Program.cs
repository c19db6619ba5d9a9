/*
 * Parses the command line and hands it to the installer. The first argument must be udf; the
 * second chooses install (-i, which needs a folder path as the third argument) or uninstall (-u).
 * The logger is created before any argument is checked, so even a rejected command line leaves a
 * log file. Exceptions thrown while installing or uninstalling are caught and logged too.
 */
using System;
using System.IO;


namespace DormeLix
{
   internal class Program
   {
      private const string UDF_ARG = "udf";
      private const string UDF_INSTALL_OPTION = "-i";
      private const string UDF_UNINSTALL_OPTION = "-u";

      public static void Main(string[] args)
      {
         var logger = CreateLogger();
         // Both an action and an option are required, and a lone "udf" is rejected here before
         // args[1] is read.
         if (args.Length < 2)
         {
            logger.Log("Invalid number of arguments.");
            return;
         }

         if (args[0] == UDF_ARG)
         {
            // Exceptions are logged with their stack trace instead of ending the process, for
            // example the FileStream failure when the executable registered under App Paths cannot
            // be opened.
            try
            {
               ExecuteUdf(args, logger);
            }
            catch (Exception ex)
            {
               logger.Log(ex.Message);
               logger.Log(ex.StackTrace);
            }
         }
         else
         {
            logger.Log("Bad argument: " + args[0] + " is not a supported argument");
         }
      }

      private static void ExecuteUdf(string[] option, Logger logger)
      {
         if (option[1] == UDF_INSTALL_OPTION)
         {
            // Only the install option needs a folder path, so the third argument is checked only
            // in this branch.
            if (option.Length >= 3)
            {
               var installer = new UdfInstaller(logger);
               installer.InstallUdf(option[2]);
            }
            else
            {
               logger.Log("Bad argument: path of the directory containing the UDF assemblies is required.");
            }
         }
         else if (option[1] == UDF_UNINSTALL_OPTION)
         {
            var installer = new UdfInstaller(logger);
            installer.UninstallUdf();
         }
         else
         {
            logger.Log("Bad argument: " + option[1] + " is not a supported option for UDF");
         }
      }

      /// <summary>
      /// Logs go to a Zaltavan folder under the temp path, or to the temp path itself if that folder
      /// cannot be created.
      /// </summary>
      private static Logger CreateLogger()
      {
         var tempFolder = Path.Combine(Path.GetTempPath(), "Zaltavan");
         try
         {
            Directory.CreateDirectory(tempFolder);
         }
         catch
         {
            tempFolder = Path.GetTempPath();
         }

         // Logger deletes any earlier Log_Install.txt, so the file holds only the current run.
         return new Logger(Path.Combine(tempFolder, "Log_Install.txt"));
      }
   }
}
