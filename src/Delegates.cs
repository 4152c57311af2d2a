/*
 * Declares a parameterless, void-returning delegate type for simple notification callbacks.
 */
namespace ServerDiagnostics
{
	public delegate void Notify();
}
