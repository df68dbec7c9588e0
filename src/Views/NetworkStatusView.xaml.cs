/*
 * MAUI content view whose layout and controls come from its XAML markup.
 */
using Microsoft.Maui.Controls;

namespace MideVik.Views
{
	public partial class NetworkStatusView : ContentView
	{
        public NetworkStatusView()
		{
			// Builds the controls declared in the XAML.
			InitializeComponent();
		}
	}
}
