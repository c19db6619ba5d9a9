// Stand-in for 64-bit Excel 2016 or later, which can't be had here. Each start leaves in the
// registry what an installed Excel leaves there, then lists the add-ins it would open.
using System;
using System.Linq;
using Microsoft.Win32;

namespace Excel
{
   internal class Program
   {
      private const string APP_PATH_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\excel.exe";
      private const string OPTIONS_KEY = @"SOFTWARE\Microsoft\Office\16.0\Excel\Options";
      private const string OPEN = "OPEN";

      public static void Main()
      {
         using (var appPath = Registry.LocalMachine.CreateSubKey(APP_PATH_KEY))
         {
            appPath.SetValue("", typeof(Program).Assembly.Location);
         }

         using (var options = Registry.CurrentUser.CreateSubKey(OPTIONS_KEY))
         {
            // OPEN comes first, then OPEN1, OPEN2... in order of their number.
            var openValues = options.GetValueNames()
                                    .Where(n => n == OPEN || (n.StartsWith(OPEN) && int.TryParse(n.Substring(OPEN.Length), out _)))
                                    .OrderBy(n => n == OPEN ? 0 : int.Parse(n.Substring(OPEN.Length)) + 1);
            foreach (var name in openValues)
            {
               Console.WriteLine(name + " = " + options.GetValue(name));
            }
         }
      }
   }
}
