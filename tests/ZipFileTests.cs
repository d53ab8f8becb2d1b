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
    }
}
