// Stand-in for the pen device's layer: the pen is a device and is not rebuilt here. The docked pens
// are the lines of docked-pens.txt in the current directory, the first line the first connected pen:
// "idPen alkalinePowerLeft alkalinePowerInUse lithiumPowerInUse lithiumPowerLeft", e.g. "PEN-1 80 10 0 0".
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Calbelia.Pen
{
   public delegate void PenEventHandler();

   // PalNet
   public class PalNet : IDisposable
   {
      public PenEventHandler m_onNewPen;
      public PenEventHandler m_onPenReconnect;
      public PenEventHandler m_onPenDisconnect;

      // A Windows Forms timer, so that the events come on the thread of the message loop, as window messages would.
      private Timer timerCheck = new Timer();
      private string idFirstPen = "";
      private HashSet<string> setSeen = new HashSet<string>();

      public PalNet()
      {
         timerCheck.Interval = 1000;
         timerCheck.Tick += new EventHandler(OnCheck);
         timerCheck.Start();
      }

      // ReadFirstPen: the fields of the first line, or null where no pen is docked
      private string[] ReadFirstPen()
      {
         string[] lines = File.Exists("docked-pens.txt") ? File.ReadAllLines("docked-pens.txt") : new string[0];
         return (lines.Length == 0 || lines[0].Trim() == "") ? null : lines[0].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      }

      // GetFirstConnectedPenParams
      public bool GetFirstConnectedPenParams(ref string idPen, ref long alkalinePowerLeft, ref long alkalinePowerInUse, ref long lithiumPowerInUse, ref long lithiumPowerLeft)
      {
         string[] fields = ReadFirstPen();
         if (fields == null)
         {
            return false;
         }
         idPen = fields[0];
         alkalinePowerLeft = long.Parse(fields[1]);
         alkalinePowerInUse = long.Parse(fields[2]);
         lithiumPowerInUse = long.Parse(fields[3]);
         lithiumPowerLeft = long.Parse(fields[4]);
         return true;
      }

      // OnCheck: raises the event of what changed in the first connected pen
      private void OnCheck(object sender, EventArgs e)
      {
         string[] fields = ReadFirstPen();
         string idPen = (fields == null) ? "" : fields[0];
         if (idPen == idFirstPen)
         {
            return;
         }
         idFirstPen = idPen;
         PenEventHandler handler = m_onPenDisconnect;
         if (idPen != "")
         {
            handler = setSeen.Add(idPen) ? m_onNewPen : m_onPenReconnect;
         }
         if (handler != null)
         {
            handler();
         }
      }

      public void Dispose()
      {
         timerCheck.Dispose();
      }
   }
}
