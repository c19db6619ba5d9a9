/*
 * Tests the UDF install and uninstall commands end to end. Each test seeds the per-version Options
 * keys under HKCU and the App Paths entry for excel.exe, and may write a fake excel.exe header and
 * empty .xll files in its own folder. It then calls the program's Main through Run, reopens the
 * keys and reads the install log to check what changed. The constructor and Dispose clear the same
 * keys and files, so each test starts from the same registry and disk state.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace DormeLix.Tests
{
   /// <summary>
   /// Runs the program as a user does and reads the registry and the log file afterwards. Each test
   /// makes the registry state that an installed Excel leaves and removes it again; the tests share
   /// one class so that they run one at a time. Mono drops every handle to a key when the program
   /// closes its own, so the tests open the keys again after a run.
   /// </summary>
   public class UdfTests : IDisposable
   {
      /// <summary>
      /// Joined around a version these make the Options path, e.g. OFFICE_KEY + "16.0" +
      /// OPTIONS_KEY gives SOFTWARE\Microsoft\Office\16.0\Excel\Options, the key the Excel program
      /// under stubs reads.
      /// </summary>
      private const string APP_PATH_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\excel.exe";
      private const string OFFICE_KEY = @"SOFTWARE\Microsoft\Office\";
      private const string OPTIONS_KEY = @"\Excel\Options";
      /// <summary>
      /// Dispose leaves the log in place, so log assertions rely on each run replacing it; the
      /// first test checks that with an "earlier run" line.
      /// </summary>
      private static readonly string _logPath = Path.Combine(Path.GetTempPath(), "Zaltavan", "Log_Install.txt");
      /// <summary>
      /// Deleted in Dispose so that a settings file written by one test cannot turn IntelliSense
      /// off in the next.
      /// </summary>
      private static readonly string _settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                                  "Zaltavan",
                                                                  "User settings.xml");
      // Written as a network share (\\server\share), which Mono on Linux takes as a folder under the
      // current one.
      private readonly string _folder = @"\\udf tests " + Guid.NewGuid();

      /// <summary>
      /// xUnit builds a new instance for each test, so each test gets a fresh Guid folder and this
      /// cleanup.
      /// </summary>
      public UdfTests()
      {
         // Starts clean of what an earlier run or the Excel stand-in left.
         Dispose();
         // Created after Dispose, because Dispose deletes this same folder.
         Directory.CreateDirectory(_folder);
      }

      public void Dispose()
      {
         // All three versions are cleared because the tests seed 14.0 and 16.0, and the first test
         // needs 15.0 absent.
         foreach (var version in new[] { "14.0", "15.0", "16.0" })
         {
            // Passing false makes a missing key a no-op instead of an exception, which a first run
            // needs.
            Registry.CurrentUser.DeleteSubKeyTree(OFFICE_KEY + version, false);
         }

         Registry.LocalMachine.DeleteSubKeyTree(APP_PATH_KEY, false);
         File.Delete(_settingsPath);
         // Directory.Delete throws on a missing folder, and the constructor calls Dispose before
         // the folder exists.
         if (Directory.Exists(_folder))
         {
            Directory.Delete(_folder, true);
         }
      }

      [Fact]
      public void InstallRegistersNextFreeOpenValuesInEachVersionOnce()
      {
         // With a PE signature this machine value makes the program choose the files whose names
         // end in 64.
         WriteExcel(0x8664);
         var files = WriteXlls("ZaltaVan_Excel_UDF64.xll", "ZaltaVan_Excel_UDF_IntelliSense64.xll");
         var office16 = Options("16.0");
         office16.SetValue("OPEN", "/R \"other.xll\"");
         office16.SetValue("OPEN3", "/R \"third.xll\"");
         office16.SetValue("Font", "Calibri");
         var office14 = Options("14.0");
         File.WriteAllText(_logPath, "earlier run\r\n");

         // OPEN and OPEN3 exist in 16.0, so the new values go after the highest number to OPEN4
         // and OPEN5, and the gaps OPEN1 and OPEN2 stay empty. The second run must add nothing
         // because both files are already registered.
         var log = Run("udf", "-i", _folder);
         Run("udf", "-i", _folder);
         office16 = Options("16.0");
         office14 = Options("14.0");

         Assert.DoesNotContain("earlier run", log);
         Assert.Contains("Name = OPEN4", log);
         // 15.0 was never created, so the program logs it and must not create it.
         Assert.Contains("REG key does not exist: " + OFFICE_KEY + "15.0" + OPTIONS_KEY, log);
         Assert.Equal(new[] { "Font", "OPEN", "OPEN3", "OPEN4", "OPEN5" }, office16.GetValueNames().OrderBy(n => n));
         Assert.Equal("/R \"other.xll\"", office16.GetValue("OPEN"));
         Assert.Equal("/R \"third.xll\"", office16.GetValue("OPEN3"));
         Assert.Equal("Calibri", office16.GetValue("Font"));
         Assert.Equal(Quoted(files), new[] { office16.GetValue("OPEN4"), office16.GetValue("OPEN5") });
         // The empty 14.0 key gets the plain OPEN name first, then OPEN1.
         Assert.Equal(new[] { "OPEN", "OPEN1" }, office14.GetValueNames().OrderBy(n => n));
         Assert.Equal(Quoted(files), new[] { office14.GetValue("OPEN"), office14.GetValue("OPEN1") });
      }

      [Fact]
      public void UninstallRemovesOnlyStringValuesNamingTheAddIn()
      {
         var office16 = Options("16.0");
         office16.SetValue("OPEN", "/R \"other.xll\"");
         // OPEN1, OPEN2 and the 14.0 OPEN name the add-in files as strings and must go. Path names
         // one too, but as an ExpandString, and it must stay.
         office16.SetValue("OPEN1", "/R \"C:\\udf\\ZaltaVan_Excel_UDF64.xll\"");
         office16.SetValue("OPEN2", "/R \"C:\\udf\\ZaltaVan_Excel_UDF_IntelliSense64.xll\"");
         office16.SetValue("Path", "C:\\udf\\ZaltaVan_Excel_UDF64.xll", RegistryValueKind.ExpandString);
         var office14 = Options("14.0");
         office14.SetValue("OPEN", "/R \"C:\\udf\\ZaltaVan_Excel_UDF.xll\"");

         Run("udf", "-u");
         office16 = Options("16.0");
         office14 = Options("14.0");

         Assert.Equal(new[] { "OPEN", "Path" }, office16.GetValueNames().OrderBy(n => n));
         Assert.Empty(office14.GetValueNames());
      }

      [Theory]
      [InlineData(0x14c, true)]
      [InlineData(0x8664, false)]
      public void ThirtyTwoBitOrNonPeExcelGetsThirtyTwoBitFiles(ushort machine, bool peSignature)
      {
         // Both cases must fall back to the files without the 64 suffix, even though the 64-bit
         // files are also in the folder.
         WriteExcel(machine, peSignature);
         var files = WriteXlls("ZaltaVan_Excel_UDF.xll", "ZaltaVan_Excel_UDF_IntelliSense.xll");
         WriteXlls("ZaltaVan_Excel_UDF64.xll", "ZaltaVan_Excel_UDF_IntelliSense64.xll");
         // Creates the empty 16.0 key, since install writes only into versions whose Options key
         // exists.
         Options("16.0");

         Run("udf", "-i", _folder);
         var office16 = Options("16.0");

         Assert.Equal(Quoted(files), new[] { office16.GetValue("OPEN"), office16.GetValue("OPEN1") });
      }

      [Fact]
      public void UserSettingsTurningIntellisenseOffRegistersTheAddInAlone()
      {
         WriteExcel(0x8664);
         var files = WriteXlls("ZaltaVan_Excel_UDF64.xll", "ZaltaVan_Excel_UDF_IntelliSense64.xll");
         var office16 = Options("16.0");
         office16.SetValue("OPEN", "/R \"other.xll\"");
         Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath));
         // With IntelliSense turned off, only the first file is registered, at OPEN1 after the
         // existing OPEN.
         File.WriteAllText(_settingsPath, "<Settings>\n  < excel.ShouldUseIntelliSense type=\"Boolean\"  value=\"FALSE\"/>\n</Settings>");

         var log = Run("udf", "-i", _folder);
         office16 = Options("16.0");

         Assert.Contains("[User settings] Intellisense are not installed.", log);
         Assert.Equal(new[] { "OPEN", "OPEN1" }, office16.GetValueNames().OrderBy(n => n));
         Assert.Equal(Quoted(files)[0], office16.GetValue("OPEN1"));
      }

      [Fact]
      public void MissingFileStopsInstallBeforeEarlierRegistrationIsRemoved()
      {
         WriteExcel(0x8664);
         // The IntelliSense file is not written, so install must fail before it touches the
         // registration of the add-in in C:\old.
         WriteXlls("ZaltaVan_Excel_UDF64.xll");
         var office16 = Options("16.0");
         office16.SetValue("OPEN", "/R \"C:\\old\\ZaltaVan_Excel_UDF64.xll\"");

         var log = Run("udf", "-i", _folder);

         Assert.Contains("Failed to install UDF files: UDF folder does not exist.", log);
         Assert.Equal(new[] { "OPEN" }, office16.GetValueNames());
         Assert.Equal("/R \"C:\\old\\ZaltaVan_Excel_UDF64.xll\"", office16.GetValue("OPEN"));
      }

      [Fact]
      public void QuotedFolderIsUsedWithoutQuotes()
      {
         WriteExcel(0x8664);
         var files = WriteXlls("ZaltaVan_Excel_UDF64.xll", "ZaltaVan_Excel_UDF_IntelliSense64.xll");
         Options("16.0");

         Run("udf", "-i", "\"" + _folder + "\"");
         var office16 = Options("16.0");

         Assert.Equal(Quoted(files), new[] { office16.GetValue("OPEN"), office16.GetValue("OPEN1") });
      }

      [Theory]
      [InlineData("Invalid number of arguments.")]
      [InlineData("Invalid number of arguments.", "udf")]
      [InlineData("Bad argument: add-in is not a supported argument", "add-in", "-u")]
      [InlineData("Bad argument: -x is not a supported option for UDF", "udf", "-x")]
      [InlineData("Bad argument: path of the directory containing the UDF assemblies is required.", "udf", "-i")]
      public void ArgumentMistakesAreLoggedAndChangeNothing(string message, params string[] args)
      {
         var office16 = Options("16.0");
         office16.SetValue("OPEN", "/R \"C:\\udf\\ZaltaVan_Excel_UDF64.xll\"");

         // The log must hold only the message, which shows that nothing else ran.
         Assert.Equal(message + "\r\n", Run(args));
         Assert.Equal("/R \"C:\\udf\\ZaltaVan_Excel_UDF64.xll\"", office16.GetValue("OPEN"));
      }

      [Fact]
      public void ExceptionDuringInstallIsLogged()
      {
         var missingExcel = Path.Combine(_folder, "missing", "excel.exe");
         // App Paths names an excel.exe in a folder that was never made, so reading its header
         // fails and the error must reach the log with the path.
         Registry.LocalMachine.CreateSubKey(APP_PATH_KEY).SetValue("", missingExcel);

         var log = Run("udf", "-i", _folder);

         Assert.Contains(missingExcel, log);
      }

      private static string Run(params string[] args)
      {
         // Main runs in this process, so registry and file changes are visible right after it
         // returns. An empty string stands for a run that wrote no log.
         Program.Main(args);
         return File.Exists(_logPath) ? File.ReadAllText(_logPath) : "";
      }

      private static RegistryKey Options(string version)
      {
         // CreateSubKey opens the key or makes it, so one call both seeds a version before a run
         // and reopens it afterwards.
         return Registry.CurrentUser.CreateSubKey(OFFICE_KEY + version + OPTIONS_KEY);
      }

      /// <summary>
      /// Writes the DOS and PE headers of an excel.exe with the given machine field, with or without
      /// the PE signature, and names it in App Paths.
      /// </summary>
      private void WriteExcel(ushort machine, bool peSignature = true)
      {
         // Holds bytes up to the end of the machine field at 0x44 and 0x45. Offset 0x3c holds the
         // header offset 0x40, the PE signature sits at 0x40, and the machine field follows its
         // four bytes.
         var excel = new byte[0x46];
         excel[0x3c] = 0x40;
         if (peSignature)
         {
            excel[0x40] = (byte)'P';
            excel[0x41] = (byte)'E';
         }

         BitConverter.GetBytes(machine).CopyTo(excel, 0x44);

         var path = Path.Combine(_folder, "excel.exe");
         File.WriteAllBytes(path, excel);
         Registry.LocalMachine.CreateSubKey(APP_PATH_KEY).SetValue("", path);
      }

      private string[] WriteXlls(params string[] names)
      {
         // Returned in argument order, so Quoted(files)[0] is the first name given.
         var paths = names.Select(n => Path.Combine(_folder, n)).ToArray();
         foreach (var path in paths)
         {
            File.WriteAllText(path, "");
         }

         return paths;
      }

      private static string[] Quoted(string[] paths)
      {
         // Builds the /R "path" form that install stores in each OPEN value.
         return paths.Select(p => "/R \"" + p + "\"").ToArray();
      }
   }
}
