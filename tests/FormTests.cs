/*
 * Checks the forms through their internal controls: the splash and About windows load their
 * images, OpenZip lists three.zip with each entry's type and size, and ExtractTo recreates its
 * files.
 */
using System.IO;
using System.Windows.Forms;
using NUnit.Framework;
using PrinoVex.Zip;

namespace RepairZip.Tests
{
    [TestFixture]
    public class FormTests
    {
        [Test]
        public void SplashAndAboutOpenWithTheirBackgroundImage()
        {
            using (Splash splash = new Splash())
            {
                splash.Show();
                Assert.IsNotNull(splash.BackgroundImage);
            }
            using (About about = new About())
            {
                about.Show();
                Assert.IsNotNull(about.BackgroundImage);
                Assert.AreEqual("About RepairZip", about.Text);
            }
        }

        [Test]
        public void OpenZipListsEveryEntryWithItsTypeAndSize()
        {
            using (MainForm mainForm = new MainForm())
            {
                mainForm.OpenZip(ZipFileTests.Data("three.zip"));
                // No repair notice comes before the count, so three.zip is read as sound.
                Assert.AreEqual("3 entries", mainForm.statusLabel.Text);
                Assert.AreEqual(3, mainForm.listView.Items.Count);
                // The sizes follow Expected: 'a' is 1 byte, 40 lines of 9 bytes make 360, and 30
                // lines of 5 bytes make 150.
                foreach (string[] row in new string[][] { new string[] { "a.txt", "1" }, new string[] { "b.txt", "360" }, new string[] { "dir/c.txt", "150" } })
                {
                    ListViewItem item = mainForm.listView.FindItemWithText(row[0]);
                    // The type name is the one the shell has for the .txt extension.
                    Assert.AreEqual("TXT File", item.SubItems[1].Text);
                    Assert.AreEqual(row[1], item.SubItems[2].Text);
                }
            }
        }

        [Test]
        public void ExtractToWritesEveryEntryIntoItsFolder()
        {
            // A random name under the temp folder; ExtractTo creates it through CreateDirectory.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            using (MainForm mainForm = new MainForm())
            {
                mainForm.OpenZip(ZipFileTests.Data("three.zip"));
                mainForm.ExtractTo(folder);
            }
            foreach (string fileName in new string[] { "a.txt", "b.txt", "dir/c.txt" })
                Assert.AreEqual(ZipFileTests.Expected(fileName), File.ReadAllText(Path.Combine(folder, fileName)));
            // Reached only if every assertion passed.
            Directory.Delete(folder, true);
        }
    }
}
