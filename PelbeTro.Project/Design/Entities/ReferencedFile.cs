using System;
using System.IO;
using System.IO.Packaging;
using System.Windows;
using System.Xml;
using PelbeTro.Design;
using PelbeTro.IO;
using PelbeTro.Utilities.Extensions;

namespace PelbeTro.Design.Entities
{
    /// <summary>
    /// Saves and loads the file an entity shows (a picture, a drawing) with the document: as its
    /// <see cref="FileManager"/> path while <see cref="Entity.SerializePhotoAsReference"/> is set,
    /// else as a part of the document package holding the file.
    /// </summary>
    public static class ReferencedFile
    {
        /// <summary>
        /// Writes <paramref name="path"/> as the attribute <paramref name="name"/> of
        /// <paramref name="element"/>; during an export (<see cref="Entity.ExportPath"/>), a file of
        /// a local file system is also copied into the export folder, under the file system's
        /// name. Without references, the file goes into a package part whose name is written as
        /// the attribute <paramref name="name"/>Part.
        /// </summary>
        public static void Save(Package package, XmlElement element, string name, string path)
        {
            if (Entity.SerializePhotoAsReference)
            {
                element.SetAttribute(name, path);
                if (!string.IsNullOrEmpty(Entity.ExportPath))
                    CopyToExportFolder(path);
                return;
            }

            string relativePath;
            FileSystem[] fileSystems = FileManager.Current.GetFileSystems(path, out relativePath);
            string fsName = fileSystems.Length > 0 ? fileSystems[0].Name : "file";
            Uri uri = PackUriHelper.CreatePartUri(new Uri("Files/" + fsName + "/" + relativePath.Replace('\\', '/'), UriKind.Relative));
            if (!package.PartExists(uri))
            {
                PackagePart part = package.CreatePart(uri, System.Net.Mime.MediaTypeNames.Application.Octet, CompressionOption.NotCompressed);
                using (Stream source = FileManager.Current.Read(path))
                using (Stream target = part.GetStream(FileMode.Create, FileAccess.Write))
                    source.CopyTo(target);
            }
            element.SetAttribute(name + "Part", uri.OriginalString);
        }

        /// <summary>
        /// Reads the path that <see cref="Save"/> wrote, or null. A referenced file that is missing
        /// is looked for in the folder the document is loaded from (where an export copied it),
        /// then the <see cref="ContentManager"/> is asked for a replacement. A file held in the
        /// package is written to a temporary file, whose path is returned.
        /// </summary>
        public static string Load(Package package, XmlElement element, string name)
        {
            if (element.HasAttribute(name))
            {
                string path = element.GetAttribute(name);
                if (FileManager.Current.Exists(path))
                    return path;
                if (!string.IsNullOrEmpty(Entity.ExportPath))
                {
                    string exported = Entity.ExportPath.Replace(@":\", @"://") + "//" + path.Replace("://", "//");
                    if (FileManager.Current.Exists(exported))
                        return exported;
                }
                string alternate;
                if (ContentManager.Singleton != null && ContentManager.Singleton.SelectAlternate(path, out alternate))
                    return alternate;
                return path;
            }

            if (!element.HasAttribute(name + "Part"))
                return null;
            Uri uri = new Uri(element.GetAttribute(name + "Part"), UriKind.Relative);
            string tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + System.IO.Path.GetExtension(uri.OriginalString));
            using (Stream source = package.GetPart(uri).GetStream(FileMode.Open, FileAccess.Read))
            using (Stream target = File.Create(tempFile))
                source.CopyTo(target);
            Application.Current.AddTemporaryFile(tempFile);
            return tempFile;
        }

        /// <summary>
        /// Copies a file of a local file system to the export folder, under the file system's name
        /// and its path there; a file that cannot be copied keeps only its reference.
        /// </summary>
        private static void CopyToExportFolder(string path)
        {
            string relativePath;
            FileSystem[] fileSystems = FileManager.Current.GetFileSystems(path, out relativePath);
            if (fileSystems.Length == 0 || !(fileSystems[0] is LocalFileSystem))
                return;
            try
            {
                string target = System.IO.Path.Combine(System.IO.Path.Combine(Entity.ExportPath, fileSystems[0].Name), relativePath);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                using (Stream source = FileManager.Current.Read(path))
                using (Stream stream = File.Create(target))
                    source.CopyTo(stream);
            }
            catch (Exception ex)
            {
                ex.TraceException();
            }
        }
    }
}
