/*
 * Appends Android handler mappings that restyle native controls: buttons lose their ripple color,
 * image buttons and entries get transparent backgrounds, and entries drop keyboard suggestions.
 * Each Modify method registers its mapping on the shared static mapper, so it has to run before
 * the controls it should affect get their handlers; the lambda then runs for each handler. For
 * image buttons backed by a CustomButton, a touch listener turns raw down, up, cancel and move
 * events into OnPressed and OnReleased calls.
 */
using Android.App;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using Microsoft.Maui;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using Google.Android.Material.TextField;
using MideVik.Controls;
using AndroidX.Core.Widget;
using AndroidX.Core.OS;
using Google.Android.Material.Button;
using Microsoft.Maui.Controls;
using Color = Android.Graphics.Color;
using ScrollView = Android.Widget.ScrollView;
using View = Android.Views.View;

namespace MideVik;

public class CustomHandlers
{
    public CustomHandlers()
    {


    }
    public void ModifyScrollView()
    {
        ScrollViewHandler.Mapper.AppendToMapping("ScrollViewCustomization", (handler, view) =>
        {
        });
    }
   
    public void ModifyButton()
    {
        ButtonHandler.Mapper.AppendToMapping("ButtonCustomization", (handler, view) =>
        {
            // Making the ripple color transparent hides the pressed-state ripple; buttons whose
            // background is not a RippleDrawable are left unchanged.
            if (handler.PlatformView.Background is RippleDrawable ripple)
            {
                ripple.SetColor(ColorStateList.ValueOf(Color.Transparent));
            }

        });
    }
    public void ModifyImageButton()
    {
        ImageButtonHandler.Mapper.AppendToMapping("ImageButtonCustomization", (handler, view) =>
        {
            // Padding, foreground, background and tint are all cleared so the native image view
            // shows only its image.
            handler.PlatformView.SetPadding(0, 0, 0, 0);
            handler.PlatformView.SetBackgroundColor(Color.Transparent);
            handler.PlatformView.Foreground = null;
            handler.PlatformView.Background = null;
            handler.PlatformView.BackgroundTintList = ColorStateList.ValueOf(Color.Transparent);
            // Only image buttons that are CustomButton instances get the press and release
            // callbacks below; others keep just the styling.
            var customButton = view as CustomButton;
            if (customButton is null || handler.PlatformView is null)
                return;

            handler.PlatformView.Touch += (sender, args) =>
            {
                if (sender is ImageView imgView)
                {
                    if (args.Event?.Action == MotionEventActions.Down)
                    {
                        customButton.OnPressed();
                        // Stops the parent, such as a scroll view, from intercepting later events
                        // of this gesture, so Move and Up still reach this listener.
                        handler.PlatformView.Parent?.RequestDisallowInterceptTouchEvent(true);
                    }
                    else if (args.Event?.Action == MotionEventActions.Up)
                    {
                        customButton.OnReleased();
                    }
                    else if (args.Event?.Action == MotionEventActions.Cancel)
                    {
                        customButton.OnReleased();
                    }
                    else if (args.Event?.Action == MotionEventActions.Move)
                    {
                        var outRect = new Android.Graphics.Rect();
                        imgView.GetHitRect(outRect);
                        // GetX and GetY are relative to the view, while GetHitRect gives parent
                        // coordinates, so Left and Top are added; a touch at x 10 on a view with
                        // Left 100 is checked at 110.
                        float parentX = args.Event.GetX() + imgView.Left;
                        float parentY = args.Event.GetY() + imgView.Top;
                        bool isInRect = outRect.Contains((int)parentX, (int)parentY);
                        // Dragging off the button releases it even though the gesture goes on.
                        if (!isInRect)
                        {
                            customButton.OnReleased();
                        }
                    }
                    // Leaving the event unhandled lets the view's normal touch processing, such as
                    // click detection, run as well.
                    args.Handled = false;
                }
            };
        });
    }

    public void ModifyEntry()
    {
        EntryHandler.Mapper.AppendToMapping("EntryCustomization", (handler, view) =>
        {
            if (handler.PlatformView is null)
                return;
            // Turning off suggestions removes the underline that the keyboard adds to composing
            // text; the flag is added to the input type that the entry's keyboard set.
            handler.PlatformView.SetRawInputType(handler.PlatformView.InputType | Android.Text.InputTypes.TextFlagNoSuggestions);
            handler.PlatformView.SetCursorVisible(true);
            // Versions before JellyBean get a transparent GradientDrawable as background; later
            // ones clear the background, color and tint instead.
            if (Build.VERSION.SdkInt < BuildVersionCodes.JellyBean)
            {
                var shape = new GradientDrawable();
                shape.SetColor((int)Android.Graphics.Color.Transparent);
                handler.PlatformView.SetBackgroundDrawable(shape);
            }
            else
            {
                handler.PlatformView.Background = null;
                handler.PlatformView.SetBackgroundColor(Android.Graphics.Color.Transparent);

                handler.PlatformView.BackgroundTintList = Android.Content.Res.ColorStateList.ValueOf(Android.Graphics.Color.Transparent);
            }
            // SetPadding takes pixels, so the 20 left inset looks smaller on denser screens.
            handler.PlatformView?.SetPadding(20, 0, 0, 0);
        });
        
    }
}
