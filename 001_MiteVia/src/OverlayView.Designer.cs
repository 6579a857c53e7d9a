using MiteVia.Controls;
using UILibrary;

namespace MiteVia
{
    partial class OverlayView
    {
        private System.ComponentModel.IContainer components;
        private OverlayListView overlayListView;
        private GradientPanel gradientPanelDetails;
        private TransparentLabel transparentLabel1;
        private TransparentLabel transparentLabelTime;
        private TransparentLabel transparentLabelDistance;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OverlayView));
            this.gradientPanelDetails = new GradientPanel();
            this.transparentLabelTime = new TransparentLabel();
            this.transparentLabelDistance = new TransparentLabel();
            this.transparentLabel1 = new TransparentLabel();
            this.overlayListView = new OverlayListView();
            this.gradientPanelDetails.SuspendLayout();
            this.SuspendLayout();
            // 
            // gradientPanelDetails
            // 
            resources.ApplyResources(this.gradientPanelDetails, "gradientPanelDetails");
            this.gradientPanelDetails.BoarderColor = System.Drawing.Color.DimGray;
            this.gradientPanelDetails.Controls.Add(this.transparentLabelTime);
            this.gradientPanelDetails.Controls.Add(this.transparentLabelDistance);
            this.gradientPanelDetails.Controls.Add(this.transparentLabel1);
            this.gradientPanelDetails.EndColor = System.Drawing.Color.Silver;
            this.gradientPanelDetails.Name = "gradientPanelDetails";
            this.gradientPanelDetails.RoundCorners = true;
            this.gradientPanelDetails.StartColor = System.Drawing.Color.White;
            // 
            // transparentLabelTime
            // 
            resources.ApplyResources(this.transparentLabelTime, "transparentLabelTime");
            this.transparentLabelTime.ForeColor = System.Drawing.Color.Black;
            this.transparentLabelTime.Name = "transparentLabelTime";
            this.transparentLabelTime.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // transparentLabelDistance
            // 
            resources.ApplyResources(this.transparentLabelDistance, "transparentLabelDistance");
            this.transparentLabelDistance.ForeColor = System.Drawing.Color.Black;
            this.transparentLabelDistance.Name = "transparentLabelDistance";
            this.transparentLabelDistance.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // transparentLabel1
            // 
            resources.ApplyResources(this.transparentLabel1, "transparentLabel1");
            this.transparentLabel1.ForeColor = System.Drawing.Color.Black;
            this.transparentLabel1.Name = "transparentLabel1";
            // 
            // overlayListView
            // 
            resources.ApplyResources(this.overlayListView, "overlayListView");
            this.overlayListView.BackColor = System.Drawing.Color.LightSteelBlue;
            this.overlayListView.ForeColor = System.Drawing.Color.Black;
            this.overlayListView.ItemHeight = 80;
            this.overlayListView.Name = "overlayListView";
            this.overlayListView.ToggleSelection = true;
            this.overlayListView.SelectedIndexChanged += new System.EventHandler(this.overlayListView_SelectedIndexChanged);
            // 
            // OverlayView
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            resources.ApplyResources(this, "$this");
            this.BackColor = System.Drawing.Color.LightSteelBlue;
            this.Controls.Add(this.gradientPanelDetails);
            this.Controls.Add(this.overlayListView);
            this.ForeColor = System.Drawing.Color.Black;
            this.Name = "OverlayView";
            this.gradientPanelDetails.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
