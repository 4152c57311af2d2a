// Stand-in for WPF's System.Windows.MessageBox, which Linux does not have: lets ProcessUtil.cs compile into the tests.
namespace System.Windows
{
    internal static class MessageBox
    {
        /// <summary>
        /// Does nothing, so code showing a message goes on without waiting.
        /// </summary>
        public static void Show(string messageBoxText, string caption)
        {
        }
    }
}
