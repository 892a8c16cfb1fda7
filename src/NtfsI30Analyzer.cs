using System;
using System.IO;
using System.Text;

namespace GarveZa
{
	/// <summary>
	/// This methods contains the Main method of the program.
	/// </summary>
	public class NtfsI30Analyzer
	{
		// Start of the INDX record and its update sequence array, whose words are put back over
		// the last two bytes of each 512-byte sector as the record is read.
		private long _recordStart;
		private byte[] _updSeqArray;

		/// <summary>
		/// Main method of the program.
		/// </summary>
		/// <param name="args">Arguments passed into the program.</param>
		/// <returns>Exit code of the program.</returns>
		public static int Main (string[] args)
		{
			// Creates a fresh analyzer per run and returns its exit code directly: 0 on success, 2
			// on a usage error, 1 on any other failure.
			return new NtfsI30Analyzer ().Run (args);
		}

		/// <summary>
		/// Parses the arguments of the program and trigger the analysis.
		/// </summary>
		/// <param name="args">Arguments.</param>
		/// <returns>Exit code of the program.</returns>
		public int Run (string[] args)
		{
			// Set after "-o" so that the next argument is taken as the offset value, even if that
			// argument begins with "-".
			bool isAwaitingOffset;
			string offsetSwitch, offsetNumStr, filePath;
			bool isRootHeader;
			try
			{
				isAwaitingOffset = false;
				offsetSwitch = "";
				offsetNumStr = "";
				filePath = "";
				isRootHeader = false;
				foreach (string arg in args)
				{
					if (isAwaitingOffset)
					{
						// Only "-o" ever sets isAwaitingOffset, so the else branch cannot be
						// reached through the shown switches.
						if (offsetSwitch == "-o")
						{
							offsetNumStr = arg;
						}
						else
							throw new InvalidOperationException ();
						isAwaitingOffset = false;
						continue;
					}
					// Any argument starting with "-" is a switch. A file path that begins with "-"
					// cannot be given.
					if (arg.StartsWith("-"))
					{
						if (arg == "-o")
						{
							offsetSwitch = arg;
							isAwaitingOffset = true;
						}
						else if (arg == "-r")
							isRootHeader = true;
						else
						{
							Console.WriteLine("{0} is not a valid switch", arg);
							// The message is printed here, and the outer catch adds the help text
							// and returns 2.
							throw new I30ArgumentException();
						}
					}
					else
						filePath = arg;
				}
				
				// A trailing "-o" with no value ends the loop still waiting for it, so this is
				// reported as a usage error.
				if (isAwaitingOffset)
				{
				    Console.WriteLine("You must provide the argument to switch {0}.", offsetSwitch);
					ShowHelp();
				    return 2;
				}
				// The empty string is the "no path given" marker.
				if (filePath == "")
				{
				    Console.WriteLine("You must specify the file path.");
				    ShowHelp();
				    return 2;
				}
				int offset;
				// If no "-o" is given, analysis starts at offset 0. Negative values parse here and
				// are passed on to Seek.
				if (offsetNumStr != "") 
				{
					try
					{
						// Uses the current culture and decimal digits only, so "0x400" gives a
						// FormatException.
						offset = int.Parse (offsetNumStr);
					}
					catch (System.OverflowException)
					{
						Console.WriteLine("Offset {0} is too large or too small.", offsetNumStr);
						ShowHelp();
						return 2;
					}
					catch (System.FormatException)
					{
						Console.WriteLine("Offset {0} is not an integer.", offsetNumStr);
						ShowHelp();
						return 2;
					}
				}
				else
					offset = 0;
				Analyze(filePath, offset, isRootHeader);
				return 0;
			}
			catch (I30ArgumentException)
			{
				ShowHelp();
				return 2;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
				Console.WriteLine(e.StackTrace);
				return 1;
			}
			
		}

		/// <summary>
		/// Shows help information.
		/// </summary>
		public void ShowHelp ()
		{
			Console.WriteLine ("Analyzes a cluster dump file for NTFS $I30 (directory indexes.");
			Console.WriteLine ("Usage: ntfs_I30_analyze [-o <offset>] [-r] <dumpfile.dat>");
			Console.WriteLine ("-o <offset> - specifies the offset in dump file from where analysis should");
			Console.WriteLine ("    begin");
			Console.WriteLine ("-r - parses the header for $INDEX_ROOT; by default, the program assumes that");
			Console.WriteLine ("    there is a standard index header at the beginning of the dump file");
		}
		
