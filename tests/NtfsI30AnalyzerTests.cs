/*
 * Builds NTFS $I30 index dumps byte by byte and runs the analyzer's Main on them, checking the
 * exit code and the printed text. FileEntry and LastEntry build index entries. IndxRecord wraps
 * them in an INDX record with update sequence substitution, and RootNode places them after an
 * $INDEX_ROOT node header at an offset. RunOn writes the dump to a temp file and hands it to Run,
 * which captures the console. The tests expect exit 0 after a full parse, 2 with the usage text
 * for bad command lines, and 1 for a missing file or a truncated dump.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace GarveZa.Tests
{
	/// <summary>
	/// Runs the program on dumps built from bytes. Console capture is process-wide, so every
	/// test that runs Main stays in this one class.
	/// </summary>
	public class NtfsI30AnalyzerTests
	{
		/// <summary>
		/// The low 48 bits hold the record number 0x23 and the top 16 bits hold the sequence number
		/// 5, which the tests expect printed as 000000000023 and 0005.
		/// </summary>
		const ulong FileRef = 0x0005000000000023UL;
		/// <summary>
		/// Splits the same way: record 5, sequence 1.
		/// </summary>
		const ulong ParentRef = 0x0001000000000005UL;
		/// <summary>
		/// FILETIME tick counts one second (10,000,000 ticks) apart, written in the order of
		/// TimeLabels.
		/// </summary>
		static readonly ulong[] Times = { 132223104000000000UL, 132223104010000000UL,
		                                  132223104020000000UL, 132223104030000000UL };
		static readonly string[] TimeLabels = { "Creation time: ", "Modification time: ",
		                                        "File record modified time: ", "Access time: " };

		/// <summary>
		/// Runs Main with Console.Out captured, and returns the exit code and the printed text.
		/// </summary>
		static (int Code, string Output) Run (params string[] args)
		{
			// Restored in finally so that a throwing Main does not leave later tests writing into
			// this StringWriter.
			TextWriter original = Console.Out;
			StringWriter output = new StringWriter ();
			Console.SetOut (output);
			try
			{
				return (NtfsI30Analyzer.Main (args), output.ToString ());
			}
			finally
			{
				Console.SetOut (original);
			}
		}

		/// <summary>
		/// Writes the dump to a temp file and runs Main with the switches, then the file's path.
		/// </summary>
		static (int Code, string Output) RunOn (byte[] dump, params string[] switches)
		{
			// GetTempFileName creates an empty file, and the finally deletes it even when Main
			// throws.
			string path = Path.GetTempFileName ();
			try
			{
				File.WriteAllBytes (path, dump);
				// The path goes last, after the switches, as in the usage line.
				return Run (switches.Append (path).ToArray ());
			}
			finally
			{
				File.Delete (path);
			}
		}

		/// <summary>
		/// BinaryWriter writes little-endian, which matches NTFS on-disk fields, so the builders
		/// only need to write the fields in order.
		/// </summary>
		static byte[] Bytes (Action<BinaryWriter> write)
		{
			MemoryStream stream = new MemoryStream ();
			write (new BinaryWriter (stream));
			return stream.ToArray ();
		}

		/// <summary>
		/// An index entry with a $FILE_NAME, padded to 8 bytes, with a sub-node VCN if flags has 0x1.
		/// </summary>
		static byte[] FileEntry (string name, byte nameSpace, ushort flags = 0, ulong vcn = 0)
		{
			// A 16-byte entry header comes first, then $FILE_NAME, whose name starts at 0x52
			// (parent 0x10, times 0x18 to 0x37, sizes 0x38 and 0x40, flags 0x48, length 0x50,
			// namespace 0x51). For "a.txt", nameEnd is 0x5C (92), padded is 96 and size is 96.
			int nameEnd = 0x52 + name.Length * 2;
			int padded = (nameEnd + 7) / 8 * 8;
			// With HasSubNode the VCN takes the 8 bytes after the padding, and the entry size
			// counts them: "subdir" goes 94, then 96, then 104.
			int size = padded + ((flags & 1) != 0 ? 8 : 0);
			return Bytes (w =>
			{
				w.Write (FileRef);
				w.Write ((ushort) size);
				// The content length runs from the end of the 16-byte header to the end of the
				// name; it excludes the padding and the VCN.
				w.Write ((ushort) (nameEnd - 0x10));
				w.Write (flags);
				w.Write ((ushort) 0);
				w.Write (ParentRef);
				foreach (ulong time in Times)
					w.Write (time);
				w.Write (4096UL);
				w.Write (100UL);
				w.Write (0x20U);
				w.Write (0U);
				w.Write ((byte) name.Length);
				w.Write (nameSpace);
				w.Write (Encoding.Unicode.GetBytes (name));
				w.Write (new byte[padded - nameEnd]);
				if ((flags & 1) != 0)
					w.Write (vcn);
			});
		}

		static byte[] LastEntry (ushort flags, ulong vcn = 0)
		{
			return Bytes (w =>
			{
				w.Write (0UL);
				// A terminating entry has a zero file reference and no content, so it is 0x10
				// bytes, or 0x18 when it carries a VCN.
				w.Write ((ushort) ((flags & 1) != 0 ? 0x18 : 0x10));
				w.Write ((ushort) 0);
				w.Write (flags);
				w.Write ((ushort) 0);
				if ((flags & 1) != 0)
					w.Write (vcn);
			});
		}

		/// <summary>
		/// A standard INDX record: header, update sequence array, then the entries from 0x40. The
		/// last two bytes of each whole 512-byte sector move to the array, and the USN takes their place.
		/// </summary>
		static byte[] IndxRecord (params byte[][] entries)
		{
			byte[] body = entries.SelectMany (e => e).ToArray ();
			byte[] record = Bytes (w =>
			{
				w.Write (Encoding.ASCII.GetBytes ("INDX"));
				// The update sequence array is at 0x28 with 3 slots: the USN plus one saved word
				// for each of the two 512-byte sectors of a 1024-byte record.
				w.Write ((ushort) 0x28);
				w.Write ((ushort) 3);
				w.Write (0x1122334455UL);
				w.Write (0x10UL);
				// The node header starts at 0x18 and its offsets are relative to it: entries at
				// 0x18 + 0x28 = 0x40. The allocated size 0xFE8 is 4096 - 0x18.
				w.Write (0x28);
				w.Write (0x28 + body.Length);
				w.Write (0xFE8);
				w.Write (new byte[4]);
				// The USN is 0x0107; the zeros after it hold the slots at 0x2A and 0x2C and pad to
				// 0x40.
				w.Write ((ushort) 0x0107);
				w.Write (new byte[0x40 - 0x2A]);
				w.Write (body);
			});
			// Only sectors present in full are substituted, at most two since the array has two
			// slots. A record shorter than 512 bytes stays as written.
			for (int sector = 0; sector < 2 && (sector + 1) * 512 <= record.Length; sector++)
			{
				// The original sector-end word is saved before the USN overwrites it; reversing
				// these two copies would lose it.
				Array.Copy (record, (sector + 1) * 512 - 2, record, 0x2A + sector * 2, 2);
				Array.Copy (record, 0x28, record, (sector + 1) * 512 - 2, 2);
			}
			return record;
		}

		/// <summary>
		/// An $INDEX_ROOT node header at the given offset, then the entries.
		/// </summary>
		static byte[] RootNode (int offset, params byte[][] entries)
		{
			byte[] body = entries.SelectMany (e => e).ToArray ();
			return Bytes (w =>
			{
				// The 0xAA filler means the analyzer must honour the -o offset, not parse from
				// byte zero.
				w.Write (Enumerable.Repeat ((byte) 0xAA, offset).ToArray ());
				// The entries begin right after the 16-byte header. Index and allocated length
				// both end at the last entry, and flag byte 1 is reported as a large index.
				w.Write (0x10);
				w.Write (0x10 + body.Length);
				w.Write (0x10 + body.Length);
				w.Write ((byte) 1);
				w.Write (new byte[3]);
				w.Write (body);
			});
		}

		[Fact]
		public void IndxRecordPrintsEveryEntry ()
		{
			// 64 + 96 + 88 + 16 = 264 bytes, less than one sector, so no update sequence words are
			// involved.
			byte[] dump = IndxRecord (FileEntry ("a.txt", 1), FileEntry ("ABC", 2), LastEntry (2));

			var (code, output) = RunOn (dump);

			Assert.Equal (0, code);
			Assert.Contains ("LSN: 0000001122334455", output);
			Assert.Contains ("File name: a.txt", output);
			Assert.Contains ("File name namespace: Win32", output);
			Assert.Contains ("File name: ABC", output);
			Assert.Contains ("File name namespace: DOS", output);
			Assert.Contains ("File reference to: 000000000023, sequence number: 0005", output);
			Assert.Contains ("Parent file record: 000000000005, sequence number: 0001", output);
			string[] lines = output.Split (Environment.NewLine);
			for (int i = 0; i < Times.Length; i++)
			{
				// Compares instants parsed back from the output, not exact strings, so the test
				// does not pin the printed date format.
				string printed = lines.First (l => l.StartsWith (TimeLabels[i])).Substring (TimeLabels[i].Length);
				Assert.Equal (DateTime.FromFileTimeUtc ((long) Times[i]),
				              DateTimeOffset.Parse (printed, CultureInfo.InvariantCulture).UtcDateTime);
			}
			// Positions count from the end of the split output. Both assertions demand that
			// parsing ends on the terminator and consumes the whole dump.
			Assert.Equal ("Index flags: 0002 (IsLastEntry)", lines[lines.Length - 4]);
			Assert.Equal (string.Format ("Parsing complete. Now at {0:X4}", dump.Length), lines[lines.Length - 2]);
		}

		[Fact]
		public void IndxRecordPutsBackSectorEndBytes ()
		{
			// 64 + 3 * 112 + 136 + 16 = 552 bytes, one full sector. The long entry spans bytes 400
			// to 536, so bytes 510 and 511 fall on name character 14 ('o'), which IndxRecord swaps
			// for the USN. The name prints intact only if the analyzer puts the saved word back.
			byte[] dump = IndxRecord (FileEntry ("file-0001.txt", 1), FileEntry ("file-0002.txt", 1),
			                          FileEntry ("file-0003.txt", 1), FileEntry ("spans-sector-boundary.txt", 1),
			                          LastEntry (2));

			var (code, output) = RunOn (dump);

			Assert.Equal (0, code);
			Assert.Contains ("File name: spans-sector-boundary.txt", output);
			Assert.Contains (string.Format ("Parsing complete. Now at {0:X4}", dump.Length), output);
		}

		[Fact]
		public void RootHeaderAtOffsetPrintsEntriesAndSubNode ()
		{
			// Namespace 3, and a last entry whose flags 3 make it carry VCN 0x1234.
			byte[] dump = RootNode (0x30, FileEntry ("root.dat", 3), LastEntry (3, 0x1234));

			// 48 is 0x30, the size of the filler, printed back as the seek offset.
			var (code, output) = RunOn (dump, "-r", "-o", "48");

			Assert.Equal (0, code);
			Assert.Contains ("Seek offset: 0x0030", output);
			Assert.Contains ("Large index: True", output);
			Assert.Contains ("File name: root.dat", output);
			Assert.Contains ("File name namespace: Win32 & DOS", output);
			Assert.Contains ("Index flags: 0003 (HasSubNode, IsLastEntry)", output);
			Assert.Contains ("Sub node VCN: 0000000000001234", output);
			Assert.Contains (string.Format ("Parsing complete. Now at {0:X4}", dump.Length), output);
		}

		[Fact]
		public void UsageErrorsExitTwoWithHelp ()
		{
			// 99999999999 is beyond int.MaxValue (2147483647).
			var cases = new[]
			{
				(new string[0], "You must specify the file path."),
				(new[] { "-x", "dump.dat" }, "-x is not a valid switch"),
				(new[] { "dump.dat", "-o" }, "You must provide the argument to switch -o."),
				(new[] { "-o", "abc", "dump.dat" }, "Offset abc is not an integer."),
				(new[] { "-o", "99999999999", "dump.dat" }, "Offset 99999999999 is too large or too small."),
			};
			foreach (var (args, message) in cases)
			{
				var (code, output) = Run (args);
				Assert.Equal (2, code);
				Assert.Contains (message, output);
				Assert.Contains ("Usage: ntfs_I30_analyze [-o <offset>] [-r] <dumpfile.dat>", output);
			}
		}

		[Fact]
		public void FailuresExitOne ()
		{
			// A random GUID name gives a path that does not exist.
			var (code, output) = Run (Path.Combine (Path.GetTempPath (), Guid.NewGuid () + ".dat"));
			Assert.Equal (1, code);
			Assert.Contains ("FileNotFoundException", output);

			byte[] dump = IndxRecord (FileEntry ("a.txt", 1), LastEntry (2));
			(code, output) = RunOn (dump.Take (0x40 + 0x30).ToArray ());
			Assert.Equal (1, code);
			Assert.DoesNotContain ("Parsing complete", output);
		}

		[Fact]
		public void SubNodeVcnOfNonLastEntryFollowsNamePadding ()
		{
			// The name ends at 94, but the VCN sits at 96 after the padding. Without -o the root
			// header is read from byte zero.
			byte[] dump = RootNode (0, FileEntry ("subdir", 1, 1, 0x77), LastEntry (2));

			var (code, output) = RunOn (dump, "-r");

			Assert.Equal (0, code);
			Assert.Contains ("Index flags: 0001 (HasSubNode)", output);
			Assert.Contains ("Sub node VCN: 0000000000000077", output);
			Assert.Contains ("Index flags: 0002 (IsLastEntry)", output);
			Assert.Contains (string.Format ("Parsing complete. Now at {0:X4}", dump.Length), output);
		}

		[Fact]
		public void FormatBytesSplitsHalvesAndLines ()
		{
			// 17 bytes: 16 fill one line, split after 8 by " - ", and the 17th starts a new line.
			byte[] bytes = Enumerable.Range (0, 17).Select (i => (byte) i).ToArray ();

			Assert.Equal ("00 01 02 03 04 05 06 07 - 08 09 0A 0B 0C 0D 0E 0F" + Environment.NewLine + "10",
			              new NtfsI30Analyzer ().FormatBytes (bytes));
		}

		[Fact]
		public void FormatFileNameNamespaceNamesZeroToThree ()
		{
			NtfsI30Analyzer analyzer = new NtfsI30Analyzer ();

			Assert.Equal ("POSIX", analyzer.FormatFileNameNamespace (0));
			Assert.Equal ("Win32", analyzer.FormatFileNameNamespace (1));
			Assert.Equal ("DOS", analyzer.FormatFileNameNamespace (2));
			Assert.Equal ("Win32 & DOS", analyzer.FormatFileNameNamespace (3));
			// Any value above 3 maps to "Unknown namespace".
			Assert.Equal ("Unknown namespace", analyzer.FormatFileNameNamespace (4));
		}
	}
}
