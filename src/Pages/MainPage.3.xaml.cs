using CommunityToolkit.Maui.Alerts;
using Plugin.Firebase.Analytics;
using Plugin.Firebase.Crashlytics;
using MideVik.PageModels;

namespace MideVik.Pages;

public partial class MainPage : BasePage<MainPageModel>
{
   
    /// <summary>
    /// Binding context comes from BasePage&lt;MainPageModel&gt;, not from this constructor.
    /// </summary>
    public MainPage()
    {
        // Must run first so XAML-declared controls exist before use.
        InitializeComponent();
    }

}
