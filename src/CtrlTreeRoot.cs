/*
 * Tops the tree and belongs to one CtrlTree. Every request a node sends upward ends here and is
 * handed to the delegates the control gave the constructor. Layout measures the whole tree from
 * the origin, and Paint draws a window of it into a new bitmap for the caller.
 */
using System.Collections;
using System.Drawing;

namespace Library {
	/// <summary>
	/// The top of the tree: it has no parent, belongs to one CtrlTree and reports to it through
	/// the delegates that the control hands in.
	/// </summary>
	public class CtrlTreeRoot : CtrlTreeBase {
		//-----
		private CtrlTree            my_owner;
		private CtrlTreeRootAction  on_rebuild;
		private CtrlTreeRootAction  on_redraw;
		private CtrlTreeRootNotify  on_door;
		private CtrlTreeRootNotify  on_check;
		private ArrayList           the_fonts = new ArrayList();

		//-----
		public CtrlTreeRoot(CtrlTree owner, CtrlTreeRootAction rebuild, CtrlTreeRootAction redraw, CtrlTreeRootNotify door, CtrlTreeRootNotify check) {
			my_owner   = owner;
			on_rebuild = rebuild;
			on_redraw  = redraw;
			on_door    = door;
			on_check   = check;
		}

		public override CtrlTree Owner {
			get {
				return my_owner;
			}
		}

		//-----
		public void Layout() {
			// Children start at the origin with nothing hidden. The tests expect the scroll bar's
			// Maximum to be this height minus one.
			my_area_all = new Rectangle(Point.Empty, NodeArea(Point.Empty, false));
		}

		public Bitmap Paint(Point vpos, Size vsize, int draw_style, bool show_lines, Color color_back, Color color_line, object[] vmap, CtrlTreeNode n_tracked, CtrlTreeNode n_selected) {
			// The bitmap has the size of the view. It belongs to the caller, who must dispose it.
			Bitmap bm = new Bitmap(vsize.Width, vsize.Height);
			Graphics g = Graphics.FromImage(bm);
			Pen p_lines = new Pen(color_line);
			// The back colour travels in the color_base slot, and this root's single font list is
			// shared by every node.
			NodePaint(g, new Rectangle(vpos, vsize), draw_style, show_lines, p_lines, color_back, the_fonts, vmap, n_tracked, n_selected);
			p_lines.Dispose();
			g.Dispose();
			return bm;
		}

		//-----
		protected override void Rebuild() {
			// The delegates are called without a null check, so the constructor needs all four to
			// be set.
			on_rebuild();
		}

		protected override void Redraw() {
			on_redraw();
		}

		protected override void NewDoor(CtrlTreeNode n) {
			on_door(n);
		}

		protected override void NewCheck(CtrlTreeNode n) {
			on_check(n);
		}
	}
}
