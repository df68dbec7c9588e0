/*
 * Code-behind for the main page: each Pressed or Released handler forwards its event to the
 * MainPageModel method of the same name and then swaps the matching arrow image between its normal
 * and "_pressed" asset, giving visual feedback while a button is held. Each handler wraps both
 * steps in one try block and logs failures through Logger instead of letting them leave the UI
 * event. Three TextChanged handlers cap the preset name at 20 characters and the left and right
 * values at 3, and keep a "length / limit" counter label up to date.
 */
using MideVik.PageModels;
using MideVik.Utils;

namespace MideVik.Pages
{
    public partial class MainPage : BasePage<MainPageModel>
    {
        /// <summary>
        /// The same view model passed to the base page, kept here with its concrete type so the
        /// handlers can call its button methods.
        /// </summary>
        private MainPageModel mainPageModel;

        public MainPage(MainPageModel vm) : base(vm, "")
        {
            // Creates the XAML-named elements such as LeftInflateImage and NameLengthLabel that
            // every handler below writes to.
            InitializeComponent();
            mainPageModel = vm;
        }

        // Left Buttons
        private void LeftInflateButton_Pressed(object sender, EventArgs e)
        {
            // The model call comes before the image change, so if the model throws, the image
            // keeps its old look and only a log entry records the failure.
            try
            {
                mainPageModel.LeftInflateButton_Pressed(sender, e);
                // Press shows the "_pressed" asset; the matching Released handler restores
                // "arrow_up", so the two must be wired as a pair to keep the image in step.
                LeftInflateImage.Source = "arrow_up_pressed";
            }
            catch(Exception ex)
            {
                Logger.Error("LeftInflateButton_Pressed", ex);
            }
        }

        private void LeftInflateButton_Released(object sender, EventArgs e)
        {
            try
            {
                // Released is forwarded to the model just like Pressed, so the model sees both the
                // start and the end of each hold.
                mainPageModel.LeftInflateButton_Released(sender, e);
                LeftInflateImage.Source = "arrow_up";
            }
            catch (Exception ex)
            {
                Logger.Error("LeftInflateButton_Released", ex);
            }
        }

        private void LeftDeflateButton_Pressed(object sender, EventArgs e)
        {
            try
            {
                mainPageModel.LeftDeflateButton_Pressed(sender, e);
                // Down arrows use the same scheme with "arrow_down" and "arrow_down_pressed".
                LeftDeflateImage.Source = "arrow_down_pressed";
            }
            catch (Exception ex)
            {
                Logger.Error("LeftDeflateButton_Pressed", ex);
            }
        }

        private void LeftDeflateButton_Released(object sender, EventArgs e)
        {
            try
            {
                mainPageModel.LeftDeflateButton_Released(sender, e);
                LeftDeflateImage.Source = "arrow_down";
            }
            catch (Exception ex)
            {
                Logger.Error("LeftDeflateButton_Released", ex);
            }
        }

        // ========================================================

        // All Buttons
        private void AllInflateButton_Pressed(object sender, EventArgs e)
        {
            try
            {
                // The All buttons follow the Left pattern exactly, calling the model's All methods
                // and their own images.
                mainPageModel.AllInflateButton_Pressed(sender, e);
                AllInflateImage.Source = "arrow_up_pressed";
            }
            catch (Exception ex)
            {
                Logger.Error("AllInflateButton_Pressed", ex);
            }
        }

        private void AllInflateButton_Released(object sender, EventArgs e)
        {
            try
            {
                mainPageModel.AllInflateButton_Released(sender, e);
                AllInflateImage.Source = "arrow_up";
            }
            catch (Exception ex)
            {
                Logger.Error("AllInflateButton_Released", ex);
            }
        }

        private void AllDeflateButton_Pressed(object sender, EventArgs e)
        {
            try
            {
                mainPageModel.AllDeflateButton_Pressed(sender, e);
                AllDeflateImage.Source = "arrow_down_pressed";
            }
            catch (Exception ex)
            {
                Logger.Error("AllDeflateButton_Pressed", ex);
            }
        }

