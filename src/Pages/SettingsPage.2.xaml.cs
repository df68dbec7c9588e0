using MideVik.PageModels;
using MideVik.Models;
using Microsoft.Maui.Devices;

namespace MideVik.Pages
{
    public partial class SettingsPage : BasePage<SettingsPageModel>
    {
        public SettingsPage()
        {
            // Builds the XAML tree; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
