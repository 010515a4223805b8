/*
 * Starts the comic application. Main writes a startup log, hands control to an updater, checks
 * that WPF can parse XAML, picks a UI culture, merges theme dictionaries, looks for hidden
 * recovery projects and then runs the message loop with WelcomeWindow.xaml as the first page. If
 * the loop throws, the error is logged and, with the user's consent, the open document is saved as
 * a hidden "~$" file and the process restarts, so the next Main finds that file and opens it.
 * OnStartup lets a command-line argument override the startup file, and OnExit disposes file
 * systems and deletes marked files from the roaming application-data folder. WndProc sets a shared
 * flag that stops Restart from launching a new process when the system asks the app to close.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Xml;
using PelbeTro.Controls;
using PelbeTro.Plugin;
using PelbeTro.Utilities;
using PelbeTro.Utilities.Helpers;
using PelbeTro.Utilities.Extensions;
using PelbeTro.Net;

namespace PelbeTro.Comic
{
	public class App : Application
	{
		/// <summary>
		/// Window message sent when the session is ending; with ENDSESSION_CLOSEAPP in lParam, the
		/// system is asking this app itself to close, and WndProc records that.
		/// </summary>
		private const int WM_QUERYENDSESSION = 0x0011;
		private const int ENDSESSION_CLOSEAPP = 0x00000001;
		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		internal static extern uint RegisterApplicationRestart(string pszCommandLine, int dwFlags);

		/// <summary>
		/// Stays true until the first AppendLine in this process, so each run starts a fresh
		/// ComicStartupLog.txt instead of growing the old one.
		/// </summary>
		static bool s_firstLine = true;

		/// <summary>
		/// Writes one line to ComicStartupLog.txt in Infos.LogDirectory: the first call overwrites
		/// the file and later calls append. File-system exceptions are not caught, so a failure
		/// here reaches the caller, including Main before the app exists.
		/// </summary>
		public static void AppendLine(string s)
		{
			string logfile = Path.Combine(Infos.LogDirectory, "ComicStartupLog.txt");
			if (s_firstLine)
			{
				s_firstLine = false;
				File.WriteAllText(logfile, s + Environment.NewLine);
			}
			else
				File.AppendAllText(logfile, s + Environment.NewLine);
		}

		/// <summary>
		/// WPF objects must be created on a single-threaded apartment thread.
		/// </summary>
		[STAThread]
		public static void Main()
		{
			AppendLine("AssemblyLocation: " + typeof(App).Assembly.Location);
			AppendLine("CommandLine: " + Environment.CommandLine);
			AppendLine("CurrentDirectory: " + Environment.CurrentDirectory);
			AppendLine("MachineName: " + Environment.MachineName);
			AppendLine("OSVersion: " + Environment.OSVersion);
			AppendLine("ProcessorCount: " + Environment.ProcessorCount);
			AppendLine("SystemDirectory: " + Environment.SystemDirectory);
			AppendLine("UserDomainName: " + Environment.UserDomainName);
			AppendLine("Version: " + Environment.Version.ToString());

			// Updates are staged under the user's local application-data folder.
			Update.TemporaryUpdatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"CylaRia\Comic\Update");
			AppendLine("TemporaryUpdateDirectory: " + Update.TemporaryUpdatePath);
			// When DoUpdate returns true, Main returns before any App or window exists, and the
			// process ends.
			if (Update.DoUpdate(Environment.ProcessPath))
			{
				AppendLine("UpdateAvailable: YES");
				return;
			}
			AppendLine("UpdateAvailable: NO");

			App app = new App();

			AppendLine("Application created.");
			try
			{
				AppendLine("Checking for .NET 3.5 SP1...");
				// Parsing a minimal Button serves as a probe: any exception from it is taken to
				// mean .NET 3.5 SP1 is missing, and startup ends after a message box.
				XamlReader.Parse("<Button xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'/>");
			}
			catch (Exception)
			{
				AppendLine("!!! Microsoft .NET Framework 3.5 SP1 not detected!");
				MessageBox.Show(StringTableHelper.GetString("/StringTable.xaml", "NoDotNet35SP1"));
				return;
			}
			string culture = PelbeTro.Comic.Properties.Settings.Default.Culture;
			AppendLine("DefaultCulture: " + culture);
			// The saved setting is used first, then the current culture; if no folder with that
			// name exists under Infos.EntryDirectory, en-US is used. Example: a setting of fr-FR
			// with no fr-FR folder ends as en-US.
			if (string.IsNullOrEmpty(culture))
				culture = CultureInfo.CurrentCulture.ToString();

			string cultureDirectory = Path.Combine(Infos.EntryDirectory, culture);
			if (!Directory.Exists(cultureDirectory))
				culture = "en-US";

			// This test matters for the invariant culture. Its name is empty, so Path.Combine
			// yields EntryDirectory itself, which exists; culture stays empty and the thread
			// cultures are left unchanged.
			if (culture.Length > 0)
			{
				// An invalid culture name makes the CultureInfo constructor throw; the error is
				// swallowed and the current cultures stay as they were.
				try
				{
					var cultureInfo = new CultureInfo(culture);
					Thread.CurrentThread.CurrentUICulture = cultureInfo;
					Thread.CurrentThread.CurrentCulture = cultureInfo;
					Infos.XmlDocument = null;
				}
				catch (Exception)
				{
				}
			}
			string localizedPath = Infos.GetLocalizedPath("");
			AppendLine("CurrentCulture: " + CultureInfo.CurrentCulture);
			AppendLine("CurrentUICulture: " + CultureInfo.CurrentUICulture);
			AppendLine("InstalledUICulture: " + CultureInfo.InstalledUICulture);

			AppendLine("LocalAppDataDirectory: " + Infos.LocalAppDataDirectory);

			// 10 * 1024 * 1024 is 10,485,760 bytes.
			Utilities.ResourceManager.ResourceManager.Current.TotalMemory = 10 * 1024 * 1024;
			AppendLine("ResourceManager initialized.");

			// The working directory is set to the executable's folder so relative paths resolve
			// there; OnStartup does this again.
			string exedir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			AppendLine("SetCurrentDirectory(" + exedir + ")");
			Directory.SetCurrentDirectory(exedir);
			AppendLine("Loading resource dictionaries...");

			ResourceDictionary resourceDictionary = new ResourceDictionary();
			// If loading Styles.xaml throws, DefaultColors.xaml is loaded into the same dictionary
			// instead, so one of the two is merged first.
			try
			{
				resourceDictionary.Source = new Uri("pack://application:,,,/Themes/Styles.xaml");
				AppendLine("SetCurrentDirectory");
				AppendLine("pack://application:,,,/Themes/Styles.xaml");
			}
			catch (Exception)
			{
				resourceDictionary.Source = new Uri("pack://application:,,,/Themes/DefaultColors.xaml");
				AppendLine("pack://application:,,,/Themes/DefaultColors.xaml");
			}
			app.Resources.MergedDictionaries.Add(resourceDictionary);

			//================================================================================
			// Copy the following lines when adding new XAML dictionaries.
			//================================================================================

			resourceDictionary = new ResourceDictionary();
			// In WPF, a key in a later merged dictionary wins over the same key in an earlier one,
			// so the order of these additions decides which style applies.
			resourceDictionary.Source = new Uri("pack://application:,,,/Themes/ComicStyles.xaml");
			AppendLine("pack://application:,,,/Themes/ComicStyles.xaml");
			app.Resources.MergedDictionaries.Add(resourceDictionary);

			resourceDictionary = new ResourceDictionary();
			resourceDictionary.Source = new Uri("pack://application:,,,/Themes/ComicGroupBoxStyles.xaml");
			AppendLine("pack://application:,,,/Themes/ComicGroupBoxStyles.xaml");
			app.Resources.MergedDictionaries.Add(resourceDictionary);

			resourceDictionary = new ResourceDictionary();
			resourceDictionary.Source = new Uri("pack://application:,,,/Themes/ComicMenuStyles.xaml");
			AppendLine("pack://application:,,,/Themes/ComicMenuStyles.xaml");
			app.Resources.MergedDictionaries.Add(resourceDictionary);

			resourceDictionary = new ResourceDictionary();
			resourceDictionary.Source = new Uri("pack://application:,,,/Themes/ComicButtonStyles.xaml");
			AppendLine("pack://application:,,,/Themes/ComicButtonStyles.xaml");
			app.Resources.MergedDictionaries.Add(resourceDictionary);

			resourceDictionary = new ResourceDictionary();
			resourceDictionary.Source = new Uri("pack://application:,,,/Themes/ComicComboBoxStyles.xaml");
			AppendLine("pack://application:,,,/Themes/ComicComboBoxStyles.xaml");
			app.Resources.MergedDictionaries.Add(resourceDictionary);

			resourceDictionary = new ResourceDictionary();
			resourceDictionary.Source = new Uri("pack://application:,,,/Themes/ComicExpanderStyles.xaml");
			AppendLine("pack://application:,,,/Themes/ComicExpanderStyles.xaml");
			app.Resources.MergedDictionaries.Add(resourceDictionary);

			resourceDictionary = new ResourceDictionary();
			resourceDictionary.Source = new Uri("pack://application:,,,/Themes/ComicScrollBarStyles.xaml");
			AppendLine("pack://application:,,,/Themes/ComicScrollBarStyles.xaml");
			app.Resources.MergedDictionaries.Add(resourceDictionary);

			resourceDictionary = new ResourceDictionary();
			resourceDictionary.Source = new Uri("pack://application:,,,/Themes/ComicScrollViewerStyles.xaml");
			AppendLine("pack://application:,,,/Themes/ComicScrollViewerStyles.xaml");
			app.Resources.MergedDictionaries.Add(resourceDictionary);

			resourceDictionary = new ResourceDictionary();
			resourceDictionary.Source = new Uri("pack://application:,,,/Themes/ComicArtboardStyles.xaml");
			AppendLine("pack://application:,,,/Themes/ComicArtboardStyles.xaml");
			app.Resources.MergedDictionaries.Add(resourceDictionary);

			resourceDictionary = new ResourceDictionary();
			resourceDictionary.Source = new Uri("pack://application:,,,/Themes/ComicListViewStyles.xaml");
			AppendLine("pack://application:,,,/Themes/ComicListViewStyles.xaml");
			app.Resources.MergedDictionaries.Add(resourceDictionary);

			resourceDictionary = new ResourceDictionary();
			resourceDictionary.Source = new Uri("pack://application:,,,/Themes/ComicTabControlStyles.xaml");
			AppendLine("pack://application:,,,/Themes/ComicTabControlStyles.xaml");
			app.Resources.MergedDictionaries.Add(resourceDictionary);

			resourceDictionary = new ResourceDictionary();
			resourceDictionary.Source = new Uri("pack://application:,,,/Themes/WatermarkManga.xaml");
			AppendLine("pack://application:,,,/Themes/WatermarkManga.xaml");
			app.Resources.MergedDictionaries.Add(resourceDictionary);

			// Detect hidden project files...
			AppendLine("ProjectDirectory: " + Infos.ProjectDirectory);
			// These are the "~$" recovery copies that the crash handler below writes. Only the
			// first match becomes the startup file, and Directory.GetFiles guarantees no order
			// when there are several.
			string[] tempFiles = Directory.GetFiles(Infos.ProjectDirectory, "~$*" + Infos.Extension);
			AppendLine("HiddenFileCount: " + tempFiles.Length);
			if (tempFiles.Length > 0)
			{
				// OnStartup runs inside app.Run, after this point, so a command-line argument
				// replaces this value.
				Window1.StartupFile = tempFiles[0];
				AppendLine("StartupFile: " + tempFiles[0]);
			}

			try
			{
				AppendLine("RunTheApp");
				app.StartupUri = new Uri("WelcomeWindow.xaml", UriKind.Relative);
				// Run blocks until the application shuts down; exceptions that escape the
				// dispatcher surface here.
				app.Run();
			}
			catch (Exception e)
			{
				AppendLine("ExceptionInTheMainLoop: " + e.Message);
				// Full details go to ComicErrorLog.txt, separate from the startup log.
				e.LogException(Path.Combine(Infos.LogDirectory, "ComicErrorLog.txt"));
				AppendLine("Exception logged.");

				string message = StringTableHelper.GetString("/StringTable.xaml", "EncounteredProblem");
				message = string.Format(message, Infos.GetApplicationName());
				// A failure before the main window was created leaves no project to save: the
				// error stays logged only.
				if (Window1.Current != null && Window1.Current.ShowMessageBox(message, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
				{
					string filename;
					// Example: a document whose file name is Story becomes ~$Story plus the
					// extension, inside Infos.ProjectDirectory; a document with no file name uses
					// the localized Unnamed string.
					if (ComicDocument.Current.Filename != null && ComicDocument.Current.Filename.Length > 0)
						filename = Path.GetFileNameWithoutExtension(ComicDocument.Current.Filename);
					else
						filename = StringTableHelper.GetString("/StringTable.xaml", "Unnamed");
					filename = "~$" + filename + "." + Infos.Extension;
					filename = Path.Combine(Infos.ProjectDirectory, filename);
					// Saving and setting attributes happen outside any try, so a failure here
					// propagates out of Main.
					ComicDocument.Current.Save(filename);
					var attrs = File.GetAttributes(filename);
					// Hidden is added to the existing attributes rather than replacing them.
					File.SetAttributes(filename, attrs | FileAttributes.Hidden);
					// The new instance starts without arguments, so its Main picks up this hidden
					// file through the scan above.
					app.Restart();
				}
			}
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			string exedir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			Directory.SetCurrentDirectory(exedir);
			AppendLine("SetCurrentDirectory(" + exedir + ")");
			base.OnStartup(e);
			AppendLine("OnStartup()");
			// Only the first argument is used and any others are ignored; "instant" is stored as
			// the literal startup value.
			if (e.Args.Length > 0)
			{
				AppendLine("Args: " + e.Args.Length);
				if (e.Args.Length == 1 && e.Args[0] == "instant")
					Window1.StartupFile = "instant";
				else
					Window1.StartupFile = e.Args[0];
				AppendLine("StartupFile: " + Window1.StartupFile);
			}
		}

		protected override void OnExit(ExitEventArgs e)
		{
			base.OnExit(e);
			// Each file system registered with FileManager is disposed after base.OnExit has run.
			foreach (PelbeTro.IO.FileSystem fileSystem in PelbeTro.IO.FileManager.Current.FileSystems)
				fileSystem.Dispose();
			string userDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			// Only files directly in the roaming application-data folder are checked, and the
			// marker is matched against the whole path, not just the file name.
			string[] files = Directory.GetFiles(userDir);
			string pattern = "__temporary_twain__";
			foreach (string file in files)
				if (file.Contains(pattern))
					if (File.Exists(file))
						File.Delete(file);
		}

		/// <summary>
		/// WndProc sets this flag and Restart reads it, both under s_lock.
		/// </summary>
		internal static bool s_restartManager = false;
		internal static string s_lock = "";

		/// <summary>
		/// Shuts the application down and then starts the same executable again, unless WndProc has
		/// recorded a close request. Any exception is swallowed, so a failed relaunch ends
		/// silently.
		/// </summary>
		internal void Restart()
		{
			try
			{
				PelbeTro.Comic.App.Current.Shutdown();
				lock (s_lock)
				{
					if (!s_restartManager)
					{
						Process p = new Process();
						p.StartInfo.FileName = Environment.ProcessPath;
						p.Start();
						p.Close();
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Matches the shape of an HwndSource hook. It never sets handled and returns zero, so it
		/// only observes messages and leaves their handling to WPF.
		/// </summary>
		internal static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			lock (s_lock)
			{
				if (msg == WM_QUERYENDSESSION)
					if (lParam.ToInt64() == ENDSESSION_CLOSEAPP)
						s_restartManager = true;
			}
			return IntPtr.Zero;
		}
	}
}
