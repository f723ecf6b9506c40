/*
 * Wraps one entry of a Data Lake Store listing as read-only properties. The FileStatusProperties
 * constructor copies every field and derives FullName, while the name-only constructor leaves
 * everything except Name null. Json attributes rename Name to name and FullName to relativePath,
 * and the others keep their property names.
 */
using System;
using Newtonsoft.Json;
using FileType = Microsoft.Azure.Management.DataLake.Store.Models.FileType;
using Microsoft.Azure.Management.DataLake.Store.Models;

namespace DataLakeConsoleAppDotNet
{
    public class StorageExtension
    {
        private string _name = null;
        private long? _accessTime = null;
        private long? _blockSize = null;
        private string _group = null;
        private long? _length = null;
        private long? _modificationTime = null;
        private string _owner = null;
        private string _fullName = null;
        private string _permission = null;
        private FileType? _type = null;


        [JsonProperty(PropertyName = "name")]
        public string Name { get { return _name; } }

        public long? AccessTime { get { return _accessTime; } }

        public FileType? Type { get { return _type; } }

        public long? BlockSize { get { return _blockSize; } }

        public string Group { get { return _group; } }

        public long? Length { get { return _length; } }

        public long? ModificationTime { get { return _modificationTime; } }

        public string Owner { get { return _owner; } }

        [JsonProperty(PropertyName = "relativePath")]
        public string FullName { get { return _fullName; } }

        public string Permission { get { return _permission; } }

        /// <summary>
        /// This constructor is for entries known only by name. Type stays null, so such an entry
        /// counts as neither file nor directory.
        /// </summary>
        public StorageExtension(string name)
        {
            this._name = name;
        }

        public StorageExtension(FileStatusProperties p)
        {
            this._accessTime = p.AccessTime;
            this._blockSize = p.BlockSize;
            this._group = p.Group;
            this._length = p.Length;
            this._modificationTime = p.ModificationTime;
            this._owner = p.Owner;
            // Only directories get a trailing slash, and only in FullName. PathSuffix logs of type
            // DIRECTORY gives Name logs and FullName logs/, while a file keeps the two equal.
            this._fullName = p.PathSuffix + ((p.Type == FileType.DIRECTORY) ? "/" : "");
            this._name = p.PathSuffix;
            this._permission = p.Permission;
            this._type = p.Type;
        }
    }
}
