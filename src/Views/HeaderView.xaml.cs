/*
 * A grid-based header exposes a bindable TitleText property that is two-way by default with an
 * empty-string default, and a static change callback copies each new value into TitleLabel.
 */
namespace MideVik.Views;

public partial class HeaderView : Grid
{
    public static BindableProperty TitleTextProperty = BindableProperty.Create(nameof(TitleText), typeof(string), typeof(ContentView), "", BindingMode.TwoWay, null, HandleTitleTextPropertyChanged, null, null, null);

    public HeaderView()
    {
        InitializeComponent();
    }

    public string TitleText
    {
        get => (string)GetValue(TitleTextProperty);
        set
        {
            // Returning early on an unchanged value skips SetValue, so the change callback does
            // not run.
            if (TitleText == value) return;
            SetValue(TitleTextProperty, value);
        }
    }

    private static void HandleTitleTextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var obj = (HeaderView)bindable;

        if (obj is null) return;

        obj.TitleLabel.Text = (string)newValue;
    }
}
