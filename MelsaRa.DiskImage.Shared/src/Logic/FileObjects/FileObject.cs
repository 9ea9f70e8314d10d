/*
 * A node in a tree of files and folders. It knows its own name and its ancestors' names, adds up
 * times, file counts and sizes over its subtree, searches the subtree for matching files and
 * deletes its copy below BackupPath. Path is built from the Names of the ancestors and cached
 * until Parent changes, and setting Name or Parent recomputes FullPath at once. Setting IsEnabled
 * on a folder passes the value down to every descendant, and the Enabled totals count only enabled
 * files. Two files match when length, last write time and full path are all equal.
 */
using MelsaRa.DiskImage.EAL.Lib;
using System;
using System.Xml.Serialization;
using Directory = System.IO.Directory;
using FileInfo = System.IO.FileInfo;
using FileOps = MelsaRa.Shared.Lib.Base.FileEx.FileOps;

namespace MelsaRa.DiskImage.Shared.Logic.FileObjects
{
	[Serializable]
	public class FileObject : TreeNode<FileObject>
	{
		public bool IsFolder { get; set; }

		[XmlIgnore] public bool IsFile => !IsFolder;

		[XmlIgnore] public bool IsRoot => Parent == null;

		/// <summary>
		/// The root counts as a folder even when IsFolder is false, so the totals below descend
		/// into it.
		/// </summary>
		[XmlIgnore] public bool IsFolderOrRoot => IsFolder || IsRoot;

		public string Name
		{
			get => _Name;
			set
			{
				if (value != _Name)
				{
					_Name = value;
					UpdateFullPath();
				}
			}
		}

		private string? _TargetName;
		public string TargetName
		{
			// Falls back to Name until a target name is set; setting it to null goes back to Name.
			get => _TargetName ?? Name;
			set
			{
				if (value != _TargetName)
				{
					_TargetName = value;
				}
			}
		}

		private FileObject? _Parent;

		[XmlIgnore]
		public override FileObject? Parent
		{
			get => _Parent;
			set
			{
				if (_Parent != value)
				{
					_Parent = value;
					// UpdateFullPath reads Path, which sees the new Parent and rebuilds the cached
					// path first.
					UpdateFullPath();
				}
			}
		}
		/// <summary>
		/// Holds the Parent seen at the last Path rebuild; only this reference is compared, so a
		/// cached Path is refreshed only when this node's Parent changes.
		/// </summary>
		FileObject? _LastParent;
		public string Path
		{
			get
			{//we are building the path dynamically on demand
				if(_LastParent != Parent)
				{
					// Recording the parent before rebuilding stops the UpdateFullPath call below
					// from starting another rebuild when it reads Path.
					_LastParent = Parent;
					_Path = "";
					FileObject? p = Parent;
					while (p != null)
					{
						// Each ancestor's Name goes in front: for a parent "Data" under a root
						// "C:\", the loop gives "Data" and then "C:\Data".
						_Path = System.IO.Path.Combine(p.Name, _Path);
						p = p.Parent;
					}
					UpdateFullPath();
				}
				return _Path;
			}
		}
		private string _FullPath;
		const int MAX_VERSIONCOUNT = 9999;

		[XmlIgnore]
		public DateTime ChildrenMaxLastWriteTime
		{
			get
			{
				// Starts from this node's own time, then takes the latest time of any file in the
				// subtree, descending into subfolders.
				DateTime maxTime = LastWriteTime;
				if (IsFolderOrRoot && Children != null && Children.Count > 0)
				{
					// Iterating a ToArray copy means changes to Children during the loop don't
					// break the enumeration.
					foreach (FileObject fileObject in Children.ToArray())
					{
						if (fileObject == null)
							continue;

						if (fileObject.IsFolderOrRoot)
						{
							DateTime childTime = fileObject.ChildrenMaxLastWriteTime;
							if (childTime > maxTime)
								maxTime = childTime;
						}
						else
						{
							if (fileObject.LastWriteTime > maxTime)
								maxTime = fileObject.LastWriteTime;
						}
					}

				}
				return maxTime;
			}
		}
		[XmlIgnore]
		public long ChildrenCount
		{
			get
			{
				// Counts files only, at any depth: a folder with two files and a subfolder holding
				// three files gives 5.
				long count = 0;
				if (IsFolderOrRoot && Children != null && Children.Count > 0)
				{
					foreach (FileObject fileObject in Children.ToArray())
					{
						if (fileObject == null)
							continue;

						if (fileObject.IsFolderOrRoot)
						{
							count += fileObject.ChildrenCount;
						}
						else
						{
							count++;
						}
					}

				}
				return count;
			}
		}

