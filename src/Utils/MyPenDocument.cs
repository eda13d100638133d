using System.Diagnostics;

namespace Calbelia.Pen.Utils
{
   // MyPenDocument
   public class MyPenDocument
   {
      // Launch: opens the My Pen Documents folder in Explorer
      static public void Launch()
      {
         ProcessStartInfo cmd = new ProcessStartInfo("explorer.exe", "\"" + LRegManager.GetMyPenDocPath() + "\"");
         cmd.UseShellExecute = false;
         Process.Start(cmd);
      }
   }
}
