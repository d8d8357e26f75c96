/*
 * Declares a delegate taking a CtrlTreeNode, a Rectangle, a Point and the Windows Forms
 * MouseButtons value.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Library
{
	public delegate void EventTreeNodeClick(CtrlTreeNode n, Rectangle node_rectangle, Point mouse_offset, MouseButtons mouse_button);
}
