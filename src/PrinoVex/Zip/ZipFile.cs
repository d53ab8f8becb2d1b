/*
 * Loads a ZIP archive into memory and, when the layout does not add up, recovers what it can by
 * scanning for header signatures. Read walks consecutive local headers from offset 0 and keeps
 * each entry's still-compressed bytes in FileEntries by name. It then reads the central directory
 * and attaches each central record to the entry of the same name. If the central directory does
 * not start where the local headers stop, IsCorrupted is set and readCorruptFiles rebuilds
 * FileEntries from the central offsets and sizes, falling back to a byte-by-byte rescan.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;

namespace PrinoVex.Zip
{
	public class ZipLocalHeader
	{
		public int Signature ;
		public Int16 Version ;
		public Int16 GenPurposeFlag;
		public Int16 CompressionMethod;
		public Int16 LastModFileTime;
		public Int16 LastModFileDate;
		public int Crc ;
		public int CompressedSize ;
		public int UncompressedSize ;
		public Int16 FileNameLength;
		public Int16 ExtraFieldLength;
	}

	public class ZipCentralHeader
	{
		public int Signature ;
		public Int16 VersionMade;
		public Int16 VersionExtract;
		public Int16 GenPurposeBitFlag;
		public Int16 CompressionMethod;
		public Int16 LastModFileTime;
		public Int16 LastModFileDate;
		public int Crc ;
		public int CompressedSize ;
		public int UncompressedSize;
		public Int16 FileNameLength;
		public Int16 ExtraFieldLength;
		public Int16 FileCommentLength;
		public Int16 StartDiskNumber;
		public Int16 InternalFileAttribute;
		public int ExternalFileAttribute;
		public int OffSetLocalHeader;
		public string FileName;
	}

	/// <summary>
	/// FileData holds the bytes as stored in the archive, still compressed; Header is null for
	/// entries known only from the central directory, and their FileData is null too.
	/// </summary>
	public class ZipFileEntry
	{
		public string FileName;
		/// <summary>
		/// Percentage of space saved: 40 compressed bytes out of 100 gives (1 - 0.4) * 100 = 60. A
		/// zero uncompressed size yields NaN or infinity, not an exception.
		/// </summary>
		public float CompressRatio;
		public byte[] FileData;
		public ZipLocalHeader Header;
		public ZipCentralHeader CentralHeader;
	}

	/// <summary>
	/// Org fields hold the offset and compressed size from the central directory, and Real fields
	/// hold what the rescan in readCorruptFiles measured. Only entries whose two sizes agree are
	/// read back.
	/// </summary>
	public class CorruptZip
	{
		internal string FileName;
		internal int OrgOffset;
		internal int RealOffset;
		internal int OrgSize;
		internal int RealSize;
		internal int Crc;
		internal int UnCompressedSize;
	}

	public class ZIP_CONSTANT
	{
		public const int ZIP_LOCAL_HEADER = 0x04034b50;
		public const int ZIP_CENTRAL_HEADER =  0x02014b50;
	}
	public class ZipFile
	{
        [DllImport("PrinoVexZipLib.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern int uncompress(byte[] dest, ref int destLen, byte[] source, int sourceLen);

		/// <summary>
		/// Maps entry name to ZipFileEntry in insertion order. The ListDictionary indexer returns
		/// null for a missing name, which every lookup here relies on, and Add throws on a
		/// duplicate name.
		/// </summary>
		public ListDictionary FileEntries;
		public string FileName;
		public bool IsCorrupted;
		public OnFileRead FileRead;
        /// <summary>
        /// Gets a whole percentage, stream position over file length truncated; position 250 of
        /// 1000 gives 25.
        /// </summary>
        public OnPercentCompleted PercentDone;
        public OnFileCorrupt FileCorrupt;
        public OnCompletion Completed;

		public delegate void OnFileRead(ZipFileEntry fileEntry);
		public delegate void OnPercentCompleted(long percentDone);
		public delegate void OnFileCorrupt();
        public delegate void OnCompletion();

		public ZipFile(string fileName)
		{
			FileName = fileName;
			FileEntries = new ListDictionary();
		}

		/// <summary>
		/// Finds the requested ZipFileEntry and
		/// uncompresses the FileData and returns it
		/// as a byte array
		/// </summary>
		public byte[] GetFileContents(string fileName)
		{
			ZipFileEntry zfe = FileEntries[fileName] as ZipFileEntry;
			if(zfe != null)
			{
				// Equal sizes are treated as a stored entry, and the array held by the entry is
				// returned as it is.
				if(zfe.Header != null && zfe.Header.CompressedSize == zfe.Header.UncompressedSize)
				{
					return zfe.FileData;
				}
				else
				{
					byte[] buff = null;
					int compressedSize = 0;
					int uncompressedSize = 0;
					// Entries built only from the central directory have no local header, so their
					// sizes come from the central record.
					if(zfe.Header != null)
					{
						buff = new byte[zfe.Header.UncompressedSize];
						compressedSize = zfe.Header.CompressedSize;
						uncompressedSize = zfe.Header.UncompressedSize;
					}
					else
					{
						buff = new byte[zfe.CentralHeader.UncompressedSize];
						uncompressedSize = zfe.CentralHeader.UncompressedSize;
						compressedSize = zfe.CentralHeader.CompressedSize;
					}
					
					if(uncompress(buff,ref uncompressedSize,zfe.FileData,compressedSize) != 0)
						throw new InvalidDataException(fileName + " can't be uncompressed.");
					return buff;
				}
			}
			return null;
		}

		public void Read()
		{
			FileStream zipFile = null;
			BinaryReader zipFileReader = null;
			long filePosition = 0;
			ArrayList centralHeaderArr = null;
			
			try
			{
				zipFile = new FileStream(FileName,FileMode.Open,FileAccess.Read);
				readLocalHeaderFiles(zipFile,zipFileReader);
				// Bytes left over mean the local walk stopped on a non-local signature. If the
				// walk reached the end of the file, nothing more runs, so neither FileRead nor
				// Completed fires.
				if(zipFile.Position < zipFile.Length)
				{
					zipFileReader = new BinaryReader(zipFile);
					// The failed signature check already consumed four bytes; stepping back
					// re-reads them to test whether the central directory starts right there.
					zipFile.Seek(-4,SeekOrigin.Current);
					int check = zipFileReader.ReadInt32();
					if(check != ZIP_CONSTANT.ZIP_CENTRAL_HEADER)
					{
						if(FileCorrupt != null)
							FileCorrupt();
						// When the scan finds the central signature, it leaves the stream on it,
						// like the step back in the else branch, because readCentralHeader reads
						// the signature itself.
						skipCorruptPortion(zipFile,zipFileReader,ref filePosition,ref check);
					}
					else
						zipFile.Seek(-4,SeekOrigin.Current);
					// Central records are kept in directory order because readCorruptFiles pairs
					// them by index with the local headers its rescan finds.
					centralHeaderArr = new ArrayList();
					readFromCentralDirectory(zipFile,zipFileReader,centralHeaderArr);

					if(IsCorrupted)
						readCorruptFiles(zipFile, filePosition, centralHeaderArr, zipFileReader);
					if(FileRead != null)
						foreach(ZipFileEntry fileEntry in FileEntries.Values)
							FileRead(fileEntry);
					if(Completed != null)
					{
						Completed();
					}
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
			finally
			{
				if(zipFileReader != null)
					zipFileReader.Close();
				if(zipFile != null)
					zipFile.Close();
			}
		}

		/// <summary>
		/// Reads central records while at least five bytes remain, stopping at the first
		/// non-central signature (such as the end-of-directory record). Each header is appended to
		/// the caller's list and merged into FileEntries.
		/// </summary>
		private ZipFileEntry readFromCentralDirectory(FileStream zipFile, BinaryReader zipFileReader, ArrayList centralHeader)
		{
			ZipFileEntry tempEntry = null;
			while(zipFile.Position+4 < zipFile.Length)
			{
				ZipCentralHeader ch = readCentralHeader(zipFile,zipFileReader);
				if(ch == null)
					break;
				if(ch.FileName != null)
				{
					tempEntry = FileEntries[ch.FileName] as ZipFileEntry;
					if(tempEntry != null)
					{
						tempEntry.CentralHeader = ch;
					}
				}
				// A header fresh from readCentralHeader has no name yet, so the name, extra field
				// and comment are read here, leaving the stream at the next record.
				if(ch.FileName == null || tempEntry == null)
				{
					tempEntry = new ZipFileEntry();
					tempEntry.CentralHeader = ch;	
					
					initZipFileName(tempEntry,tempEntry.CentralHeader.FileNameLength,zipFileReader);
					zipFileReader.ReadBytes(ch.ExtraFieldLength + ch.FileCommentLength);
					ch.FileName = tempEntry.FileName;
					tempEntry.CompressRatio = (1 - (float)tempEntry.CentralHeader.CompressedSize / tempEntry.CentralHeader.UncompressedSize) * 100;
					
					// A name already collected from the local headers keeps its entry and FileData
					// and only gains the central header; otherwise an entry without data is added.
					if(FileEntries[tempEntry.FileName] == null)
					{
						FileEntries.Add(tempEntry.FileName,tempEntry);
					}
					else
					{
						tempEntry = FileEntries[ch.FileName] as ZipFileEntry;
						tempEntry.CentralHeader = ch;
					}
				}
				centralHeader.Add(ch);

				float r = 1 - (float)(zipFile.Length - zipFile.Position) / zipFile.Length;
				long per = (long)(r*100);
				if(PercentDone != null)
					PercentDone(per);
			}
			return tempEntry;
		}

		/// <summary>
		/// Slides a 4-byte window forward until it holds the central signature or fewer than five
		/// bytes remain. On entry the stream sits just after the window Read already checked.
		/// </summary>
		private void skipCorruptPortion(FileStream zipFile, BinaryReader zipFileReader, ref long filePosition, ref int signature)
		{
			IsCorrupted = true;
			while(zipFile.Position+4 < zipFile.Length && signature != ZIP_CONSTANT.ZIP_CENTRAL_HEADER)
			{
				// Back three, then read four, moves the window one byte: bytes 100..103 become
				// 101..104.
				zipFile.Seek(-3,SeekOrigin.Current);
				signature = zipFileReader.ReadInt32();
				float r = 1 - (zipFile.Length - (float)zipFile.Position) / zipFile.Length;
				long per = (long)(r*100);
				if(PercentDone != null)
					PercentDone(per);
			}
			filePosition = zipFile.Position - 4;
			// When the signature is found, the stream steps back onto it. Otherwise the stream
			// ends near the file end, so readFromCentralDirectory's loop reads nothing.
			if(zipFile.Position+4 < zipFile.Length && signature == ZIP_CONSTANT.ZIP_CENTRAL_HEADER)
			{
				zipFile.Seek(-4,SeekOrigin.Current);
			}
		}

		/// <summary>
		/// Collects consecutive local entries until a record is not a local header or the file
		/// ends. A repeated name makes Add throw, and that exception leaves Read.
		/// </summary>
		private void readLocalHeaderFiles(FileStream zipFile, BinaryReader zipFileReader)
		{
			ZipFileEntry tempEntry = null;
			while(zipFile.Position < zipFile.Length)
			{
				tempEntry = readZipFileEntry(zipFile,zipFileReader);
				if(tempEntry == null)
					break;
				FileEntries.Add(tempEntry.FileName,tempEntry);
				float r = 1 - (zipFile.Length - (float)zipFile.Position) / zipFile.Length;
				long per = (long)(r*100);
				if(PercentDone != null)
					PercentDone(per);
			}
		}

		/// <summary>
		/// Rebuilds FileEntries in two stages: first from the offsets in the central records, then,
		/// if any offset fails, by rescanning the file for local signatures. The rescan keeps only
		/// entries whose measured size matches the recorded one.
		/// </summary>
		private void readCorruptFiles(FileStream zipFile,long filePosition, ArrayList centralHeaderArr, BinaryReader zipFileReader)
		{
			int nExceptions = 0;
			for(int i = 0; i < centralHeaderArr.Count; i++)
			{
				ZipCentralHeader tempCentralHeader = centralHeaderArr[i] as ZipCentralHeader;
				zipFile.Seek(tempCentralHeader.OffSetLocalHeader,SeekOrigin.Begin);
				ZipFileEntry tempEntrydata = readZipFileEntry(zipFile,tempCentralHeader.Crc,tempCentralHeader.CompressedSize,tempCentralHeader.UncompressedSize);
				if(tempEntrydata == null)
				{
					nExceptions++;
				}
				else
					FileEntries[tempCentralHeader.FileName] = tempEntrydata;
			}
			ArrayList corruptFiles = new ArrayList();
			if(nExceptions > 0)
			{
				zipFile.Seek(0,SeekOrigin.Begin);
				FileEntries.Clear();
				int i = 0;
				int signature = 0;
				int lastSignatureEnd = 0;
				int localHeaderSize = 0;
				ZipFileEntry tempEntrydata = null;
				// Any exception during the scan, such as more local headers than central records
				// or reading past the end, stops it but keeps the records collected so far.
				try
				{
					signature = zipFileReader.ReadInt32();
					zipFile.Seek(-4,SeekOrigin.Current);
					// A window that does not match steps back three bytes, so the scan moves one
					// byte per read through names and data alike.
					while(signature != ZIP_CONSTANT.ZIP_CENTRAL_HEADER && (zipFile.Position+4) < zipFile.Length)
					{
						signature = zipFileReader.ReadInt32();
						if(signature == ZIP_CONSTANT.ZIP_LOCAL_HEADER)
						{
							if(lastSignatureEnd != 0)
							{
								// The i-th local header found is paired with the i-th central
								// record, so recovery assumes both appear in the same order.
								ZipCentralHeader tempCentralHeader = (ZipCentralHeader)centralHeaderArr[i];
								CorruptZip corruptZipFile = new CorruptZip();
								corruptZipFile.FileName = tempCentralHeader.FileName;
								corruptZipFile.OrgOffset = tempCentralHeader.OffSetLocalHeader;
								corruptZipFile.OrgSize = tempCentralHeader.CompressedSize;
								corruptZipFile.RealOffset = lastSignatureEnd-4;
								corruptZipFile.Crc = tempCentralHeader.Crc;
								corruptZipFile.UnCompressedSize = tempCentralHeader.UncompressedSize;
								// Bit 3 means a 16-byte data descriptor follows the data, so it is
								// subtracted as well. Example: a previous header at 100 with 30
								// fixed bytes and an 8-byte name ends at 138, and a next signature
								// read leaving Position at 504 gives 500 - 138 = 362, or 484 - 138
								// = 346 with bit 3.
								if((tempCentralHeader.GenPurposeBitFlag & 8) != 0)
									corruptZipFile.RealSize = ((int)zipFile.Position-20) - ((lastSignatureEnd-4)+localHeaderSize);
								else
									corruptZipFile.RealSize = ((int)zipFile.Position-4) - ((lastSignatureEnd-4)+localHeaderSize);
								corruptFiles.Add(corruptZipFile);
								i++;
							}
							// Position is now just past the signature (header + 4). Another 22
							// bytes reach the name and extra-field lengths at header offset 26,
							// and adding the 30-byte fixed part gives the whole header length.
							lastSignatureEnd = (int)zipFile.Position;
							zipFile.Seek(22,SeekOrigin.Current);
							localHeaderSize = zipFileReader.ReadInt16() + zipFileReader.ReadInt16() + 30;
						}
						else if(signature != ZIP_CONSTANT.ZIP_CENTRAL_HEADER)
							zipFile.Seek(zipFile.Position - 3,SeekOrigin.Begin);
					}
					// The central signature closes the last local entry the same way; if the scan
					// reached the file end instead, that entry is not recorded.
					if(signature == ZIP_CONSTANT.ZIP_CENTRAL_HEADER && lastSignatureEnd != 0)
					{
						ZipCentralHeader tempCentralHeader = (ZipCentralHeader)centralHeaderArr[i];
						CorruptZip corruptZipFile = new CorruptZip();
						corruptZipFile.FileName = tempCentralHeader.FileName;
						corruptZipFile.OrgOffset = tempCentralHeader.OffSetLocalHeader;
						corruptZipFile.OrgSize = tempCentralHeader.CompressedSize;
						corruptZipFile.RealOffset = lastSignatureEnd-4;
						corruptZipFile.Crc = tempCentralHeader.Crc;
						corruptZipFile.UnCompressedSize = tempCentralHeader.UncompressedSize;
						if((tempCentralHeader.GenPurposeBitFlag & 8) != 0)
							corruptZipFile.RealSize = ((int)zipFile.Position-20) - ((lastSignatureEnd-4)+localHeaderSize);
						else
							corruptZipFile.RealSize = ((int)zipFile.Position-4) - ((lastSignatureEnd-4)+localHeaderSize);
						corruptFiles.Add(corruptZipFile);
					}
				}
				catch
				{}
				FileEntries.Clear();
				zipFile.Seek(0,SeekOrigin.Begin);
				foreach(CorruptZip tempCorruptFile in corruptFiles)
				{
					// Entries whose measured size differs from the recorded compressed size are
					// left out of FileEntries.
					if(tempCorruptFile.OrgSize == tempCorruptFile.RealSize)
					{
						zipFile.Seek(tempCorruptFile.RealOffset,SeekOrigin.Begin);
						tempEntrydata = readZipFileEntry(zipFile,tempCorruptFile.Crc,tempCorruptFile.OrgSize,tempCorruptFile.UnCompressedSize);
						if(tempEntrydata != null)
							FileEntries[tempCorruptFile.FileName] = tempEntrydata;
					}
				}
			}
		}

		/// <summary>
		/// Reads the 46-byte fixed record and leaves the stream at the file name, which the caller
		/// must read along with the extra field and comment. A non-central signature returns null
		/// with four bytes consumed.
		/// </summary>
		private ZipCentralHeader readCentralHeader(FileStream zipFile, BinaryReader zipFileReader)
		{
			ZipCentralHeader zipEntry = null;
			int signature = zipFileReader.ReadInt32();
			if(signature==ZIP_CONSTANT.ZIP_CENTRAL_HEADER)
			{
				zipEntry = new ZipCentralHeader();
				zipEntry.Signature = signature;
				zipEntry.VersionMade = zipFileReader.ReadInt16();
				zipEntry.VersionExtract = zipFileReader.ReadInt16();
				zipEntry.GenPurposeBitFlag = zipFileReader.ReadInt16();
				zipEntry.CompressionMethod = zipFileReader.ReadInt16();
				zipEntry.LastModFileTime = zipFileReader.ReadInt16();
				zipEntry.LastModFileDate = zipFileReader.ReadInt16();
				zipEntry.Crc = zipFileReader.ReadInt32();
				zipEntry.CompressedSize = zipFileReader.ReadInt32();
				zipEntry.UncompressedSize = zipFileReader.ReadInt32();
				zipEntry.FileNameLength = zipFileReader.ReadInt16();
				zipEntry.ExtraFieldLength = zipFileReader.ReadInt16();
				zipEntry.FileCommentLength = zipFileReader.ReadInt16();
				zipEntry.StartDiskNumber = zipFileReader.ReadInt16();
				zipEntry.InternalFileAttribute = zipFileReader.ReadInt16();
				zipEntry.ExternalFileAttribute = zipFileReader.ReadInt32();
				zipEntry.OffSetLocalHeader = zipFileReader.ReadInt32();
				return zipEntry;
			}
			
			return null;
		}

		/// <summary>
		/// Reads one local entry at the current position through a new BinaryReader over the
		/// stream, which replaces the passed reader. It returns null, four bytes further on, when
		/// no local signature is there.
		/// </summary>
		private ZipFileEntry readZipFileEntry(FileStream zipFile, BinaryReader zipFileReader)
		{
			ZipFileEntry zipEntry = null;
			zipFileReader = new BinaryReader(zipFile);
			int signature = zipFileReader.ReadInt32();
			if(signature==ZIP_CONSTANT.ZIP_LOCAL_HEADER)
			{
				zipEntry = new ZipFileEntry();
				initZipLocalHeader(zipEntry,zipFileReader);
				initZipFileName(zipEntry,zipEntry.Header.FileNameLength,zipFileReader);
				zipEntry.CompressRatio = (1 - (float)zipEntry.Header.CompressedSize / zipEntry.Header.UncompressedSize) * 100;
				// A size with its top bit set reads as negative and skips the data read; zero
				// still reads an empty array.
				if(zipEntry.Header.CompressedSize >= 0)
					initZipData(zipEntry,zipFileReader);
				return zipEntry;
			}
			return null;
		}

		/// <summary>
		/// Recovery overload: the CRC and sizes from the central record overwrite the ones parsed
		/// from the local header, and a zero size leaves FileData null.
		/// </summary>
		private ZipFileEntry readZipFileEntry(FileStream zipFile, int Crc, int CompressedSize, int UncompressedSize)
		{
			ZipFileEntry zipEntry = null;
			BinaryReader localZipFileReader = new BinaryReader(zipFile);
			int signature = localZipFileReader.ReadInt32();
			if(signature==ZIP_CONSTANT.ZIP_LOCAL_HEADER)
			{
				zipEntry = new ZipFileEntry();
				initZipLocalHeader(zipEntry,localZipFileReader);
				initZipFileName(zipEntry,zipEntry.Header.FileNameLength,localZipFileReader);
				zipEntry.Header.Crc = Crc;
				zipEntry.Header.CompressedSize = CompressedSize;
				zipEntry.Header.UncompressedSize = UncompressedSize;
				zipEntry.CompressRatio = (1 - (float)zipEntry.Header.CompressedSize / zipEntry.Header.UncompressedSize) * 100;
				if(zipEntry.Header.CompressedSize > 0)
					initZipData(zipEntry,localZipFileReader);
				return zipEntry;
			}
			return null;
		}

		/// <summary>
		/// Initialize the extra field and file data.		
		/// </summary>
		private void initZipData(ZipFileEntry zipEntry, BinaryReader zipFileReader)
		{
			if(zipEntry.Header.ExtraFieldLength > 0)
			{
				zipFileReader.ReadBytes(zipEntry.Header.ExtraFieldLength);
			}
			// ReadBytes returns a shorter array when the file ends early rather than throwing.
			zipEntry.FileData = zipFileReader.ReadBytes(zipEntry.Header.CompressedSize);
		}

		/// <summary>
		/// Initializes the FileName variable in the 
		/// provided ZipFileEntry.
		/// </summary>
		private void initZipFileName(ZipFileEntry zipEntry, int fileLength, BinaryReader zipFileReader)
		{
			byte[] fileNameBytes = zipFileReader.ReadBytes(fileLength);
			zipEntry.FileName = Encoding.UTF8.GetString(fileNameBytes);
		}

		/// <summary>
		/// Initializes the ZipLocalHeader member.
		/// </summary>
		private void initZipLocalHeader(ZipFileEntry zipEntry, BinaryReader zipFileReader)
		{
			// The caller has already consumed the signature, so this reads the remaining 26 bytes
			// of the 30-byte fixed header in file order.
			ZipLocalHeader zipHeader = new ZipLocalHeader();
			zipHeader.Signature = ZIP_CONSTANT.ZIP_LOCAL_HEADER;
			zipHeader.Version = zipFileReader.ReadInt16();
			zipHeader.GenPurposeFlag = zipFileReader.ReadInt16();
			zipHeader.CompressionMethod = zipFileReader.ReadInt16();
			zipHeader.LastModFileTime = zipFileReader.ReadInt16();
			zipHeader.LastModFileDate = zipFileReader.ReadInt16();
			zipHeader.Crc = zipFileReader.ReadInt32();
			zipHeader.CompressedSize = zipFileReader.ReadInt32();
			zipHeader.UncompressedSize = zipFileReader.ReadInt32();
			zipHeader.FileNameLength = zipFileReader.ReadInt16();
			zipHeader.ExtraFieldLength = zipFileReader.ReadInt16();
			zipEntry.Header = zipHeader;
		}
		}
}
