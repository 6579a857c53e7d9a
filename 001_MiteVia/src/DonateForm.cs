/*
 * A plain notice form that asks for a donation after the trial. Its only menu item closes it, and
 * with ControlBox off that menu is the way out.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiteVia
{
    /// <summary>
    /// Shown at start when there is no licence and the trial period is over. Closing it goes on
    /// to the program.
    /// </summary>
    public class DonateForm : Form
    {
        private MainMenu mainMenu;
        private MenuItem menuItemClose;
        private Label labelTitle;
        private Label labelText;

        public DonateForm()
        {
            InitializeComponent();
        }

        private void menuItemClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void InitializeComponent()
        {
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.menuItemClose = new System.Windows.Forms.MenuItem();
            this.labelTitle = new System.Windows.Forms.Label();
            this.labelText = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // mainMenu
            // 
            this.mainMenu.MenuItems.Add(this.menuItemClose);
            // 
            // menuItemClose
            // 
            this.menuItemClose.Text = "Close";
            this.menuItemClose.Click += new System.EventHandler(this.menuItemClose_Click);
            // 
            // labelTitle
            // 
            this.labelTitle.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.labelTitle.ForeColor = System.Drawing.Color.White;
            this.labelTitle.Location = new System.Drawing.Point(10, 20);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(460, 56);
            this.labelTitle.Text = "Please donate";
            this.labelTitle.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // labelText
            // 
            this.labelText.ForeColor = System.Drawing.Color.White;
            this.labelText.Location = new System.Drawing.Point(10, 90);
            this.labelText.Name = "labelText";
            this.labelText.Size = new System.Drawing.Size(460, 300);
            this.labelText.Text = "The trial period of MiteVia is over. If you like the program, please support it with a donation.";
            // 
            // DonateForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(480, 588);
            this.ControlBox = false;
            this.Controls.Add(this.labelText);
            this.Controls.Add(this.labelTitle);
            this.ForeColor = System.Drawing.Color.White;
            this.Menu = this.mainMenu;
            this.Name = "DonateForm";
            this.Text = "MiteVia";
            this.ResumeLayout(false);
        }
    }
}
