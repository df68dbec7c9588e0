/*
 * Page model for a help web view. Navigation can set WebSource through a query parameter of the
 * same name. On appearing, the page sets its title and falls back to a fixed default address when
 * no source was given. The Back command navigates one level up the Shell stack.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace MideVik.PageModels
{
    [QueryProperty(nameof(WebSource), nameof(WebSource))]
    public partial class WebViewPageModel : BasePageModel
    {
        /// <summary>
        /// The toolkit generates a notifying WebSource property from this field. QueryProperty
        /// writes to that property.
        /// </summary>
        [ObservableProperty] string webSource;
        public override async Task OnAppearingAsync()
        {
            await base.OnAppearingAsync();
            TitleString = "Help";
            if (String.IsNullOrEmpty(WebSource))
            {
                WebSource = "https://www.vendor.example/products/compressor-systems/midevik/";
            }
        }
        /// <summary>
        /// The toolkit exposes this method as BackCommand for binding.
        /// </summary>
        [RelayCommand]
        private async Task Back()
        { 
            await Shell.Current.GoToAsync("..");
        }
    }
}
