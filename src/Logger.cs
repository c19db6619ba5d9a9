/*
 * Writes each message to the console and appends it to a log file; any existing file at that path
 * is deleted when the logger is created, and file errors are ignored.
 */
using System;
using System.IO;

namespace DormeLix
{
   internal class Logger
   {
      private readonly string _path;
      public Logger(string path)
      {
         _path = path;
         if (File.Exists(path))
         {
            try
            {
               File.Delete(path);
            }
            catch {}
         }
      }

      public void Log(string message)
      {
         Console.WriteLine(message);
         if (_path != null)
         {
            try
            {
               // Two separate appends, so each message ends with CRLF.
               File.AppendAllText(_path, message);
               File.AppendAllText(_path, "\r\n");
            }
            catch {}
         }
      }
   }
}