		[XmlIgnore]
		public long ChildrenCountEnabled
		{
			get
			{
				// Every folder is descended into whatever its own flag says; only files with the
				// flag set are counted.
				long count = 0;
				if (IsFolderOrRoot && Children != null && Children.Count > 0)
				{
					foreach (FileObject fileObject in Children.ToArray())
					{
						if (fileObject == null)
							continue;

						if (fileObject.IsFolderOrRoot)
						{
							count += fileObject.ChildrenCountEnabled;
						}
						else if (fileObject._IsEnabled)
						{
							count++;
						}
					}

				}
				return count;
			}
		}

		[XmlIgnore]
		public long ChildrenLength
		{
			get
			{
				// Unlike ChildrenLengthEnabled, this sum starts from the node's own Length, so a
				// folder or root with a nonzero Length adds it to the total.
				long length = Length;
				if (IsFolderOrRoot && Children != null && Children.Count > 0)
				{
					foreach (FileObject fileObject in Children.ToArray())
					{
						if (fileObject == null)
							continue;

						if (fileObject.IsFolderOrRoot)
						{
							length += fileObject.ChildrenLength;
						}
						else
						{
							length += fileObject.Length;
						}
					}

				}
				return length;
			}
		}

		[XmlIgnore]
		public long ChildrenLengthEnabled
		{
			get
			{
				// Starts at zero and adds the Length of enabled files only.
				long length = 0;
				if (IsFolderOrRoot && Children != null && Children.Count > 0)
				{
					foreach (FileObject fileObject in Children.ToArray())
					{
						if (fileObject == null)
							continue;

						if (fileObject.IsFolderOrRoot)
						{
							length += fileObject.ChildrenLengthEnabled;
						}
						else if (fileObject._IsEnabled)
						{
							length += fileObject.Length;
						}
					}

				}
				return length;
			}
		}
		
		/// <summary>
		/// Delete does nothing while this is empty.
		/// </summary>
		[XmlIgnore]
		public string BackupPath { get; set; } = string.Empty;

		public long Length { get; set; }
		public DateTime LastWriteTime { get; set; }

		[XmlIgnore]
		public CopyResult Result { get; set; }

		[XmlIgnore]
		public string FullPath
		{
			get
			{
					// Filled on first read when neither Name nor Parent has been set since
					// construction.
					if(_FullPath == null)
					{
						UpdateFullPath();
					}
				return _FullPath;
			}
		}

		private string _Name = "";

		private string _Path = "";


		void UpdateFullPath()
		{
			// Reading Path here can start the ancestor-path rebuild; null parts are treated as
			// empty.
			_FullPath = FileOps.PathCombine((this.Path ?? ""), (this.Name ?? ""));
		}

		private bool _IsEnabled = true;
		[XmlIgnore]
		public bool IsEnabled
		{
			get => _IsEnabled;
			set
			{
				// Only nodes with IsFolder set pass the value down; each child's setter recurses,
				// so the whole subtree gets the value before this node's own flag changes.
				if (IsFolder && Children != null && Children.Count > 0)
				{
					foreach (FileObject fileObject in Children.ToArray())
					{
						fileObject.IsEnabled = value;
					}
				}
				_IsEnabled = value;
			}
		}
		public enum CopyResult
		{
			None,
			Success,
			FileAlreadyExists,
			FileWasDeleted,
			FileIsLocked,
			Error
		}

		public FileObject()
		{
		}
		public FileObject(string name)
		{
			Init(name);
		}

		private void Init(string name = "")
		{
			Result = CopyResult.None;
			this.Name = name;
			// With no parent yet, Path is empty, so FullPath comes from the name alone;
			// UpdateFileInfo then reads size and time from that location.
			UpdateFileInfo();
		}


