/*
 * Adds or removes add-in entries in the per-user Options registry key of each version in
 * _officeVersions. To install, it normalises the folder path and reads the machine type of the
 * executable registered under App Paths. That machine type selects the 32-bit or 64-bit file
 * names, and both files must exist. It then removes earlier entries through UninstallUdf and
 * writes numbered OPEN values. Uninstalling deletes every string value under those keys whose data
 * contains the UDF name. Version keys that are absent are skipped and never created.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;


namespace DormeLix
{
   internal class UdfInstaller
   {
      private readonly Logger _logger;
      /// <summary>
      /// Tried in turn. On install, a version missing under HKCU is logged and skipped; on
      /// uninstall it is skipped silently.
      /// </summary>
      private static readonly string[] _officeVersions = { "14.0", "15.0", "16.0" };

      private const string UDF = "ZaltaVan_Excel_UDF";
      private const string UDF32_FILE_NAME = UDF + ".xll";
      private const string UDF64_FILE_NAME = UDF + "64.xll";
      private const string UDF_INTELLISENSE_32_FILE_NAME = UDF + "_IntelliSense.xll";
      private const string UDF_INTELLISENSE_64_FILE_NAME = UDF + "_IntelliSense64.xll";
      private const string UDF_PATH_REG_VALUE_NAME = "OPEN";

      public UdfInstaller(Logger logger)
      {
         _logger = logger;
      }

      public void InstallUdf(string udfFolderPath)
      {
         if (string.IsNullOrEmpty(udfFolderPath))
         {
            _logger.Log("Installation folder not given.");
            return;
         }

         // Doubled backslashes are collapsed and surrounding quotes stripped, so a quoted or
         // escaped folder argument resolves to a plain path; a network share keeps its leading \\.
         var isNetworkShare = udfFolderPath.Trim('\"').StartsWith(@"\\");
         // Example: the quoted argument "\\srv\share" is flagged as a share. It collapses to
         // \srv\share once the quotes are trimmed and gets its second backslash back below, giving
         // \\srv\share.
         udfFolderPath = udfFolderPath
            .Replace("\\\\", "\\")
            .Trim('\"');
         if (isNetworkShare && !udfFolderPath.StartsWith(@"\\"))
            udfFolderPath = "\\" + udfFolderPath;
         _logger.Log("Installation folder path: " + udfFolderPath);
         var (udfPath, udfIntellisensePath) = GetUdfAssembliesPaths(udfFolderPath);
         if (udfPath == null)
         {
            _logger.Log("Failed to install UDF files: UDF folder does not exist.");
            return;
         }

         // Old entries are deleted first, so a reinstall does not add a second value and the next
         // free index is computed without them.
         UninstallUdf();
         foreach (var officeVersion in _officeVersions)
         {
            RegisterUdf(udfPath, udfIntellisensePath, officeVersion);
         }
      }

      private void RegisterUdf(string udfPath, string udfIntellisensePath, string officeVersion)
      {
         var subKeyPath = @"SOFTWARE\Microsoft\Office\" + officeVersion + @"\Excel\Options";
         // OpenSubKey opens the key for writing but never creates it, so Options must already
         // exist for that version.
         using var key = Registry.CurrentUser.OpenSubKey(subKeyPath, true);
         if (key == null)
         {
            _logger.Log("REG key does not exist: " + subKeyPath);
            return;
         }

         // valueIndex ends as the highest numeric suffix among names starting with OPEN
         // (case-sensitive). It is 0 when only an unnumbered or unparsable OPEN name exists, and
         // -1 when none does. Example: with OPEN and OPEN1 present, OPEN gives 0 and OPEN1 gives
         // 1. The file is then written as OPEN2 and the IntelliSense file as OPEN3. With none
         // present they become OPEN and OPEN1.
         var valueIndex = -1;
         foreach (var valueName in key.GetValueNames()
                                      .Where(n => n.StartsWith(UDF_PATH_REG_VALUE_NAME)))
         {
            if (int.TryParse(valueName.Substring(UDF_PATH_REG_VALUE_NAME.Length), out var idx) && idx > valueIndex)
            {
               valueIndex = idx;
            }
            else
            {
               //in the unknown case where two OPEN entries exist but without a proper index, we assume the default
               //will be replaced when the index will be added.
               valueIndex = Math.Max(valueIndex, 0);
            }
         }

         var udfValueName = UDF_PATH_REG_VALUE_NAME + (valueIndex == -1 ? "" : (valueIndex + 1).ToString());
         var udfValueData = "/R \"" + udfPath + "\"";
         key.SetValue(udfValueName, udfValueData);
         _logger.Log("UDF installation successful in REG key: " + subKeyPath);
         _logger.Log("Name = " + udfValueName);
         _logger.Log("Value = " + udfValueData);

         if (IntellisenseMustBeInstalled())
         {
            // The IntelliSense entry takes the index after the UDF entry: OPEN1 when the UDF took
            // the bare OPEN name, otherwise valueIndex + 2.
            var intellisenseValueName = UDF_PATH_REG_VALUE_NAME + (valueIndex == -1 ? "1" : (valueIndex + 2).ToString());
            var intellisenseValueData = "/R \"" + udfIntellisensePath + "\"";
            key.SetValue(intellisenseValueName, intellisenseValueData);

            _logger.Log("Intellisense installation successful in REG key: " + subKeyPath);
            _logger.Log("Name = " + intellisenseValueName);
            _logger.Log("Value = " + intellisenseValueData);
         }
         else
         {
            _logger.Log("[User settings] Intellisense are not installed.");
         }
      }

      /// <summary>
      /// Returns true unless the user settings file under roaming AppData contains a line setting
      /// Excel.ShouldUseIntellisense to False. A missing file also means install.
      /// </summary>
      private static bool IntellisenseMustBeInstalled()
      {
         var userSettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                             "Zaltavan",
                                             "User settings.xml");
         if (!File.Exists(userSettingsFile))
         {
            return true;
         }

         // The pattern and each line are both lowercased with spaces removed, so case and spacing
         // differences still match, but the element must sit on a single line.
         var xmlIntellisenseVariableName = @"<Excel.ShouldUseIntellisense Type=""boolean"" Value=""False"" />".ToLower()
                                                                                                             .Replace(" ", "");
         var lines = File.ReadAllLines(userSettingsFile);
         foreach (var line in lines)
         {
            if (line.ToLower()
                    .Replace(" ", "")
                    .Contains(xmlIntellisenseVariableName))
               return false;
         }

         return true;
      }

      public void UninstallUdf()
      {
         foreach (var officeVersion in _officeVersions)
         {
            UnregisterUdf(officeVersion);
         }
      }

      private static void UnregisterUdf(string officeVersion)
      {
         var subKeyPath = @"SOFTWARE\Microsoft\Office\" + officeVersion + @"\Excel\Options";
         using var key = Registry.CurrentUser.OpenSubKey(subKeyPath, true);
         if (key == null)
            return;

         // Names are taken as an array first, and values that are not strings are skipped before
         // their data is read.
         foreach (var valueName in key.GetValueNames())
         {
            if (key.GetValueKind(valueName) != RegistryValueKind.String)
               continue;

            var value = key.GetValue(valueName) as string;
            // A case-sensitive substring test on the data, so any value whose path contains the
            // UDF name is removed, whatever its OPEN index.
            if (!string.IsNullOrEmpty(value) && value.Contains(UDF))
               key.DeleteValue(valueName);
         }
      }

      private static string GetUdfXll(BinaryType officeBitness)
      {
         return officeBitness == BinaryType.SCS_32BIT_BINARY
                   ? UDF32_FILE_NAME
                   : UDF64_FILE_NAME;
      }

      private static string GetUdfIntellisenseXll(BinaryType officeBitness)
      {
         return officeBitness == BinaryType.SCS_32BIT_BINARY
                   ? UDF_INTELLISENSE_32_FILE_NAME
                   : UDF_INTELLISENSE_64_FILE_NAME;
      }

      private (string udfPath, string udfIntellisensePath) GetUdfAssembliesPaths(string directoryName)
      {
         // When the bitness cannot be determined, GetValueOrDefault yields SCS_32BIT_BINARY (value
         // 0), so the 32-bit file names are looked for.
         var bitness = GetOfficeBitness().GetValueOrDefault();
         var udfPath = Path.Combine(directoryName, GetUdfXll(bitness));
         var udfIntellisensePath = Path.Combine(directoryName, GetUdfIntellisenseXll(bitness));
         // Both files must exist, even when the IntelliSense file will not be registered later.
         if (!File.Exists(udfPath) || !File.Exists(udfIntellisensePath))
         {
            _logger.Log("The UDF files don't exist: '" + udfPath + "'");
            return (null, null);
         }

         return (udfPath, udfIntellisensePath);
      }

      private BinaryType? GetOfficeBitness()
      {
         using var excelAppPathKey = Registry.LocalMachine.OpenSubKey(
                                                       @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\excel.exe",
                                                       false);
         if (excelAppPathKey == null)
         {
            _logger.Log("Cannot install UDF libraries: unable to determine bitness of Excel.");
            return null;
         }

         // The executable path is read from the unnamed default value. If that value is missing
         // the path is null, and GetBinaryType returns null.
         var officeBinaryPath = excelAppPathKey.GetValue("")
                                               ?.ToString();
         var binType = GetBinaryType(officeBinaryPath);
         _logger.Log("Excel binary type = " + binType);
         return binType;
      }

      private static BinaryType? GetBinaryType(string path)
      {
         if (path == null)
            return null;

         // A path that cannot be opened throws here, and the exception travels up to Main, which
         // logs it.
         using (var fsOffice = new FileStream(path, FileMode.Open, FileAccess.Read))
         {
            // In the PE format, offset 0x3c holds the file offset of the PE header, read here as a
            // 32-bit little-endian integer.
            fsOffice.Seek(0x3c, SeekOrigin.Begin);
            using (var br = new BinaryReader(fsOffice))
            {
               // Each read is preceded by a length check, so a truncated file returns null instead
               // of throwing at end of stream.
               if (fsOffice.Position + 4 > fsOffice.Length)
               {
                  return null;
               }

               var peOffset = br.ReadInt32();
               fsOffice.Seek(peOffset, SeekOrigin.Begin);

               if (fsOffice.Position + 4 > fsOffice.Length)
               {
                  return null;
               }

               var peHead = br.ReadUInt32();
               if (peHead != 0x00004550u)
               {
                  return null;
               }

               if (fsOffice.Position + 0x2 > fsOffice.Length)
               {
                  return null;
               }

               // The machine field follows the signature directly. Only 0x14c and 0x8664 map to a
               // type; any other value gives null.
               var machineUint = br.ReadUInt16();
               return machineUint switch
                  {
                     0x14c   => BinaryType.SCS_32BIT_BINARY,
                     0x8664 => BinaryType.SCS_64BIT_BINARY,
                     _       => null
                  };
            }
         }
      }

      /// <summary>
      /// Only these two members exist, and the file-name helpers care only whether a value equals
      /// SCS_32BIT_BINARY.
      /// </summary>
      private enum BinaryType : uint
      {
         SCS_32BIT_BINARY = 0,
         SCS_64BIT_BINARY = 6,
      }
   }
}
