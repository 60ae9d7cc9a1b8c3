/*
 * Holds a node's children, expanded flag and row depth; FastTree overwrites the depth each time it
 * flattens the tree. Subclasses can override GetNumberOfChildren so a node is expandable before
 * Children is filled; its row text is ToString.
 */
namespace Daldelin.Forms.FastTree
{
	public class FastTreeNode
	{
		protected FastTreeNode[] children;
		bool expanded;
		int depth;

		public FastTreeNode()
		{
			this.depth = 1;
		}

		public FastTreeNode[] Children
		{
			get { return this.children; }
			set { this.children = value; }
		}

		public bool Expanded
		{
			get { return this.expanded; }
			set { this.expanded = value; }
		}

		public int Depth
		{
			get { return this.depth; }
			set { this.depth = value; }
		}

		public virtual bool IsExpandable
		{
			get { return this.GetNumberOfChildren() > 0; }
		}

		public virtual int GetNumberOfChildren()
		{
			return this.children == null ? 0 : this.children.Length;
		}
	}
}
