/*
 * Displays a modal connection-error window whose text comes from XAML unless a message is given;
 * the OK button closes it.
 */
using System.Windows;

namespace nordaria.Views;

public partial class ConnectionErrorDialog : Window
{
    public ConnectionErrorDialog(string? message = null)
    {
        InitializeComponent();
        // A null or empty message leaves the text set in XAML unchanged.
        if (!string.IsNullOrEmpty(message))
        {
            MessageText.Text = message;
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    public static void Show(Window owner, string? message = null)
    {
        var dialog = new ConnectionErrorDialog(message);
        if (owner != null)
        {
            dialog.Owner = owner;
        }
        // Blocks the caller until the window closes.
        dialog.ShowDialog();
    }
}
