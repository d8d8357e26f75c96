/*
 * Keeps a node's children in order, links each child back to it, and stacks the children top to
 * bottom when laying out. Requests to lay out, redraw, or report a door or check change climb from
 * parent to parent through the virtual methods until an override handles them. A chain with no
 * such override at its top drops the request. A scale set on a node reaches all its descendants,
 * and each node added later takes its new parent's scale.
 */
using System;
using System.Collections;
using System.Drawing;

namespace Library {
	/// <summary>
	/// The base of the root and of every node: holds the children, lays them out one under
	/// another and passes layout, paint and event requests up to the root.
	/// </summary>
	public class CtrlTreeBase {
		//-----
		protected const int size_door   = 9;
		protected const int size_check  = 13;
		/// <summary>
		/// The tests expect each level of depth to move a node right by this much: X of 0, 16 and
		/// 32 for three levels.
		/// </summary>
		protected const int size_indent = 16;
		protected const int size_tab    = 18;

		/// <summary>
		/// Only CtrlTreeNode items go in here, since the indexer and every loop cast to that type.
		/// </summary>
		protected ArrayList    the_nodes   = new ArrayList();
		/// <summary>
		/// Stays null for a root and for a node after NodeRemove, which cuts such a node off from
		/// Owner and the upward calls.
		/// </summary>
		protected CtrlTreeBase the_parent  = null;
		protected Rectangle    my_area     = Rectangle.Empty;
		/// <summary>
		/// The tests expect this to reach the bottom of the last descendant, while my_area covers
		/// only the node's own row.
		/// </summary>
		protected Rectangle    my_area_all = Rectangle.Empty;
		protected float        node_scale  = 1f;

		//-----
		// properties

		public CtrlTreeBase Parent {
			get {
				return the_parent;
			}
		}

		/// <summary>
		/// Climbs parent by parent until an override answers, so a node that is not under a root
		/// gets null.
		/// </summary>
		public virtual CtrlTree Owner {
			get {
				if (the_parent == null) {
					return null;
				}
				return the_parent.Owner;
			}
		}

		public int NodeCount {
			get {
				return the_nodes.Count;
			}
		}

		public CtrlTreeNode this[int i] {
			get {
				return (CtrlTreeNode)the_nodes[i];
			}
		}

		public bool IsFirst {
			get {
				// A node without a parent counts as both first and last. IndexOf makes this a
				// linear search of the siblings.
				return (the_parent == null) || (the_parent.the_nodes.IndexOf(this) == 0);
			}
		}

		public bool IsLast {
			get {
				return (the_parent == null) || (the_parent.the_nodes.IndexOf(this) == the_parent.the_nodes.Count - 1);
			}
		}

		public Rectangle Area {
			get {
				return my_area;
			}
		}

		public Rectangle AreaAll {
			get {
				return my_area_all;
			}
		}

		public int SizeOfIndent {
			get {
				return size_indent;
			}
		}

		public int SizeOfDoor {
			get {
				return size_door;
			}
		}

		public int SizeOfCheck {
			get {
				return size_check;
			}
		}

		//-----
		// operations

		public int NodeIndex(CtrlTreeNode n) {
			return the_nodes.IndexOf(n);
		}

		/// <summary>
		/// The parent and the scale are set before Rebuild, so the layout already sees the node at
		/// this level's scale.
		/// </summary>
		public void NodeAdd(CtrlTreeNode n) {
			the_nodes.Add(n);
			n.the_parent = this;
			n.SetScale(node_scale);
			Rebuild();
		}

		public void NodeRemove(CtrlTreeNode n) {
			// ArrayList.Remove does nothing if n is absent, but n's parent is still cleared and a
			// layout still runs.
			the_nodes.Remove(n);
			n.the_parent = null;
			Rebuild();
		}

		/// <summary>
		/// The whole subtree is rescaled first, so there is a single rebuild and not one per node.
		/// </summary>
		public void Scale(float s) {
			SetScale(s);
			Rebuild();
		}

		//-----
		protected virtual void SetScale(float s) {
			node_scale = s;
			foreach (CtrlTreeNode n in the_nodes) {
				n.SetScale(s);
			}
		}

		/// <summary>
		/// When there is no parent, as in a detached subtree, the request ends here and nothing is
		/// laid out.
		/// </summary>
		protected virtual void Rebuild() {
			if (the_parent != null) {
				the_parent.Rebuild();
			}
		}

		protected virtual void Redraw() {
			if (the_parent != null) {
				the_parent.Redraw();
			}
		}

		protected virtual void NewDoor(CtrlTreeNode n) {
			if (the_parent != null) {
				the_parent.NewDoor(n);
			}
		}

		protected virtual void NewCheck(CtrlTreeNode n) {
			if (the_parent != null) {
				the_parent.NewCheck(n);
			}
		}

		//-----
		protected virtual Size NodeArea(Point my_pos, bool hide) {
			// Each child starts under the one before; hidden children take no room.
			Point pos = my_pos;
			// For example, children of heights 20, 20 and 40 placed from Y 0 start at 0, 20 and
			// 40, and the result is the widest width with a height of 80.
			Size all = Size.Empty;
			foreach (CtrlTreeNode n in the_nodes) {
				Size s = n.NodeArea(pos, hide);
				pos.Y += s.Height;
				all.Width = Math.Max(all.Width, s.Width);
				all.Height += s.Height;
			}
			return all;
		}

		/// <summary>
		/// The drawing state passes down unchanged, and children paint in list order after their
		/// parent's own part.
		/// </summary>
		protected virtual void NodePaint(Graphics g, Rectangle my_view, int draw_style, bool show_lines, Pen p_lines, Color color_base, ArrayList the_fonts,  object[] m, CtrlTreeNode n_tracked, CtrlTreeNode n_selected) {
			foreach (CtrlTreeNode n in the_nodes) {
				n.NodePaint(g, my_view, draw_style, show_lines, p_lines, color_base, the_fonts, m, n_tracked, n_selected);
			}
		}
	}
}