		/// <summary>
		/// Driver of the analysis logic.
		/// </summary>
		/// <param name="filePath">Path of the cluster dump file.</param>
		/// <param name="offset">Offset in the cluster dump file where analysis should begin.</param>
		/// <param name="isRootHeader">True if we assume the $INDEX_HEADER parsed is a root header.</param>
		public void Analyze (string filePath, int offset, bool isRootHeader)
		{
			FileStream dumpFileReader = null;
            try
			{
				// FileShare.Read lets other readers open the dump while it is being analyzed.
				dumpFileReader = new FileStream (filePath, FileMode.Open, FileAccess.Read, 
				                                 FileShare.Read);
				Console.WriteLine ("Seek offset: 0x{0:X4}", offset);
				dumpFileReader.Seek (offset, SeekOrigin.Begin);
				// The header start is recorded so that entry progress can be measured from it.
				long indxHdrOffset = dumpFileReader.Position;
				NtfsIndexHeader indxHdr;
				// The header type comes only from the -r switch. Nothing in the dump is checked to
				// choose between the two layouts.
				if (isRootHeader)
					indxHdr = ParseRootHeader (dumpFileReader);
				else
					indxHdr = ParseHeader (dumpFileReader);
				bool isLastEntry;
				// Loops while the bytes consumed since the header, minus the excluded prefix, are
				// below IndexEntrySize. For a standard header with IndexEntrySize 0x200, parsing
				// stops once Position reaches the header start + 24 + 0x200. The loop does not
				// stop on isLastEntry, and a short read does not end it either, so progress
				// depends on the stream advancing.
				while (dumpFileReader.Position - indxHdrOffset - indxHdr.OffsetExcluded < indxHdr.IndexEntrySize)
				{
					ParseEntry (dumpFileReader, out isLastEntry);
				}
				Console.WriteLine ("Parsing complete. Now at {0:X4}", dumpFileReader.Position);
			}
			finally
			{
				// The stream is null only if the constructor threw, for example when the file is
				// missing.
				if (dumpFileReader != null)
				{
					dumpFileReader.Close();
				}
			}
		}
		
		/// <summary>
		/// Parses the $INDEX_HEADER in the input data stream.
		/// </summary>
		/// <param name="reader">The stream which to parse the $INDEX_HEADER.</param>
		/// <returns>Parsed NtfsIndexHeader.</returns>
		public NtfsIndexHeader ParseHeader (FileStream reader)
		{
			NtfsIndexHeader indxHdr = new NtfsIndexHeader ();
			// Start of the header
			long headerStart = reader.Position;
			
			// "INDX"
            indxHdr.MagicNumber = Encoding.UTF8.GetString(this.ReadBytesFromStream(reader, 4));
            // The magic number is printed but not checked, so a non-"INDX" record is still parsed.
            Console.WriteLine(indxHdr.MagicNumber);

            // Update sequence offset, 0x4
            indxHdr.UpdSeqOffset = BitConverter.ToUInt16(this.ReadBytesFromStream(reader, 2), 0);

            // USN and array size, 0x6
            indxHdr.UsnAndArraySize = BitConverter.ToUInt16(this.ReadBytesFromStream(reader, 2), 0);

            // $LogFile sequence, 0x8
            indxHdr.Lsn = BitConverter.ToUInt64(this.ReadBytesFromStream(reader, 8), 0);
            Console.WriteLine("LSN: {0:X16}", indxHdr.Lsn);
			
			// Index buffer VCN, only present in $INDEX_ALLOCATION, 0x10
			indxHdr.IndexBufferVcn = BitConverter.ToUInt64(this.ReadBytesFromStream(reader, 8), 0);
			Console.WriteLine("VCN: {0:X16}", indxHdr.IndexBufferVcn);
			
			// Index entry offset, 0x18
            indxHdr.IndexEntryOffset = (int) BitConverter.ToUInt32(this.ReadBytesFromStream(reader, 4), 0);
            Console.WriteLine("Index entry offset: {0} (0x{0:X2})", indxHdr.IndexEntryOffset);

            // Index entry size, 0x1C
            indxHdr.IndexEntrySize = (int) BitConverter.ToUInt32(this.ReadBytesFromStream(reader, 4), 0);
            Console.WriteLine("Index entry size: {0} (0x{0:X4})", indxHdr.IndexEntrySize);

            // Index entry allocated size, 0x20
            indxHdr.IndexEntryAllocSize = (int) BitConverter.ToUInt32(this.ReadBytesFromStream(reader, 4), 0);
            Console.WriteLine("Index entry allocated size: {0} (0x{0:X4})", indxHdr.IndexEntryAllocSize);

            // Leaf node flag, 0x24
            indxHdr.LeafNodeFlag = BitConverter.ToBoolean(this.ReadBytesFromStream(reader, 1), 0);
            Console.WriteLine("Leaf node: {0}", indxHdr.LeafNodeFlag);

			// Skip 0x25-0x27
			this.ReadBytesFromStream(reader, 3);

            // USN, at 0x28
            indxHdr.Usn = BitConverter.ToUInt16(this.ReadBytesFromStream(reader, 2), 0);
            Console.WriteLine("USN: {0}", indxHdr.Usn);
            
			// Update sequence array
            indxHdr.UpdSeqArray = this.ReadBytesFromStream(reader, indxHdr.UsnAndArraySize * 2 - 2);
            Console.WriteLine("Update sequence array: {0}", this.FormatBytes(indxHdr.UpdSeqArray));
			_recordStart = headerStart;
			_updSeqArray = indxHdr.UpdSeqArray;

			// Skip to the end of the header
			this.ReadBytesFromStream(reader,
			                         indxHdr.IndexEntryOffset + indxHdr.OffsetExcluded - (int)(reader.Position - headerStart));
            return indxHdr;
		}
		
