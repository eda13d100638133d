/*
 * Reads the product's settings from one fixed registry key, in either the current-user or the
 * local-machine hive. Both GetValue overloads go through ReadValue. When the key or the value is
 * missing they return false and leave the caller's ref variable unchanged. GetMyPenDocPath turns a
 * missing path into an empty string.
 */
using System;
using Microsoft.Win32;

namespace Calbelia.Pen.Utils
{
   // LRegManager: the product's settings under SOFTWARE\Calbelia\Pen
   public class LRegManager
   {
      // RegEnum: each member is the name of its registry value
      public enum RegEnum
      {
         InstallDir,
         FullPowerLimit,
         MediumPowerLimit,
         LowPowerLimit,
         MyPenDocPath
      }

      // ReadValue: null where the key or the value is missing
      static private object ReadValue(RegEnum value, bool bCurrentUser)
      {
         RegistryKey root = bCurrentUser ? Registry.CurrentUser : Registry.LocalMachine;
         // OpenSubKey opens the key read-only and gives null when the key does not exist, which
         // the next line handles.
         using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Calbelia\Pen"))
         {
            // The value name is the enum member's own name, so RegEnum.LowPowerLimit reads the
            // value called "LowPowerLimit".
            return (key == null) ? null : key.GetValue(value.ToString());
         }
      }

      // GetValue
      static public bool GetValue(RegEnum value, ref string sValue, bool bCurrentUser)
      {
         object objValue = ReadValue(value, bCurrentUser);
         if (objValue == null)
         {
            return false;
         }
         sValue = objValue.ToString();
         return true;
      }

      // GetValue
      static public bool GetValue(RegEnum value, ref int nValue, bool bCurrentUser)
      {
         object objValue = ReadValue(value, bCurrentUser);
         if (objValue == null)
         {
            return false;
         }
         // A numeric string converts as well as a stored integer, but a non-numeric string throws
         // a FormatException.
         nValue = Convert.ToInt32(objValue);
         return true;
      }

      // GetMyPenDocPath
      static public string GetMyPenDocPath()
      {
         // Starting from an empty string means a missing setting returns "" instead of null.
         string sPath = "";
         GetValue(RegEnum.MyPenDocPath, ref sPath, false);
         return sPath;
      }
   }
}
