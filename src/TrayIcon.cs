/*
 * Runs a single-instance tray application that shows the battery level of the first connected pen
 * and offers a context menu of actions. Main either handles one command-line switch and exits, or
 * takes a named mutex, sets the shared PalNet, builds a TrayIcon and runs the message loop while
 * PalNet reports pen events. The static MenuTable from CreateTable backs both the menu items and
 * the dispatch in Launch and item_Click, so it must exist before either runs. Refreshes come from
 * pen events and from a two-second timer that re-queries the pen every 61st tick; the icon is
 * hidden whenever no pen is found or the query throws.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using Calbelia.Pen.Utils;

namespace Calbelia.Pen
{
   // EntryEnum
   public enum EntryEnum
   {
      OpenMyPenDocuments,
      SearchPenDocuments,
      Configure,
      RulesWizard,
      Status,
      StartDownloadNow,
      Help,
      SoftwareUpdate,
      About,
      /// <summary>
      /// Separator entries get the text "-" and no click handler, and Execute has no case for them.
      /// </summary>
      Separator
   }

   // OpEnum
   public enum OpEnum
   {
      /// <summary>
      /// Process and Shell entries end in Process.Start, Shell with UseShellExecute on; None
      /// entries do their work inside Execute's switch without starting a process.
      /// </summary>
      Process,
      Shell,
      None
   }

   // TrayIcon	
   public class TrayIcon
   {
      // Attributes
      private ContextMenu menuContext;
      /// <summary>
      /// Static so the static handlers can search it; position in the array equals each entry's
      /// index and its menu item's Index.
      /// </summary>
      private static MenuEntry[] MenuTable;

      private IContainer objContainer;
      private System.Windows.Forms.Timer eventTimer;
      private NotifyIcon iconTray;

      /// <summary>
      /// OnRefreshStatus picks one of these by battery thresholds; iconFull holds the application
      /// main icon and is also the starting icon.
      /// </summary>
      private Icon iconQuarter;
      private Icon iconHalf;
      private Icon iconThreeQuarters;
      private Icon iconFull;
      /// <summary>
      /// Kept in a static field, so the mutex stays reachable while the process runs.
      /// </summary>
      static private Mutex MyMutex;
      static private PalNet palNet;

      // Methods
      static public void CreateTable()
      {
         // Each MenuEntry takes nCount as its index and then increments it, so the twelve entries
         // get indexes 0 to 11 in array order.
         int nCount = 0;
         // The explicit length must equal the number of initializers or the compiler rejects the
         // array.
         MenuTable = new MenuEntry[12]
         {
            new MenuEntry("tray_open", ref nCount, EntryEnum.OpenMyPenDocuments, true, "", OpEnum.None, new EventHandler(item_Click)),
            new MenuEntry("tray_search", ref nCount, EntryEnum.SearchPenDocuments, false, "finder.exe", OpEnum.Process, new EventHandler(item_Click)),
            new MenuEntry("", ref nCount, EntryEnum.Separator, false, "", OpEnum.None, null),
            new MenuEntry("tray_config", ref nCount, EntryEnum.Configure, false, "lapcp.exe", OpEnum.Process, new EventHandler(item_Click)),
            new MenuEntry("tray_wizard", ref nCount, EntryEnum.RulesWizard, false, "lapcp.exe", OpEnum.Process, new EventHandler(item_Click)),
            new MenuEntry("", ref nCount, EntryEnum.Separator, false, "", OpEnum.None, null),
            new MenuEntry("tray_status", ref nCount, EntryEnum.Status, false, "lapcp.exe", OpEnum.Process, new EventHandler(item_Click)),
            new MenuEntry("tray_download", ref nCount, EntryEnum.StartDownloadNow, false, "", OpEnum.None, new EventHandler(item_Click)),
            new MenuEntry("", ref nCount, EntryEnum.Separator, false, "", OpEnum.None, null),
            new MenuEntry("tray_help", ref nCount, EntryEnum.Help, false, "", OpEnum.None, new EventHandler(item_Click)),
            new MenuEntry("tray_update", ref nCount, EntryEnum.SoftwareUpdate, false, "explorer.exe", OpEnum.Process, new EventHandler(item_Click)),
            new MenuEntry("tray_about", ref nCount, EntryEnum.About, false, "lapcp.exe", OpEnum.Process, new EventHandler(item_Click))
         };
      }

      public TrayIcon()
      {
         // Runs before CreateTable, whose entries load their texts through LResManager.
         LResManager.SetCurrentCulture();
         CreateTable();

         // Tray icon
         objContainer = new Container();
         iconTray = new NotifyIcon(objContainer);
         iconTray.Visible = true;

         // Context menu
         menuContext = new ContextMenu();

         // Common icons
         iconQuarter = LResManager.GetCommonIcon(LResManager.IconEnum.PenListLowPower);
         iconHalf = LResManager.GetCommonIcon(LResManager.IconEnum.PenListMediumPower);
         iconThreeQuarters = LResManager.GetCommonIcon(LResManager.IconEnum.PenListFullPower);
         iconFull = LResManager.GetCommonIcon(LResManager.IconEnum.ApplicationMainIcon);

         // Menu entries
         foreach (MenuEntry entry in MenuTable)
         {
            // Added in table order, so each MenuItem.Index matches its entry's index, which
            // item_Click relies on.
            menuContext.MenuItems.Add(entry.item);
         }

         // Initialisation
         iconTray.Icon = iconFull;
         iconTray.ContextMenu = menuContext;
         // Stays hidden until OnRefreshStatus finds a connected pen.
         iconTray.Visible = false;
         iconTray.DoubleClick += new EventHandler(TrayIcon_DoubleClick);

         // Needs palNet already assigned; Main sets it before constructing, and a failure here is
         // caught inside and only hides the icon.
         OnRefreshStatus();

         // Create, initialize and start the timer
         eventTimer = new System.Windows.Forms.Timer();
         // A Windows Forms timer raises Tick on the UI thread, the only one that may touch the tray icon.
         eventTimer.Tick += new EventHandler(this.OnTimer);
         // With the 60-tick countdown in OnTimer, a full status query runs about every 122
         // seconds.
         eventTimer.Interval = 2000;
         eventTimer.Start();
      }

      // Main
      static void Main(string[] args)
      {
         // Any argument handles a switch and returns without starting the tray; unknown switches
         // do nothing.
         if (args.Length >= 1)
         {
            switch (args[0])
            {
               case "/remove":  
                  // Finde other instances related to this application
                  Process[] processCollection = System.Diagnostics.Process.GetProcessesByName("LPTrySvr");
                  foreach (Process process in processCollection)
                  {
                     // Skips the current process so /remove does not end itself.
                     if (process.Id != Process.GetCurrentProcess().Id)
                     {
                        process.Kill();
                     }
                  }
                  break;

               case "/exitlpls":
                  // DockingEngine							
                  processCollection = System.Diagnostics.Process.GetProcessesByName("DockingEngine");
                  foreach (Process process in processCollection)
                  {
                     process.Kill();
                  }
                  break;

               case "/OpenMyPenDocuments":
                  // Launch searches MenuTable, which otherwise is only built by the constructor.
                  CreateTable();
                  Launch(EntryEnum.OpenMyPenDocuments);
                  break;

               default:
                  break;
            }
            return;
         }

         try
         {
            MyMutex = null;
            bool bCreatedNew;
            // The mutex is requested as initially owned; bCreatedNew is false when another
            // instance already holds the name, and this instance then returns.
            MyMutex = new Mutex(true, "504AA5D5-1BAE-4dfa-B89E-58269E671DC7", out bCreatedNew);
            if ((bCreatedNew == false) || (MyMutex == null))
            {
               return;
            }
            // palNet is assigned before the TrayIcon exists because the constructor queries it,
            // and it is disposed once Application.Run returns.
            using (palNet = new PalNet())
            {
               TrayIcon icon = new TrayIcon();

               // All three pen events lead to the same refresh.
               palNet.m_onPenDisconnect = new PenEventHandler(icon.OnPenEvent);
               palNet.m_onPenReconnect = new PenEventHandler(icon.OnPenEvent);
               palNet.m_onNewPen = new PenEventHandler(icon.OnPenEvent);

               // Runs the message loop with no form, which the timer, menu clicks and
               // double-clicks need.
               Application.Run();
            }
         }
         catch
         {
         }
      }

      // TrayIcon_DoubleClick	
      static private void TrayIcon_DoubleClick(object sender, System.EventArgs e)
      {
         Launch(EntryEnum.OpenMyPenDocuments);
      }

      // MyPenDocumentsIsOpen	
      static private unsafe bool MyPenDocumentsIsOpen()
      {
         try
         {
            string sMyPenDocPath = LRegManager.GetMyPenDocPath();
            // Drops the last character, then uses the text after the last backslash as the window
            // title: "C:\Docs\My Pen\" becomes "C:\Docs\My Pen", title "My Pen". An empty path
            // makes Remove throw, which is caught and gives false.
            sMyPenDocPath = sMyPenDocPath.Remove(sMyPenDocPath.Length - 1, 1);
            string sWindowTitle = sMyPenDocPath.Substring(sMyPenDocPath.LastIndexOf(@"\") + 1);

            // Is Mydocuments folder already opened
            IntPtr hWnd = Win32.FindWindow(null, sWindowTitle);
            // FindWindow with a null class matches any top-level window with exactly that title.
            if (hWnd != IntPtr.Zero)
            {
               Win32.SetForegroundWindow(hWnd);
               // Brings the found window forward; returning true tells Execute not to launch a new
               // one.
               Win32.ShowWindow(hWnd, 9);
               return true;
            }
         }
         catch
         {
         }
         return false;
      }

      // Execute	
      static private void Execute(MenuEntry entry)
      {
         string strDirectory = null;
         try
         {
            EntryEnum enumId = entry.id;

            ProcessStartInfo cmd = new ProcessStartInfo();
            // No table entry uses Shell, so this is false for all current entries.
            cmd.UseShellExecute = (entry.op == OpEnum.Shell);
            switch (enumId)
            {
               case EntryEnum.OpenMyPenDocuments:
                  if (!MyPenDocumentsIsOpen())
                  {
                     MyPenDocument.Launch();
                  }
                  break;

               case EntryEnum.SearchPenDocuments:
                  LRegManager.GetValue(LRegManager.RegEnum.InstallDir, ref strDirectory, false);
                  // The directory is concatenated directly, so the registry value must end with a
                  // separator; a null directory leaves just the file name.
                  cmd.FileName = strDirectory + entry.file;
                  cmd.WorkingDirectory = strDirectory;
                  break;
 
               case EntryEnum.Configure:
                  LRegManager.GetValue(LRegManager.RegEnum.InstallDir, ref strDirectory, false);
                  cmd.FileName = strDirectory + entry.file;
                  cmd.WorkingDirectory = strDirectory;
                  break;

               case EntryEnum.RulesWizard:
                  LRegManager.GetValue(LRegManager.RegEnum.InstallDir, ref strDirectory, false);
                  cmd.FileName = strDirectory + entry.file;
                  // Configure, RulesWizard, Status and About all start the same executable from
                  // the table and differ only by argument: none, 6, 4 and 5.
                  cmd.Arguments = "6";
                  cmd.WorkingDirectory = strDirectory;
                  break;

               case EntryEnum.Status:
                  LRegManager.GetValue(LRegManager.RegEnum.InstallDir, ref strDirectory, false);
                  cmd.FileName = strDirectory + entry.file;
                  cmd.Arguments = "4";
                  cmd.WorkingDirectory = strDirectory;
                  break;

               case EntryEnum.StartDownloadNow:
                  Download.StartDownload();
                  break;

               case EntryEnum.Help:
                  Utils.Help.Launch(null);
                  break;

               case EntryEnum.SoftwareUpdate:
                  // Uses the table's file name without a directory, so it is resolved by the
                  // normal process search.
                  cmd.FileName = entry.file;
                  cmd.Arguments = "\"http://www.vendor.example/downloads\"";
                  break;

               case EntryEnum.About:
                  LRegManager.GetValue(LRegManager.RegEnum.InstallDir, ref strDirectory, false);
                  cmd.FileName = strDirectory + entry.file;
                  cmd.Arguments = "5";
                  cmd.WorkingDirectory = strDirectory;
                  break;
            }

            // OpenMyPenDocuments, StartDownloadNow and Help have op None, so their switch work is
            // all that runs.
            if (entry.op != OpEnum.None)
            {
               Process.Start(cmd);
            }
         }
         catch (Exception)
         {
            // Any exception from the switch work or from Process.Start ends here with one generic
            // error message.
            MessageBox.Show(LResManager.GetString(UIPackage.LPenLib, "tray_error"), "", MessageBoxButtons.OK, MessageBoxIcon.Error);
         }
      }

      // Launch	
      static private void Launch(EntryEnum nID)
      {
         try
         {
            // Takes the first entry with that id; only Separator ids repeat.
            foreach (MenuEntry item in MenuTable)
            {
               if (item.id == nID)
               {
                  Execute(item);
                  break;
               }
            }
         }
         catch
         {
         }
      }

      // item_Click	
      static private void item_Click(object sender, System.EventArgs e)
      {
         try
         {
            // If sender is not a MenuItem, item is null and the exception is swallowed below.
            MenuItem item = (sender as MenuItem);
            foreach (MenuEntry entry in MenuTable)
            {
               if (entry.index == item.Index)
               {
                  Execute(entry);
                  break;
               }
            }
         }
         catch
         {
         }
      }

      // OnPenEvent	
      public void OnPenEvent()
      {
         // Clearing the countdown makes the next timer tick refresh again and restart the 61-tick
         // period.
         m_nSubCycle = 0;
         OnRefreshStatus();
      }

      // OnRefreshStatus	
      public void OnRefreshStatus()
      {
         long lAlkalinePowerInUse = 0;
         long lAlkalinePowerLeft = 0;
         long lLithiumPowerInUse = 0;
         long lLithiumPowerLeft = 0;
         // Cleared first so a missing pen leaves UpdateTooltip doing nothing.
         idPen = "";
         try
         {
            if (palNet.GetFirstConnectedPenParams(
               ref idPen,
               ref lAlkalinePowerLeft,
               ref lAlkalinePowerInUse,
               ref lLithiumPowerInUse,
               ref lLithiumPowerLeft))
            {
               int lFullLimit = 0;
               int lHalfLimit = 0;
               int lLowLimit = 0;
               LRegManager.GetValue(LRegManager.RegEnum.FullPowerLimit, ref lFullLimit, false);
               LRegManager.GetValue(LRegManager.RegEnum.MediumPowerLimit, ref lHalfLimit, false);
               LRegManager.GetValue(LRegManager.RegEnum.LowPowerLimit, ref lLowLimit, false);

               // Limits are expected in descending order. With limits 80, 50 and 20: 85 gives
               // iconFull, 60 iconThreeQuarters, 30 iconHalf, and 20 iconQuarter because each test
               // is strictly greater.
               if (lAlkalinePowerLeft > lFullLimit)
               {
                  iconTray.Icon = iconFull;
               }
               else if (lAlkalinePowerLeft > lHalfLimit)
               {
                  iconTray.Icon = iconThreeQuarters;
               }
               else if (lAlkalinePowerLeft > lLowLimit)
               {
                  iconTray.Icon = iconHalf;
               }
               else
               {
                  iconTray.Icon = iconQuarter;
               }

               // Kept in a field so UpdateTooltip can rebuild the tooltip on every tick without
               // querying the pen.
               strTooltip = string.Format(LResManager.GetString(UIPackage.LPenLib, "tray_battery"), lAlkalinePowerLeft);
               
               UpdateTooltip();
               iconTray.Visible = true;
            }
            else
            {
               iconTray.Visible = false;
            }
         }
         catch
         {
            iconTray.Visible = false;
         }
      }

      // UpdateTooltip	
      void UpdateTooltip()
      {
         // No pen found at the last refresh leaves the tooltip as it was.
         if (idPen != "")
         {
            string sToolTip = strTooltip;

            DateTime dtLastDownload = LPenListManager.GetLastDownloadDate(idPen);

            // Win32NT platforms get a line break; others get ". " between the battery text and the
            // download label.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
               sToolTip += "\n";
            }
            else
            {
               sToolTip += ". ";
            }

            sToolTip += LResManager.GetString(UIPackage.LPenLib, "tray_lastdownload") + " ";

            // MinValue stands for no recorded download, so the label is left without a date.
            if (dtLastDownload != DateTime.MinValue)
            {
               // Only the date part, in the current culture's short date format, which may itself
               // hold spaces. For example, "2012. 03. 05." in Hungarian.
               sToolTip += dtLastDownload.ToShortDateString();
            }

            // Failures here are caught by the callers: OnRefreshStatus then hides the icon,
            // OnTimer ignores them.
            iconTray.Text = sToolTip;
         }
      }

      // Attributs		
      private int m_nSubCycle;
      /// <summary>
      /// Shared by OnRefreshStatus, which sets them, and UpdateTooltip, which reads them.
      /// </summary>
      private string idPen;
      private string strTooltip;

      // OnTimer	
      private void OnTimer(Object sender, EventArgs e)
      {
         try
         {
            if (m_nSubCycle != 0)
            {
               // Counts down on ticks between full status refreshes.
               m_nSubCycle--;
            }
            else
            {
               m_nSubCycle = 60;
               OnRefreshStatus();
            }
            // Runs every tick, so a new last-download date shows within about two seconds even
            // between status refreshes.
            UpdateTooltip();
         }
         catch
         {
         }
      }
   }

   // MenuEntry
   public class MenuEntry
   {
      public MenuItem item;
      public EntryEnum id;
      public int index;
      public string file;
      public OpEnum op;

      // MenuEntry
      public MenuEntry(string sText, ref int nIndex, EntryEnum nID, bool bDefault, string sFile, OpEnum enumOp, EventHandler pHandler)
      {
         item = new MenuItem();
         // Menu text "-" is shown as a separator line by Windows Forms.
         if (sText == "")
         {
            item.Text = "-";
         }
         else
         {
            item.Text = LResManager.GetString(UIPackage.LPenLib, sText);
         }
         // Post-increment: this entry takes the current value and the caller's counter moves on
         // for the next entry.
         index = nIndex++;
         item.Index = index;
         // Only OpenMyPenDocuments is marked default, the same action a double-click on the icon
         // runs.
         item.DefaultItem = bDefault;
         if (pHandler != null)
         {
            item.Click += pHandler;
         }
         id = nID;
         file = sFile;
         op = enumOp;
      }
   }
}
