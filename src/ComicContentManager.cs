/*
 * Finds a replacement for a content file missing from its recorded path, returning it through
 * SelectAlternate. It tries these in order: swapping between paired spellings of a folder segment,
 * then each folder the user picked earlier, and finally a file dialog chosen by the file's
 * extension. Folders of files the user picks are kept in _paths for the life of the manager, so
 * one choice can resolve later missing files stored beside it.
 */
using System;
using System.IO;
using System.Windows;
using PelbeTro.Design;
using PelbeTro.IO;
using System.Text.RegularExpressions;
using PelbeTro.Project.Design;
using PelbeTro.Utilities.Helpers;
using System.Collections.Specialized;

namespace PelbeTro.Comic {

	public class ComicContentManager : ContentManager {

		/// <summary>
		/// Folders where the user found earlier replacements, each ending in a separator. They are
		/// searched in insertion order and kept free of duplicates.
		/// </summary>
		private StringCollection _paths = new StringCollection();

		public override Boolean SelectAlternate(string originalFile, out string alternativeFile) {

			string file;

			// The specific segment swaps come before the generic folder-name swaps, so a path
			// holding the longer form is first tried with its paired spelling. If that file is
			// absent, the generic swap below still applies.
			if (originalFile.Contains(@"//Enfant\fille")) {
				file = originalFile.Replace(@"//Enfant\fille", @"//Enfants\Ayaka");
				if (FileManager.Current.Exists(file)) {

					alternativeFile = file;
					return true;
				}
			}

			if (originalFile.Contains(@"//Enfants\Ayaka")) {
				file = originalFile.Replace(@"//Enfants\Ayaka", @"//Enfant\fille");

				if (FileManager.Current.Exists(file)) {

					alternativeFile = file;
					return true;
				}
			}

			if (originalFile.Contains(@"//Enfant\")) {
				file = originalFile.Replace(@"//Enfant\", @"//Enfants\");
				if (FileManager.Current.Exists(file)) {

					alternativeFile = file;
					return true;
				}
			}

			if (originalFile.Contains(@"//Enfants\")) {
				file = originalFile.Replace(@"//Enfants\", @"//Enfant\");
				if (FileManager.Current.Exists(file)) {

					alternativeFile = file;
					return true;
				}
			}

			string file_name = System.IO.Path.GetFileName(originalFile);

			string path;

			// A folder is joined by plain concatenation, which works because stored entries keep
			// their trailing separator: with C:\art\ stored, a missing .../tree.png is tried as
			// C:\art\tree.png.
			foreach (string p in _paths) {

				path = p;

				file = path + file_name;

				if (FileManager.Current.Exists(file)) {
					alternativeFile = file;
					return true;
				}
			}

			string messageBoxText = String.Format(StringTableHelper.GetString(typeof(ComicContentManager), "cantFind"), originalFile);
			messageBoxText += Environment.NewLine;
			messageBoxText += StringTableHelper.GetString(typeof(ComicContentManager), "selectAlternate");
			messageBoxText = messageBoxText.Replace(@"//", "");
			messageBoxText = messageBoxText.Replace(@"\", "/");

			// Picture is the fallback when the extension matches none of the patterns below, so
			// files with unknown extensions still open a picture browser.
			ContentFlags contentType = ContentFlags.Picture;

			Regex bkd = new Regex(@"^.+\.((bkd))$", RegexOptions.IgnoreCase);

			if (bkd.IsMatch(originalFile)) {

				contentType = ContentFlags.Backdrop;
			}
			else {

				Regex chr = new Regex(@"^.+\.((chr))$", RegexOptions.IgnoreCase);

				if (chr.IsMatch(originalFile)) {

					contentType = ContentFlags.Character;
				}
				else {

					Regex prop = new Regex(@"^.+\.((prop))$", RegexOptions.IgnoreCase);

					if (prop.IsMatch(originalFile)) {

						contentType = ContentFlags.Props;
					}
					else {

						Regex picture = new Regex(@"^.+\.((jpg)|(gif)|(jpe)|(png)|(tif)|(tiff)|(bmp)|(jpeg)|(wmf)|(emf)|(cfXaml))$", RegexOptions.IgnoreCase);

						if (picture.IsMatch(originalFile)) {

							contentType = ContentFlags.Picture;
						}
						else {
							Regex audio = new Regex(@"^.+\.((wma)|(mp3))$", RegexOptions.IgnoreCase);
							if (audio.IsMatch(originalFile)) {

								contentType = ContentFlags.Audio;
							}
						}
					}
				}
			}

			// Audio files get their own dialog type; every other kind uses OpenAssetDialog
			// filtered by contentType.
			if (contentType == ContentFlags.Audio) {

				OpenAudioAssetDialog wSelectAlternateAsset = new OpenAudioAssetDialog(contentType);

				wSelectAlternateAsset.Owner = Application.Current.MainWindow;
				wSelectAlternateAsset.message.Text = messageBoxText;

				if (wSelectAlternateAsset.ShowDialog().Value) {

					alternativeFile = wSelectAlternateAsset.Filename;
					file_name = System.IO.Path.GetFileName(alternativeFile);
					// The folder is the chosen path minus its file name: C:\art\tree.png minus
					// tree.png leaves C:\art\, trailing separator included.
					path = wSelectAlternateAsset.Filename.Substring(0, wSelectAlternateAsset.Filename.Length - file_name.Length);
					if (!_paths.Contains(path)) _paths.Add(path);
					return true;
				}
			}
			else {

				OpenAssetDialog wSelectAlternateAsset = new OpenAssetDialog(contentType);

				wSelectAlternateAsset.Owner = Application.Current.MainWindow;
				wSelectAlternateAsset.message.Text = messageBoxText;

				if (wSelectAlternateAsset.ShowDialog().Value) {

					alternativeFile = wSelectAlternateAsset.Filename;
					file_name = System.IO.Path.GetFileName(alternativeFile);
					path = wSelectAlternateAsset.Filename.Substring(0, wSelectAlternateAsset.Filename.Length - file_name.Length);
					if (!_paths.Contains(path)) _paths.Add(path);
					return true;
				}
			}

			// Reached only when the user closes the dialog without choosing; the caller then gets
			// false and a null file.
			alternativeFile = null;
			return false;
		}
	}
}
