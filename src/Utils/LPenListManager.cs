/*
 * Reads one pen's LastDownload text from HKEY_LOCAL_MACHINE and parses it into a DateTime.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace Calbelia.Pen.Utils
{
   // LPenListManager: one key a pen under SOFTWARE\Calbelia\Pen\PenList
   public class LPenListManager
   {
      // GetLastDownloadDate: MinValue where no download is recorded
      static public DateTime GetLastDownloadDate(string idPen)
      {
         using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Calbelia\Pen\PenList\" + idPen))
         {
            // A missing pen key and a missing value both become null here, so both return
            // MinValue.
            object objValue = (key == null) ? null : key.GetValue("LastDownload");
            if (objValue == null)
            {
               return DateTime.MinValue;
            }
            // Text in any other layout makes ParseExact throw FormatException, and nothing here
            // catches it.
            return DateTime.ParseExact(objValue.ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
         }
      }
   }
}
