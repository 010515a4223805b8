/*
 * Dialog for exporting an animation: the user picks an output file, a container format and
 * encoding settings, and the settings are kept as a custom encoding profile file. Each change to
 * width, height, frame rate, audio format or video quality calls UpdateCustomProfile. That method
 * fills a template, writes the file, makes it the first list entry and selects it, and the
 * selection handler then copies the profile back into the controls. The shared _updating flag is
 * set during these programmatic control updates, so the change handlers do not regenerate the
 * profile again. The encode command is enabled only for a path-shaped file name, stores the
 * choices in settings and closes the dialog with a true result. The PAL and NTSC commands only set
 * the frame rate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Text.RegularExpressions;
using PelbeTro.Utilities.Helpers;
using PelbeTro.Utilities.Extensions;

namespace PelbeTro.Comic
{
  public partial class ExportAnimation : Window
  {
    /// <summary>
    /// Created by the static constructor, so it already exists when each instance binds it.
    /// </summary>
    private static RoutedUICommand _encodeCommand;
    /// <summary>
    /// While true, the value-change handlers skip UpdateCustomProfile, so values set by code do not
    /// rewrite the profile file or start another selection round.
    /// </summary>
    private bool _updating;

    /// <summary>
    /// Reads the template from the profiles directory, replaces each #...# placeholder with the
    /// current control values, writes the result to the user profiles directory, reloads it as an
    /// EncodingProfile and makes it the selected first entry of the list.
    /// </summary>
    private void UpdateCustomProfile()
    {
      string name = StringTableHelper.GetString("/StringTable.xaml", "CustomProfile");
      string outputFile = Path.Combine(Infos.UserProfilesDirectory, "CustomProfile.prx");
      // Checked before the write, because afterwards the file always exists; it decides below
      // whether to insert or update the list entry.
      bool profileExist = File.Exists(outputFile);
      string profile = File.ReadAllText(System.IO.Path.Combine(Infos.ProfilesDirectory, "CustomProfile._prx"));
            
      profile = profile.Replace("#Name#", name);
      profile = profile.Replace("#Width#", _width.Value.ToString());
      profile = profile.Replace("#Height#", _height.Value.ToString());

      // The frame rate is rounded to a whole number here, so 29.97 becomes 30, while the frame
      // duration below keeps the fraction.
      profile = profile.Replace("#Fps#", ConverterHelper.ToString(System.Math.Round(_fps.Value)));
      // Each audio format index fills the four audio placeholders with fixed values;
      // profil_SelectionChanged maps a loaded profile's sample rate and quality back to these same
      // indexes, so the two tables must stay in step. An index outside 0 to 7 matches no case and
      // leaves those placeholders unreplaced.
      switch (_audioFormat.SelectedIndex)
      {
        case 0:
          profile = profile.Replace("#AudioVbrQuality#", "98");
          profile = profile.Replace("#SampleSize#", "10923");
          profile = profile.Replace("#SamplesPerSec#", "44100");
          profile = profile.Replace("#AvgBytesPerSec#", "2147483480");
          break;
        case 1:
          profile = profile.Replace("#AudioVbrQuality#", "98");
          profile = profile.Replace("#SampleSize#", "11889");
          profile = profile.Replace("#SamplesPerSec#", "48000");
          profile = profile.Replace("#AvgBytesPerSec#", "2147483480");
          break;

        case 2:
          profile = profile.Replace("#AudioVbrQuality#", "90");
          profile = profile.Replace("#SampleSize#", "8917");
          profile = profile.Replace("#SamplesPerSec#", "44100");
          profile = profile.Replace("#AvgBytesPerSec#", "2147483482");
          break;
        case 3:
          profile = profile.Replace("#AudioVbrQuality#", "90");
          profile = profile.Replace("#SampleSize#", "8192");
          profile = profile.Replace("#SamplesPerSec#", "48000");
          profile = profile.Replace("#AvgBytesPerSec#", "2147483482");
          break;
        case 4:
          profile = profile.Replace("#AudioVbrQuality#", "75");
          profile = profile.Replace("#SampleSize#", "4459");
          profile = profile.Replace("#SamplesPerSec#", "44100");
          profile = profile.Replace("#AvgBytesPerSec#", "2147483467");
          break;
        case 5:
          profile = profile.Replace("#AudioVbrQuality#", "50");
          profile = profile.Replace("#SampleSize#", "2973");
          profile = profile.Replace("#SamplesPerSec#", "44100");
          profile = profile.Replace("#AvgBytesPerSec#", "2147483442");
          break;
        case 6:
          profile = profile.Replace("#AudioVbrQuality#", "25");
          profile = profile.Replace("#SampleSize#", "2973");
          profile = profile.Replace("#SamplesPerSec#", "44100");
          profile = profile.Replace("#AvgBytesPerSec#", "2147483417");
          break;
        case 7:
          profile = profile.Replace("#AudioVbrQuality#", "10");
          profile = profile.Replace("#SampleSize#", "2230");
          profile = profile.Replace("#SamplesPerSec#", "44100");
          profile = profile.Replace("#AvgBytesPerSec#", "2147483402");
          break;
      }
      profile = profile.Replace("#VideoVbrQuality#", _videoQuality.Value.ToString());
      // The frame duration is a whole count of 100-nanosecond units, for example 10000000 / 25 =
      // 400000, and 10000000 / 29.97 rounds to 333667.
      profile = profile.Replace("#AvgTimePerFrame#", ConverterHelper.ToString(System.Math.Round(10000000 / _fps.Value)));
                  
      File.WriteAllText(outputFile, profile, Encoding.Unicode); // UTF8 2 UTF16
      // The written file is read back, so the list entry holds the parsed profile, including its
      // name.
      PelbeTro.Video.CallBack.EncodingProfile newProfil = new PelbeTro.Video.CallBack.EncodingProfile(outputFile);

      // The constructor loads the user's custom profile before any other profile, so an existing
      // custom file is always entry 0 and is updated in place.
      if (!profileExist)
      {
        _profiles.Insert(0, new BoxedProfile(newProfil, newProfil.Name, outputFile));
      }
      else
      {
        _profiles[0].Update(newProfil, newProfil.Name, outputFile);
      }
      // Changing the index raises profil_SelectionChanged, which copies the profile values back
      // into the controls under _updating; if entry 0 is already selected, no event is raised.
      if (_profileList.SelectedIndex != 0)
        _profileList.SelectedIndex = 0;
    }

    private ObservableCollection<BoxedProfile> _profiles = new ObservableCollection<BoxedProfile>();

    /// <summary>
    /// Builds the profile list, preselects the saved profile, then wires the commands and handlers.
    /// The selection handler is attached before the initial selection so that it fills the
    /// controls, and the width, height and other value handlers are attached after it.
    /// </summary>
    public ExportAnimation()
    {
      Utilities.Catalog catalog = new Utilities.Catalog();
      catalog.Load(@"Data\Profiles.catalog");

      InitializeComponent();
      Icon = Infos.IconWindow;

      List<string> profileFiles = new List<string>();
      int profileIndex = 0;
      int profileCount = 0;
      // An exact file name matches at most one file, and adding it first puts the custom profile
      // at index 0, which UpdateCustomProfile depends on.
      profileFiles.AddRange(Directory.GetFiles(Infos.UserProfilesDirectory, "CustomProfile.prx"));
      profileFiles.AddRange(Directory.GetFiles(Infos.ProfilesDirectory, "*.prx"));
      foreach (string file in profileFiles)
      {
        Video.CallBack.EncodingProfile profil =
            new Video.CallBack.EncodingProfile(file);
        // The shown name comes from the catalog lookup on the file name and the profile's own
        // name, but the saved setting below is compared with the profile's own name.
        var name = catalog.Localize(Path.GetFileName(file), profil.Name);
        _profiles.Add(new BoxedProfile(profil, name, file));
        // If several profiles share the saved name, the last one wins; with no match, the first
        // entry is selected.
        if (profil.Name == Properties.Settings.Default.Profil)
        {
          profileIndex = profileCount;
        }
        profileCount++;
      }

      _profileList.ItemsSource = _profiles;
      _profileList.SelectionChanged += new SelectionChangedEventHandler(profil_SelectionChanged);
      _profileList.SelectedIndex = profileIndex; // Default value

      CommandBindings.Add(new CommandBinding(_encodeCommand, EncodeExecuted, CanExecuteEncode));
      CommandBindings.Add(new CommandBinding(PAL, PALExecuted, PALCanExecute));
      CommandBindings.Add(new CommandBinding(NTSC, NTSCExecuted, NTSCCanExecute));

      encode.Command = _encodeCommand;

      fileName.Text = Properties.Settings.Default.AnimationFile;
      // Width and height share one handler.
      _width.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<int>(_width_ValueChanged);
      _height.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<int>(_width_ValueChanged);
      _format.SelectionChanged += new SelectionChangedEventHandler(_format_SelectionChanged);

      _fps.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(_fps_ValueChanged);

      _audioFormat.SelectionChanged += new SelectionChangedEventHandler(_audioFormat_SelectionChanged);
      _videoFormat.SelectionChanged += new SelectionChangedEventHandler(_videoFormat_SelectionChanged);

      _videoQuality.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<int>(_videoQuality_ValueChanged);

      // The saved state is set before the handlers are attached, so loading it does not save the
      // settings again.
      _grayscale.IsChecked = Properties.Settings.Default.VideoGrayscale;
      _grayscale.Checked += new System.Windows.RoutedEventHandler(_grayscale_Checked);
      _grayscale.Unchecked += new System.Windows.RoutedEventHandler(_grayscale_Unchecked);

      _bitmapCaching.IsChecked = Properties.Settings.Default.EncodingBitmapCaching;
      _bitmapCaching.Checked += new System.Windows.RoutedEventHandler(_bitmapCaching_Checked);
      _bitmapCaching.Unchecked += new System.Windows.RoutedEventHandler(_bitmapCaching_Unchecked);

      _pal.Command = PAL;
      _ntsc.Command = NTSC;

      // Selects the size preset that matches the initial width and height, if any.
      UpdateVideoFormat();
    }

    /// <summary>
    /// Each checkbox change is written to the settings and saved immediately.
    /// </summary>
    private void _bitmapCaching_Unchecked(object sender, RoutedEventArgs e)
    {
      Properties.Settings.Default.EncodingBitmapCaching = false;
      Properties.Settings.Default.Save();
    }

    private void _bitmapCaching_Checked(object sender, RoutedEventArgs e)
    {
      Properties.Settings.Default.EncodingBitmapCaching = true;
      Properties.Settings.Default.Save();
    }

    private void _grayscale_Unchecked(object sender, RoutedEventArgs e)
    {
      Properties.Settings.Default.VideoGrayscale = false;
      Properties.Settings.Default.Save();
    }

    private void _grayscale_Checked(object sender, RoutedEventArgs e)
    {
      Properties.Settings.Default.VideoGrayscale = true;
      Properties.Settings.Default.Save();
    }

    private void _videoQuality_ValueChanged(object sender, RoutedPropertyChangedEventArgs<int> e)
    {
      if (!_updating)
      {
        UpdateCustomProfile();
      }
    }

    

    /// <summary>
    /// Index 0 stands for no preset. For a ComboBoxItem, ToString gives the type name, a colon, a
    /// space and then the content, so the text after the last space is the content; for example
    /// "640x480" gives width 640 and height 480.
    /// </summary>
    private void _videoFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (!_updating && _videoFormat.SelectedIndex > 0)
      {
        string s = _videoFormat.SelectedItem.ToString();
        int index = s.LastIndexOf(' ');
        if (index != -1)
          s = s.Substring(index + 1);

        string[] size = s.Split(new char[] { 'x' });
        int width = int.Parse(size[0]);
        int height = int.Parse(size[1]);

        // The flag stops the width and height handlers from regenerating the profile twice and
        // from reselecting the preset; the profile is written once after both values are set.
        _updating = true;
        _width.Value = width;
        _height.Value = height;
        _updating = false;

        UpdateCustomProfile();
      }
    }

    private void _audioFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (!_updating)
      {
        UpdateCustomProfile();
      }
    }

    private void _fps_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      if (!_updating)
      {
        UpdateCustomProfile();
      }
    }

    /// <summary>
    /// Handles both width and height changes. After regenerating the profile, it reselects the
    /// preset that matches the new size, or index 0 if none does.
    /// </summary>
    private void _width_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<int> e)
    {
      if (!_updating)
      {
        UpdateCustomProfile();

        UpdateVideoFormat();
      }
    }

    /// <summary>
    /// Looks for an item whose content is exactly "WxH", for example "720x576", and falls back to
    /// index 0. The flag is saved and restored, so the selection change does not parse the size
    /// back, and a caller that set the flag keeps it set.
    /// </summary>
    private void UpdateVideoFormat()
    {
      string size = string.Format("{0}x{1}", _width.Value, _height.Value);
      int index = 0;
      for (int i = 1; i < _videoFormat.Items.Count; ++i)
      {
        ComboBoxItem ci = _videoFormat.Items[i] as ComboBoxItem;
        if (ci != null)
        {
          string cistr = ci.Content.ToString();
          if (size == cistr)
          {
            index = i;
            break;
          }
        }
      }
      bool wasUpdating = _updating;
      _updating = true;
      _videoFormat.SelectedIndex = index;
      _updating = wasUpdating;
    }

    /// <summary>
    /// Copies the selected profile's size, quality and frame rate into the controls with _updating
    /// set. The audio index comes from the sample rate and quality: 48000 with 98 gives 1 and 48000
    /// with any other quality gives 3, while 44100 with 25 gives 6 and any quality not listed gives
    /// 7.
    /// </summary>
    private void profil_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (e.AddedItems.Count > 0)
      {
        BoxedProfile boxedProfile = e.AddedItems[0] as BoxedProfile; 
        // An entry without a profile leaves the controls unchanged.
        if (boxedProfile.Profile != null)
        {
          _updating = true;
          _width.Value = boxedProfile.Profile.Width;
          _height.Value = boxedProfile.Profile.Height;
          _videoQuality.Value = boxedProfile.Profile.VBRQuality;

          _fps.Value = boxedProfile.Profile.Fps;
          
          if (boxedProfile.SamplesPerSec == 48000)
          {
            if (boxedProfile.VBRQuality == 98)
              _audioFormat.SelectedIndex = 1;
            else
              _audioFormat.SelectedIndex = 3;
          }
          else
          {
            if (boxedProfile.VBRQuality == 98)
              _audioFormat.SelectedIndex = 0;
            else if (boxedProfile.VBRQuality == 90)
              _audioFormat.SelectedIndex = 2;
            else if (boxedProfile.VBRQuality == 75)
              _audioFormat.SelectedIndex = 4;
            else if (boxedProfile.VBRQuality == 50)
              _audioFormat.SelectedIndex = 5;
            else if (boxedProfile.VBRQuality == 25)
              _audioFormat.SelectedIndex = 6;
            else
              _audioFormat.SelectedIndex = 7;
          }

          // The size preset is kept in step with the size just loaded, still under the flag.
          UpdateVideoFormat();

          // The flag is cleared rather than restored, so later user edits regenerate the custom
          // profile.
          _updating = false;
        }
      }
    }

    #region Encode

    /// <summary>
    /// Trailing spaces are trimmed first. The pattern requires a drive letter with a colon or a
    /// leading backslash, then either one backslash or backslash-led parts that contain none of / :
    /// * ? &lt; &gt; " |. For example "C:\out\movie.wmv" passes and "movie.wmv" fails.
    /// </summary>
    private bool CheckFileName()
    {
      string inputFile = this.fileName.Text.TrimEnd();
      Regex expression = new Regex(@"^(([a-zA-Z]\:)|(\\))(\\{1}|((\\{1})[^\\]([^/:*?<>""|]*))+)$", RegexOptions.IgnoreCase);
      if (!expression.IsMatch(inputFile))
        return false;
      return true;
    }

    /// <summary>
    /// The binding is on the window's CommandBindings, so the sender is the window itself. WPF
    /// re-queries this handler whenever it re-evaluates commands, and the result enables or
    /// disables the encode button.
    /// </summary>
    private static void CanExecuteEncode(object sender, CanExecuteRoutedEventArgs e)
    {
      ExportAnimation instance = (ExportAnimation)sender;
      e.Handled = true;
      e.CanExecute = instance.CheckFileName();
    }

    /// <summary>
    /// An existing file is overwritten only after the user answers Yes; No returns without
    /// encoding.
    /// </summary>
    private static void EncodeExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      ExportAnimation instance = (ExportAnimation)sender;
      if (File.Exists(instance.fileName.Text))
      {
        if (Window1.Current.ShowMessageBox(StringTableHelper.GetString(typeof(ExportAnimation), "OverwriteExistingFile"), MessageBoxButton.YesNo) == MessageBoxResult.No)
          return;
      }
      instance.Encode();
    }

    private static void InitializeCommands()
    {
      _encodeCommand =
      new RoutedUICommand("EncodeCommand",
                          "EncodeCommand",
                          typeof(ExportAnimation));
    }

    /// <summary>
    /// Runs before any instance constructor, so _encodeCommand is not null when the constructor
    /// binds it.
    /// </summary>
    static ExportAnimation()
    {
      InitializeCommands();
    }

    /// <summary>
    /// Saves the selected profile's name, or an empty name when the entry has no profile, along
    /// with the output file. Setting DialogResult on a window opened with ShowDialog closes it and
    /// returns true.
    /// </summary>
    private void Encode()
    {
      if ((_profileList.SelectedItem as BoxedProfile).Profile != null)
        Properties.Settings.Default.Profil = (_profileList.SelectedItem as BoxedProfile).Profile.Name;
      else
        Properties.Settings.Default.Profil = "";
      Properties.Settings.Default.AnimationFile = this.fileName.Text;
      Properties.Settings.Default.Save();

      this.DialogResult = true;
    }

    #endregion

    private void browse_Click(object sender, RoutedEventArgs e)
    {
      // The current file name is used as the default, and the filter's order matches the format
      // combo box.
      SaveFileDialog fd = new SaveFileDialog();
      if (this.fileName.Text.Length > 0) fd.FileName = this.fileName.Text;

      fd.Filter = "WMV (*.wmv)|*.wmv|MP4 (*.mp4)|*.mp4";
      // The filter index counts from 1, so it is the format's index plus one.
      fd.FilterIndex = this._format.SelectedIndex + 1;

      // Makes the dialog restore the process's current directory after it closes.
      fd.RestoreDirectory = true;

      if (fd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
      {
        this.fileName.Text = fd.FileName;
      }
    }


    /// <summary>
    /// Index 0 shows the profile, quality and audio controls, and index 1 shows the bitrate
    /// controls; any other index hides both sets. The file extension is then switched to match the
    /// format.
    /// </summary>
    private void _format_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      _videoQualityStackPanel.Visibility =
      _videoQualityString.Visibility =
      _audioFormat.Visibility =
      _audioFormatString.Visibility =
      _profileList.Visibility =
      _profilString.Visibility = (_format.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed);

      _audioBitrateString.Visibility = _format.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
      _videoBitrateString.Visibility = _format.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
      _audioBitrate.Visibility = _format.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
      _videoBitrate.Visibility = _format.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
      _videoQualityMP4.Visibility = _format.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;

      if (!string.IsNullOrEmpty(fileName.Text))
      {
        string oldFilename = fileName.Text;
        if (_format.SelectedIndex == 1)
        {
          // Only the extension at the end of the name is swapped. The dot is kept and the three
          // letters after it are replaced.
          int index = oldFilename.LastIndexOf(".wmv", StringComparison.InvariantCultureIgnoreCase);
          // The match must end the name, so "a.wmv.bak" stays unchanged, and "clip.WMV" becomes
          // "clip.mp4" because the match ignores case.
          if (index != -1 && index == oldFilename.Length - 4)
          {
             oldFilename = oldFilename.Remove(index + 1, 3).Insert(index + 1, "mp4");
          }
        }
        else
        {
          int index = oldFilename.LastIndexOf(".mp4", StringComparison.InvariantCultureIgnoreCase);
          if (index != -1 && index == oldFilename.Length - 4)
          {
            oldFilename = oldFilename.Remove(index + 1, 3).Insert(index + 1, "wmv");
          }
        }

        if (oldFilename != fileName.Text)
        {
          fileName.Text = oldFilename;
        }
      }
    }

    private void cancel_Click(object sender, RoutedEventArgs e)
    {
      this.DialogResult = false;
    }

    /// <summary>
    /// Static commands bound by each dialog instance; the public setters replace them for every
    /// later binding.
    /// </summary>
    static RoutedUICommand s_PAL = new RoutedUICommand("PAL", "PAL", typeof(ExportAnimation));
    static RoutedUICommand s_NTSC = new RoutedUICommand("NTSC", "NTSC", typeof(ExportAnimation));

    public static RoutedUICommand PAL
    {
      get { return s_PAL; }
      set { s_PAL = value; }
    }

    /// <summary>
    /// Disabled when the frame rate, rounded to two decimals, is already close to 25; for example,
    /// 25.001 rounds to 25 and disables it.
    /// </summary>
    public static void PALCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      ExportAnimation instance = (ExportAnimation)sender;
      e.CanExecute = !(System.Math.Round(instance._fps.Value, 2).IsClose(25));
      e.Handled = true;
    }

    public static void PALExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      ExportAnimation instance = (ExportAnimation)sender;
      // Setting the frame rate raises _fps_ValueChanged, which regenerates the custom profile
      // unless _updating is set.
      instance._fps.Value = 25;
      e.Handled = true;
    }

    public static RoutedUICommand NTSC
    {
      get { return s_NTSC; }
      set { s_NTSC = value; }
    }

    /// <summary>
    /// Disabled when the frame rate, rounded to two decimals, is already close to 29.97.
    /// </summary>
    public static void NTSCCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      ExportAnimation instance = (ExportAnimation)sender;
      e.CanExecute = !(System.Math.Round(instance._fps.Value, 2).IsClose(29.97));
      e.Handled = true;
    }

    public static void NTSCExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      ExportAnimation instance = (ExportAnimation)sender;
      instance._fps.Value = 29.97;
      e.Handled = true;
    }
  }
}
