/*
 * Provides a generic MAUI page that binds a page model, hides the Shell navigation bar and turns
 * off the iOS safe area, then pads content itself from the device's safe-area insets. Lifecycle
 * and navigation overrides call the model's synchronous hook first, then post its async
 * counterpart to the main thread without awaiting it. The model stays attached until Unloaded,
 * which disposes it and clears both references, after which every override skips the model.
 */
using MideVik.Utils;

namespace MideVik.Pages
{
    /// <summary>
    /// T must derive from BasePageModel so the lifecycle hooks, Dispose and the padding properties
    /// used below exist on it.
    /// </summary>
    public abstract class BasePage<T> : ContentPage
        where T : PageModels.BasePageModel
    {
        private T ViewModel { get; set; }
        public bool IsBackDisabled { get; set; } = false;

        public BasePage(T viewModel, string pageTitle)
        {
            this.Loaded += BasePage_Loaded;
            this.Unloaded += BasePage_Unloaded;
            // The private ViewModel and BindingContext hold the same instance, and Unloaded clears
            // both.
            BindingContext = ViewModel = viewModel;
            Title = pageTitle;
 
            Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Microsoft.Maui.Controls.PlatformConfiguration.iOS>(), false);
            Shell.SetNavBarIsVisible(this, false); // Hide navigation bar
            // Binds the page's IsEnabled to the model's IsEnabled two-way, so the values
            // OnAppearing and OnDisappearing assign flow back into the model.
            this.SetBinding(Microsoft.Maui.Controls.VisualElement.IsEnabledProperty, new Microsoft.Maui.Controls.Binding("IsEnabled", Microsoft.Maui.Controls.BindingMode.TwoWay));

        }

        ~BasePage()
        {
            Logger.Console("BasePage Disposed");
        }

        /// <summary>
        /// Disposes the model and detaches it, then unsubscribes so the handler runs at most once.
        /// </summary>
        private void BasePage_Unloaded(object sender, System.EventArgs e)
        {
			Logger.Console("BasePage Unloaded");
			if (ViewModel != null)
			{
				ViewModel.Dispose();
			}
			ViewModel = null;
            BindingContext = null;
            Unloaded -= BasePage_Unloaded;
		}

        /// <summary>
        /// Returning true marks the back press as handled and blocks back navigation, while false
        /// lets the default behaviour run.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return IsBackDisabled;
        }

        private void BasePage_Loaded(object sender, EventArgs e)
        {
            Loaded -= BasePage_Loaded; // Unsubscribe
        }

        protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
        {
			base.OnNavigatedFrom(args);
            if (ViewModel != null)
            {
				// The synchronous hook runs before this override returns, and the async one is
				// queued to run later on the main thread.
				ViewModel.OnNavigatedFrom(args);
                // Ensure that the Task is not blocked when waiting
                MainThread.BeginInvokeOnMainThread(async () => await ViewModel.OnNavigatedFromAsync(args));
            }
		}
        protected override void OnNavigatedTo(NavigatedToEventArgs args)
        {
			base.OnNavigatedTo(args);
			if (ViewModel != null)
            {
				ViewModel.OnNavigatedTo(args);
                // Ensure that the Task is not blocked when waiting
                MainThread.BeginInvokeOnMainThread(async () => await ViewModel.OnNavigatedToAsync(args));
			}
		}

        protected override void OnNavigatingFrom(NavigatingFromEventArgs args)
        {
			base.OnNavigatingFrom(args);
            if (ViewModel != null)
            {
				ViewModel.OnNavigatingFrom(args);
                // Ensure that the Task is not blocked when waiting
                MainThread.BeginInvokeOnMainThread(async () => await ViewModel.OnNavigatingFromAsync(args));
			}
		}

        protected override void OnAppearing()
        {
            base.OnAppearing();
            this.IsEnabled = true;
            if (ViewModel != null)
            {
                // Equal sizes are skipped, for example both -1 before the first layout, so padding
                // is only computed for a real width and height.
                if (Width != Height)
                {
                    SetMargins(Width, Height);
                }
                ViewModel.OnAppearing();
                // Ensure that the Task is not blocked when waiting
                MainThread.BeginInvokeOnMainThread(async () => await ViewModel.OnAppearingAsync());
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            this.IsEnabled = false;
            if (ViewModel != null)
            {
                ViewModel.OnDisappearing();
                // Ensure that the Task is not blocked when waiting
                MainThread.BeginInvokeOnMainThread(async () => await ViewModel.OnDisappearingAsync());
            }
        }
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            MainThread.BeginInvokeOnMainThread(async() =>
            {
                // The one-millisecond delay pushes the padding update past the current size
                // callback, and a null BindingContext means the page was already unloaded.
                await Task.Delay(1);
                if (width == height || BindingContext == null)
                {
                    return;
                }
                SetMargins(width, height);
            });
        }

        /// <summary>
        /// Taller-than-wide counts as portrait and sets top and bottom padding from the insets.
        /// Otherwise only the side matching the orientation gets an inset, for example with
        /// LandscapeRight and insets.Right 44 the result is LeftPadding 0 and RightPadding
        /// (0,0,44,0).
        /// </summary>
        void SetMargins(double width, double height)
        {
            try
            {
                // Reads the model from BindingContext rather than the field, so this does nothing
                // once Unloaded has cleared it.
                if (this.BindingContext is PageModels.BasePageModel vm)
                {
                    var rotation = Helpers.ServiceHelper.GetService<Interfaces.IRotation>();
                    var insets = rotation.GetSafeArea();
                    var orientation = rotation.GetCurrentOrientation();
                    if (height > width)
                    {
                        if (orientation == Interfaces.Orientation.PortraitUp)
                        {
                            vm.TopPadding = new Thickness(0, insets.Top, 0, 0);
                            vm.BottomPadding = new Thickness(0, 0, 0, insets.Bottom);
                        }
                        else
                        {
                            vm.TopPadding = new Thickness(0, insets.Top, 0, 0);
                            vm.BottomPadding = new Thickness(0, 0, 0, insets.Bottom);
                        }
                    }
                    else
                    {
                        //this is #landscape
                        if (orientation == Interfaces.Orientation.LandscapeLeft)
                        {
                            // With LandscapeLeft the left inset is applied and the right padding
                            // is reset to zero, so values left from an earlier rotation are
                            // cleared.
                            vm.LeftPadding = new Thickness(insets.Left, 0, 0, 0);
                            vm.RightPadding = new Thickness(0);
                        }
                        else
                        {
                            vm.LeftPadding = new Thickness(0);
                            vm.RightPadding = new Thickness(0, 0, insets.Right, 0);
                        }
                    }
                }
            }
            catch (Exception e)
            {

            }
        }

    }
}
