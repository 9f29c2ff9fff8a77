using System.Windows;

namespace BKScope
{
    /// <summary>
    /// Shows a message to the user in a modal box with an OK button. MessageBox.Show may be called
    /// from the UI thread and from worker threads alike.
    /// </summary>
    public static class BKMessageBox
    {
        public static void ShowDialog(string message)
        {
            MessageBox.Show(message, "BKScope", MessageBoxButton.OK);
        }
    }
}
