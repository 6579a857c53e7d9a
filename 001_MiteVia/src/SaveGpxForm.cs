/*
 * A dialog that collects a GPX file name and a point interval. The caller reads GpxFileFullPath
 * and Intervall after the Save or Cancel menu item has set the dialog result.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MiteVia
{
    /// <summary>
    /// Asks for the name of the GPX file, which is saved in the log directory, and for the
    /// interval in seconds between the track points written to it.
    /// </summary>
    public class SaveGpxForm : Form
    {
        private string logDirectory;

        private MainMenu mainMenu;
        private MenuItem menuItemOk;
        private MenuItem menuItemCancel;
        private Label labelFileName;
        private TextBox textBoxFileName;
        private Label labelIntervall;
        private NumericUpDown numericUpDownIntervall;

        public SaveGpxForm(string logDirectory)
        {
            InitializeComponent();
            this.logDirectory = logDirectory;
            // The name defaults to the current local time as year-month-day_hour-minute, without
            // an extension.
            textBoxFileName.Text = DateTime.Now.ToString("yyyy-MM-dd_HH-mm");
        }

        /// <summary>
        /// The file in the log directory, with the .gpx extension added when it is missing.
        /// </summary>
        public string GpxFileFullPath
        {
            get
            {
                string name = textBoxFileName.Text;
                // The check ignores case: "trip" becomes "trip.gpx", while "Trip.GPX" is kept
                // unchanged.
                if (!name.EndsWith(".gpx", StringComparison.OrdinalIgnoreCase))
                {
                    name = name + ".gpx";
                }
                // The name is joined to the log directory given to the constructor; it is not
                // checked here for existence or invalid characters.
                return Path.Combine(logDirectory, name);
            }
        }

        /// <summary>
        /// Seconds between the written track points; 0 writes every point.
        /// </summary>
        public int Intervall
        {
            // The control limits the value to 0..3600, starting at 5, so the cast to int cannot
            // overflow.
            get { return (int)numericUpDownIntervall.Value; }
        }

        private void menuItemOk_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
        }

        private void menuItemCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        private void InitializeComponent()
        {
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.menuItemOk = new System.Windows.Forms.MenuItem();
            this.menuItemCancel = new System.Windows.Forms.MenuItem();
            this.labelFileName = new System.Windows.Forms.Label();
            this.textBoxFileName = new System.Windows.Forms.TextBox();
            this.labelIntervall = new System.Windows.Forms.Label();
            this.numericUpDownIntervall = new System.Windows.Forms.NumericUpDown();
            this.SuspendLayout();
            // 
            // mainMenu
            // 
            this.mainMenu.MenuItems.Add(this.menuItemOk);
            this.mainMenu.MenuItems.Add(this.menuItemCancel);
            // 
            // menuItemOk
            // 
            this.menuItemOk.Text = "Save";
            this.menuItemOk.Click += new System.EventHandler(this.menuItemOk_Click);
            // 
            // menuItemCancel
            // 
            this.menuItemCancel.Text = "Cancel";
            this.menuItemCancel.Click += new System.EventHandler(this.menuItemCancel_Click);
            // 
            // labelFileName
            // 
            this.labelFileName.ForeColor = System.Drawing.Color.White;
            this.labelFileName.Location = new System.Drawing.Point(10, 10);
            this.labelFileName.Name = "labelFileName";
            this.labelFileName.Size = new System.Drawing.Size(460, 40);
            this.labelFileName.Text = "GPX file name:";
            // 
            // textBoxFileName
            // 
            this.textBoxFileName.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.textBoxFileName.BackColor = System.Drawing.Color.DimGray;
            this.textBoxFileName.ForeColor = System.Drawing.Color.White;
            this.textBoxFileName.Location = new System.Drawing.Point(10, 52);
            this.textBoxFileName.Name = "textBoxFileName";
            this.textBoxFileName.Size = new System.Drawing.Size(460, 44);
            this.textBoxFileName.TabIndex = 0;
            // 
            // labelIntervall
            // 
            this.labelIntervall.ForeColor = System.Drawing.Color.White;
            this.labelIntervall.Location = new System.Drawing.Point(10, 110);
            this.labelIntervall.Name = "labelIntervall";
            this.labelIntervall.Size = new System.Drawing.Size(460, 40);
            this.labelIntervall.Text = "Interval between points (seconds):";
            // 
            // numericUpDownIntervall
            // 
            this.numericUpDownIntervall.BackColor = System.Drawing.Color.DimGray;
            this.numericUpDownIntervall.ForeColor = System.Drawing.Color.White;
            this.numericUpDownIntervall.Location = new System.Drawing.Point(10, 152);
            this.numericUpDownIntervall.Maximum = new decimal(3600);
            this.numericUpDownIntervall.Minimum = new decimal(0);
            this.numericUpDownIntervall.Name = "numericUpDownIntervall";
            this.numericUpDownIntervall.Size = new System.Drawing.Size(160, 44);
            this.numericUpDownIntervall.TabIndex = 1;
            this.numericUpDownIntervall.Value = new decimal(5);
            // 
            // SaveGpxForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(480, 588);
            this.ControlBox = false;
            this.Controls.Add(this.numericUpDownIntervall);
            this.Controls.Add(this.labelIntervall);
            this.Controls.Add(this.textBoxFileName);
            this.Controls.Add(this.labelFileName);
            this.ForeColor = System.Drawing.Color.White;
            this.Menu = this.mainMenu;
            this.Name = "SaveGpxForm";
            this.Text = "Save track";
            this.ResumeLayout(false);
        }
    }
}
