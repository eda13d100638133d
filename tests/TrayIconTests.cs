/*
 * Drives TrayIcon through Main, its constructor and its menu, reaching private members by
 * reflection. A shared Folder fixture moves the registry, the launch log, PATH and the current
 * directory into a temporary folder. Each test writes the settings in its constructor and removes
 * them in Dispose. Programs that get launched write a line to started.log, and Started polls that
 * file for up to ten seconds.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Calbelia.Pen;
using Calbelia.Pen.Utils;
using Microsoft.Win32;
using Xunit;

// The tray's jobs, run through Main, the constructor and the menu, with the stand-ins of stubs/bin as
// the programs that it starts. Settings go to a registry folder of the tests' own, files to a temporary one.
public class Folder : IDisposable
{
   /// <summary>
   /// The GUID in "N" format gives every fixture its own folder name, so separate runs do not share
   /// files.
   /// </summary>
   public readonly string Root = Path.Combine(Path.GetTempPath(), "LPTrySvr-tests-" + Guid.NewGuid().ToString("N"));
   /// <summary>
   /// The trailing slash matters because the code joins InstallDir and a file name with no
   /// separator between them.
   /// </summary>
   public readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/bin/"));

   public Folder()
   {
      Directory.CreateDirectory(Root);
      // The settings written by the tests land under Root, so they are deleted along with the
      // folder.
      Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
      Environment.SetEnvironmentVariable("STUBS_LOG", Path.Combine(Root, "started.log"));
      // Bin comes first on PATH with the ':' separator, so programs started by name, such as
      // explorer.exe, are found there first.
      Environment.SetEnvironmentVariable("PATH", Bin + ":" + Environment.GetEnvironmentVariable("PATH"));
      // The relative file names docked-pens.txt and started.log resolve against this directory.
      Environment.CurrentDirectory = Root;
   }

   public void Dispose()
   {
      // Leaves Root before the recursive delete removes it.
      Environment.CurrentDirectory = Path.GetTempPath();
      Directory.Delete(Root, true);
   }
}

public class TrayIconTests : IClassFixture<Folder>, IDisposable
{
   private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
   private readonly Folder folder;

   public TrayIconTests(Folder folder)
   {
      this.folder = folder;
      // xUnit builds a new instance for each test, so every test starts with the full set of
      // settings.
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Calbelia\Pen"))
      {
         key.SetValue("InstallDir", folder.Bin);
         key.SetValue("FullPowerLimit", 75);
         key.SetValue("MediumPowerLimit", 50);
         key.SetValue("LowPowerLimit", 25);
         key.SetValue("MyPenDocPath", Path.Combine(folder.Root, "My Pen Documents") + "/");
      }
      // The key name matches the pen id used in docked-pens.txt, so the tray can look up this
      // pen's last download.
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Calbelia\Pen\PenList\PEN-1"))
      {
         key.SetValue("LastDownload", "2026-12-01 14:10:00");
      }
   }

   public void Dispose()
   {
      // Passing false avoids an exception when a test has already deleted the tree.
      Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Calbelia", false);
      File.Delete("docked-pens.txt");
      File.Delete("started.log");
   }

   private static object Member(object owner, string name)
   {
      return typeof(TrayIcon).GetField(name, Any).GetValue(owner);
   }

   private static void Main(string arg)
   {
      // As in a new process, where no TrayIcon has built the menu table.
      typeof(TrayIcon).GetField("MenuTable", Any).SetValue(null, null);
      typeof(TrayIcon).GetMethod("Main", Any).Invoke(null, new object[] { new string[] { arg } });
   }

   private static void Click(EntryEnum id)
   {
      // The constructor fills the static MenuTable. The instance itself is thrown away, and the
      // click goes through the table.
      new TrayIcon();
      ((MenuEntry[])Member(null, "MenuTable")).First(entry => entry.id == id).item.PerformClick();
   }

   // Started: the line that the stand-in printed, once it has
   private string Started()
   {
      // Waits up to 100 times 100 ms for a non-empty log. If nothing was written by then, reading
      // the file fails the test.
      for (int i = 0; i < 100 && (!File.Exists("started.log") || File.ReadAllText("started.log") == ""); i++)
      {
         Thread.Sleep(100);
      }
      return File.ReadAllText("started.log").Trim();
   }

   [Fact]
   public void TrayShowsTheDockedPensLevelAndLastDownload()
   {
      using (PalNet palNet = new PalNet())
      {
         // The PalNet instance must be in place before the constructor runs, because the tray
         // reads the docked pen from it.
         typeof(TrayIcon).GetField("palNet", Any).SetValue(null, palNet);
         File.WriteAllText("docked-pens.txt", "PEN-1 80 10 0 0\n");
         TrayIcon tray = new TrayIcon();
         NotifyIcon icon = (NotifyIcon)Member(tray, "iconTray");

         Assert.True(icon.Visible);
         Assert.StartsWith("Battery level: 80%", icon.Text);
         Assert.EndsWith("Last download: " + new DateTime(2026, 12, 1).ToShortDateString(), icon.Text);

         // A short date format with spaces in it keeps its whole date.
         CultureInfo culture = Thread.CurrentThread.CurrentCulture;
         // The short date pattern of this culture contains spaces.
         Thread.CurrentThread.CurrentCulture = new CultureInfo("hu-HU");
         // Called directly instead of waiting for the one-second PalNet timer.
         tray.OnRefreshStatus();
         string sDate = new DateTime(2026, 12, 1).ToShortDateString();
         Thread.CurrentThread.CurrentCulture = culture;
         Assert.EndsWith("Last download: " + sDate, icon.Text);

         // Above each limit the higher icon, at a limit the lower one.
         foreach (var level in new[] { Tuple.Create(76, "iconFull"), Tuple.Create(75, "iconThreeQuarters"), Tuple.Create(26, "iconHalf"), Tuple.Create(25, "iconQuarter") })
         {
            File.WriteAllText("docked-pens.txt", "PEN-1 " + level.Item1 + " 10 0 0\n");
            tray.OnRefreshStatus();
            // Same checks identity, so the tray must reuse the Icon objects it keeps in its
            // fields.
            Assert.Same(Member(tray, level.Item2), icon.Icon);
         }

         // With no file there is no docked pen, so the tray icon is hidden.
         File.Delete("docked-pens.txt");
         tray.OnRefreshStatus();
         Assert.False(icon.Visible);
      }
   }

   [Fact]
   public void RulesWizardStartsTheControlPanelInInstallDir()
   {
      Click(EntryEnum.RulesWizard);
      // Launched programs log "name arguments (in directory)", and the directory is reported
      // without its trailing slash.
      Assert.Equal("lapcp.exe 6 (in " + folder.Bin.TrimEnd('/') + ")", Started());
   }

   [Fact]
   public void SoftwareUpdateOpensTheDownloadPage()
   {
      Click(EntryEnum.SoftwareUpdate);
      Assert.StartsWith("explorer.exe http://www.vendor.example/downloads ", Started());
   }

   [Fact]
   public void OpenMyPenDocumentsSwitchOpensTheFolder()
   {
      Main("/OpenMyPenDocuments");
      Assert.StartsWith("explorer.exe " + folder.Root + "/My Pen Documents/ ", Started());
   }

   [Fact]
   public void StartDownloadNowAsksTheDockingEngine()
   {
      Click(EntryEnum.StartDownloadNow);
      Assert.Equal("DockingEngine.exe /download (in " + folder.Bin.TrimEnd('/') + ")", Started());
   }

   [Fact]
   public void HelpShowsTheHelpFile()
   {
      Click(EntryEnum.Help);
      Assert.StartsWith("chmsee " + folder.Bin + "help.chm ", Started());
   }

   [Theory]
   [InlineData("/remove", "LPTrySvr")]
   [InlineData("/exitlpls", "DockingEngine")]
   public void SwitchEndsTheProcessesOfItsName(string arg, string name)
   {
      // Copying /bin/sleep under the target name creates a 30-second process with that name.
      // WaitForExit(5000) then checks that the switch ended it within five seconds.
      File.Copy("/bin/sleep", name);
      Process process = Process.Start(Path.Combine(folder.Root, name), "30");
      try
      {
         Main(arg);
         Assert.True(process.WaitForExit(5000));
      }
      finally
      {
         File.Delete(name);
      }
   }

   [Fact]
   public void UnknownSwitchDoesNothing()
   {
      Main("/unknown");
      Thread.Sleep(500);
      // After half a second with no log file, nothing has been started.
      Assert.False(File.Exists("started.log"));
   }

   [Fact]
   public void MissingSettingsLeaveTheValuesAlone()
   {
      // Removing the whole tree makes every read below miss.
      Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Calbelia");
      string sDirectory = "kept";
      int nLimit = 7;
      Assert.False(LRegManager.GetValue(LRegManager.RegEnum.InstallDir, ref sDirectory, false));
      Assert.False(LRegManager.GetValue(LRegManager.RegEnum.FullPowerLimit, ref nLimit, false));
      Assert.Equal("kept", sDirectory);
      Assert.Equal(7, nLimit);
      // A pen with no LastDownload value yields DateTime.MinValue.
      Assert.Equal(DateTime.MinValue, LPenListManager.GetLastDownloadDate("PEN-1"));
   }
}
