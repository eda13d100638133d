using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Threading;

namespace Calbelia.Pen.Utils
{
   // UIPackage: each member names a string table in Resources
   public enum UIPackage
   {
      LPenLib
   }

   // LResManager
   public class LResManager
   {
      // IconEnum: each member names an icon embedded from Resources
      public enum IconEnum
      {
         PenListLowPower,
         PenListMediumPower,
         PenListFullPower,
         ApplicationMainIcon
      }

      // SetCurrentCulture
      static public void SetCurrentCulture()
      {
         Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
      }

      // GetString
      static public string GetString(UIPackage package, string sKey)
      {
         ResourceManager manager = new ResourceManager("Calbelia.Pen.Resources." + package, Assembly.GetExecutingAssembly());
         return manager.GetString(sKey);
      }

      // GetCommonIcon
      static public Icon GetCommonIcon(IconEnum icon)
      {
         return new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Calbelia.Pen.Resources." + icon + ".ico"));
      }
   }
}
