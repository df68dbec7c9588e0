/*
 * A button that drops to 0.60 opacity while pressed and returns to full opacity on release, on
 * Android only; on other platforms both handlers do nothing.
 */
namespace MideVik.Views;

public partial class MyButton : Button
{
    public MyButton()
	{
        InitializeComponent();
    }

    void Button_OnPressed(object sender, EventArgs e)
    {
        if (sender is Button button && Device.RuntimePlatform == "Android")
        {
            button.Opacity = 0.60;
        }
    }

    void Button_OnReleased(object sender, EventArgs e)
    {
        if (sender is Button button && Device.RuntimePlatform == "Android")
        {
            button.Opacity = 1;
        }
    }
}
