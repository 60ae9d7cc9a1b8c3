using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

namespace Daldelin.Forms.FastTree
{
	partial class TreeDisplay
	{
		IContainer components;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
				this.components.Dispose();
			if (disposing)
			{
				this.linesPen.Dispose();
				this.imgPlus.Dispose();
				this.imgMinus.Dispose();
			}
			base.Dispose(disposing);
		}

		void InitializeComponent()
		{
			this.SuspendLayout();
			// TreeDisplay
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.BackColor = SystemColors.Window;
			this.Name = "TreeDisplay";
			this.Paint += this.TreeDisplay_Paint;
			this.ResumeLayout(false);
		}
	}
}
