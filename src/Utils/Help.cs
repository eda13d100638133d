using System.Windows.Forms;

namespace Calbelia.Pen.Utils
{
   // Help
   public class Help
   {
      // Launch: shows the help file of InstallDir
      static public void Launch(Control parent)
      {
         string strDirectory = null;
         LRegManager.GetValue(LRegManager.RegEnum.InstallDir, ref strDirectory, false);
         System.Windows.Forms.Help.ShowHelp(parent, strDirectory + "help.chm");
      }
   }
}
