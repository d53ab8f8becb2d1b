/*
 * Lists a zip archive's entries in a details view and extracts them to a chosen folder. OpenZip
 * makes a new ZipFile, sets the form's handlers on its callback fields and only then calls Read,
 * so rows, progress and status text are filled while it reads. The ZipFile is kept for ExtractTo,
 * and errors from either step are shown in a message box rather than thrown.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace PrinoVex.Zip
{
    public class MainForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MenuStrip menuStrip;
        private System.Windows.Forms.ToolStripMenuItem fileMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openMenuItem;
        private System.Windows.Forms.ToolStripMenuItem extractMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exitMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutMenuItem;
        /// <summary>
        /// Internal so the test assembly named in InternalsVisibleTo can read the rows and the
        /// status text.
        /// </summary>
        internal System.Windows.Forms.ListView listView;
        private System.Windows.Forms.ColumnHeader nameColumn;
        private System.Windows.Forms.ColumnHeader typeColumn;
        private System.Windows.Forms.ColumnHeader sizeColumn;
        private System.Windows.Forms.ColumnHeader packedColumn;
        private System.Windows.Forms.ColumnHeader ratioColumn;
        private System.Windows.Forms.StatusStrip statusStrip;
        internal System.Windows.Forms.ToolStripStatusLabel statusLabel;
        private System.Windows.Forms.ToolStripProgressBar progressBar;
        private ZipFile zipFile;

        public MainForm()
        {
            InitializeComponent();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.fileMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.extractMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.listView = new System.Windows.Forms.ListView();
            this.nameColumn = new System.Windows.Forms.ColumnHeader();
            this.typeColumn = new System.Windows.Forms.ColumnHeader();
            this.sizeColumn = new System.Windows.Forms.ColumnHeader();
            this.packedColumn = new System.Windows.Forms.ColumnHeader();
            this.ratioColumn = new System.Windows.Forms.ColumnHeader();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.progressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.menuStrip.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip
            // 
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileMenuItem,
            this.helpMenuItem});
            this.menuStrip.Name = "menuStrip";
            // 
            // fileMenuItem
            // 
            this.fileMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openMenuItem,
            this.extractMenuItem,
            this.exitMenuItem});
            this.fileMenuItem.Name = "fileMenuItem";
            this.fileMenuItem.Text = "&File";
            // 
            // openMenuItem
            // 
            this.openMenuItem.Name = "openMenuItem";
            this.openMenuItem.Text = "&Open...";
            this.openMenuItem.Click += new System.EventHandler(this.openMenuItem_Click);
            // 
            // extractMenuItem
            // 
            this.extractMenuItem.Name = "extractMenuItem";
            this.extractMenuItem.Text = "&Extract...";
            this.extractMenuItem.Click += new System.EventHandler(this.extractMenuItem_Click);
            // 
            // exitMenuItem
            // 
            this.exitMenuItem.Name = "exitMenuItem";
            this.exitMenuItem.Text = "E&xit";
            this.exitMenuItem.Click += new System.EventHandler(this.exitMenuItem_Click);
            // 
            // helpMenuItem
            // 
            this.helpMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutMenuItem});
            this.helpMenuItem.Name = "helpMenuItem";
            this.helpMenuItem.Text = "&Help";
            // 
            // aboutMenuItem
            // 
            this.aboutMenuItem.Name = "aboutMenuItem";
            this.aboutMenuItem.Text = "&About...";
            this.aboutMenuItem.Click += new System.EventHandler(this.aboutMenuItem_Click);
            // 
            // listView
            // 
            this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.nameColumn,
            this.typeColumn,
            this.sizeColumn,
            this.packedColumn,
            this.ratioColumn});
            this.listView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listView.FullRowSelect = true;
            this.listView.Name = "listView";
            this.listView.View = System.Windows.Forms.View.Details;
            // 
            // nameColumn
            // 
            this.nameColumn.Text = "Name";
            this.nameColumn.Width = 200;
            // 
            // typeColumn
            // 
            this.typeColumn.Text = "Type";
            this.typeColumn.Width = 100;
            // 
            // sizeColumn
            // 
            this.sizeColumn.Text = "Size";
            this.sizeColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // packedColumn
            // 
            this.packedColumn.Text = "Packed";
            this.packedColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // ratioColumn
            // 
            this.ratioColumn.Text = "Ratio";
            this.ratioColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabel,
            this.progressBar});
            this.statusStrip.Name = "statusStrip";
            // 
            // statusLabel
            // 
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Spring = true;
            this.statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // progressBar
            // 
            this.progressBar.Name = "progressBar";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(560, 360);
            this.Controls.Add(this.listView);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.menuStrip);
            this.MainMenuStrip = this.menuStrip;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "RepairZip";
            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Reads the zip file and lists its entries, repairing a damaged one.
        /// </summary>
        public void OpenZip(string fileName)
        {
            listView.Items.Clear();
            statusLabel.Text = "";
            // The handlers must be set before Read, so that callbacks raised during reading reach
            // this form.
            zipFile = new ZipFile(fileName);
            zipFile.PercentDone = new ZipFile.OnPercentCompleted(zipFile_PercentDone);
            zipFile.FileCorrupt = new ZipFile.OnFileCorrupt(zipFile_FileCorrupt);
            zipFile.FileRead = new ZipFile.OnFileRead(zipFile_FileRead);
            zipFile.Completed = new ZipFile.OnCompletion(zipFile_Completed);
            // On failure, rows already listed stay and zipFile remains set.
            try
            {
                zipFile.Read();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes every entry of the open zip file into the folder; one that can't be written there is reported and skipped.
        /// </summary>
        public void ExtractTo(string folder)
        {
            // Exactly one trailing separator, so C:\out\ is not a prefix of C:\out2\x.txt.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (ZipFileEntry entry in zipFile.FileEntries.Values)
            {
                try
                {
                    // GetFullPath resolves .. segments, so an entry named ../x.txt lands outside
                    // root and is refused.
                    string path = Path.GetFullPath(Path.Combine(folder, entry.FileName));
                    if (!path.StartsWith(root, StringComparison.Ordinal))
                        throw new IOException(entry.FileName + " lies outside the folder.");
                    // For dir/ the path ends in a separator, so the folder itself is created; for
                    // dir/c.txt, its parent is created.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Folder entries get no file; a null from GetFileContents is written as an
                    // empty file.
                    if (!entry.FileName.EndsWith("/"))
                        File.WriteAllBytes(path, zipFile.GetFileContents(entry.FileName) ?? new byte[0]);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void zipFile_PercentDone(long percentDone)
        {
            // Value must stay within the bar's default range of 0 to 100, or the setter throws.
            progressBar.Value = (int)percentDone;
        }

        private void zipFile_FileCorrupt()
        {
            // Trailing space because zipFile_Completed appends the count, giving for example
            // '...repaired. 3 entries'.
            statusLabel.Text = "The archive is damaged and is being repaired. ";
        }

        private void zipFile_FileRead(ZipFileEntry fileEntry)
        {
            SHFILEINFO info = new SHFILEINFO();
            // SHGFI_USEFILEATTRIBUTES makes the shell judge the type by the extension alone, so
            // nothing needs to exist on disk.
            Win32.SHGetFileInfo(fileEntry.FileName, Win32.FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf(info), Win32.SHGFI_TYPENAME | Win32.SHGFI_USEFILEATTRIBUTES);
            // Sizes come from the local header, or from the central one when the local one is
            // missing; the ratio is rounded, so 37.6 shows as 38%.
            listView.Items.Add(new ListViewItem(new string[] {
                fileEntry.FileName,
                info.szTypeName,
                (fileEntry.Header != null ? fileEntry.Header.UncompressedSize : fileEntry.CentralHeader.UncompressedSize).ToString(),
                (fileEntry.Header != null ? fileEntry.Header.CompressedSize : fileEntry.CentralHeader.CompressedSize).ToString(),
                String.Format("{0:0}%", fileEntry.CompressRatio)}));
        }

        private void zipFile_Completed()
        {
            // Appends so that a repair notice stays; OpenZip cleared the label, so a sound archive
            // shows just '3 entries'.
            statusLabel.Text += String.Format("{0} entries", zipFile.FileEntries.Count);
        }

        private void openMenuItem_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Zip files (*.zip)|*.zip";
            if (dialog.ShowDialog(this) == DialogResult.OK)
                OpenZip(dialog.FileName);
        }

        private void extractMenuItem_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            // Without an opened archive the dialog is not shown, since ExtractTo needs zipFile.
            if (zipFile != null && dialog.ShowDialog(this) == DialogResult.OK)
                ExtractTo(dialog.SelectedPath);
        }

        private void exitMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void aboutMenuItem_Click(object sender, EventArgs e)
        {
            using (About about = new About())
            {
                about.ShowDialog(this);
            }
        }
    }
}
