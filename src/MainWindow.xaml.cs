using System;
using System.Windows;
using System.Windows.Input;

namespace nordaria
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Raised on Escape before the window goes back a page; a view that handles the key itself
        /// sets EscapeHandledByView.
        /// </summary>
        public event Action? OnGlobalEscapePressed;
        public bool EscapeHandledByView { get; set; }

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            EscapeHandledByView = false;
            OnGlobalEscapePressed?.Invoke();
            if (EscapeHandledByView) e.Handled = true;
            else if (MainFrame.CanGoBack)
            {
                MainFrame.GoBack();
                e.Handled = true;
            }
        }
    }
}
