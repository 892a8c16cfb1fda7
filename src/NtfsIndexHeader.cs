using System;

namespace GarveZa
{
    /// <summary>
    /// Represents a "$INDEX_HEADER" attribute, that is contained in an "$INDEX_ROOT" or
    /// "$INDEX_ALLOCATION" attribute, which governs all the $I30 index entries.
    /// </summary>
    public class NtfsIndexHeader
    {
        #region Member variables
        private bool _isRootHeader;
		private string _magicNumber;
        private int _updSeqOffset;
        private int _usnAndArraySize;
        private UInt64 _lsn;
		private UInt64 _indexBufferVcn;
        private int _indexEntryOffset;
        private int _indexEntrySize;
        private int _indexEntryAllocSize;
        private bool _leafNodeFlag;
		private bool _largeIndexFlag;
        private int _usn;
        private byte[] _updSeqArray;
        #endregion

        #region Constructors
        /// <summary>
        /// Default constructor.
        /// </summary>
        public NtfsIndexHeader ()
        {
        }

        #endregion

        #region Properties
        /// <summary>
        /// Properties that gets or sets the flag indicating whether the parse header is a root one.
        /// </summary>
        public bool IsRootHeader
        {
            get { return _isRootHeader; }
            set { _isRootHeader = value; }
        }
        
        /// <summary>
        /// Properties that gets the offset of the first byte of the header that
        /// is excluded in the usual cases.
        /// NOTE: a root header has no offset excluded.
        /// </summary>
        public int OffsetExcluded
        {
            get
            {
                // A standard record counts its entry size from 0x18, so its first 24 bytes are
                // excluded. Root fields have no such prefix.
                if (_isRootHeader)
                    return 0;
                else
                    return 24;
            }
        }

		/// <summary>
		/// Gets or sets the 4-byte magic number that identifies this record. Must be "INDX".
		/// </summary>
		public string MagicNumber
		{
			get { return _magicNumber; }
			set { _magicNumber = value; }
		}

        /// <summary>
        /// Gets or sets the offset of the update sequence array.
        /// </summary>
        public int UpdSeqOffset
        {
            get { return _updSeqOffset; }
            set { _updSeqOffset = value; }
        }

        /// <summary>
        /// Gets or sets the size of the USN and the update sequence array, in 2-byte words.
        /// </summary>
        public int UsnAndArraySize
        {
            get { return _usnAndArraySize; }
            set { _usnAndArraySize = value; }
        }

        /// <summary>
        /// Gets or sets the $LogFile sequence number.
        /// </summary>
        public UInt64 Lsn
        {
            get { return _lsn; }
            set { _lsn = value; }
        }

		/// <summary>
		/// Gets or sets the index buffer VCN. This value is only present in the $INDEX_ALLOCATION
		/// attribute, not the $INDEX_ROOT attribute.
		/// </summary>
		public UInt64 IndexBufferVcn
		{
			get { return _indexBufferVcn; }
			set { _indexBufferVcn = value; }
		}

        /// <summary>
        /// Gets or sets the index entry offset. This value is added in to the
        /// start offset (0x18) before seeking to the index entries.
        /// </summary>
        public int IndexEntryOffset
        {
            get { return _indexEntryOffset; }
            set { _indexEntryOffset = value; }
        }

        /// <summary>
        /// Gets or sets the size of the index entries.
        /// </summary>
        public int IndexEntrySize
        {
            get { return _indexEntrySize; }
            set { _indexEntrySize = value; }
        }

        /// <summary>
        /// Gets or sets the index entry allocated size.
        /// </summary>
        public int IndexEntryAllocSize
        {
            get { return _indexEntryAllocSize; }
            set { _indexEntryAllocSize = value; }
        }

        /// <summary>
        /// Gets or sets the leaf node flag.
        /// </summary>
        public bool LeafNodeFlag
        {
            get { return _leafNodeFlag; }
            set { _leafNodeFlag = value; }
        }

		/// <summary>
		/// Gets or sets the large index flag.
		/// </summary>
		public bool LargeIndexFlag
		{
			get { return _largeIndexFlag; }
			set { _largeIndexFlag = value; }
		}

        /// <summary>
        /// Gets or sets the update sequence number.
        /// </summary>
        public int Usn
        {
            get { return _usn; }
            set { _usn = value; }
        }

        /// <summary>
        /// Gets or sets the array of 2-byte words that make up the update sequence.
        /// </summary>
		public byte[] UpdSeqArray
        {
            get { return _updSeqArray; }
            set { _updSeqArray = value; }
        }

        #endregion
    }
}
