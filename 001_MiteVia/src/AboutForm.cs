/*
 * Fills a modal About dialog with the running assembly's version and one of three licence texts
 * taken from the LicenseProtector. The dialog closes when OK is chosen.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace MiteVia
{
    /// <summary>
    /// Shows the program version and the licence state: the licensed e-mail address, the trial,
    /// or a trial that is over.
    /// </summary>
    public class AboutForm : Form
    {
        private MainMenu mainMenu;
        private MenuItem menuItemOk;
        private Label labelTitle;
        private Label labelVersion;
        private Label labelLicense;

        public AboutForm(LicenseProtector licenseProtector)
        {
            InitializeComponent();

            labelVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Licensed is checked first, so a licensed copy never shows a trial text even if
            // TrialTime is also true. When neither flag is set, the trial is over.
            if (licenseProtector.Licensed)
            {
                labelLicense.Text = "Licensed to:\r\n" + licenseProtector.Emailaddress;
            }
            else if (licenseProtector.TrialTime)
            {
                labelLicense.Text = "Trial version";
            }
            else
            {
                labelLicense.Text = "Trial version: the trial period is over.";
            }
        }

        private void menuItemOk_Click(object sender, EventArgs e)
        {
            // Setting DialogResult ends a modal ShowDialog call and hands OK back to the caller.
            this.DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.menuItemOk = new System.Windows.Forms.MenuItem();
            this.labelTitle = new System.Windows.Forms.Label();
            this.labelVersion = new System.Windows.Forms.Label();
            this.labelLicense = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // mainMenu
            // 
            this.mainMenu.MenuItems.Add(this.menuItemOk);
            // 
            // menuItemOk
            // 
            this.menuItemOk.Text = "OK";
            this.menuItemOk.Click += new System.EventHandler(this.menuItemOk_Click);
            // 
            // labelTitle
            // 
            this.labelTitle.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.labelTitle.ForeColor = System.Drawing.Color.White;
            this.labelTitle.Location = new System.Drawing.Point(10, 20);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(460, 56);
            this.labelTitle.Text = "MiteVia";
            this.labelTitle.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // labelVersion
            // 
            this.labelVersion.ForeColor = System.Drawing.Color.White;
            this.labelVersion.Location = new System.Drawing.Point(10, 90);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.Size = new System.Drawing.Size(460, 40);
            this.labelVersion.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // labelLicense
            // 
            this.labelLicense.ForeColor = System.Drawing.Color.White;
            this.labelLicense.Location = new System.Drawing.Point(10, 150);
            this.labelLicense.Name = "labelLicense";
            this.labelLicense.Size = new System.Drawing.Size(460, 90);
            this.labelLicense.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // AboutForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(480, 588);
            this.ControlBox = false;
            this.Controls.Add(this.labelLicense);
            this.Controls.Add(this.labelVersion);
            this.Controls.Add(this.labelTitle);
            this.ForeColor = System.Drawing.Color.White;
            this.Menu = this.mainMenu;
            this.Name = "AboutForm";
            this.Text = "About";
            this.ResumeLayout(false);
        }
    }
}
