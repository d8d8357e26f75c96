/*
 * Declares a delegate type for methods with no parameters and no return value.
 */
namespace Library
{
	public delegate void EventTreeScrolled();
}