		/// <summary>
		/// Parses the $INDEX_ROOT in the input stream.
		/// </summary>
		/// <param name="reader">The stream which to parse the $INDEX_ROOT.</param>
		/// <returns>Parsed NtfsIndexHeader, with $INDEX_ROOT-specific properties set.</returns>
		public NtfsIndexHeader ParseRootHeader (FileStream reader)
		{
			NtfsIndexHeader indxHdr = new NtfsIndexHeader ();
			long headerStart = reader.Position;
			
            // Setting this makes OffsetExcluded 0, so Analyze measures entry bytes from the start
            // of these fields.
            indxHdr.IsRootHeader = true;

            // Index entry offset, 0xC
            indxHdr.IndexEntryOffset = (int) BitConverter.ToUInt32(this.ReadBytesFromStream(reader, 4), 0);
            Console.WriteLine("Index entry offset: {0} (0x{0:X2})", indxHdr.IndexEntryOffset);

            // Index entry size, 0x10
            indxHdr.IndexEntrySize = (int) BitConverter.ToUInt32(this.ReadBytesFromStream(reader, 4), 0);
            Console.WriteLine("Index entry size: {0} (0x{0:X4})", indxHdr.IndexEntrySize);

            // Index entry allocated size, 0x14
            indxHdr.IndexEntryAllocSize = (int) BitConverter.ToUInt32(this.ReadBytesFromStream(reader, 4), 0);
            Console.WriteLine("Index entry allocated size: {0} (0x{0:X4})", indxHdr.IndexEntryAllocSize);

			// Large index flag, 0x18
			indxHdr.LargeIndexFlag = BitConverter.ToBoolean(this.ReadBytesFromStream(reader, 1), 0);
			Console.WriteLine("Large index: {0}", indxHdr.LargeIndexFlag);
			
			// Skip the padding after the flag
			this.ReadBytesFromStream(reader, 3);
            return indxHdr;
		}
		
