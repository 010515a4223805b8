using PelbeTro.Plugin;
using System;
using System.IO;
using System.Reflection;

namespace PelbeTro.Comic
{
    /// <summary>
    /// Gère toutes les informations générales de l'application.
    /// </summary>
    public static class Infos
    {
        /// <summary>
        /// Retourne le répertoire de l'application
        /// </summary>
        public static string EntryDirectory
        {
            // GetEntryAssembly returns null when the entry point is unmanaged code, for example
            // under some test runners or hosts, so this would then throw.
            get { return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location); }
        }

        /// <summary>
        /// Retient si l'animation est disponible dans le répertoire de l'application
        /// </summary>
        public static bool AnimationAvailable
        {
            get
            {
                bool hasEncoder = File.Exists(Path.Combine(EntryDirectory, "MACbVideo.dll"));
                bool hasWrapper = File.Exists(Path.Combine(EntryDirectory, "PelbeTro.Video.CallBack.Wrapper.dll"));
                bool hasProfiles = Directory.Exists(Path.Combine(EntryDirectory, "Data\\Profiles"));

                // All three checks always run and there is no caching, so each read hits the file
                // system three times.
                return hasEncoder && hasWrapper && hasProfiles;
            }
        }

        /// <summary>
        /// Retourne le répertoire des projets Comic.
        /// </summary>
        public static string ProjectDirectory
        {
            get
            {
                // variable retournée
                string directory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // GetApplicationName returns "" when info.xml can't be read. In that case
                // Path.Combine returns the Personal folder itself, so the samples shortcut is
                // created directly in that folder.
                directory = Path.Combine(directory, Infos.GetApplicationName());
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // creation du lien pour les fichiers exemples

                string shortcutPath = Path.Combine(directory, PelbeTro.Utilities.Helpers.StringTableHelper.GetString("/StringTable.xaml", "Samples"));
                shortcutPath += ".lnk";
                // The shortcut is only created when it is missing. An existing .lnk is never
                // updated, even if its target has moved or the UI language has changed.
                if (!File.Exists(shortcutPath))
                {
                    IWshRuntimeLibrary.WshShellClass shell = new IWshRuntimeLibrary.WshShellClass();
                    // CreateShortcut only builds the shortcut in memory; nothing is written to
                    // disk until Save is called.
                    IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);

                    // CultureDirectory may already have fallen back to en-US, so this second check
                    // only matters when the culture folder exists but has no Data\Samples
                    // subfolder.
                    string target = Path.Combine(CultureDirectory, "Data\\Samples");
                    //// voir si c'est la bonne langue
                    if (!Directory.Exists(target)) target = Path.Combine(Path.Combine(EntryDirectory, "en-US"), "Data\\Samples");

                    shortcut.TargetPath = target;
                    shortcut.Save();
                }
                return directory;
            }
        }

        /// <summary>
        /// Retourne le répertoire des réglages communs de l'application.
        /// </summary>
        public static string CommonAppDataDirectory
        {
            get
            {
                // variable retournée
                string directory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // The localized string is a format string that receives InternalName as {0}. If
                // that string contains a rooted path, Path.Combine drops the CommonApplicationData
                // prefix.
                directory = Path.Combine(directory, string.Format(PelbeTro.Utilities.Helpers.StringTableHelper.GetString(typeof(CreatePresetDialog), "commonAppDataRootPath"), Infos.InternalName));
                // Each access creates the folder if it is missing. LicenseKey relies on this, so
                // its parent folder exists by the time the path is returned.
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);

                return directory;
            }
        }

        /// <summary>
        /// Retourne le chemin d'accès vers le fichier de licence key
        /// </summary>
        public static string LicenseKey
        {
            get
            {
                return Path.Combine(CommonAppDataDirectory, "License.key");
            }
        }

        /// <summary>
        /// Retourne le chemin d'accès vers la ressource correspondant au culture courante
        /// </summary>
        /// <param name="relativeFileName">Nom relatif de la ressource voulue.</param>
        /// <returns></returns>
        public static string GetLocalizedPath(string relativeFileName)
        {
            // The fallback applies per file: a resource that is absent from the culture folder is
            // looked up directly in the install folder, not in en-US. If the file is in neither
            // place, the install-folder path is returned anyway.
            string path = Path.Combine(CultureDirectory, relativeFileName);
            if (!File.Exists(path))
                path = Path.Combine(EntryDirectory, relativeFileName);
            return path;
        }

        /// <summary>
        /// Retourne le répertoire de la langue appliquée
        /// </summary>
        public static string CultureDirectory
        {
            get
            {
                string innerDirectory = Path.Combine(EntryDirectory, System.Globalization.CultureInfo.CurrentUICulture.Name);
                // The lookup uses the full culture name only, so "fr-CA" with no folder of its own
                // goes to en-US rather than "fr".
                if (!Directory.Exists(innerDirectory)) innerDirectory = Path.Combine(EntryDirectory, "en-US");

                return innerDirectory;
            }
        }

        /// <summary>
        /// Retourne le répertoire des thèmes
        /// </summary>
        public static string Themes
        {
            get
            {
                return Path.Combine(EntryDirectory, "Themes");
            }
        }

        /// <summary>
        /// Retourne le répertoire des thèmes en fonction de la langue appliquée
        /// </summary>
        public static string LocalizedThemes
        {
            get
            {
                return Path.Combine(CultureDirectory, "Themes");
            }
        }

        /// <summary>
        /// Retourne le répertoire des données applicatives.
        /// </summary>
        public static string LocalAppDataDirectory
        {
            get
            {
                string directory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Unlike the neighbouring getters, this one does not create the folder.
                // UserDatabasesDirectory and the user .mdb paths are therefore not guaranteed to
                // exist.
                directory = Path.Combine(directory, string.Format(PelbeTro.Utilities.Helpers.StringTableHelper.GetString(typeof(CreatePresetDialog), "localAppDataRootPath"), Infos.InternalName));

                return directory;
            }
        }

        /// <summary>
        /// Retourne le répertoire des logs.
        /// </summary>
        public static string LogDirectory
        {
            get
            {
                string directory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // This path is built from a fixed folder name rather than the localized
                // localAppDataRootPath format, so logs may be stored outside
                // LocalAppDataDirectory.
                directory = Path.Combine(directory, "Northwind Studio\\" + InternalName);
                // CreateDirectory does nothing if the folder already exists, so it is safe to call
                // on every access.
                Directory.CreateDirectory(directory);

                return directory;
            }
        }

        /// <summary>
        /// Retourne le répertoire des réglages des plugins
        /// </summary>
        public static string PluginSettingsDirectory
        {
            get
            {
                string directory = Path.Combine(LocalAppDataDirectory, "PluginSettings");
                Directory.CreateDirectory(directory);

                return directory;
            }
        }

        /// <summary>
        /// Retourne le répertoire des plugins installés.
        /// </summary>
        public static string PluginsDirectory
        {
            get { return Path.Combine(EntryDirectory, "Plugins"); }
        }

        /// <summary>
        /// Retourne le répertoire des résultats stroke
        /// </summary>
        public static string StrokesDirectory
        {
            get { return Path.Combine(EntryDirectory, @"Data\Strokes"); }
        }

        /// <summary>
        /// Retourne le répertoire des résultats tail stroke
        /// </summary>
        public static string TailStrokesDirectory
        {
            get { return Path.Combine(EntryDirectory, @"Data\TailStrokes"); }
        }

        /// <summary>
        /// Retourne le répertoire des bases de données.
        /// </summary>
        public static string DatabasesDirectory
        {
            get { return Path.Combine(EntryDirectory, @"Data\Databases"); }
        }

        /// <summary>
        /// Retourne le répertoire des bases de données de l'usager.
        /// </summary>
        public static string UserDatabasesDirectory
        {
            get { return Path.Combine(LocalAppDataDirectory, @"Databases"); }
        }

        /// <summary>
        /// Retourne le répertoire des profils.
        /// </summary>
        public static string ProfilesDirectory
        {
            get { return Path.Combine(EntryDirectory, @"Data\Profiles"); }
        }

        /// <summary>
        /// Retourne le répertoire des profils de l'usager.
        /// </summary>
        public static string UserProfilesDirectory
        {
            get
            {
                string profilesDirectory = Path.Combine(Infos.LocalAppDataDirectory, "Profiles");
                Directory.CreateDirectory(profilesDirectory);
                return profilesDirectory;
            }
        }

        /// <summary>
        /// Retourne le répertoire de la base de données des images.
        /// </summary>
        public static string PicturesDirectory
        {
            get { return Path.Combine(DatabasesDirectory, "Pictures"); }
        }

        /// <summary>
        /// Retourne le répertoire de la base de données des personnages.
        /// </summary>
        public static string CharactersDirectory
        {
            get { return Path.Combine(DatabasesDirectory, "Characters"); }
        }

        /// <summary>
        /// Retourne le répertoire de la base de données des décors.
        /// </summary>
        public static string BackdropsDirectory
        {
            get { return Path.Combine(DatabasesDirectory, "Backdrops"); }
        }

        /// <summary>
        /// Retourne le répertoire de la base de données des formes.
        /// </summary>
        public static string ShapesDirectory
        {
            get { return Path.Combine(DatabasesDirectory, "Shapes"); }
        }

        /// <summary>
        /// Retourne le répertoire de la base de données des bulles.
        /// </summary>
        public static string BalloonsDirectory
        {
            get { return Path.Combine(DatabasesDirectory, "Balloons"); }
        }

        /// <summary>
        /// Retourne le répertoire de la base de données des panneaux.
        /// </summary>
        public static string PanelsDirectory
        {
            get { return Path.Combine(DatabasesDirectory, "Panels"); }
        }

        /// <summary>
        /// Retourne le répertoire de la base de données des pagetemplates.
        /// </summary>
        public static string PageTemplatesDirectory
        {
            get { return Path.Combine(DatabasesDirectory, "PageTemplates"); }
        }

        /// <summary>
        /// Retourne le répertoire de la base de données des audio.
        /// </summary>
        public static string AudioDirectory
        {
            get { return Path.Combine(DatabasesDirectory, "Audio"); }
        }

        /// <summary>
        /// Retourne le répertoire de la base de données des lettrages.
        /// </summary>
        public static string LetteringsDirectory
        {
            get { return Path.Combine(DatabasesDirectory, "Letterings"); }
        }

        /// <summary>
        /// Retourne le répertoire de la base de données des props.
        /// </summary>
        public static string PropsDirectory
        {
            get { return Path.Combine(DatabasesDirectory, "Props"); }
        }

        /// <summary>
        /// Retourne le chemin de la base de données des images de l'usager.
        /// </summary>
        public static string UserPicturesDB
        {
            // The forward slash is kept as is, which gives mixed separators such as
            // "...\Databases\Pictures/UserPictures.mdb". Windows file APIs accept this.
            get { return Path.Combine(UserDatabasesDirectory, @"Pictures/UserPictures.mdb"); }
        }

        /// <summary>
        /// Retourne le chemin de la base de données des personnages de l'usager.
        /// </summary>
        public static string UserCharactersDB
        {
            get { return Path.Combine(UserDatabasesDirectory, @"Characters/UserCharacters.mdb"); }
        }

        /// <summary>
        /// Retourne le chemin de la base de données des décors de l'usager.
        /// </summary>
        public static string UserBackdropsDB
        {
            get { return Path.Combine(UserDatabasesDirectory, @"Backdrops/UserBackdrops.mdb"); }
        }

        /// <summary>
        /// Retourne le chemin de la base de données des formes de l'usager.
        /// </summary>
        public static string UserShapesDB
        {
            get { return Path.Combine(UserDatabasesDirectory, @"Shapes/UserShapes.mdb"); }
        }

        /// <summary>
        /// Retourne le chemin de la base de données des bulles de l'usager.
        /// </summary>
        public static string UserBalloonsDB
        {
            get { return Path.Combine(UserDatabasesDirectory, @"Balloons/UserBalloons.mdb"); }
        }

        /// <summary>
        /// Retourne le chemin de la base de données des panneaux de l'usager.
        /// </summary>
        public static string UserPanelsDB
        {
            get { return Path.Combine(UserDatabasesDirectory, @"Panels/UserPanels.mdb"); }
        }

        /// <summary>
        /// Retourne le chemin de la base de données des pagetemplates de l'usager.
        /// </summary>
        public static string UserPageTemplatesDB
        {
            get { return Path.Combine(UserDatabasesDirectory, @"PageTemplates/UserPageTemplates.mdb"); }
        }

        /// <summary>
        /// Retourne le chemin de la base de données des lettrages de l'usager.
        /// </summary>
        public static string UserLetteringsDB
        {
            get { return Path.Combine(UserDatabasesDirectory, @"Letterings/UserLetterings.mdb"); }
        }

        /// <summary>
        /// Retourne le chemin de la base de données des props de l'usager.
        /// </summary>
        public static string UserPropsDB
        {
            get { return Path.Combine(UserDatabasesDirectory, @"Props/UserProps.mdb"); }
        }

        #region XmlDocument

        private static System.Xml.XmlDocument _xmlDocument = null;

        /// <summary>
        /// Retourne le document xml
        /// </summary>
        public static System.Xml.XmlDocument XmlDocument
        {
            get
            {
                // The document is loaded at most once and then cached. If info.xml exists in
                // neither the culture folder nor en-US, the field stays null and every access
                // repeats the folder and file checks. If Load throws, the field keeps an
                // XmlDocument with no root element, and later queries for "/Application" find no
                // nodes.
                if (_xmlDocument == null)
                {
                    string innerDirectory = Path.Combine(EntryDirectory, System.Globalization.CultureInfo.CurrentUICulture.Name);
                    // The fallback here is stricter than CultureDirectory's: it also switches to
                    // en-US when the culture folder exists but has no info.xml. That means the
                    // info file can come from a different folder than the other localized
                    // resources.
                    if (!Directory.Exists(innerDirectory) || !File.Exists(Path.Combine(innerDirectory, "info.xml"))) innerDirectory = Path.Combine(EntryDirectory, "en-US");
                    if (File.Exists(Path.Combine(innerDirectory, "info.xml")))
                    {
                        _xmlDocument = new System.Xml.XmlDocument();
                        try
                        {
                            _xmlDocument.Load(Path.Combine(innerDirectory, "info.xml"));
                        }
                        catch(Exception)
                        {
                        }
                    }
                }
                return _xmlDocument;
            }

            // Setting this replaces the cached document, but Extension and OpenExtensions keep
            // whatever values they have already cached.
            set { _xmlDocument = value; }
        }

        /// <summary>
        /// Retourne le nom de l'application.
        /// </summary>
        public static string GetApplicationName()
        {
            System.Xml.XmlNodeList nodes;
            string name;
            try
            {
                // Any failure here (null document, no /Application node, no Name attribute)
                // produces an empty name rather than an exception.
                nodes = Infos.XmlDocument.SelectNodes("/Application");
                name = nodes[0].Attributes["Name"].Value;
            }
            catch (Exception)
            {
                name = "";
            }
            return name;
        }

        /// <summary>
        /// Retourne l'internal name de l'application (afin que cela soit indépendant de la langue)
        /// </summary>
        public static string InternalName
        {
            get
            {
                // Unlike GetApplicationName, this has no guard. A null document throws
                // NullReferenceException, and a missing /Application node makes the indexer return
                // null, so the attribute access throws too. CommonAppDataDirectory,
                // LocalAppDataDirectory and LogDirectory all depend on this value.
                System.Xml.XmlNodeList _nodes = Infos.XmlDocument.SelectNodes("/Application");
                return _nodes[0].Attributes["InternalName"].Value;
            }
        }

        /// <summary>
        /// Retourne un url donné par son identifiant.
        /// </summary>
        public static Uri GetUrl(string id)
        {
            try
            {
                System.Xml.XmlNodeList nodes = Infos.XmlDocument.SelectNodes("/Application/Urls/Url");
                foreach (System.Xml.XmlNode node in nodes)
                {
                    // The comparison is ordinal-culture sensitive and case sensitive. A Url
                    // element without an Id or Value attribute throws, and the catch then ends the
                    // whole search with null, even if a later element would have matched.
                    if (node.Attributes["Id"].Value.CompareTo(id) == 0)
                        return new Uri(node.Attributes["Value"].Value);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
        
        /// <summary>
        /// Retourne l'extension native de l'application.
        /// </summary>
        private static string _extension = "";
        public static string Extension
        {
            get
            {
                // Both this cache and the one for OpenExtensions use "" to mean "not loaded yet",
                // so an Extension attribute that is present but empty is read again from the XML
                // on every access.
                if (_extension == "")
                {
                    System.Xml.XmlNodeList _nodes = Infos.XmlDocument.SelectNodes("/Application");

                    System.Xml.XmlAttribute _extensionNode = _nodes[0].Attributes["Extension"];
                    if (_extensionNode != null)
                        _extension = _extensionNode.Value;
                    else
                        _extension += "pkg";
                }
                return _extension;
            }
        }

        /// <summary>
        /// Retourne les extensions que l'application peut ouvrir.
        /// </summary>
        private static string _openExtensions = "";
        public static string OpenExtensions
        {
            get
            {
                if (_openExtensions == "")
                {
                    System.Xml.XmlNodeList _nodes = Infos.XmlDocument.SelectNodes("/Application");
                    System.Xml.XmlAttribute _extensionNode = _nodes[0].Attributes["OpenExtensions"];
                    if (_extensionNode != null)
                        _openExtensions = _extensionNode.Value;
                    else
                        _openExtensions = Extension;
                }
                return _openExtensions;
            }
        }

        #endregion
        #region Ressources

        /// <summary>
        /// Retourne l'icône de l'application.
        /// </summary>
        private static System.Windows.Media.ImageSource _iconWindow;
        public static System.Windows.Media.ImageSource IconWindow
        {
            get
            {
                // Only the first frame of the .ico is kept. If the file is missing, the exception
                // propagates, the field stays null, and the next access tries again.
                if (_iconWindow == null)
                    _iconWindow = System.Windows.Media.Imaging.BitmapDecoder.Create(new Uri(Infos.GetLocalizedPath(@"Themes\Application.ico")), System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.Default).Frames[0];
                return _iconWindow;
            }
        }

        #endregion
    }
}
