using System.Drawing;
using System.Windows.Forms;

namespace Daldelin.Forms.FastTree
{
	partial class FastTree
	{
		System.ComponentModel.IContainer components;
		Panel pnBottom;
		HScrollBar scrollHoriz;
		Panel pnCorner;
		VScrollBar scrollVert;
		TreeDisplay treeDisplay;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
				this.components.Dispose();
			base.Dispose(disposing);
		}

		void InitializeComponent()
		{
			this.pnBottom = new Panel();
			this.scrollHoriz = new HScrollBar();
			this.pnCorner = new Panel();
			this.scrollVert = new VScrollBar();
			this.treeDisplay = new TreeDisplay();
			this.pnBottom.SuspendLayout();
			this.SuspendLayout();
			// pnBottom
			this.pnBottom.Controls.Add(this.scrollHoriz);
			this.pnBottom.Controls.Add(this.pnCorner);
			this.pnBottom.Dock = DockStyle.Bottom;
			this.pnBottom.Location = new System.Drawing.Point(0, 364);
			this.pnBottom.Name = "pnBottom";
			this.pnBottom.Size = new System.Drawing.Size(212, 16);
			this.pnBottom.TabIndex = 1;
			this.pnBottom.Visible = false;
			// scrollHoriz
			this.scrollHoriz.Dock = DockStyle.Bottom;
			this.scrollHoriz.Location = new System.Drawing.Point(0, 0);
			this.scrollHoriz.Name = "scrollHoriz";
			this.scrollHoriz.Size = new System.Drawing.Size(196, 16);
			this.scrollHoriz.TabIndex = 1;
			this.scrollHoriz.ValueChanged += this.scrollHoriz_ValueChanged;
			this.scrollHoriz.MouseCaptureChanged += this.scrollBar_MouseCaptureChanged;
			this.scrollHoriz.KeyPress += this.FastTree_KeyPress;
			// pnCorner
			this.pnCorner.BackColor = SystemColors.Control;
			this.pnCorner.Dock = DockStyle.Right;
			this.pnCorner.Location = new System.Drawing.Point(196, 0);
			this.pnCorner.Name = "pnCorner";
			this.pnCorner.Size = new System.Drawing.Size(16, 16);
			this.pnCorner.TabIndex = 0;
			// scrollVert
			this.scrollVert.Dock = DockStyle.Right;
			this.scrollVert.LargeChange = 50;
			this.scrollVert.Location = new System.Drawing.Point(196, 0);
			this.scrollVert.Name = "scrollVert";
			this.scrollVert.Size = new System.Drawing.Size(16, 364);
			this.scrollVert.TabIndex = 2;
			this.scrollVert.Visible = false;
			this.scrollVert.ValueChanged += this.scrollVert_ValueChanged;
			this.scrollVert.MouseCaptureChanged += this.scrollBar_MouseCaptureChanged;
			this.scrollVert.KeyPress += this.FastTree_KeyPress;
			// treeDisplay
			this.treeDisplay.BackColor = SystemColors.Window;
			this.treeDisplay.Dock = DockStyle.Fill;
			this.treeDisplay.Location = new System.Drawing.Point(0, 0);
			this.treeDisplay.Name = "treeDisplay";
			this.treeDisplay.Size = new System.Drawing.Size(196, 364);
			this.treeDisplay.TabIndex = 3;
			this.treeDisplay.KeyPress += this.FastTree_KeyPress;
			// FastTree
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.BackColor = SystemColors.Control;
			this.Controls.Add(this.treeDisplay);
			this.Controls.Add(this.scrollVert);
			this.Controls.Add(this.pnBottom);
			this.Name = "FastTree";
			this.Size = new System.Drawing.Size(212, 380);
			this.KeyPress += this.FastTree_KeyPress;
			this.pnBottom.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
