/*
 * MAUI content view whose constructor builds its controls from the paired XAML markup.
 */
using Microsoft.Maui.Controls;

namespace MideVik.Views {
    public partial class StatusView : ContentView {
        public StatusView() {
            InitializeComponent();
        }
    }
}