		/// <summary>
		/// compares a fileObject (usually a file) with all files in this folder, including subfolders.
		/// Returns true if a file with identical size, last write time and path is found; false otherwise.
		/// </summary>
		/// <param name="fileObject"></param>
		/// <returns></returns>
		public bool FindIdenticalChild(FileObject fileObject)
		{
			if (fileObject == null)
			{
				throw new ArgumentNullException(nameof(fileObject));
			}

			// A folder argument never matches; the search goes depth-first and stops at the first
			// file that passes CheckIdentity.
			if (fileObject.IsFolder)
				return false;

			if (Children == null || Children.Count == 0)
				return false;

			foreach (FileObject child in Children.ToArray())
			{
				if (child.IsFolder)
				{
					if (child.FindIdenticalChild(fileObject))
						return true;
				}
				else
				{
					if (child.CheckIdentity(fileObject))
						return true;
				}
			}
			return false;
		}
		public bool FindIdenticalChild(string filePath)
		{
			if (Children == null || Children.Count == 0)
				return false;

			foreach (FileObject child in Children.ToArray())
			{
				if (child.IsFolder)
				{
					if (child.FindIdenticalChild(filePath))
						return true;
				}
				else
				{
					// An ordinal, case-sensitive comparison of the full path string; size and time
					// are not checked.
					if (child.FullPath == filePath)
						return true;
				}
			}
			return false;
		}
		/// <summary>
		/// compares a fileObject (usually a file) with all files in this folder, including subfolders.
		/// Removes that file object from children when it finds an identical one.
		/// Returns true if a file with identical size, last write time and path is found; false otherwise.
		/// </summary>
		/// <param name="fileObject"></param>
		/// <returns></returns>
		public bool RemoveIdenticalChild(FileObject fileObject)
		{
			if (fileObject == null)
			{
				throw new ArgumentNullException(nameof(fileObject));
			}

			if (fileObject.IsFolder)
				return false;

			if (Children == null || Children.Count == 0)
				return false;

			foreach (FileObject child in Children.ToArray())
			{
				if (child.IsFolder)
				{
					if (child.RemoveIdenticalChild(fileObject))
						return true;
				}
				else
				{
					if (child.CheckIdentity(fileObject))
					{
						// The match is removed from the list of the node that holds it directly;
						// the ToArray copy keeps the loop valid, and only the first match is
						// removed.
						Children.Remove(child);
						return true;
					}
				}
			}
			return false;
		}

		public void Delete()
		{
			try
			{
				if (string.IsNullOrEmpty(BackupPath))
					return;

				if (IsFile)
				{
					// A file's copy is looked up directly under BackupPath by TargetName; the
					// node's Path plays no part.
					var targetFile = FileOps.PathCombine(BackupPath, TargetName);
					FileOps.Delete(targetFile);
				}
				else if (IsFolder)
				{
					string path;
					if (IsRoot)
						path = BackupPath;
					else
						path = FileOps.PathCombine(BackupPath, FileOps.RemoveColonFromPath(TargetName));
					// A folder is removed only when it exists and is empty, so folders that still
					// hold entries stay in place.
					if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0)
						Directory.Delete(path);
				}
			}
			catch (Exception ex)
			{
				// Any failure is logged at debug level and not rethrown, so callers can't tell a
				// failed delete from a skipped one.
				MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug(ex);
			}
		}

		private string? GetNewFilename(string filename, DateTime restoreStartTime, int versioncount = 0)
		{
			string versionstring = restoreStartTime.ToString("yyyyMMdd_HHmmss");
			if (versioncount > 0)
				versionstring += $"_{versioncount}";
			string newfilename = $"{System.IO.Path.GetFileNameWithoutExtension(filename)}_[{versionstring}]{System.IO.Path.GetExtension(filename)}";
			newfilename = FileOps.PathCombine(FileOps.GetDirectoryName(filename), newfilename);
			if (FileOps.Exists(newfilename))
			{
				if (versioncount < MAX_VERSIONCOUNT)
				{
					return GetNewFilename(filename, restoreStartTime, versioncount + 1);
				}
				return null;
			}
			return newfilename;
		}

		private bool RenameFile(string filename, DateTime restoreStartTime)
		{
			string? newfilename = GetNewFilename(filename, restoreStartTime, 0);
			if (newfilename != null)
			{
				FileOps.Move(filename, newfilename);
				MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug("{0}: renamed - new name: {1}", filename, newfilename);
				return true;
			}
			return false;
		}
		public bool CheckIdentity(FileObject otherFile)
		{
			if (otherFile == null)
			{
				throw new ArgumentNullException(nameof(otherFile));
			}

			// All three must match exactly, including the full DateTime value of LastWriteTime.
			if (Length != otherFile.Length)
				return false;

			if (LastWriteTime != otherFile.LastWriteTime)
				return false;

			if (FullPath != otherFile.FullPath)
				return false;

			return true;
		}

		private bool CheckIdentity(string targetFile)
		{
			if (FullPath == null)
				return false;
			FileInfo thisFile = new FileInfo(FullPath);
			FileInfo otherFile = new FileInfo(targetFile);
			if (thisFile.Length != otherFile.Length)
				return false;

			if (thisFile.LastWriteTime != otherFile.LastWriteTime)
				return false;

			return true;
		}

		private void UpdateFileInfo()
		{
			// Length and LastWriteTime keep their current values when the path is empty or nothing
			// exists there.
			if (!String.IsNullOrEmpty(FullPath) && FileOps.Exists(FullPath))
			{
				var fi = new FileInfo(FullPath);
				this.Length = fi.Length;
				this.LastWriteTime = fi.LastWriteTime;
			}
		}

	}
}
