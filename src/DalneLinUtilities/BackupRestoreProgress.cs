/*
 * Shows a small Windows Forms window with one progress bar and a title chosen by the caller.
 * Maximum and Value read and write the bar directly, so callers drive it by setting Value as work
 * advances. NoteCompletion(true), or a click on the bar, closes the window.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Obrefen.CalveLor.BackupRestoreUtil
{
    public class BackupRestoreProgress : Form
    {
        private IContainer components;
        private string Title { get; set; }
        private bool Completed { get; set; }

        public int Maximum
        {
            get
            {
                return this.progressBar1.Maximum;
            }
            set
            {
                this.progressBar1.Maximum = value;
            }
        }

        public int Value
        {
            get
            {
                return this.progressBar1.Value;
            }
            set
            {
                this.progressBar1.Value = value;
            }
        }

        public int Increment { get; set; }

        /// <summary>
        ///  Default constructor
        /// </summary>
        /// <param name="title"></param>
        public BackupRestoreProgress(string title)
            : this  (title, 100)
        {
        }

        /// <summary>
        /// Alternate constructor
        /// </summary>
        /// <param name="title"></param>
        /// <param name="max"></param>
        public BackupRestoreProgress(string title, int max)
        {
            // Title must be set before InitializeComponent, which copies it into the window
            // caption; set afterwards, it would never reach the caption.
            Title = title;
            InitializeComponent();
            Completed = false;
            // This replaces the 200 set in InitializeComponent with the caller's maximum, which is
            // 100 for the one-argument constructor. Any later Value must stay between 0 and this
            // Maximum, or ProgressBar throws ArgumentOutOfRangeException.
            Maximum = max;
            Increment = 0;
            Value = 0;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

#region Windows Form Designer generated code

        System.Windows.Forms.ProgressBar progressBar1;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // ProgressBar
            // 
            this.progressBar1.Location = new System.Drawing.Point(8, 16);
            this.progressBar1.Maximum = 200;
            this.progressBar1.Name = "ProgressBar";
            this.progressBar1.Size = new System.Drawing.Size(264, 24);
            this.progressBar1.Step = 20;
            this.progressBar1.TabIndex = 0;
            this.progressBar1.Click += new System.EventHandler(this.progressBar1_Click);
            // 
            // FormProgress
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(288, 61);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.progressBar1});
            this.Name = "BackupRestoreProgress";
            this.Text = Title;
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Lets the user dismiss the window early by clicking the bar.
        /// </summary>
        protected void progressBar1_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Only true closes the window; false just records the flag and leaves the window open.
        /// </summary>
        public void NoteCompletion(bool complete)
        {
            this.Completed = complete;
            if (complete)
            {
                this.Close();
            }
        }
    }
}
