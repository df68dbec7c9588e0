// Stand-in for CommunityToolkit.Maui (not served here): UseMauiCommunityToolkit and TouchBehavior,
// the members the app calls. The touch screen (the host) raises a behavior's tap and long press.
namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>The toolkit's services are its popups and alerts, which the app does not use.</summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core.Primitives { }

namespace CommunityToolkit.Maui.Behaviors
{
    using System.Windows.Input;

    public class TouchBehavior : Behavior<VisualElement>
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TouchBehavior));

        public static readonly BindableProperty LongPressCommandProperty =
            BindableProperty.Create(nameof(LongPressCommand), typeof(ICommand), typeof(TouchBehavior));

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public ICommand LongPressCommand
        {
            get => (ICommand)GetValue(LongPressCommandProperty);
            set => SetValue(LongPressCommandProperty, value);
        }

        /// <summary>A touch released before the long-press time: runs Command.</summary>
        internal void HandleTap()
        {
            if (Command?.CanExecute(null) == true)
                Command.Execute(null);
        }

        /// <summary>A touch held past the long-press time: runs LongPressCommand instead of Command.</summary>
        internal void HandleLongPress()
        {
            if (LongPressCommand?.CanExecute(null) == true)
                LongPressCommand.Execute(null);
        }
    }
}
