/*
 * A local file system rooted at the given Uri, adding nothing to its base.
 */
using System;
using PelbeTro.IO;

namespace PelbeTro.Comic {
	public class LocalFolderFileSystem : LocalFileSystem {
		public LocalFolderFileSystem(Uri path) : base(path) { }
	}
}
