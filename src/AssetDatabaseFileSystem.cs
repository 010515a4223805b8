using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using PelbeTro.IO;

namespace PelbeTro.Comic
{
    /// <summary>
    /// The assets of one asset library database (an Access .mdb file, opened through OLE DB; the
    /// provider exists on Windows only). Its folders are the rows of Categories (0 is the root), its
    /// files the rows of Assets linked to a category through Links.
    /// </summary>
    public class AssetDatabaseFileSystem : FileSystem
    {
        private readonly OleDbConnection _connection;

        /// <summary>
        /// Opens the database file at <paramref name="uri"/> with its <paramref name="password"/>.
        /// </summary>
        public AssetDatabaseFileSystem(Uri uri, string password)
            : base(uri)
        {
            _connection = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + uri.LocalPath + ";Jet OLEDB:Database Password=" + password);
            _connection.Open();
        }

        /// <summary>
        /// The open connection to the database.
        /// </summary>
        public OleDbConnection Connection
        {
            get { return _connection; }
        }

        /// <inheritdoc/>
        public override bool Find(string path)
        {
            return GetAssetId(path) >= 0 || GetCategoryId(path) >= 0;
        }

        /// <inheritdoc/>
        public override Stream Read(string path)
        {
            Stream stream = ReadColumn("ass_data", path);
            if (stream == null)
                throw new FileNotFoundException(null, path);
            return stream;
        }

        /// <inheritdoc/>
        public override Stream ReadThumb(string path)
        {
            return ReadColumn("ass_thumbnail", path);
        }

        /// <inheritdoc/>
        public override Stream ReadFolderThumb(string path)
        {
            List<object[]> rows = Query("SELECT cat_thumbnail FROM Categories WHERE cat_id = ?", GetCategoryId(path));
            return rows.Count == 1 && rows[0][0] is byte[] ? new MemoryStream((byte[])rows[0][0]) : null;
        }

        /// <inheritdoc/>
        public override void GetImageSize(string path, ref int width, ref int height)
        {
            List<object[]> rows = Query("SELECT ass_width, ass_height FROM Assets WHERE ass_id = ?", GetAssetId(path));
            if (rows.Count == 1 && !(rows[0][0] is DBNull) && !(rows[0][1] is DBNull))
            {
                width = Convert.ToInt32(rows[0][0]);
                height = Convert.ToInt32(rows[0][1]);
            }
        }

        /// <inheritdoc/>
        public override void Delete(string path)
        {
            int id = GetAssetId(path);
            Query("DELETE FROM Links WHERE ass_id = ?", id);
            Query("DELETE FROM Assets WHERE ass_id = ?", id);
        }

        /// <inheritdoc/>
        public override bool IsEmpty()
        {
            return Convert.ToInt32(Query("SELECT COUNT(*) FROM Assets")[0][0]) == 0;
        }

        /// <inheritdoc/>
        public override string[] GetFilesWithDisplayNames(string path, string filter, bool recursive, ref string[] displayNames)
        {
            List<string> files = new List<string>();
            AddFiles(files, path, GetCategoryId(path), filter, recursive);
            displayNames = files.ToArray();
            return files.ToArray();
        }

        /// <inheritdoc/>
        public override string[] GetDirectoriesWithDisplayNames(string path, bool recursive, ref string[] displayNames)
        {
            List<string> dirs = new List<string>();
            AddDirectories(dirs, path, GetCategoryId(path), recursive);
            displayNames = dirs.ToArray();
            return dirs.ToArray();
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public override void Dispose()
        {
            _connection.Dispose();
        }

        /// <summary>
        /// Adds the assets of a category (and of its sub-categories) whose name matches the filter.
        /// </summary>
        private void AddFiles(List<string> files, string path, int categoryId, string filter, bool recursive)
        {
            foreach (object[] row in Query("SELECT Assets.ass_name FROM Assets INNER JOIN Links ON Assets.ass_id = Links.ass_id WHERE Links.cat_id = ?", categoryId))
            {
                if (Matches((string)row[0], filter))
                    files.Add(System.IO.Path.Combine(path, (string)row[0]));
            }
            if (recursive)
            {
                foreach (object[] row in Query("SELECT cat_id, cat_name FROM Categories WHERE cat_parent_id = ?", categoryId))
                    AddFiles(files, System.IO.Path.Combine(path, (string)row[1]), Convert.ToInt32(row[0]), filter, true);
            }
        }

        /// <summary>
        /// Adds the sub-categories of a category (and theirs).
        /// </summary>
        private void AddDirectories(List<string> dirs, string path, int categoryId, bool recursive)
        {
            foreach (object[] row in Query("SELECT cat_id, cat_name FROM Categories WHERE cat_parent_id = ?", categoryId))
            {
                string dir = System.IO.Path.Combine(path, (string)row[1]);
                dirs.Add(dir);
                if (recursive)
                    AddDirectories(dirs, dir, Convert.ToInt32(row[0]), true);
            }
        }

        /// <summary>
        /// The column of an asset as a stream, or null when the asset or the value is missing.
        /// </summary>
        private Stream ReadColumn(string column, string path)
        {
            List<object[]> rows = Query("SELECT " + column + " FROM Assets WHERE ass_id = ?", GetAssetId(path));
            return rows.Count == 1 && rows[0][0] is byte[] ? new MemoryStream((byte[])rows[0][0]) : null;
        }

        /// <summary>
        /// The id of the asset at a path, or -1.
        /// </summary>
        private int GetAssetId(string path)
        {
            int slash = path.LastIndexOfAny(new char[] { '/', '\\' });
            List<object[]> rows = Query("SELECT Assets.ass_id FROM Assets INNER JOIN Links ON Assets.ass_id = Links.ass_id WHERE Links.cat_id = ? AND Assets.ass_name = ?",
                GetCategoryId(slash < 0 ? "" : path.Substring(0, slash)), path.Substring(slash + 1));
            return rows.Count == 0 ? -1 : Convert.ToInt32(rows[0][0]);
        }

        /// <summary>
        /// The id of the category at a folder path (0 for the root), or -1.
        /// </summary>
        private int GetCategoryId(string path)
        {
            int id = 0;
            foreach (string name in path.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                List<object[]> rows = Query("SELECT cat_id FROM Categories WHERE cat_parent_id = ? AND cat_name = ?", id, name);
                if (rows.Count == 0)
                    return -1;
                id = Convert.ToInt32(rows[0][0]);
            }
            return id;
        }

        /// <summary>
        /// Runs a statement whose "?" take <paramref name="values"/> in order, and returns its rows.
        /// The connection is shared by the thumbnail threads, so one statement runs at a time.
        /// </summary>
        private List<object[]> Query(string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            lock (_connection)
            {
                using (OleDbCommand command = new OleDbCommand(sql, _connection))
                {
                    foreach (object value in values)
                        command.Parameters.Add(new OleDbParameter("p" + command.Parameters.Count, value));
                    using (OleDbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                    }
                }
            }
            return rows;
        }
    }
}
