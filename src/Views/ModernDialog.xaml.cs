/*
 * Shows a modal message or yes/no dialog and returns the user's choice. The constructor fills in
 * the title and text, labels the buttons from resource strings and hides the second button for
 * plain messages. The public static helpers all route to the private Show, which picks an owner,
 * applies any fixed size and blocks until the window closes. The button handlers record the answer
 * in Result before closing.
 */
using System.Windows;
using System.Windows.Input;

namespace nordaria.Views
{
    public partial class ModernDialog : Window
    {
        /// <summary>
        /// Stays false unless OK/Yes is clicked, so closing the window any other way reads as a no.
        /// </summary>
        public bool Result { get; private set; } = false;

        public ModernDialog(string message, string title, bool isQuestion = false)
        {
            InitializeComponent();
            TitleText.Text = title;
            MessageText.Text = message;

            // In question mode the buttons read Yes and No. Otherwise only the OK button is
            // visible.
            if (isQuestion)
            {
                BtnOk.Content = App.GetResourceString("str_yes");
                BtnCancel.Content = App.GetResourceString("str_no");
                BtnCancel.Visibility = Visibility.Visible;
            }
            else
            {
                BtnOk.Content = App.GetResourceString("str_ok");
                BtnCancel.Visibility = Visibility.Collapsed;
            }

            // Dragging with the left button anywhere on the window moves it. The state check
            // ensures DragMove only runs while that button is held.
            MouseLeftButtonDown += (s, e) => { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); };
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Result = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = false;
            Close();
        }

        /// <summary>
        /// ShowMessage and ShowError both pass false for isQuestion, so they build the same OK-only
        /// dialog. Only ShowQuestion returns a meaningful answer.
        /// </summary>
        public static void ShowMessage(string message, string title, Window owner = null) =>
            Show(message, title, false, owner);

        public static void ShowError(string message, string title, Window owner = null) =>
            Show(message, title, false, owner);

        public static bool ShowQuestion(string message, string title, Window owner = null) =>
            Show(message, title, true, owner);

        public static void ShowMessage(string message, string title, Window owner, double width, double height) => 
            Show(message, title, false, owner, width, height);

        public static void ShowError(string message, string title, Window owner, double width, double height) => 
            Show(message, title, false, owner, width, height);
            
        public static bool ShowQuestion(string message, string title, Window owner, double width, double height) => 
            Show(message, title, true, owner, width, height);


        private static bool Show(string message, string title, bool isQuestion, Window owner, double width = 0, double height = 0)
        {
            // With no owner given, the main window is used only if it exists and is visible;
            // otherwise the dialog opens unowned and uncentred.
            if (owner == null)
            {
                if (Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
                    owner = Application.Current.MainWindow;
            }

            var dlg = new ModernDialog(message, title, isQuestion);
            // A given size replaces the fit to the content.
            if (width > 0)
            {
                // Switching to Manual lets the given Width and Height take effect instead of the
                // content's measured size.
                dlg.SizeToContent = SizeToContent.Manual;
                dlg.Width = width;
                dlg.Height = height;
            }
            if (owner != null)
            {
                dlg.Owner = owner;
                dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            // Blocks until a button click or other close, after which Result holds the answer.
            dlg.ShowDialog();
            return dlg.Result;
        }
    }
}
