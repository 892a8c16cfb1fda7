using System;

namespace GarveZa
{
    /// <summary>
    /// Represents a master index record entry.
    /// </summary>
    public class NtfsIndexEntry
    {
        #region Member variables
        private UInt64 _fileRef;
        private int _entrySize;
        private int _fileNameOffset;
        private ushort _indexFlags;
        private UInt64 _parentFileRef;
        private UInt64 _creationTime;
        private UInt64 _modificationTime;
        private UInt64 _fileRecordModTime;
        private UInt64 _accessTime;
        private UInt64 _allocatedSize;
        private UInt64 _realSize;
        private UInt32 _fileFlags;
        private int _fileNameLength;
        private int _fileNameNamespace;
        private string _fileName;
        /// <summary>
        /// The timestamp fields hold raw FILETIME ticks, which FormatFileTime formats for output.
        /// </summary>
        private UInt64 _subNodeVcn;
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the file reference.
        /// </summary>
        public UInt64 FileRef
        {
            get { return _fileRef; }
            set { _fileRef = value; }
        }

        /// <summary>
        /// Gets or sets the entry size of the index.
        /// </summary>
        public int EntrySize
        {
            get { return _entrySize; }
            set { _entrySize = value; }
        }

        /// <summary>
        /// Gets or sets the offset of the $FILE_NAME within the index entry.
        /// </summary>
        public int FileNameOffset
        {
            get { return _fileNameOffset; }
            set { _fileNameOffset = value; }
        }

        /// <summary>
        /// Gets or sets the index flags, based on IndexFlags type.
        /// </summary>
        public ushort IndexFlags
        {
            get { return _indexFlags; }
            set { _indexFlags = value; }
        }

        /// <summary>
        /// Gets or sets the parent's file reference.
        /// </summary>
        public UInt64 ParentFileRef
        {
            get { return _parentFileRef; }
            set { _parentFileRef = value; }
        }

        /// <summary>
        /// Gets or sets the file creation time.
        /// </summary>
        public UInt64 CreationTime
        {
            get { return _creationTime; }
            set { _creationTime = value; }
        }

        /// <summary>
        /// Gets or sets the file modification time.
        /// </summary>
        public UInt64 ModificationTime
        {
            get { return _modificationTime; }
            set { _modificationTime = value; }
        }

        /// <summary>
        /// Gets or sets the file record modification time.
        /// </summary>
        public UInt64 FileRecordModTime
        {
            get { return _fileRecordModTime; }
            set { _fileRecordModTime = value; }
        }

        /// <summary>
        /// Gets or sets the file access time.
        /// </summary>
        public UInt64 AccessTime
        {
            get { return _accessTime; }
            set { _accessTime = value; }
        }

        /// <summary>
        /// Gets or sets the file allocated size.
        /// </summary>
        public UInt64 AllocatedSize
        {
            get { return _allocatedSize; }
            set	{ _allocatedSize = value; }
        }

        /// <summary>
        /// Gets or sets the file real size.
        /// </summary>
        public UInt64 RealSize
        {
            get { return _realSize; }
            set { _realSize = value; }
        }

        /// <summary>
        /// Gets or sets the file flags (permissions) of the file.
        /// </summary>
        public UInt32 FileFlags
        {
            get { return _fileFlags; }
            set { _fileFlags = value; }
        }
        
        /// <summary>
        /// Gets or sets the file name length.
        /// </summary>
        public int FileNameLength
        {
            get { return _fileNameLength; }
            set { _fileNameLength = value; }
        }
        
        /// <summary>
        /// Gets or sets the file name namespace.
        /// </summary>
        public int FileNameNamespace
        {
            get { return _fileNameNamespace; }
            set { _fileNameNamespace = value; }
        }
        
        /// <summary>
        /// Gets or sets the file name.
        /// </summary>
        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }
        
        /// <summary>
        /// Gets or sets the node's VCN pointing to the subnode.
        /// </summary>
        public UInt64 SubNodeVcn
        {
            get	{ return _subNodeVcn; }
            set	{ _subNodeVcn = value; }
        }
        #endregion
    }
}
