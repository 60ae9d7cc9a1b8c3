/*
 * Draws FastTree's flattened rows and turns mouse and keyboard input into calls on it. Each row is
 * max(16, font height) pixels tall, starting FirstRow rows into NodeList and shifted left by
 * XOffset pixels. Each depth level indents 16 pixels, with the plus/minus cell in the node's own
 * column and the text just right of it. Every paint first lets FastTree update its horizontal
 * scroll bar, then draws lines, symbols and text row by row. Tree must be set before the control
 * paints or takes input.
 */
using System;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace Daldelin.Forms.FastTree
{
	partial class TreeDisplay : UserControl
	{
		/// <summary>
		/// Width and height of one indent column and of the plus/minus cell.
		/// </summary>
		const int IMG_WIDTH = 16;
		const int IMG_HEIGHT = 16;

		FastTree tree;
		readonly Image imgPlus, imgMinus;
		int firstRow;
		int xOffset;
		readonly Pen linesPen;

		public TreeDisplay()
		{
			var assembly = Assembly.GetExecutingAssembly();
			this.InitializeComponent();
			this.linesPen = new Pen(Color.Silver, 1);
			this.linesPen.DashStyle = DashStyle.Dot;
			// Both are copied, since an image read from a stream needs that stream open for its
			// lifetime.
			using (var stream = assembly.GetManifestResourceStream("Daldelin.Forms.FastTree.Resources.plus.bmp"))
			using (var loaded = Image.FromStream(stream))
				this.imgPlus = new Bitmap(loaded);
			using (var stream = assembly.GetManifestResourceStream("Daldelin.Forms.FastTree.Resources.minus.bmp"))
			using (var loaded = Image.FromStream(stream))
				this.imgMinus = new Bitmap(loaded);
			this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			this.SetStyle(ControlStyles.UserPaint, true);
			this.SetStyle(ControlStyles.Opaque, true);
			this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			this.SetStyle(ControlStyles.ResizeRedraw, true);
		}

		internal FastTree Tree
		{
			set { this.tree = value; }
		}

		internal int FirstRow
		{
			get { return this.firstRow; }
			set { this.firstRow = value; }
		}

		internal int XOffset
		{
			get { return this.xOffset; }
			set { this.xOffset = value; }
		}

		internal int CountVisibleRows()
		{
			// Rounds down: a 364-pixel-high display with a 13-pixel font uses 16-pixel rows and
			// fits 22 whole rows.
			int rowHeight = Math.Max(IMG_HEIGHT, this.Font.Height);
			return this.ClientRectangle.Height / rowHeight;
		}

		internal int GetMaxRowWidth(Graphics g, int maxRowWidth)
		{
			// Measures only the rows on screen plus one partly shown, so the result depends on the
			// scroll position.
			int rows = Math.Min(this.CountVisibleRows() + 1, this.tree.NodeList.Length - this.firstRow);
			for (int i = 0; i < rows; i++)
			{
				FastTreeNode node = this.tree.NodeList[i + this.firstRow];
				SizeF size = g.MeasureString(node.ToString(), this.Font);
				// Depth 2 with text 50.3 pixels wide gives 82.3, stored as 83.
				size.Width += IMG_WIDTH * node.Depth;
				if (size.Width > maxRowWidth)
					maxRowWidth = (int)Math.Ceiling(size.Width);
			}
			return maxRowWidth;
		}

		/// <summary>
		/// Left empty because Paint fills the whole client area itself.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				int rowHeight = Math.Max(IMG_HEIGHT, this.Font.Height);
				// Uses the same row height as painting, counted from the top of the control.
				int rowIndex = this.firstRow + e.Y / rowHeight;
				if (this.tree.NodeList != null && rowIndex < this.tree.NodeList.Length)
				{
					var node = this.tree.NodeList[rowIndex];
					// Left edge of the plus/minus cell, shifted like the drawing: depth 2 at
					// offset 0 gives 16..31, so a click at 32 or beyond selects and one left of 16
					// does nothing.
					var imgX = (node.Depth - 1) * IMG_WIDTH - this.xOffset;
					if (e.X >= imgX && e.X < imgX + IMG_WIDTH)
					{
						// Expand and Collapse both ignore nodes without children, so a click in an
						// empty cell does nothing.
						if (node.Expanded)
							this.tree.Collapse(node);
						else
							this.tree.Expand(node);
					}
					else if (e.X >= imgX + IMG_WIDTH)
						this.tree.SelectNode(node);
				}
				else
				{
					// A click below the last row clears the selection and raises AfterSelect with
					// null.
					this.tree.SelectNode(null);
				}
			}
			base.OnMouseDown(e);
			this.Focus();
		}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			// Repaints because the selected row's colours depend on Focused.
			this.Invalidate();
		}

		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e);
			this.Invalidate();
		}

		/// <summary>
		/// Arrow keys are taken here, before focus navigation can use them; keyData includes
		/// modifiers, so only the bare keys match.
		/// </summary>
		protected override bool ProcessDialogKey(Keys keyData)
		{
			bool handled = true;
			switch (keyData)
			{
				case Keys.Down:
					this.tree.ShiftSelection(1); break;
				case Keys.Up:
					this.tree.ShiftSelection(-1); break;
				case Keys.Left:
					// Left and Right only collapse or expand the selected node; they never move
					// the selection.
					if (this.tree.SelectedNode != null)
						this.tree.Collapse(this.tree.SelectedNode);
					break;
				case Keys.Right:
					if (this.tree.SelectedNode != null)
						this.tree.Expand(this.tree.SelectedNode);
					break;
				default:
					handled = base.ProcessDialogKey(keyData);
					break;
			}
			return handled;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.PageDown:
					// Moves by one row less than a page: with 22 rows visible, 21 rows down.
					this.tree.ShiftSelection(this.CountVisibleRows() - 1);
					e.Handled = true;
					break;
				case Keys.PageUp:
					this.tree.ShiftSelection(1 - this.CountVisibleRows());
					e.Handled = true;
					break;
				default:
					base.OnKeyDown(e);
					break;
			}
		}

		void TreeDisplay_Paint(object sender, PaintEventArgs e)
		{
			using (var br = new SolidBrush(this.BackColor))
				e.Graphics.FillRectangle(br, this.ClientRectangle);
			// Black border along the top and left edges.
			e.Graphics.DrawLine(Pens.Black, 0, 0, this.Width, 0);
			e.Graphics.DrawLine(Pens.Black, 0, 0, 0, this.Height);
			if (this.tree != null && this.tree.NodeList != null)
			{
				this.tree.UpdateHorizScroller(e.Graphics);
				this.PaintNodes(e.Graphics);
			}
		}

		void PaintNodes(Graphics g)
		{
			// The extra row covers a partly shown bottom row, capped at the rows left after
			// FirstRow.
			int rows = Math.Min(this.CountVisibleRows() + 1, this.tree.NodeList.Length - this.firstRow);
			int rowHeight = Math.Max(IMG_HEIGHT, this.Font.Height);
			// Horizontal scrolling shifts the whole drawing; ResetTransform below undoes it.
			if (this.xOffset != 0)
				g.TranslateTransform(-this.xOffset, 0);
			// y starts 2 pixels down, below the border line.
			int i = 0, y = 2;
			while (i < rows)
			{
				FastTreeNode node = this.tree.NodeList[this.firstRow + i];
				bool notLast = i + 1 < rows;
				// A connector goes up unless this is the top row on screen, and down when the next
				// row has the same depth.
				PaintLines(g, rowHeight, y, node, i > 0, notLast && (this.tree.NodeList[this.firstRow + i + 1].Depth == node.Depth), notLast);
				if (node.IsExpandable)
					PaintPlusMinusSymbol(g, rowHeight, y, node);
				PaintText(g, y, node);
				i++;
				y += rowHeight;
			}
			g.ResetTransform();
		}

		void PaintLines(Graphics g, int rowHeight, int y, FastTreeNode node, bool lineUp, bool lineDown, bool notLast)
		{
			// The centre of the node's own column: depth 2 gives 16 + 8 = 24.
			int x = (IMG_WIDTH * (node.Depth - 1)) + (IMG_WIDTH / 2);
			int middle = y + (rowHeight / 2);
			// Spans the full row when the line goes both up and down; otherwise half a row, from
			// the top or from the middle.
			int downLen = lineUp && lineDown ? rowHeight : rowHeight / 2;
			var top = lineUp ? y : middle;
			g.DrawLine(this.linesPen, x, top, x, top + downLen);
			g.DrawLine(this.linesPen, x, middle, x + (IMG_WIDTH / 2), middle);
			// Ancestor columns get lines joining the rows around this one, 16 pixels apart
			// leftwards: depth 3 adds lines at x 24 and 8; the last row drawn gets none.
			if (notLast)
			{
				for (int i = 1; i < node.Depth; i++)
				{
					x -= IMG_WIDTH;
					g.DrawLine(this.linesPen, x, top, x, top + rowHeight);
				}
			}
		}

		void PaintPlusMinusSymbol(Graphics g, int rowHeight, int y, FastTreeNode node)
		{
			Image img = node.Expanded ? this.imgMinus : this.imgPlus;
			// Centres the image horizontally in the node's 16-pixel column and vertically in the
			// row.
			g.DrawImage(img, IMG_WIDTH * (node.Depth - 1) + (IMG_WIDTH - img.Width) / 2, y + ((rowHeight - img.Height) / 2), img.Width, img.Height);
		}

		void PaintText(Graphics g, int y, FastTreeNode node)
		{
			string text = node.ToString();
			if (this.tree.SelectedNode == node)
			{
				SizeF size = g.MeasureString(text, this.Font);
				// Text starts right of the node's column, 16 pixels per depth level.
				int width = IMG_WIDTH * node.Depth;
				Brush backBrush, foreBrush;
				// Highlight colours only while the display has focus; otherwise the text sits on a
				// Control-coloured box.
				if (this.Focused)
				{
					backBrush = SystemBrushes.Highlight;
					foreBrush = SystemBrushes.HighlightText;
				}
				else
				{
					backBrush = SystemBrushes.Control;
					foreBrush = SystemBrushes.WindowText;
				}
				g.FillRectangle(backBrush, width, y, size.Width, size.Height);
				g.DrawString(text, this.Font, foreBrush, width, y);
			}
			else
			{
				g.DrawString(text, this.Font, SystemBrushes.WindowText, IMG_WIDTH * node.Depth, y);
			}
		}

	}
}
