/*
 * A start window that offers new, open and an "instant" start. Each choice shows the main Window1,
 * resolved from the service locator, and this window hides once the main window has loaded. Before
 * building its UI it checks for plugin updates and can restart the app. When the main window
 * closes, the app restarts if it was closed through home, and shuts down otherwise. Pressing the
 * left button on the window lets the user drag it.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PelbeTro.Design;
using PelbeTro.Controls;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Globalization;
using System.Security.Permissions;
using PelbeTro.Net;
using PelbeTro.Utilities.Helpers;

namespace PelbeTro.Comic
{
  /// <summary>
  /// Interaction logic for WelcomeWindow.xaml
  /// </summary>
  public partial class WelcomeWindow : Window
  {
    Point _start;

    /// <summary>
    /// Looks for the Welcome folder under the current UI culture, for example fr-FR, then falls
    /// back to en-US. It returns null when neither folder exists.
    /// </summary>
    public static Uri Url
    {
      get
      {
        string path = Path.Combine(Path.Combine(Infos.EntryDirectory, CultureInfo.CurrentUICulture.Name), "Welcome");
        if (!Directory.Exists(path))
          path = Path.Combine(Path.Combine(Infos.EntryDirectory, "en-US"), "Welcome");

        return Directory.Exists(path) ? new Uri(path + "/Welcome.html") : null;
      }
    }

    public WelcomeWindow()
    {
      Uri uri = Infos.GetUrl("Update");
      // The restart is requested only when an update URL is configured and CheckUpdate returns
      // true.
      if(uri != null && Update.CheckUpdate(uri.AbsoluteUri, Infos.PluginsDirectory, "*.dll"))
      {
        (Application.Current as App).Restart();
      }

      // An exception from loading the XAML is shown in a message box instead of being thrown, and
      // construction continues.
      try
      {
        InitializeComponent();
      }
      catch(Exception ex)
      {
        MessageBox.Show(ex.Message);
      }

      Background = Application.Current.Resources["WelcomeBackground"] as Brush;

      // The window narrows by 254 and shifts right by half of that, keeping its horizontal center.
      // For example, width 1000 at left 100 becomes 746 at 227, and the center stays at 600.
      const double control = 254;
      Width -= control;
      Left += control * 0.5;

      Icon = Infos.IconWindow;

      Loaded += new RoutedEventHandler(WelcomeWindow_Loaded);

      welcomeControl.Url = WelcomeWindow.Url;
      welcomeControl.New += new RoutedEventHandler(welcomeControl_New);
      welcomeControl.Open += new RoutedEventHandler(welcomeControl_Open);
      welcomeControl.Close += new RoutedEventHandler(welcomeControl_Close);
      welcomeControl.Command += new CommandEventHandler(welcomeControl_Command);
    }

    /// <summary>
    /// Hides the welcome content and shows a wait cursor until the main window loads. The main
    /// window then becomes the application's MainWindow.
    /// </summary>
    internal void LaunchApplication()
    {
      welcomeControl.Visibility = Visibility.Hidden;
      this.Cursor = Cursors.Wait;

      Window1 main;
      try
      {
        main = UnityServiceLocator.Current.Resolve<Window1>();
      }
      catch(Exception)
      {
        throw;
      }

      main.Closed += new EventHandler(MainWindow_Closed);
      main.Loaded += new RoutedEventHandler(MainWindow_Loaded);
      main.Show();
      Application.Current.MainWindow = main;
    }

    private void WelcomeWindow_Loaded(object sender, RoutedEventArgs e)
    {
      // The hook needs the window handle, which is available once the window has loaded.
      HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
      source.AddHook(new HwndSourceHook(App.WndProc));
    }

    /// <summary>
    /// Only the "instant" command sets a startup file and launches; other commands are ignored.
    /// </summary>
    void welcomeControl_Command(object sender, CommandEventArgs e)
    {
      string command = e.Command;
      switch(command)
      {
        case "instant":
          Window1.StartupFile = "instant";
          break;
        default:
          return;
      }

      LaunchApplication();
    }

    void welcomeControl_Close(object sender, RoutedEventArgs e)
    {
      Application.Current.Shutdown();
    }

    void welcomeControl_Open(object sender, RoutedEventArgs e)
    {
      OpenFileDialog dlg = new OpenFileDialog();
      // The filter text comes from the string table and is formatted with the application name and
      // the open extensions. A confirmed file becomes the startup file.
      dlg.Filter = string.Format(StringTableHelper.GetString(this.GetType(), "comicFiles"), Infos.GetApplicationName(), Infos.OpenExtensions);
      dlg.RestoreDirectory = true;
      dlg.Multiselect = false;

      if(dlg.ShowDialog(this) == true)
      {
        Window1.StartupFile = dlg.FileName;
        LaunchApplication();
      }
    }

    void welcomeControl_New(object sender, RoutedEventArgs e)
    {
      LaunchApplication();
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
      this.Visibility = Visibility.Hidden;
      this.ShowInTaskbar = false;
    }

    private void MainWindow_Closed(object sender, EventArgs e)
    {
      if(Window1.ClosedUsingHome)
      {
        (Application.Current as App).Restart();
      }
      else
      {
        Application.Current.Shutdown();
      }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonDown(e);

      // Positions are taken in screen coordinates so that moving the window doesn't shift the
      // reference point. Capturing the mouse keeps moves arriving even when the pointer leaves the
      // window.
      _start = PointToScreen(e.GetPosition(this));
      CaptureMouse();

      e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);

      // Drag the window while the mouse is captured by it.
      if(Mouse.Captured == this)
      {
        Point point = PointToScreen(e.GetPosition(this));

        // The window moves by the pointer's change since the last event. For example, from a start
        // of (100,100) to (110,95), Left grows by 10 and Top drops by 5, and the start becomes
        // (110,95).
        if(point.X != _start.X)
          Left += point.X - _start.X;
        if(point.Y != _start.Y)
          Top += point.Y - _start.Y;

        _start = point;

        e.Handled = true;
      }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonUp(e);

      if(IsMouseCaptured)
        ReleaseMouseCapture();
    }
  }
}
