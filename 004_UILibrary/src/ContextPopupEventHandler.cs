/*
 * Declares the delegate type for handlers that take a sender and a ContextPopupEventArgs.
 */
namespace UILibrary
{
	public delegate void ContextPopupEventHandler( object sender, ContextPopupEventArgs e );

}