		/// <summary>
		/// Parses an NTFS Index Entry from a read stream.
		/// </summary>
		/// <param name="reader">The read stream.</param>
		/// <param name="isLast">Receives true if the entry it parsed is the last index,
		/// false otherwise.</param>
		/// <returns>An NtfsIndexEntry instance that represents the parsed entry.</returns>
		public NtfsIndexEntry ParseEntry (FileStream reader, out bool isLast)
		{
			NtfsIndexEntry indxEntry = new NtfsIndexEntry();
            long entryStart = reader.Position;
            
			// Offset 0x0
            // The file reference to the file described by this entry.
            indxEntry.FileRef = BitConverter.ToUInt64(this.ReadBytesFromStream(reader, 8), 0);
            // The low 48 bits are the record number and the top 16 bits are the sequence number.
            // For example, 0x0005000000000023 prints as record 23 with sequence 5.
            Console.WriteLine("File reference to: {0:X12}, sequence number: {1:X4}",
                              indxEntry.FileRef & 0xFFFFFFFFFFFFUL, 
                              indxEntry.FileRef >> 48);

			// Offset 0x8
            // Size of the index entry.
            indxEntry.EntrySize = BitConverter.ToUInt16(this.ReadBytesFromStream(reader, 2), 0);
			
            // Offset of the filename attribute record within the index entry, always 0x10.
            indxEntry.FileNameOffset = BitConverter.ToUInt16(this.ReadBytesFromStream(reader, 2), 0);
			
            // Offset 0xC
            // The index flags, determines whether there is a subnode or whether this
            // is the last index entry.
            indxEntry.IndexFlags = BitConverter.ToUInt16(this.ReadBytesFromStream(reader, 2), 0);
			// This result drives the early return below, because a last entry is read without the
			// file name block.
			isLast = ((indxEntry.IndexFlags & (ushort)IndexFlags.IsLastEntry) != 0);
            Console.WriteLine("Index flags: {0:X4} ({1})",
                              indxEntry.IndexFlags, (IndexFlags) indxEntry.IndexFlags);
			
			// Skip padding at 0xE
            this.ReadBytesFromStream(reader, 2);

			// The last entry carries no file name data.
			if (isLast)
			{
				// Sub node VCN, set only when the entry has a sub node
	            if ((indxEntry.IndexFlags & (ushort) IndexFlags.HasSubNode) != 0)
	            {
                    // In the last entry the sub-node VCN follows immediately at 0x10, because
                    // there is no file name data before it.
                    indxEntry.SubNodeVcn = BitConverter.ToUInt64(this.ReadBytesFromStream(reader, 8), 0);
	                Console.WriteLine("Sub node VCN: {0:X16}", indxEntry.SubNodeVcn);
	            }
                Console.WriteLine("0x{0:X4}", reader.Position);
                return indxEntry;
			}

            // Offset 0x10
            // The parent file reference, this makes backward navigation possible.
            indxEntry.ParentFileRef = BitConverter.ToUInt64(this.ReadBytesFromStream(reader, 8), 0);
            Console.WriteLine("Parent file record: {0:X12}, sequence number: {1:X4}",
                              indxEntry.ParentFileRef & 0xFFFFFFFFFFFFUL, 
                              indxEntry.ParentFileRef >> 48);

            // Offset 0x18
            // Creation time of the file based on $FILE_NAME.
            indxEntry.CreationTime = BitConverter.ToUInt64(this.ReadBytesFromStream(reader, 8), 0);
            Console.WriteLine("Creation time: {0}", this.FormatFileTime(indxEntry.CreationTime));

            // Modification time of the file based on $FILE_NAME.
            indxEntry.ModificationTime = BitConverter.ToUInt64(this.ReadBytesFromStream(reader, 8), 0);
            Console.WriteLine("Modification time: {0}", this.FormatFileTime(indxEntry.ModificationTime));

            // File record modified time.
            indxEntry.FileRecordModTime = BitConverter.ToUInt64(this.ReadBytesFromStream(reader, 8), 0);
            Console.WriteLine("File record modified time: {0}", this.FormatFileTime(indxEntry.FileRecordModTime));

            // Offset 0x28
            // Access time of the file, based on $FILE_NAME.
            indxEntry.AccessTime = BitConverter.ToUInt64(this.ReadBytesFromStream(reader, 8), 0);
            Console.WriteLine("Access time: {0}", this.FormatFileTime(indxEntry.AccessTime));

            // Allocated size of the file, $FILE_NAME.
            indxEntry.AllocatedSize = BitConverter.ToUInt64(this.ReadBytesFromStream(reader, 8), 0);

            // Actual size of the file, $FILE_NAME.
            indxEntry.RealSize = BitConverter.ToUInt64(this.ReadBytesFromStream(reader, 8), 0);

            // Offset 0x38 - flags for the file
            indxEntry.FileFlags = BitConverter.ToUInt32(this.ReadBytesFromStream(reader, 4), 0);

			// Skip some low-level info
            this.ReadBytesFromStream(reader, 4);

            // Offset 0x40 - file name length
            indxEntry.FileNameLength = this.ReadBytesFromStream(reader, 1)[0];
            Console.WriteLine("File name length: {0}", indxEntry.FileNameLength);

            // Offset 0x41 - file name namespace
            indxEntry.FileNameNamespace = this.ReadBytesFromStream(reader, 1)[0];
            Console.WriteLine("File name namespace: {0}", this.FormatFileNameNamespace(indxEntry.FileNameNamespace));

            // Offset 0x42 - file name
            Console.WriteLine("Let's see the fallback object of Encoding.Unicode.DecoderFallback: {0}",
                              Encoding.Unicode.DecoderFallback.GetType());
            // FileNameLength counts UTF-16 characters, so the number of bytes read is twice that.
            // For example, 12 characters read 24 bytes.
            indxEntry.FileName = Encoding.Unicode.GetString(this.ReadBytesFromStream(reader, indxEntry.FileNameLength * 2));
            Console.WriteLine("File name: {0}", indxEntry.FileName);
			
			// Skip to the next 8-byte boundary
            Console.WriteLine("0x{0:X4}", reader.Position);
			Console.WriteLine((8 - ((int)(reader.Position - entryStart) % 8)) % 8);
            // Pads to the next multiple of 8 measured from the entry start. For example, 0x42 +
            // 10*2 = 0x56 needs 2 bytes to reach 0x58, and an already aligned position needs 0.
            this.ReadBytesFromStream(reader, (8 - ((int)(reader.Position - entryStart) % 8)) % 8);
			
            Console.WriteLine("0x{0:X4}", reader.Position);

            // Sub node VCN, only set if is not last index
            if ((indxEntry.IndexFlags & (ushort) IndexFlags.HasSubNode) != 0)
            {
                indxEntry.SubNodeVcn = BitConverter.ToUInt64(this.ReadBytesFromStream(reader, 8), 0);
                Console.WriteLine("Sub node VCN: {0:X16}", indxEntry.SubNodeVcn);
            }

            return indxEntry;
		}
		
