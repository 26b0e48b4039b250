// Part of the stand-in for the DevExpress WPF suite: the owned message box.
using System.Windows;

namespace DevExpress.Xpf.WindowsUI
{
    /// <summary>
    /// A message box shown over an owner window.
    /// </summary>
    public static class WinUIMessageBox
    {
        /// <summary>
        /// Shows the text over <paramref name="owner"/> and returns the button the user chose.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return MessageBox.Show(owner, text, caption, button, icon);
        }
    }
}
