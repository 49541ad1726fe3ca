using System.ComponentModel;
using System.Drawing;

namespace com.CydaLix.Taskbar.Image
{
    /// <summary>
    /// Swivel SwivelImage class. Canvas on which to draw server provided Images
    /// </summary>
    public partial class SwivelImage
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        private System.Windows.Forms.PictureBox pbTuring;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(SwivelImage));
            this.pbTuring = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pbTuring)).BeginInit();
            this.SuspendLayout();
            // 
            // pbTuring
            // 
            this.pbTuring.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pbTuring.ErrorImage = ((System.Drawing.Image)(resources.GetObject("pbTuring.ErrorImage")));
            this.pbTuring.Image = ((System.Drawing.Image)(resources.GetObject("pbTuring.Image")));
            this.pbTuring.InitialImage = ((System.Drawing.Image)(resources.GetObject("pbTuring.InitialImage")));
            this.pbTuring.Location = new System.Drawing.Point(0, 0);
            this.pbTuring.Name = "pbTuring";
            this.pbTuring.Size = new System.Drawing.Size(300, 81);
            this.pbTuring.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbTuring.TabIndex = 0;
            this.pbTuring.TabStop = false;
            // 
            // SwivelImage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pbTuring);
            this.Name = "SwivelImage";
            this.Size = new System.Drawing.Size(300, 81);
            ((System.ComponentModel.ISupportInitialize)(this.pbTuring)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
