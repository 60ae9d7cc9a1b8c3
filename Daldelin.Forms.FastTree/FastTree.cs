/*
 * Shows a tree of FastTreeNode roots as a flat list of rows, with its own scroll bars. ReloadData
 * flattens the expanded part of the tree into nodeList. CountNodes first counts the rows, then
 * AddNodes fills them depth first and sets each node's Depth. ReloadData also sizes the vertical
 * bar to that count, and nodeList stays null until it first runs. Selection, expand, collapse and
 * type-ahead search all work on nodeList positions and raise BeforeExpand and AfterSelect.
 * TreeDisplay draws the rows and turns input into calls back here, while the scroll bars drive its
 * FirstRow and XOffset.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Daldelin.Forms.FastTree
{
	public partial class FastTree : UserControl
	{
		public delegate void FastTreeEventHandler(object sender, FastTreeEventArgs e);
		public event FastTreeEventHandler BeforeExpand;
		public event FastTreeEventHandler AfterSelect;

		/// <summary>
		/// nodeList holds the visible nodes flattened in display order; selectedIndex indexes it and
		/// is -1 when the selection is not in it.
		/// </summary>
		FastTreeNode[] roots;
		FastTreeNode[] nodeList;
		int selectedIndex;

		int maxRowWidth;
		DateTime lastKeyPress;
		string typedText = "";

		public FastTree()
		{
			this.InitializeComponent();
			// TreeDisplay reads NodeList and SelectedNode through this link while painting and
			// handling input.
			this.treeDisplay.Tree = this;
			this.treeDisplay.MouseWheel += this.treeDisplay_MouseWheel;
			// With Opaque set, no background is erased; the docked children cover the whole client
			// area.
			this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			this.SetStyle(ControlStyles.UserPaint, true);
			this.SetStyle(ControlStyles.Opaque, true);
		}

		void treeDisplay_MouseWheel(object sender, MouseEventArgs e)
		{
			// Wheel deltas come in steps of 120 per notch, so one notch down (-120) with 3 scroll
			// lines gives delta -3 and moves the top row 3 rows down.
			var delta = e.Delta * SystemInformation.MouseWheelScrollLines / 120;
			var x = this.scrollVert.Value - delta;
			// With Maximum 100 and LargeChange 20, the value stays within 0..80.
			this.scrollVert.Value = Math.Max(0, Math.Min(x, this.scrollVert.Maximum - this.scrollVert.LargeChange));
		}

		public FastTreeNode[] Roots
		{
			get { return this.roots; }
			// Setting the roots does not rebuild the rows; call ReloadData afterwards.
			set { this.roots = value; }
		}

		public FastTreeNode SelectedNode
		{
			get
			{
				return this.nodeList == null || this.selectedIndex >= this.nodeList.Length || this.selectedIndex < 0 ? null : this.nodeList[this.selectedIndex];
			}
			set { this.SelectNode(value); }
		}

		internal void ShiftSelection(int delta)
		{
			if (this.nodeList != null && this.nodeList.Length > 0)
			{
				// The target row is clamped to the list, so from row 3 a delta of -10 selects row
				// 0, and from -1 a delta of 1 selects row 0.
				SelectNode(this.nodeList[Math.Max(0, Math.Min(this.selectedIndex + delta, this.nodeList.Length - 1))]);
				MakeSelectedVisible();
			}
		}

		void MakeSelectedVisible()
		{
			// Scrolls only as far as needed: with Value 10 and LargeChange 20, selecting row 35
			// sets Value to 16, making it the last row shown.
			if (this.selectedIndex < this.scrollVert.Value)
				this.scrollVert.Value = this.selectedIndex;
			else if (this.selectedIndex >= this.scrollVert.Value + this.scrollVert.LargeChange)
				this.scrollVert.Value = this.selectedIndex - this.scrollVert.LargeChange + 1;
		}

		internal FastTreeNode[] NodeList
		{
			get { return this.nodeList; }
		}

		public void ReloadData()
		{
			// The selection follows its node to the node's new row, or is -1 once it is hidden.
			var selected = this.SelectedNode;
			this.InitNodes();
			if (selected != null)
				this.selectedIndex = Array.IndexOf(this.nodeList, selected);
			// The widest row is measured again from zero on the next paint, which brings the
			// horizontal bar back if it is still needed.
			this.maxRowWidth = 0;
			this.pnBottom.Visible = false;
			this.scrollHoriz.Value = 0;
			// LargeChange is the number of whole rows that fit, from 1 up to the row count, and is
			// set before the clamp below uses it.
			this.scrollVert.LargeChange = Math.Max(Math.Min(this.treeDisplay.CountVisibleRows(), this.nodeList.Length), 1);
			// The clamped value never exceeds the current one, so it stays valid before Maximum
			// changes.
			this.scrollVert.Value = Math.Max(Math.Min(this.scrollVert.Value, this.nodeList.Length - this.scrollVert.LargeChange), 0);
			this.scrollVert.Maximum = this.nodeList.Length;
			this.scrollVert.Visible = this.scrollVert.LargeChange < this.scrollVert.Maximum;
			this.treeDisplay.Invalidate();
		}

		public void Expand(FastTreeNode node)
		{
			if (node.IsExpandable)
			{
				// Raised before the flag is set and the rows are rebuilt, so a handler can fill
				// node.Children and they appear in this reload.
				if (this.BeforeExpand != null)
					this.BeforeExpand(this, new FastTreeEventArgs(node));
				node.Expanded = true;
				this.ReloadData();
			}
		}

		public void Collapse(FastTreeNode node)
		{
			if (node.IsExpandable)
			{
				node.Expanded = false;
				this.ReloadData();
			}
		}

		internal void SelectNode(FastTreeNode node)
		{
			// A null or hidden node leaves selectedIndex at -1; AfterSelect still fires, with that
			// node.
			if (this.nodeList != null)
				this.selectedIndex = Array.IndexOf(this.nodeList, node);
			if (this.AfterSelect != null)
				this.AfterSelect(this, new FastTreeEventArgs(node));
			this.treeDisplay.Invalidate();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			if (this.nodeList != null)
			{
				// Only LargeChange and visibility follow the new height; Value and Maximum wait
				// for the next ReloadData.
				this.scrollVert.LargeChange = Math.Max(Math.Min(this.treeDisplay.CountVisibleRows(), this.scrollVert.Maximum), 1);
				this.scrollVert.Visible = this.scrollVert.LargeChange < this.scrollVert.Maximum;
				if (this.pnBottom.Visible)
					this.pnCorner.Visible = this.scrollVert.Visible;
			}
		}

		void InitNodes()
		{
			// CountNodes and AddNodes use the same expanded test, so the array is filled exactly;
			// roots get depth 1.
			this.nodeList = new FastTreeNode[this.CountNodes(this.roots)];
			this.AddNodes(0, this.roots, 1);
		}

		/// <summary>
		/// Returns the next free index, which the caller continues from.
		/// </summary>
		int AddNodes(int idx, FastTreeNode[] nodes, int depth)
		{
			foreach (var node in nodes)
			{
				node.Depth = depth;
				this.nodeList[idx++] = node;
				if (node.IsExpandable && node.Expanded)
					idx = this.AddNodes(idx, node.Children, depth + 1);
			}
			return idx;
		}

		int CountNodes(FastTreeNode[] nodes)
		{
			int count = nodes.Length;
			foreach (var node in nodes)
			{
				if (node.IsExpandable && node.Expanded)
					count += this.CountNodes(node.Children);
			}
			return count;
		}

		/// <summary>
		/// Called on each paint; maxRowWidth only grows between reloads, since GetMaxRowWidth
		/// starts from the previous value.
		/// </summary>
		internal void UpdateHorizScroller(Graphics g)
		{
			this.maxRowWidth = this.treeDisplay.GetMaxRowWidth(g, this.maxRowWidth);
			if (this.maxRowWidth > this.treeDisplay.ClientRectangle.Width)
			{
				this.scrollHoriz.Maximum = this.maxRowWidth;
				// The bottom bar takes height from the display, so LargeChange is recomputed; here
				// the vertical bar can only be turned on, and in the else branch only off.
				if (!this.pnBottom.Visible)
				{
					this.SuspendLayout();
					this.pnBottom.Visible = true;
					this.scrollVert.LargeChange = Math.Max(Math.Min(this.treeDisplay.CountVisibleRows(), this.scrollVert.Maximum), 1);
					if (!this.scrollVert.Visible)
						this.scrollVert.Visible = this.scrollVert.LargeChange < this.scrollVert.Maximum;
					this.pnCorner.Visible = this.scrollVert.Visible;
					this.ResumeLayout();
				}
			}
			else
			{
				this.SuspendLayout();
				this.pnBottom.Visible = false;
				this.scrollVert.LargeChange = Math.Max(Math.Min(this.treeDisplay.CountVisibleRows(), this.scrollVert.Maximum), 1);
				if (this.scrollVert.Visible)
					this.scrollVert.Visible = this.scrollVert.LargeChange < this.scrollVert.Maximum;
				this.ResumeLayout();
			}
			// Set on every paint so it follows resizes of the display.
			this.scrollHoriz.LargeChange = this.treeDisplay.ClientRectangle.Width - 1;
		}

		void scrollVert_ValueChanged(object sender, EventArgs e)
		{
			this.treeDisplay.FirstRow = this.scrollVert.Value;
			this.treeDisplay.Invalidate();
		}

		void scrollHoriz_ValueChanged(object sender, EventArgs e)
		{
			this.treeDisplay.XOffset = this.scrollHoriz.Value;
			this.treeDisplay.Invalidate();
		}

		void FastTree_KeyPress(object sender, KeyPressEventArgs e)
		{
			var now = DateTime.Now;
			// lastKeyPress starts at DateTime.MinValue, so the first key always starts a new
			// search.
			if ((now - this.lastKeyPress).TotalSeconds >= 1.0) // keypress after more than 1 second resets search
				this.typedText = "";
			this.lastKeyPress = now;

			// Typing 'a' then 'b' within a second finds the first shown row starting with "ab", in
			// display order, ignoring case.
			this.typedText += char.ToLower(e.KeyChar);
			if (this.nodeList == null)
				return;
			foreach (var node in this.nodeList)
			{
				if (node.ToString().ToLower().StartsWith(this.typedText))
				{
					this.SelectNode(node);
					this.MakeSelectedVisible();
					break;
				}
			}
		}

		void scrollBar_MouseCaptureChanged(object sender, EventArgs e)
		{
			this.Focus();
		}
	}
}
