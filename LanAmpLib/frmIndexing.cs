/*
 * Progress window for folder indexing: a status line, a location caption with a folder or file
 * line, a per-phase progress bar and a total bar in the status strip. Its access methods each set
 * one control and repaint it at once with Update. They touch controls directly, so an indexing
 * thread must reach them through Invoke or BeginInvoke, using the delegate types declared here.
 */
namespace LANamp
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	public class frmIndexing : System.Windows.Forms.Form
	{
		#region Variables

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		//Instance fields
		private System.Windows.Forms.Label labLocation;
		private System.Windows.Forms.Label labStatusDesc;
		/// <summary>
		/// These three are protected internal so other classes in the assembly can reach them;
		/// PlayList sets labStatus.Text before calling Show.
		/// </summary>
		protected internal System.Windows.Forms.Label labFolder;
		protected internal System.Windows.Forms.Label labStatus;
		protected internal System.Windows.Forms.ProgressBar pbProgress;

		#endregion
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.labLocation = new System.Windows.Forms.Label();
            this.labStatusDesc = new System.Windows.Forms.Label();
            this.labFolder = new System.Windows.Forms.Label();
            this.labStatus = new System.Windows.Forms.Label();
            this.pbProgress = new System.Windows.Forms.ProgressBar();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.totalProgressLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.pbTotalProgress = new System.Windows.Forms.ToolStripProgressBar();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            //
            // labLocation
            //
            this.labLocation.AutoSize = true;
            this.labLocation.Location = new System.Drawing.Point(1, 32);
            this.labLocation.Name = "labLocation";
            this.labLocation.Size = new System.Drawing.Size(79, 13);
            this.labLocation.TabIndex = 0;
            this.labLocation.Text = "Indexing folder:";
            //
            // labStatusDesc
            //
            this.labStatusDesc.AutoSize = true;
            this.labStatusDesc.Location = new System.Drawing.Point(1, 9);
            this.labStatusDesc.Name = "labStatusDesc";
            this.labStatusDesc.Size = new System.Drawing.Size(40, 13);
            this.labStatusDesc.TabIndex = 1;
            this.labStatusDesc.Text = "Status:";
            //
            // labFolder
            //
            this.labFolder.Location = new System.Drawing.Point(86, 32);
            this.labFolder.Name = "labFolder";
            this.labFolder.Size = new System.Drawing.Size(353, 13);
            this.labFolder.TabIndex = 2;
            //
            // labStatus
            //
            this.labStatus.Location = new System.Drawing.Point(86, 9);
            this.labStatus.Name = "labStatus";
            this.labStatus.Size = new System.Drawing.Size(353, 13);
            this.labStatus.TabIndex = 3;
            this.labStatus.Click += new System.EventHandler(this.labStatus_Click);
            //
            // pbProgress
            //
            this.pbProgress.Location = new System.Drawing.Point(4, 54);
            this.pbProgress.Name = "pbProgress";
            this.pbProgress.Size = new System.Drawing.Size(435, 20);
            this.pbProgress.Step = 1;
            this.pbProgress.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.pbProgress.TabIndex = 4;
            //
            // statusStrip
            //
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.totalProgressLabel,
            this.pbTotalProgress});
            this.statusStrip.Location = new System.Drawing.Point(0, 81);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(442, 22);
            this.statusStrip.SizingGrip = false;
            this.statusStrip.TabIndex = 9;
            //
            // totalProgressLabel
            //
            this.totalProgressLabel.Name = "totalProgressLabel";
            this.totalProgressLabel.Size = new System.Drawing.Size(83, 17);
            this.totalProgressLabel.Text = "Total progress: ";
            //
            // pbTotalProgress
            //
            this.pbTotalProgress.Maximum = 200;
            this.pbTotalProgress.Name = "pbTotalProgress";
            this.pbTotalProgress.Size = new System.Drawing.Size(354, 16);
            this.pbTotalProgress.Step = 1;
            this.pbTotalProgress.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            //
            // frmIndexing
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(442, 103);
            this.ControlBox = false;
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.pbProgress);
            this.Controls.Add(this.labStatus);
            this.Controls.Add(this.labFolder);
            this.Controls.Add(this.labStatusDesc);
            this.Controls.Add(this.labLocation);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmIndexing";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Indexing music...";
            this.Activated += new System.EventHandler(this.frmIndexing_Activated);
            this.Load += new System.EventHandler(this.frmIndexing_Load);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
		#endregion

        #region Constructors

        public frmIndexing()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}
		#endregion

		#region Access Methods
		public void UpdateStatus(string newStatus)
		{								
			labStatus.Text = newStatus;
			labStatus.Update();
		}

		public void UpdateFolder(string newFolder)
		{								
			labFolder.Text = newFolder;
			labFolder.Update();		
		}

		/// <summary>
		/// Expects a value from 0 to 200, the total bar's Maximum set in InitializeComponent.
		/// </summary>
		public void SetTotalProgress(int progress)
		{
			this.pbTotalProgress.Value = progress;
			this.statusStrip.Update();
		}

		public void UpdateLocation(string text)
		{
			labLocation.Text = text;
			labLocation.Update();	
		}

		/// <summary>
		/// The value must lie between 0 and the Maximum set by ResetProgress, or the ProgressBar
		/// throws.
		/// </summary>
		public void SetProgress(int progress)
		{
			pbProgress.Value = progress;
			pbProgress.Update();
		}

		/// <summary>
		/// Switches from marquee to a normal bar and sets the range; the current Value is left as
		/// it was.
		/// </summary>
		public void ResetProgress(int maxValue)
		{
			this.pbProgress.Style = ProgressBarStyle.Continuous;
			pbProgress.Maximum = maxValue;
			this.Update();
		}

		/// <summary>
		/// Marquee style shows activity without a value; PlayList uses it while the new list is
		/// sorted.
		/// </summary>
		public void MarqueeProgress()
		{
			this.pbProgress.Style = ProgressBarStyle.Marquee;
			this.pbProgress.Update();
		}
		#endregion

		#region Entity Event Handlers
		private void frmIndexing_Activated(object sender, System.EventArgs e)
		{
			this.Update();
		}
		#endregion

		#region Other Event Handlers

		private void labStatus_Click(object sender, System.EventArgs e)
		{
		
		}

		private void progressBar1_Click(object sender, System.EventArgs e)
		{
		
		}
		#endregion

		#region Other Methods
		private void frmIndexing_Load(object sender, System.EventArgs e)
		{
		
		}
		#endregion

		#region Datatypes

		/// <summary>
		/// Delegate types whose signatures match the access methods, for marshalling calls onto the
		/// form's thread.
		/// </summary>
		public delegate void UpdateStatusEvent(string newStatus);
		public delegate void UpdateFolderEvent(string newFolder);
		public delegate void UpdateLocationEvent(string newLocation);
		public delegate void SetProgresEvent(int progress);
		public delegate void ResetProgressEvent(int maxValue);
		public delegate void MarqueeProgressEvent();

		#endregion

		private System.Windows.Forms.StatusStrip statusStrip;
		private System.Windows.Forms.ToolStripStatusLabel totalProgressLabel;
		private System.Windows.Forms.ToolStripProgressBar pbTotalProgress;
	}
}
