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
        /// The zips in tests/data were made by the zip command from these files.
        /// </summary>
        internal static string Expected(string fileName)
        {
            switch (fileName)
            {
                case "a.txt": return "a";
                case "b.txt": return new StringBuilder().Insert(0, "bbbbbbbb\n", 40).ToString();
                case "dir/c.txt": return new StringBuilder().Insert(0, "cccc\n", 30).ToString();
                default: return "";
            }
        }

        internal static string Data(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../tests/data/" + fileName);
        }

        static string Contents(ZipFile zip, string fileName)
        {
            return Encoding.ASCII.GetString(zip.GetFileContents(fileName) ?? new byte[0]);
        }

        [Test]
        public void ReadGivesBackStoredAndDeflatedEntries()
        {
            ZipFile zip = new ZipFile(Data("three.zip"));
            zip.Read();
            Assert.AreEqual(Expected("a.txt"), Contents(zip, "a.txt"));
            Assert.AreEqual(Expected("b.txt"), Contents(zip, "b.txt"));
            Assert.IsNull(zip.GetFileContents("missing.txt"));
        }

        bool corrupt;

        ZipFile Read(string fileName)
        {
            ZipFile zip = new ZipFile(fileName);
            corrupt = false;
            zip.FileCorrupt = delegate { corrupt = true; };
            zip.Read();
            return zip;
        }

        static void AssertEveryEntry(ZipFile zip)
        {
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
        }

        [Test]
        public void ZipWithSizesInADataDescriptorIsReadThroughTheRepair()
        {
            ZipFile zip = Read(Data("stdin.zip"));
            Assert.AreEqual(Expected("b.txt"), Contents(zip, "-"));
        }

        [Test]
        public void FileThatIsNotAZipGivesNoEntries()
        {
            string fileName = Path.GetTempFileName();
            File.WriteAllText(fileName, "This text is not a zip archive.");
            ZipFile zip = Read(fileName);
            File.Delete(fileName);
            Assert.AreEqual(0, zip.FileEntries.Count);
        }
    }
}
