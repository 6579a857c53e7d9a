/*
 * Edits a Settings object in a dialog. The constructor copies the object's values into the
 * controls, OK writes them back and closes with DialogResult.OK, and Cancel closes without
 * touching the object. Both directory buttons use their Text as the stored path, which the user
 * changes through a folder picker.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Text;
using System.Windows.Forms;

namespace MiteVia
{
    public class OptionsForm : Form
    {
        private Settings settings;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MainMenu mainMenu;
        private System.Windows.Forms.MenuItem menuItemOk;
        private System.Windows.Forms.MenuItem menuItemCancel;
        private System.Windows.Forms.Button buttonMapDirectory;
        private System.Windows.Forms.Label labelMapDirectory;
        private System.Windows.Forms.Label labelLogDirectory;
        private System.Windows.Forms.Button buttonLogDirectory;
        private System.Windows.Forms.CheckBox checkBoxPreventStandby;
        private System.Windows.Forms.ComboBox comboBoxUnits;
        private System.Windows.Forms.Label label1;

        public OptionsForm(Settings settings)
        {
            // The controls are created here, so this call must run before GetSettingValues fills
            // them.
            InitializeComponent();
            this.settings = settings;
            GetSettingValues();
        }

        private void GetSettingValues()
        {
            this.buttonMapDirectory.Text = this.settings.MapDirectory;
            this.buttonLogDirectory.Text = this.settings.LogDirectory;
            this.checkBoxPreventStandby.Checked = this.settings.PreventStandby;
            // The order of the combo items must match the Units values. With two items, only the
            // values 0 and 1 can be shown, and any other value makes SelectedIndex throw.
            this.comboBoxUnits.SelectedIndex = (int)this.settings.DisplayUnits;
        }

        private void SetSettingValues()
        {
            this.settings.MapDirectory = this.buttonMapDirectory.Text;
            this.settings.LogDirectory = this.buttonLogDirectory.Text;
            this.settings.PreventStandby = this.checkBoxPreventStandby.Checked;
            this.settings.DisplayUnits = (Units)this.comboBoxUnits.SelectedIndex;
        }

        private void menuItemOk_Click(object sender, EventArgs e)
        {
            SetSettingValues();
            // Setting DialogResult on a modal form closes it.
            this.DialogResult = DialogResult.OK;
        }

        private void menuItemCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Both directory buttons share this handler; sender tells which button's path to change.
        /// </summary>
        private void buttonDirectory_Click(object sender, EventArgs e)
        {
            Control button = sender as Control;
            if (button != null) {
                // The picker starts at the button's current path; if the user cancels, the text
                // stays as it was.
                FileFolderSelectDialog dialog = new FileFolderSelectDialog(button.Text);
                if (dialog.ShowDialog() == DialogResult.OK) {
                    button.Text = dialog.SelectedFullPath;
                }
                dialog.Dispose();
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Managed components are released only when this is called from Dispose, not from the
            // finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OptionsForm));
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.menuItemOk = new System.Windows.Forms.MenuItem();
            this.menuItemCancel = new System.Windows.Forms.MenuItem();
            this.buttonMapDirectory = new System.Windows.Forms.Button();
            this.labelMapDirectory = new System.Windows.Forms.Label();
            this.labelLogDirectory = new System.Windows.Forms.Label();
            this.buttonLogDirectory = new System.Windows.Forms.Button();
            this.checkBoxPreventStandby = new System.Windows.Forms.CheckBox();
            this.comboBoxUnits = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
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
            // buttonMapDirectory
            // 
            resources.ApplyResources(this.buttonMapDirectory, "buttonMapDirectory");
            this.buttonMapDirectory.BackColor = System.Drawing.Color.DimGray;
            this.buttonMapDirectory.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.buttonMapDirectory.Name = "buttonMapDirectory";
            this.buttonMapDirectory.Click += new System.EventHandler(this.buttonDirectory_Click);
            // 
            // labelMapDirectory
            // 
            resources.ApplyResources(this.labelMapDirectory, "labelMapDirectory");
            this.labelMapDirectory.ForeColor = System.Drawing.Color.White;
            this.labelMapDirectory.Name = "labelMapDirectory";
            // 
            // labelLogDirectory
            // 
            resources.ApplyResources(this.labelLogDirectory, "labelLogDirectory");
            this.labelLogDirectory.ForeColor = System.Drawing.Color.White;
            this.labelLogDirectory.Name = "labelLogDirectory";
            // 
            // buttonLogDirectory
            // 
            resources.ApplyResources(this.buttonLogDirectory, "buttonLogDirectory");
            this.buttonLogDirectory.BackColor = System.Drawing.Color.DimGray;
            this.buttonLogDirectory.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.buttonLogDirectory.Name = "buttonLogDirectory";
            this.buttonLogDirectory.Click += new System.EventHandler(this.buttonDirectory_Click);
            // 
            // checkBoxPreventStandby
            // 
            resources.ApplyResources(this.checkBoxPreventStandby, "checkBoxPreventStandby");
            this.checkBoxPreventStandby.ForeColor = System.Drawing.Color.White;
            this.checkBoxPreventStandby.Name = "checkBoxPreventStandby";
            // 
            // comboBoxUnits
            // 
            resources.ApplyResources(this.comboBoxUnits, "comboBoxUnits");
            this.comboBoxUnits.BackColor = System.Drawing.Color.DimGray;
            this.comboBoxUnits.Items.Add(resources.GetString("comboBoxUnits.Items"));
            this.comboBoxUnits.Items.Add(resources.GetString("comboBoxUnits.Items1"));
            this.comboBoxUnits.Name = "comboBoxUnits";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.ForeColor = System.Drawing.Color.White;
            this.label1.Name = "label1";
            // 
            // OptionsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            resources.ApplyResources(this, "$this");
            this.BackColor = System.Drawing.Color.Black;
            this.ControlBox = false;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboBoxUnits);
            this.Controls.Add(this.checkBoxPreventStandby);
            this.Controls.Add(this.buttonLogDirectory);
            this.Controls.Add(this.labelLogDirectory);
            this.Controls.Add(this.labelMapDirectory);
            this.Controls.Add(this.buttonMapDirectory);
            this.Menu = this.mainMenu;
            this.Name = "OptionsForm";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
