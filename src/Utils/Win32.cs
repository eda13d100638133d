/*
 * Declares three user32 functions through platform invoke: finding a top-level window by class or
 * title, bringing it to the front, and setting its show state.
 */
using System;
using System.Runtime.InteropServices;

namespace Calbelia.Pen.Utils
{
   // Win32
   public class Win32
   {
      [DllImport("user32.dll")]
      static public extern IntPtr FindWindow(string lpClassName, string lpWindowName);

      [DllImport("user32.dll")]
      static public extern bool SetForegroundWindow(IntPtr hWnd);

      [DllImport("user32.dll")]
      static public extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
   }
}
