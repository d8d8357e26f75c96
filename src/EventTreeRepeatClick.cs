/*
 * Declares a delegate type for methods that take one CtrlTreeNode and return nothing.
 */
namespace Library
{
	public delegate void EventTreeRepeatClick(CtrlTreeNode n);
}
