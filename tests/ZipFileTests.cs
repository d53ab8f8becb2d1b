/*
 * Tests ZipFile reading against archives in tests/data: a sound one, one with bytes put in front,
 * one with sizes only in a data descriptor, a patched unreadable one, and a file that is not a
 * zip. Expected gives each entry's text, Data resolves a sample path, and Read wraps ZipFile.Read,
 * recording in the corrupt field whether FileCorrupt was raised.
 */
using System;
using System.IO;
using System.Text;
using NUnit.Framework;
using PrinoVex.Zip;

namespace RepairZip.Tests
{
    [TestFixture]
    public class ZipFileTests
    {
        /// <summary>
        /// The zips in tests/data were made by the zip and jar commands from these files.
        /// </summary>
        internal static string Expected(string fileName)
        {
            switch (fileName)
            {
                case "a.txt": return "a";
                // Insert with a count puts in 40 copies, 360 characters in all.
                case "b.txt": return new StringBuilder().Insert(0, "bbbbbbbb\n", 40).ToString();
                case "dir/c.txt": return new StringBuilder().Insert(0, "cccc\n", 30).ToString();
                // Empty text, used for the folder entry dir/ and for the empty e.txt.
                default: return "";
            }
        }

        internal static string Data(string fileName)
        {
            // Two levels up from the output folder, such as bin/Debug, to the project root.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../tests/data/" + fileName);
        }

        static string Contents(ZipFile zip, string fileName)
        {
            // A null result compares as empty text.
            return Encoding.ASCII.GetString(zip.GetFileContents(fileName) ?? new byte[0]);
        }

        [Test]
        public void ReadGivesBackStoredAndDeflatedEntries()
        {
            ZipFile zip = new ZipFile(Data("three.zip"));
            // The file stays open with read sharing only, so Read has to open it for reading
            // alone.
            using (File.OpenRead(Data("three.zip"))) // another program reads it and lets others only read
                zip.Read();
            Assert.AreEqual(Expected("a.txt"), Contents(zip, "a.txt"));
            Assert.AreEqual(Expected("b.txt"), Contents(zip, "b.txt"));
            // A name that is not in the archive gives null, not an exception.
            Assert.IsNull(zip.GetFileContents("missing.txt"));
        }

        bool corrupt;

        ZipFile Read(string fileName)
        {
            ZipFile zip = new ZipFile(fileName);
            // Reset so that each Read reports only its own FileCorrupt call.
            corrupt = false;
            zip.FileCorrupt = delegate { corrupt = true; };
            zip.Read();
            return zip;
        }

        static void AssertEveryEntry(ZipFile zip)
        {
            // AreEquivalent ignores order, so the list need not follow the archive's order.
            CollectionAssert.AreEquivalent(new string[] { "dir/", "dir/c.txt", "e.txt", "a.txt", "b.txt" }, zip.FileEntries.Keys);
            foreach (string fileName in zip.FileEntries.Keys)
                Assert.AreEqual(Expected(fileName), Contents(zip, fileName), fileName);
        }

        [Test]
        public void SoundZipWithAFolderAndAnEmptyFileIsReadWithoutRepair()
        {
            ZipFile zip = Read(Data("full.zip"));
            Assert.IsFalse(corrupt);
            Assert.IsFalse(zip.IsCorrupted);
            AssertEveryEntry(zip);
            foreach (ZipFileEntry entry in zip.FileEntries.Values)
                Assert.IsNotNull(entry.CentralHeader, entry.FileName);
        }

        [Test]
        public void ZipWithBytesPutBeforeItIsRepairedToTheLastEntry()
        {
            ZipFile zip = Read(Data("damaged.zip"));
            Assert.IsTrue(corrupt);
            AssertEveryEntry(zip);
            // jar marks its entries with a data descriptor and UTF-8 names
            Assert.AreEqual(Expected("b.txt"), Contents(Read(Data("damaged-jar.zip")), "b.txt"));
        }

        [Test]
        public void ZipWithSizesInADataDescriptorIsReadThroughTheRepair()
        {
            ZipFile zip = Read(Data("stdin.zip"));
            // '-' is the name zip gives to data read from standard input.
            Assert.AreEqual(Expected("b.txt"), Contents(zip, "-"));
        }

        [Test]
        public void ContentsThatCanNotBeUncompressedAreNotGivenBack()
        {
            string fileName = Path.GetTempFileName();
            byte[] bytes = File.ReadAllBytes(Data("three.zip"));
            // Offset 30 is the first name byte of the first local header, right after its 30-byte
            // fixed part.
            bytes[30] = (byte)'A'; // a.txt's local header now names A.txt, so a.txt is known only from the central directory
            File.WriteAllBytes(fileName, bytes);
            ZipFile zip = Read(fileName);
            File.Delete(fileName);
            // Contents that can't be recovered throw InvalidDataException instead of returning
            // null.
            Assert.Throws<InvalidDataException>(delegate { zip.GetFileContents("a.txt"); });
            ((ZipFileEntry)zip.FileEntries["b.txt"]).FileData[0] = 0xFF; // damaged deflate data
            Assert.Throws<InvalidDataException>(delegate { zip.GetFileContents("b.txt"); });
        }

        [Test]
        public void FileThatIsNotAZipGivesNoEntries()
        {
            string fileName = Path.GetTempFileName();
            File.WriteAllText(fileName, "This text is not a zip archive.");
            ZipFile zip = Read(fileName);
            File.Delete(fileName);
            // Text with no zip structure gives an empty list, not an exception.
            Assert.AreEqual(0, zip.FileEntries.Count);
        }
    }
}
