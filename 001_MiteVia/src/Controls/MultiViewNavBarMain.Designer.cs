namespace MiteVia.Controls
{
    partial class MultiViewNavBarMain
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MultiViewNavBarMain));
            this.buttonOv = new UILibrary.GradientButton();
            this.buttonTrack = new UILibrary.GradientButton();
            this.buttonMap = new UILibrary.GradientButton();
            this.SuspendLayout();
            // 
            // buttonOv
            // 
            this.buttonOv.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.buttonOv.BoarderColor = System.Drawing.Color.Silver;
            this.buttonOv.EndColor = System.Drawing.Color.Black;
            this.buttonOv.EndOffset = 0.46F;
            this.buttonOv.ForeColor = System.Drawing.Color.White;
            this.buttonOv.Image = ((System.Drawing.Image)(resources.GetObject("buttonOv.Image")));
            this.buttonOv.Location = new System.Drawing.Point(251, 3);
            this.buttonOv.Name = "buttonOv";
            this.buttonOv.RoundCorners = true;
            this.buttonOv.Size = new System.Drawing.Size(118, 77);
            this.buttonOv.StartColor = System.Drawing.Color.Gray;
            this.buttonOv.StartOffset = 0.16F;
            this.buttonOv.TabIndex = 5;
            this.buttonOv.Click += new System.EventHandler(this.buttonOv_Click);
            // 
            // buttonTrack
            // 
            this.buttonTrack.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.buttonTrack.BoarderColor = System.Drawing.Color.Silver;
            this.buttonTrack.EndColor = System.Drawing.Color.Black;
            this.buttonTrack.EndOffset = 0.46F;
            this.buttonTrack.ForeColor = System.Drawing.Color.White;
            this.buttonTrack.Image = ((System.Drawing.Image)(resources.GetObject("buttonTrack.Image")));
            this.buttonTrack.Location = new System.Drawing.Point(127, 3);
            this.buttonTrack.Name = "buttonTrack";
            this.buttonTrack.RoundCorners = true;
            this.buttonTrack.Size = new System.Drawing.Size(118, 77);
            this.buttonTrack.StartColor = System.Drawing.Color.Gray;
            this.buttonTrack.StartOffset = 0.16F;
            this.buttonTrack.TabIndex = 4;
            this.buttonTrack.Click += new System.EventHandler(this.buttonTrack_Click);
            // 
            // buttonMap
            // 
            this.buttonMap.BackColor = System.Drawing.Color.Silver;
            this.buttonMap.BoarderColor = System.Drawing.Color.Silver;
            this.buttonMap.EndColor = System.Drawing.Color.DimGray;
            this.buttonMap.EndOffset = 0.46F;
            this.buttonMap.ForeColor = System.Drawing.Color.White;
            this.buttonMap.Image = ((System.Drawing.Image)(resources.GetObject("buttonMap.Image")));
            this.buttonMap.Location = new System.Drawing.Point(3, 3);
            this.buttonMap.Name = "buttonMap";
            this.buttonMap.RoundCorners = true;
            this.buttonMap.Size = new System.Drawing.Size(118, 77);
            this.buttonMap.StartColor = System.Drawing.Color.Silver;
            this.buttonMap.StartOffset = 0.16F;
            this.buttonMap.TabIndex = 3;
            this.buttonMap.Click += new System.EventHandler(this.buttonMap_Click);
            // 
            // MultiViewNavBarMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.Controls.Add(this.buttonOv);
            this.Controls.Add(this.buttonTrack);
            this.Controls.Add(this.buttonMap);
            this.Name = "MultiViewNavBarMain";
            this.Size = new System.Drawing.Size(480, 100);
            this.ResumeLayout(false);

        }

        #endregion

        private UILibrary.GradientButton buttonOv;
        private UILibrary.GradientButton buttonTrack;
        private UILibrary.GradientButton buttonMap;
    }
}
