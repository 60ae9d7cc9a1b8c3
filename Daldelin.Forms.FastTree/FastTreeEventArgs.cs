/*
 * Carries the node that a FastTree BeforeExpand or AfterSelect event concerns.
 */
using System;

namespace Daldelin.Forms.FastTree
{
	public class FastTreeEventArgs : EventArgs
	{
		readonly FastTreeNode node;

		public FastTreeEventArgs(FastTreeNode node)
		{
			this.node = node;
		}

		public FastTreeNode Node
		{
			get { return this.node; }
		}
	}
}
