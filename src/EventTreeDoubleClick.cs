/*
 * Declares a delegate type for methods receiving one CtrlTreeNode and returning nothing.
 */
namespace Library
{
	public delegate void EventTreeDoubleClick(CtrlTreeNode n);
}
