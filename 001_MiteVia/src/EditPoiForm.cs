/*
 * Shows a POI's name, comment and coordinates for editing, and writes the edits back into that
 * same POI object when OK is pressed. The full constructor fills the fields and keeps the
 * reference; the caller then reads Poi and AddToSelection after the dialog closes. The soft input
 * panel is turned on whenever a text box gets focus and turned off when the form closes.
 */
using System;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Data.SQLite;
using System.Data;
using MiteVia.Map;
using MiteVia.Properties;

namespace MiteVia
{
    public class EditPoiForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private MainMenu mainMenu;
        private MenuItem menuItemOk;
        private MenuItem menuItemCancel;
        private TextBox textBoxName;
        private Label labelName;
        private Label labelComment;
        private TextBox textBoxComment;
        private Label labelLocation;
        private TextBox textBoxLat;
        private TextBox textBoxLng;
        private Label labelLat;
        private Label labelLng;
        private TextBox textBoxAlt;
        private Label labelAlt;
        private Microsoft.WindowsCE.Forms.InputPanel inputPanel;
        private ComboBox comboBoxAddTo;
        private Label labelAddTo;
        private POI poi;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EditPoiForm));
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.menuItemOk = new System.Windows.Forms.MenuItem();
            this.menuItemCancel = new System.Windows.Forms.MenuItem();
            this.textBoxName = new System.Windows.Forms.TextBox();
            this.labelName = new System.Windows.Forms.Label();
            this.labelComment = new System.Windows.Forms.Label();
            this.textBoxComment = new System.Windows.Forms.TextBox();
            this.labelLocation = new System.Windows.Forms.Label();
            this.textBoxLat = new System.Windows.Forms.TextBox();
            this.textBoxLng = new System.Windows.Forms.TextBox();
            this.labelLat = new System.Windows.Forms.Label();
            this.labelLng = new System.Windows.Forms.Label();
            this.textBoxAlt = new System.Windows.Forms.TextBox();
            this.labelAlt = new System.Windows.Forms.Label();
            this.inputPanel = new Microsoft.WindowsCE.Forms.InputPanel(this.components);
            this.comboBoxAddTo = new System.Windows.Forms.ComboBox();
            this.labelAddTo = new System.Windows.Forms.Label();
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
            // textBoxName
            // 
            resources.ApplyResources(this.textBoxName, "textBoxName");
            this.textBoxName.BackColor = System.Drawing.Color.DimGray;
            this.textBoxName.ForeColor = System.Drawing.Color.White;
            this.textBoxName.Name = "textBoxName";
            this.textBoxName.GotFocus += new System.EventHandler(this.textBox_GotFocus);
            // 
            // labelName
            // 
            this.labelName.ForeColor = System.Drawing.Color.White;
            resources.ApplyResources(this.labelName, "labelName");
            this.labelName.Name = "labelName";
            // 
            // labelComment
            // 
            this.labelComment.ForeColor = System.Drawing.Color.White;
            resources.ApplyResources(this.labelComment, "labelComment");
            this.labelComment.Name = "labelComment";
            // 
            // textBoxComment
            // 
            resources.ApplyResources(this.textBoxComment, "textBoxComment");
            this.textBoxComment.BackColor = System.Drawing.Color.DimGray;
            this.textBoxComment.ForeColor = System.Drawing.Color.White;
            this.textBoxComment.Name = "textBoxComment";
            this.textBoxComment.GotFocus += new System.EventHandler(this.textBox_GotFocus);
            // 
            // labelLocation
            // 
            this.labelLocation.ForeColor = System.Drawing.Color.White;
            resources.ApplyResources(this.labelLocation, "labelLocation");
            this.labelLocation.Name = "labelLocation";
            // 
            // textBoxLat
            // 
            this.textBoxLat.BackColor = System.Drawing.Color.DimGray;
            this.textBoxLat.ForeColor = System.Drawing.Color.White;
            resources.ApplyResources(this.textBoxLat, "textBoxLat");
            this.textBoxLat.Name = "textBoxLat";
            this.textBoxLat.GotFocus += new System.EventHandler(this.textBox_GotFocus);
            // 
            // textBoxLng
            // 
            resources.ApplyResources(this.textBoxLng, "textBoxLng");
            this.textBoxLng.BackColor = System.Drawing.Color.DimGray;
            this.textBoxLng.ForeColor = System.Drawing.Color.White;
            this.textBoxLng.Name = "textBoxLng";
            this.textBoxLng.GotFocus += new System.EventHandler(this.textBox_GotFocus);
            // 
            // labelLat
            // 
            this.labelLat.ForeColor = System.Drawing.Color.White;
            resources.ApplyResources(this.labelLat, "labelLat");
            this.labelLat.Name = "labelLat";
            // 
            // labelLng
            // 
            this.labelLng.ForeColor = System.Drawing.Color.White;
            resources.ApplyResources(this.labelLng, "labelLng");
            this.labelLng.Name = "labelLng";
            // 
            // textBoxAlt
            // 
            resources.ApplyResources(this.textBoxAlt, "textBoxAlt");
            this.textBoxAlt.BackColor = System.Drawing.Color.DimGray;
            this.textBoxAlt.ForeColor = System.Drawing.Color.White;
            this.textBoxAlt.Name = "textBoxAlt";
            this.textBoxAlt.GotFocus += new System.EventHandler(this.textBox_GotFocus);
            // 
            // labelAlt
            // 
            this.labelAlt.ForeColor = System.Drawing.Color.White;
            resources.ApplyResources(this.labelAlt, "labelAlt");
            this.labelAlt.Name = "labelAlt";
            // 
            // comboBoxAddTo
            // 
            this.comboBoxAddTo.BackColor = System.Drawing.Color.DimGray;
            resources.ApplyResources(this.comboBoxAddTo, "comboBoxAddTo");
            this.comboBoxAddTo.ForeColor = System.Drawing.Color.White;
            this.comboBoxAddTo.Items.Add(resources.GetString("comboBoxAddTo.Items"));
            this.comboBoxAddTo.Items.Add(resources.GetString("comboBoxAddTo.Items1"));
            this.comboBoxAddTo.Name = "comboBoxAddTo";
            // 
            // labelAddTo
            // 
            this.labelAddTo.ForeColor = System.Drawing.Color.White;
            resources.ApplyResources(this.labelAddTo, "labelAddTo");
            this.labelAddTo.Name = "labelAddTo";
            // 
            // EditPoiForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            resources.ApplyResources(this, "$this");
            this.BackColor = System.Drawing.Color.Black;
            this.ControlBox = false;
            this.Controls.Add(this.labelAddTo);
            this.Controls.Add(this.comboBoxAddTo);
            this.Controls.Add(this.labelAlt);
            this.Controls.Add(this.textBoxAlt);
            this.Controls.Add(this.labelLng);
            this.Controls.Add(this.labelLat);
            this.Controls.Add(this.textBoxLng);
            this.Controls.Add(this.labelLocation);
            this.Controls.Add(this.textBoxLat);
            this.Controls.Add(this.labelComment);
            this.Controls.Add(this.textBoxComment);
            this.Controls.Add(this.labelName);
            this.Controls.Add(this.textBoxName);
            this.ForeColor = System.Drawing.Color.White;
            this.Menu = this.mainMenu;
            this.Name = "EditPoiForm";
            this.Closed += new System.EventHandler(this.EditPoiForm_Closed);
            this.ResumeLayout(false);

        }

        public POI Poi { get { return poi; } }

        public EditPoiForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the fields from the given POI and keeps a reference to it, so OK edits that object
        /// in place rather than a copy. The add-to selector always starts at its first entry and is
        /// greyed out when enableAddToSelection is false.
        /// </summary>
        public EditPoiForm(POI poi, bool enableAddToSelection)
        {
            InitializeComponent();

            this.poi = poi;

            textBoxName.Text = poi.Name;
            textBoxComment.Text = poi.Comment;            
            textBoxLat.Text = poi.Location.Lat.ToString();
            textBoxLng.Text = poi.Location.Lng.ToString();
            comboBoxAddTo.Enabled = enableAddToSelection;
            comboBoxAddTo.SelectedIndex = 0;
        }

        /// <summary>
        /// Reads 0 or 1 after the full constructor, given the two entries loaded in
        /// InitializeComponent; with the parameterless constructor no index is set, so this reads
        /// -1.
        /// </summary>
        public int AddToSelection { get { return comboBoxAddTo.SelectedIndex; } }
        
        private void menuItemCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Name and comment are copied before the coordinates are parsed, so they stay changed on
        /// the POI even when the coordinates are rejected and the dialog stays open.
        /// </summary>
        private void menuItemOk_Click(object sender, EventArgs e)
        {
            poi.Name = textBoxName.Text;
            poi.Comment = textBoxComment.Text;
            try
            {
                // Commas become dots and invariant culture is used, so "48,5" and "48.5" both
                // parse to 48.5. On any parse failure DialogResult is not set, the location keeps
                // its old value and the form stays open.
                poi.Location = new PointLatLng(double.Parse(textBoxLat.Text.Replace(',', '.'), System.Globalization.NumberFormatInfo.InvariantInfo), double.Parse(textBoxLng.Text.Replace(',', '.'), System.Globalization.NumberFormatInfo.InvariantInfo));
                this.DialogResult = DialogResult.OK;
            }
            catch 
            {
                MessageBox.Show(Translation.NoValidCoordinates);
            }
        }

        /// <summary>
        /// Shared by every text box on the form.
        /// </summary>
        private void textBox_GotFocus(object sender, EventArgs e)
        {
            inputPanel.Enabled = true;
        }

        private void EditPoiForm_Closed(object sender, EventArgs e)
        {
            inputPanel.Enabled = false;
        }
    }
}
