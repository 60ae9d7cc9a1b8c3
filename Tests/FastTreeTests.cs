/*
 * Tests FastTree's visible-row list, expansion, selection, type-ahead search and keyboard-style
 * moves on small in-memory trees. Node is a leaf unless it is given children or marked Lazy. The
 * Tree subclass feeds characters to OnKeyPress to simulate typing. Create sizes the control, sets
 * the roots and calls ReloadData. List renders each listed node with its depth, where roots have
 * depth 1.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Daldelin.Forms.FastTree;
using Xunit;

namespace Tests
{
	public class FastTreeTests
	{
		class Node : FastTreeNode
		{
			readonly string name;
			internal bool Lazy;

			internal Node(string name, params Node[] children)
			{
				this.name = name;
				// With no children the field is null, so a plain node is a leaf and a Lazy one is
				// expandable but still empty.
				this.children = children.Length > 0 ? children : null;
			}

			public override bool IsExpandable
			{
				get { return this.Lazy || base.IsExpandable; }
			}

			public override string ToString()
			{
				return this.name;
			}
		}

		class Tree : FastTree
		{
			internal void Type(string text)
			{
				foreach (char c in text)
					this.OnKeyPress(new KeyPressEventArgs(c));
			}
		}

		static Tree Create(params Node[] roots)
		{
			var tree = new Tree();
			tree.Size = new System.Drawing.Size(200, 100);
			tree.Roots = roots;
			tree.ReloadData();
			return tree;
		}

		static string List(FastTree tree)
		{
			return string.Join(" ", tree.NodeList.Select(n => n + ":" + n.Depth));
		}

		[Fact]
		public void ListsExpandedNodesInDisplayOrderAndKeepsTheSelection()
		{
			var a2 = new Node("a2", new Node("a21"));
			var a = new Node("a", new Node("a1"), a2);
			a.Expanded = a2.Expanded = true;
			var b = new Node("b", new Node("b1"));
			var tree = Create(a, b);
			// a and a2 are expanded, so a21 appears at depth 3; b stays collapsed, so b1 is not
			// listed.
			Assert.Equal("a:1 a1:2 a2:2 a21:3 b:1", List(tree));
			tree.SelectedNode = b;
			// Collapsing a drops its three descendants from the list, and the selection on b must
			// survive the change.
			tree.Collapse(a);
			Assert.Equal("a:1 b:1", List(tree));
			Assert.Same(b, tree.SelectedNode);
		}

		[Fact]
		public void ExpandLetsBeforeExpandLoadChildren()
		{
			var folder = new Node("folder") { Lazy = true };
			var tree = Create(folder, new Node("file"));
			tree.BeforeExpand += (sender, e) => e.Node.Children = new FastTreeNode[] { new Node("loaded") };
			tree.Expand(folder);
			Assert.Equal("folder:1 loaded:2 file:1", List(tree));
		}

		[Fact]
		public void SelectFiresAfterSelectAndClearsForHiddenNodes()
		{
			var hidden = new Node("hidden");
			var b = new Node("b");
			var tree = Create(new Node("a", hidden), b);
			var selected = new List<FastTreeNode>();
			tree.AfterSelect += (sender, e) => selected.Add(e.Node);
			tree.SelectedNode = b;
			Assert.Same(b, tree.SelectedNode);
			// The target sits under the collapsed a, so the selection becomes null. AfterSelect
			// still reports hidden, as the expected list shows.
			tree.SelectedNode = hidden;
			Assert.Null(tree.SelectedNode);
			tree.SelectedNode = null;
			Assert.Null(tree.SelectedNode);
			Assert.Equal(new FastTreeNode[] { b, hidden, null }, selected);
		}

		[Fact]
		public void TypedLettersSelectTheFirstMatchUntilAPause()
		{
			var alpha = new Node("Alpha");
			var beta = new Node("beta");
			var bravo = new Node("Bravo");
			var tree = Create(alpha, beta, bravo);
			// "b" matches "beta" before "Bravo" regardless of case; "r" extends the prefix to
			// "br", which only Bravo matches. After the 1.1 s pause, "a" starts a new search.
			tree.Type("b");
			Assert.Same(beta, tree.SelectedNode);
			tree.Type("r");
			Assert.Same(bravo, tree.SelectedNode);
			Thread.Sleep(1100);
			tree.Type("a");
			Assert.Same(alpha, tree.SelectedNode);
		}

		[Fact]
		public void MovingPastTheEndsStopsAtTheFirstAndLastRow()
		{
			var nodes = Enumerable.Range(0, 20).Select(i => new Node("n" + i)).ToArray();
			var tree = Create(nodes);
			tree.SelectedNode = nodes[2];
			// Row 2 minus 5 would be -3, so the move stops at row 0; row 0 plus 100 stops at row
			// 19.
			tree.ShiftSelection(-5);
			Assert.Same(nodes[0], tree.SelectedNode);
			tree.ShiftSelection(100);
			Assert.Same(nodes[19], tree.SelectedNode);
		}
	}
}
