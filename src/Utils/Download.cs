using System.Diagnostics;

namespace Calbelia.Pen.Utils
{
   // Download
   public class Download
   {
      // StartDownload: asks the docking engine to download from the docked pen now
      static public void StartDownload()
      {
         string strDirectory = null;
         LRegManager.GetValue(LRegManager.RegEnum.InstallDir, ref strDirectory, false);
         ProcessStartInfo cmd = new ProcessStartInfo(strDirectory + "DockingEngine.exe", "/download");
         cmd.UseShellExecute = false;
         cmd.WorkingDirectory = strDirectory;
         Process.Start(cmd);
      }
   }
}
