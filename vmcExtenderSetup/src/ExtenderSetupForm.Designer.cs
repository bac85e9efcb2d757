namespace vmcExtenderSetup
{
    partial class ExtenderSetupForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.netflixBrowser = new System.Windows.Forms.WebBrowser();
            this.netflixBrowser.ScriptErrorsSuppressed = true;
            this.SuspendLayout();
            // 
            // netflixBrowser
            // 
            this.netflixBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.netflixBrowser.Location = new System.Drawing.Point(0, 0);
            this.netflixBrowser.MinimumSize = new System.Drawing.Size(20, 20);
            this.netflixBrowser.Name = "netflixBrowser";
            this.netflixBrowser.Size = new System.Drawing.Size(695, 416);
            this.netflixBrowser.TabIndex = 0;
            // 
            // ExtenderSetupForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(695, 416);
            this.Controls.Add(this.netflixBrowser);
            this.Name = "ExtenderSetupForm";
            this.Text = "vmcNetFlix Movie Viewer Setup";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Shown += new System.EventHandler(this.ExtenderSetupForm_Shown);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.WebBrowser netflixBrowser;
    }
}
