using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MelsaRa.DiskImage.Shared.Logic.Support
{
    /// <summary>
    /// Represents a category of home user files.
    /// </summary>
    [Serializable]
    public class FileGroup
    {
        /// <summary>
        /// Gets or sets a string associated with the content type.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets a unique identifier.
        /// </summary>
        [XmlAttribute]
        public Guid ID { get; set; } 

        /// <summary>
        /// The type of this file group.
        /// </summary>
        [XmlAttribute]
        public ContentType FileType { get; set; }

        /// <summary>
        /// Gets a list of file extensions belonging to the selected content type.
        /// </summary>
        public List<string> FileExtensions { get; set; } = new ();

        /// <summary>
        /// XmlSerializer writes enum attributes by member name, so renaming a member breaks reading
        /// stored groups.
        /// </summary>
        public enum ContentType
        {
            None,
            Photo,
            PhotoRaw,
            Picture,
            Video,
            Music,
            Office,
            Custom
        }


        /// <summary>
        /// Required to make this serializable.
        /// </summary>
        public FileGroup ()
        {
            // A null list keeps the empty list from the property initializer.
            Init (FileGroup.ContentType.None, Guid.Empty, null);
        } //FileGroup

        public FileGroup (ContentType fileType, Guid id, List<string> fileExtensions)
        {
            Init (fileType, id, fileExtensions);
        } //FileGroup


        /// <summary>
        /// Init This Class
        /// </summary>
        private void Init (ContentType fileType, Guid id, List<String> fileExtensions)
        {
            ID            = id;
            FileType      = fileType;
            if (fileExtensions != null)
            {
                // Extensions are stored upper-case and sorted: ["png", "Jpg"] becomes ["JPG",
                // "PNG"]. Lists filled by XmlSerializer do not pass through here and keep their
                // stored case.
                FileExtensions = fileExtensions.ConvertAll (p => p.ToUpperInvariant ());
                FileExtensions.Sort (StringComparer.InvariantCultureIgnoreCase);
            }
        } //Init

        /// <summary>
        /// Determines whether the current <see cref="FileType"/> is matching to the specified file extension.
        /// </summary>
        /// <param name="fileExtension">
        /// The string representation of the file extension, including the leading dot.
        /// </param>
        /// <returns>
        ///   <c>true</c> if the current <see cref="FileType"/> is matching to the specified file extension; otherwise, <c>false</c>.
        /// </returns>
        public bool IsFileExtensionMatching (string fileExtension)
        {
            // The argument must include the leading dot: ".jpg" matches a stored "JPG". A null
            // list matches every extension, and a null argument throws.
            return FileExtensions == null || FileExtensions.Exists (p => "."+p.ToUpperInvariant () == fileExtension.ToUpperInvariant ());
        }
    }

    /// <summary>
    /// Represents a collection of <see cref="FileGroup"/> instances.
    /// </summary>
    [Serializable]
    public class FileGroupCollection : List<FileGroup>
    {
        /// <summary>
        /// Keys are "." plus the extension, compared case-insensitively. The map is built once, on
        /// the first GetFileType call, so groups or extensions added afterwards are not seen.
        /// </summary>
        private readonly Dictionary<string, FileGroup> _ExtensionToFileGroup = new (StringComparer.OrdinalIgnoreCase);

        public FileGroupCollection()
        {

        } //FileGroupCollection

        /// <summary>
        /// Determines whether a file is a home user file.
        /// </summary>
        /// <param name="fileInfo">An instance of the file.</param>
        /// <returns>An instance of the matching <see cref="FileGroup"/> if the file is matching; otherwise, <c>null</c>.</returns>
        public FileGroup GetFileType (System.IO.FileInfo fileInfo)
        {
            if (fileInfo == null)
                throw new ArgumentNullException ("fileInfo");

            try
            {
                // A collection with no extensions at all stays empty and is rebuilt on every call.
                if (_ExtensionToFileGroup.Count == 0)
                    Init_ExtensionToFileGroup ();
                FileGroup fileGroup = null;
                // An empty Extension ("") finds no group.
                _ExtensionToFileGroup.TryGetValue (fileInfo.Extension.ToLowerInvariant (), out fileGroup);
                return fileGroup;
            }
            catch
            {
                // Also reached when two groups list the same extension: Dictionary.Add throws
                // while building. Later calls then use only the entries added before the
                // duplicate.
                return null;
            }
        }
        
        /// <summary>
        /// Builds the lookup from file extension (with leading dot) to its file group.
        /// </summary>
        private void Init_ExtensionToFileGroup ()
        {
            _ExtensionToFileGroup.Clear ();

            foreach (var fileGroup in this)
            {
                foreach (var extension in fileGroup.FileExtensions)
                {
                    var selectedExtension = "." + extension;
                    // Add throws on an extension already present, even one differing only in case.
                    _ExtensionToFileGroup.Add (selectedExtension, fileGroup);
                }
            }
        }

        /// <summary>
        /// Determines whether the specified id is matching to an instance of <see cref="FileGroup"/>.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>An instance of <see cref="FileGroup"/>, if available; otherwise, <c>null</c>.</returns>
        public FileGroup GetFileGroup (Guid id)
        {
            // Returns the first group with that ID. Groups made with the parameterless constructor
            // all have Guid.Empty.
            return Find (p => p.ID == id);
        }

        /// <summary>
        /// Determines whether file extension matching one of file groups.
        /// </summary>
        /// <param name="ids">The list of identifiers.</param>
        /// <param name="fileExtension">The file extension.</param>
        /// <returns>
        ///   <c>true</c> if at least one file groups is matching with the specified file extension, or when no identifiers are given; otherwise, <c>false</c>.
        /// </returns>
        public bool IsFileExtensionMatching (List<Guid> ids, string fileExtension)
        {
            // A null or empty ID list means no filter, so every extension matches.
            if (ids == null || ids.Count == 0)
                return true;

            foreach (var id in ids)
            {
                // IDs with no matching group are skipped, not treated as a failure.
                var psc = Find (p => p.ID == id);
                if (psc != null && psc.IsFileExtensionMatching (fileExtension))
                    return true;
            }

            return false;
        }
    }
} //namespace
