using System.Collections.Specialized;
using System.Configuration;

namespace PelbeTro.Comic.Properties
{
    /// <summary>
    /// The user's settings of the program, kept between runs in the user's configuration file.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings s_default = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The settings shared by the whole program.
        /// </summary>
        public static Settings Default
        {
            get { return s_default; }
        }

        /// <summary>
        /// File name last given to the animation export.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AnimationFile
        {
            get { return (string)this["AnimationFile"]; }
            set { this["AnimationFile"] = value; }
        }

        /// <summary>
        /// Name of the user interface culture; empty for the system culture.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Culture
        {
            get { return (string)this["Culture"]; }
            set { this["Culture"] = value; }
        }

        /// <summary>
        /// Whether the animation export renders metafiles as bitmaps.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool EncodingBitmapCaching
        {
            get { return (bool)this["EncodingBitmapCaching"]; }
            set { this["EncodingBitmapCaching"] = value; }
        }

        /// <summary>
        /// Width of the main window.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1024")]
        public double Width
        {
            get { return (double)this["Width"]; }
            set { this["Width"] = value; }
        }

        /// <summary>
        /// Height of the main window.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("768")]
        public double Height
        {
            get { return (double)this["Height"]; }
            set { this["Height"] = value; }
        }

        /// <summary>
        /// Last folder shown in the audio clip browser; empty for the top level.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastAudioClipDir
        {
            get { return (string)this["LastAudioClipDir"]; }
            set { this["LastAudioClipDir"] = value; }
        }

        /// <summary>
        /// Last folder shown for balloons; empty for the top level.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastBalloonDir
        {
            get { return (string)this["LastBalloonDir"]; }
            set { this["LastBalloonDir"] = value; }
        }

        /// <summary>
        /// Last folder shown for characters; empty for the top level.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastCharacterDir
        {
            get { return (string)this["LastCharacterDir"]; }
            set { this["LastCharacterDir"] = value; }
        }

        /// <summary>
        /// Last folder shown for pictures; empty for the top level.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastImageDir
        {
            get { return (string)this["LastImageDir"]; }
            set { this["LastImageDir"] = value; }
        }

        /// <summary>
        /// Last folder shown for backdrops; empty for the top level.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastLandscapeDir
        {
            get { return (string)this["LastLandscapeDir"]; }
            set { this["LastLandscapeDir"] = value; }
        }

        /// <summary>
        /// Last folder shown for letterings; empty for the top level.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastLetteringDir
        {
            get { return (string)this["LastLetteringDir"]; }
            set { this["LastLetteringDir"] = value; }
        }

        /// <summary>
        /// Last folder shown for page templates; empty for the top level.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastPageTemplateDir
        {
            get { return (string)this["LastPageTemplateDir"]; }
            set { this["LastPageTemplateDir"] = value; }
        }

        /// <summary>
        /// Last folder shown for panels; empty for the top level.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastPanelDir
        {
            get { return (string)this["LastPanelDir"]; }
            set { this["LastPanelDir"] = value; }
        }

        /// <summary>
        /// Last folder shown for props; empty for the top level.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastPropsDir
        {
            get { return (string)this["LastPropsDir"]; }
            set { this["LastPropsDir"] = value; }
        }

        /// <summary>
        /// Last folder shown for shapes; empty for the top level.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastShapeDir
        {
            get { return (string)this["LastShapeDir"]; }
            set { this["LastShapeDir"] = value; }
        }

        /// <summary>
        /// Index of the last pen tool chosen.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int LastPen
        {
            get { return (int)this["LastPen"]; }
            set { this["LastPen"] = value; }
        }

        /// <summary>
        /// Index of the last shape tool chosen.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int LastShape
        {
            get { return (int)this["LastShape"]; }
            set { this["LastShape"] = value; }
        }

        /// <summary>
        /// Folder of the last project opened or saved.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastProjectFolder
        {
            get { return (string)this["LastProjectFolder"]; }
            set { this["LastProjectFolder"] = value; }
        }

        /// <summary>
        /// Name of the last encoding profile chosen for the animation export.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Profil
        {
            get { return (string)this["Profil"]; }
            set { this["Profil"] = value; }
        }

        /// <summary>
        /// Recently opened projects, most recent first.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public StringCollection RecentFiles
        {
            get { return (StringCollection)this["RecentFiles"]; }
            set { this["RecentFiles"] = value; }
        }

        /// <summary>
        /// Whether the artboard shows its grid.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ShowGrid
        {
            get { return (bool)this["ShowGrid"]; }
            set { this["ShowGrid"] = value; }
        }

        /// <summary>
        /// Whether the artboard shows the page margins.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ShowMargins
        {
            get { return (bool)this["ShowMargins"]; }
            set { this["ShowMargins"] = value; }
        }

        /// <summary>
        /// Whether the artboard shows its rulers.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ShowRulers
        {
            get { return (bool)this["ShowRulers"]; }
            set { this["ShowRulers"] = value; }
        }

        /// <summary>
        /// Whether moved objects snap to the page bounds.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool SnapToDocumentBounds
        {
            get { return (bool)this["SnapToDocumentBounds"]; }
            set { this["SnapToDocumentBounds"] = value; }
        }

        /// <summary>
        /// Whether moved objects snap to the grid.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool SnapToGrid
        {
            get { return (bool)this["SnapToGrid"]; }
            set { this["SnapToGrid"] = value; }
        }

        /// <summary>
        /// Whether moved objects snap to the guides.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool SnapToGuides
        {
            get { return (bool)this["SnapToGuides"]; }
            set { this["SnapToGuides"] = value; }
        }

        /// <summary>
        /// Whether moved objects snap to the margins.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool SnapToMargins
        {
            get { return (bool)this["SnapToMargins"]; }
            set { this["SnapToMargins"] = value; }
        }

        /// <summary>
        /// Whether the animation export is in grayscale.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool VideoGrayscale
        {
            get { return (bool)this["VideoGrayscale"]; }
            set { this["VideoGrayscale"] = value; }
        }
    }
}