        private void AllDeflateButton_Released(object sender, EventArgs e)
        {
            try
            {
                mainPageModel.AllDeflateButton_Released(sender, e);
                AllDeflateImage.Source = "arrow_down";
            }  
            catch (Exception ex)
            {
                Logger.Error("AllDeflateButton_Released", ex);
            }  
        }

        // ========================================================

        // Right Buttons
        private void RightInflateButton_Pressed(object sender, EventArgs e)
        {
            try
            {
                // The Right buttons mirror the Left ones with the model's Right methods and the
                // Right images.
                mainPageModel.RightInflateButton_Pressed(sender, e);
                RightInflateImage.Source = "arrow_up_pressed";
            }
            catch (Exception ex)
            {
                Logger.Error("RightInflateButton_Pressed", ex);
            }
        }

        private void RightInflateButton_Released(object sender, EventArgs e)
        {
            try
            {
                mainPageModel.RightInflateButton_Released(sender, e);
                RightInflateImage.Source = "arrow_up";
            }
            catch (Exception ex)
            {
                Logger.Error("RightInflateButton_Released", ex);
            }
        }

        private void RightDeflateButton_Pressed(object sender, EventArgs e)
        {
            try
            {
                mainPageModel.RightDeflateButton_Pressed(sender, e);
                RightDeflateImage.Source = "arrow_down_pressed";
            }
            catch (Exception ex)
            {
                Logger.Error("RightDeflateButton_Pressed", ex);
            }
        }

        private void RightDeflateButton_Released(object sender, EventArgs e)
        {
            try
            {
                mainPageModel.RightDeflateButton_Released(sender, e);
                RightDeflateImage.Source = "arrow_down";
            }
            catch (Exception ex)
            {
                Logger.Error("RightDeflateButton_Released", ex);
            }
        }


        /// <summary>
        /// Limits the preset name entry to 20 characters by dropping the last character once the
        /// text grows past the limit.
        /// </summary>
        private void PresetNameTextChanged(object sender, TextChangedEventArgs e)
        {
            Logger.Debug("PresetNameTextChanged");

            // cast to Entry
            var entry = sender as Entry;

            // get text from entry
            var text = entry.Text;

            // check  length
            if (text.Length > 20)
            {
                // remove last character
                text = text.Remove(text.Length - 1);

                // set text to entry
                entry.Text = text;
            }

            // The label shows the length this call ended with; for example typing a 21st character
            // trims the text to 20 and shows "20 / 20".
            NameLengthLabel.Text = $"{text.Length} / 20";
        }

        /// <summary>
        /// Same capping as the name entry, with a limit of 3 characters for the left value.
        /// </summary>
        private void PresetLeftValueTextChanged(object sender, TextChangedEventArgs e)
        {
            Logger.Debug("PresetLeftValueTextChanged");

            // cast to Entry
            var entry = sender as Entry;

            // get text from entry
            var text = entry.Text;

            // check  length
            if (text.Length > 3)
            {
                // remove last character
                text = text.Remove(text.Length - 1);

                // set text to entry
                entry.Text = text;
            }

            // Typing a fourth character, as in "1234", trims it to "123" and shows "3 / 3".
            LeftValueLengthLabel.Text = $"{text.Length} / 3";
        }

        /// <summary>
        /// Same capping as the left value, with a limit of 3 characters for the right value.
        /// </summary>
        private void PresetRightValueTextChanged(object sender, TextChangedEventArgs e)
        {
            Logger.Debug("PresetRightValueTextChanged");

            // cast to Entry
            var entry = sender as Entry;

            // get text from entry
            var text = entry.Text;

            // check  length
            if (text.Length > 3)
            {
                // remove last character
                text = text.Remove(text.Length - 1);

                // set text to entry
                entry.Text = text;
            }

            // Updates the right counter with the length this call ended with, matching the left
            // value counter.
            RightValueLengthLabel.Text = $"{text.Length} / 3";
        }
    }
}
