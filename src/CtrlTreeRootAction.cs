/*
 * Declares a delegate type for parameterless methods that return nothing.
 */
namespace Library
{
	public delegate void CtrlTreeRootAction();
}