		/// <summary>
		/// Reads an array of bytes from a FileStream.
		/// </summary>
		/// <param name="reader">The FileStream from which to read.</param>
		/// <param name="length">The length of bytes to read.</param>
		/// <returns>The bytes read.</returns>
		public byte[] ReadBytesFromStream (FileStream reader, int length)
		{
			long start = reader.Position;
			byte[] val = new byte[length];
			int count = reader.Read (val, 0, length);
			if (count != length)
				Array.Resize<byte> (ref val, count);
			// Puts back the saved bytes that the USN replaced at the end of each sector.
			if (_updSeqArray != null)
				for (int i = 0; i < _updSeqArray.Length; i++)
				{
					long at = _recordStart + (i / 2 + 1) * 512 - 2 + i % 2 - start;
					if (at >= 0 && at < count)
						val[at] = _updSeqArray[i];
				}
			return val;
		}
		
		/// <summary>
		/// Returns an array of bytes in nice, readable string.
		/// </summary>
		/// <param name="bytes">The array of bytes to format.</param>
		/// <returns>Nice, readable string of the array of bytes.</returns>
		public string FormatBytes (byte[] bytes)
		{
			StringBuilder sb = new StringBuilder ();
			for (int i = 0; i < bytes.Length; i++)
			{
				byte b = bytes [i];
				// Writes a line break every 16 bytes and " - " between the two 8-byte halves. For
				// example, 10 bytes give "00 01 ... 07 - 08 09".
				if ((i>0) && (i%16 == 0))
					sb.Append (Environment.NewLine);
				else if ((i>0) && (i%8 == 0))
					sb.Append (" - ");
				else if (i>0)
					sb.Append (" ");
				sb.Append (b.ToString ("X2"));
			}
			return sb.ToString ();
		}

		/// <summary>
		/// Converts a 64-bit unsigned integer representing a timestamp, and formats it as a string.
		/// </summary>
		/// <param name="fileTime">The timestamp to format.</param>
		/// <returns>Formatted date-time string.</returns>
		public string FormatFileTime (UInt64 fileTime)
		{
			// Treats the value as 100-ns ticks since 1601 UTC and shows it in local time. A value
			// above long.MaxValue becomes negative after the cast and makes FromFileTime throw.
			return DateTime.FromFileTime ((long)fileTime).ToString("yyyy-MM-dd HH:mm:ss.ffffff %K");
		}
		
		/// <summary>
		/// Formats a file name namespace as a string.
		/// </summary>
		/// <param name="namspc">The namespace to format as a string.</param>
		/// <returns>Formatted namespace as a string.</returns>
		public string FormatFileNameNamespace (int namspc)
		{
			if (namspc == 0)
				return "POSIX";
			if (namspc == 1)
				return "Win32";
			if (namspc == 2)
				return "DOS";
			if (namspc == 3)
				return "Win32 & DOS";
			// Values 0 to 3 are the only ones named, and anything else prints as unknown.
			return "Unknown namespace";
		}
	}
}
