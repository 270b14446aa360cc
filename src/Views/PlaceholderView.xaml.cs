/*
 * Shows an optional title in place of its default text and goes back in navigation history when
 * the back button is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace nordaria.Views
{
	public partial class PlaceholderView : Page
	{
		public PlaceholderView(string title = "")
		{
			InitializeComponent();
			if (!string.IsNullOrEmpty(title))
			{
				TitleText.Text = title;
			}
		}

		private void Back_Click(object sender, RoutedEventArgs e)
		{
			if (NavigationService != null)
			{
				NavigationService.GoBack();
			}
		}
	}
}
