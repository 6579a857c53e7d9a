/*
 * Modal folder picker shown as one indented list: the root, then each folder on the current path
 * one level deeper, then the current folder's subfolders. Picking any row rebuilds a full path
 * from the rows and assigns SelectedFullPath, whose setter splits it into pathArray and refills
 * the list, so navigating is just selecting. firstSubItemIndex marks where path rows end and
 * subfolder rows begin. OK or Cancel sets DialogResult, and the caller then reads
 * SelectedFullPath.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace MiteVia
{
    public class FileFolderSelectDialog : Form
    {
        #region Fields
        private string selectedFullPath;
        public string SelectedFullPath
        {
            get { return selectedFullPath; }
            set
            {
                // The equality check also stops a loop: RefillListBox sets SelectedIndex, which
                // rebuilds the same path and arrives here with an unchanged value.
                if (selectedFullPath != value)
                {
                    selectedFullPath = value;

                    // Empty segments are dropped, so \Storage Card\Maps gives pathArray [Storage
                    // Card, Maps] and the root alone gives an empty list.
                    string[] foldersInPath = selectedFullPath.Split(Path.DirectorySeparatorChar);

                    pathArray.Clear();
                    for (int i = 0; i < foldersInPath.Length; i++)
                    {
                        if (foldersInPath[i] != "")
                        {
                            pathArray.Add(foldersInPath[i]);
                        }
                    }
                    RefillListBox();
                }
            }
        }
        /// <summary>
        /// Index of the first subfolder row, equal to pathArray.Count + 1 after a refill.
        /// </summary>
        private int firstSubItemIndex;
        private List<string> pathArray = new List<string>();
        #endregion // Fields



        #region Public Methods
        public FileFolderSelectDialog(string selectedPath)
        {
            InitializeComponent();
            // A folder that does not exist falls back to the root.
            if (Directory.Exists(selectedPath))
            {
                SelectedFullPath = selectedPath;
            }
            else
            {
                SelectedFullPath = Path.DirectorySeparatorChar.ToString();
            }
        } //FileFolderSelectDialog
        #endregion // Public Methods



        #region Private Methods
        private void RefillListBox()
        {
            listBo.BeginUpdate();
            listBo.Items.Clear();

            listBo.Items.Add(Path.DirectorySeparatorChar.ToString());

            // Each path level adds three spaces, and subfolders take the indent one level below
            // the deepest path row; the selection handler strips these with TrimStart.
            string indent = "   ";

            for (int i = 0; i < pathArray.Count; i++)
            {
                if (pathArray[i] != "")
                {
                    listBo.Items.Add(indent + pathArray[i]);
                    indent = indent + "   ";
                }
            }

            firstSubItemIndex = listBo.Items.Count;
            string[] folderNames;

            try
            {
                foreach (string dirPath in Directory.GetDirectories(selectedFullPath))
                {
                    folderNames = dirPath.Split(Path.DirectorySeparatorChar);
                    // GetDirectories returns full paths, so only the last segment is shown.
                    listBo.Items.Add(indent + folderNames[folderNames.Length - 1]);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // A folder that cannot be read is listed without subfolders.
            }
            catch (IOException)
            {
                // So is one that was removed, such as a storage card taken out.
            }
            // Selects the current folder's own row: the root is row 0, so with two folders in the
            // path, row 2 is selected.
            listBo.SelectedIndex = pathArray.Count;
            listBo.EndUpdate();
        }

        private void menuItemOk_Click(object sender, EventArgs e)
        {
            // Setting DialogResult closes the modal dialog with that result.
            this.DialogResult = DialogResult.OK;
        } //menuItemOk_Click

        private void menuItemCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        } //menuItemCancel_Click
        #endregion // Private Methods



        #region Events
        private void listBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            string selectedPath = "";

            // Rows above firstSubItemIndex are the root and its ancestors, so the path is joined
            // from row 0 to the chosen row. The root row is itself a separator, so none is added
            // after it, and none follows the chosen row.
            if (listBo.SelectedIndex < firstSubItemIndex)
            {
                for (int i = 0; i <= listBo.SelectedIndex; i++)
                {
                    selectedPath = selectedPath + (listBo.Items[i] as string).TrimStart(' ');
                    if (i != 0 && i != listBo.SelectedIndex)
                    {
                        selectedPath = selectedPath + Path.DirectorySeparatorChar;
                    }
                }
            }
            else
            {
                // A subfolder row: every path row is joined with a trailing separator and then the
                // subfolder name is added, so choosing Logs under \Storage Card\Maps gives
                // \Storage Card\Maps\Logs.
                for (int i = 0; i < firstSubItemIndex; i++)
                {
                    selectedPath = selectedPath + (listBo.Items[i] as string).TrimStart(' ');
                    if (i != 0)
                    {
                        selectedPath = selectedPath + Path.DirectorySeparatorChar;
                    }
                }
                selectedPath = selectedPath + (listBo.SelectedItem as string).TrimStart(' ');
            }

            SelectedFullPath = selectedPath;
        } //listBox_SelectedIndexChanged
        #endregion



        #region GUI Init
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        } //Dispose


        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MainMenu mainMenu;
        private System.Windows.Forms.MenuItem menuItemOk;
        private System.Windows.Forms.MenuItem menuItemCancel;
        private System.Windows.Forms.ListBox listBo;

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FileFolderSelectDialog));
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.menuItemOk = new System.Windows.Forms.MenuItem();
            this.menuItemCancel = new System.Windows.Forms.MenuItem();
            this.listBo = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // mainMenu
            // 
            this.mainMenu.MenuItems.Add(this.menuItemOk);
            this.mainMenu.MenuItems.Add(this.menuItemCancel);
            // 
            // menuItemOk
            // 
            resources.ApplyResources(this.menuItemOk, "menuItemOk");
            this.menuItemOk.Click += new System.EventHandler(this.menuItemOk_Click);
            // 
            // menuItemCancel
            // 
            resources.ApplyResources(this.menuItemCancel, "menuItemCancel");
            this.menuItemCancel.Click += new System.EventHandler(this.menuItemCancel_Click);
            // 
            // listBo
            // 
            this.listBo.BackColor = System.Drawing.Color.Black;
            resources.ApplyResources(this.listBo, "listBo");
            this.listBo.ForeColor = System.Drawing.Color.White;
            this.listBo.Name = "listBo";
            this.listBo.SelectedIndexChanged += new System.EventHandler(listBox_SelectedIndexChanged);
            // 
            // FileFolderSelectDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            resources.ApplyResources(this, "$this");
            this.BackColor = System.Drawing.Color.Black;
            this.Controls.Add(this.listBo);
            this.Menu = this.mainMenu;
            this.Name = "FileFolderSelectDialog";
            this.ResumeLayout(false);

        }
        #endregion GUI Init
    }
} //Namespace
