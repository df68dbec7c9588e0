/*
 * Builds the main page's whole visual tree in code: a Shell title bar, the left and right
 * set-point readout, six press-and-hold adjust buttons, two preset tiles and a preset edit panel,
 * stacked inside a scroll view. Almost every value comes from bindings resolved against the page's
 * MainPageModel, with dotted paths such as "MyDevice.SetPoint.DisplayUnits" reaching into nested
 * objects.
 */
using Microsoft.Maui.Graphics;
using CommunityToolkit.Maui.Behaviors;
using CommunityToolkit.Maui.Core.Primitives;
using MideVik.Controllers;
using MideVik.Controls;
using MideVik.Models;
using MideVik.PageModels;
using Color = Microsoft.Maui.Graphics.Color;

namespace MideVik.Pages
{
    public partial class MainPage : BasePage<MainPageModel>
    {
        /// <summary>
        /// These fields stay null until InitializeComponent assigns them.
        /// </summary>
        private CustomButton LeftInflateImage;
        private CustomButton LeftDeflateImage;
        private CustomButton AllInflateImage;
        private CustomButton AllDeflateImage;
        private CustomButton RightInflateImage;
        private CustomButton RightDeflateImage;
        private Label NameLengthLabel;
        private Label LeftValueLengthLabel;
        private Label RightValueLengthLabel;

        /// <summary>
        /// The set-point, adjust and preset grids each bind IsEnabled and Opacity to UIEnabled and
        /// UIOpacity, so they disable and dim together, while the edit panel's visibility follows
        /// IsPresetEditVisible alone. MAUI behaviors do not inherit a BindingContext, which is why
        /// each TouchBehavior has its BindingContext bound to its tile's.
        /// </summary>
        private void InitializeComponent()
        {
            var settingsButton = new Button { Text = "Settings", VerticalOptions = LayoutOptions.Center };
            settingsButton.SetBinding(Button.CommandProperty, nameof(MainPageModel.SettingsCommand));

            var titleLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold
            };
            titleLabel.SetBinding(Label.TextProperty, nameof(MainPageModel.TitleString));

            var helpButton = new Button { Text = "Help", VerticalOptions = LayoutOptions.Center };
            helpButton.SetBinding(Button.CommandProperty, nameof(MainPageModel.HelpCommand));

            var titleView = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            titleView.Add(settingsButton, 0, 0);
            titleView.Add(titleLabel, 1, 0);
            titleView.Add(helpButton, 2, 0);
            Shell.SetTitleView(this, titleView);

            var deviceStatusLabel = new Label { HorizontalOptions = LayoutOptions.Center };
            deviceStatusLabel.SetBinding(Label.TextProperty, nameof(MainPageModel.DeviceStatus));

            var setPointGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                }
            };
            setPointGrid.SetBinding(VisualElement.IsEnabledProperty, nameof(MainPageModel.UIEnabled));
            setPointGrid.SetBinding(VisualElement.OpacityProperty, nameof(MainPageModel.UIOpacity));

            var leftSetPointLabel = new Label { FontSize = 48, HorizontalOptions = LayoutOptions.Center };
            leftSetPointLabel.SetBinding(Label.TextProperty, "MyDevice.SetPoint.LeftDisplayValueNoUnits");
            var leftUnitsLabel = new Label { HorizontalOptions = LayoutOptions.Center };
            leftUnitsLabel.SetBinding(Label.TextProperty, "MyDevice.SetPoint.DisplayUnits");
            var rightSetPointLabel = new Label { FontSize = 48, HorizontalOptions = LayoutOptions.Center };
            rightSetPointLabel.SetBinding(Label.TextProperty, "MyDevice.SetPoint.RightDisplayValueNoUnits");
            var rightUnitsLabel = new Label { HorizontalOptions = LayoutOptions.Center };
            rightUnitsLabel.SetBinding(Label.TextProperty, "MyDevice.SetPoint.DisplayUnits");

            setPointGrid.Add(leftSetPointLabel, 0, 0);
            setPointGrid.Add(leftUnitsLabel, 0, 1);
            setPointGrid.Add(rightSetPointLabel, 1, 0);
            setPointGrid.Add(rightUnitsLabel, 1, 1);

            // Press-and-hold buttons: Left, All and Right columns, inflate above deflate.
            var adjustGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                }
            };
            adjustGrid.SetBinding(VisualElement.IsEnabledProperty, nameof(MainPageModel.UIEnabled));
            adjustGrid.SetBinding(VisualElement.OpacityProperty, nameof(MainPageModel.UIOpacity));

            LeftInflateImage = CreateHoldButton("arrow_up", LeftInflateButton_Pressed, LeftInflateButton_Released);
            LeftDeflateImage = CreateHoldButton("arrow_down", LeftDeflateButton_Pressed, LeftDeflateButton_Released);
            AllInflateImage = CreateHoldButton("arrow_up", AllInflateButton_Pressed, AllInflateButton_Released);
            AllDeflateImage = CreateHoldButton("arrow_down", AllDeflateButton_Pressed, AllDeflateButton_Released);
            RightInflateImage = CreateHoldButton("arrow_up", RightInflateButton_Pressed, RightInflateButton_Released);
            RightDeflateImage = CreateHoldButton("arrow_down", RightDeflateButton_Pressed, RightDeflateButton_Released);

            adjustGrid.Add(LeftInflateImage, 0, 0);
            adjustGrid.Add(LeftDeflateImage, 0, 1);
            adjustGrid.Add(AllInflateImage, 1, 0);
            adjustGrid.Add(AllDeflateImage, 1, 1);
            adjustGrid.Add(RightInflateImage, 2, 0);
            adjustGrid.Add(RightDeflateImage, 2, 1);

            var presetGrid = new Grid
            {
                ColumnSpacing = 10,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                }
            };
            presetGrid.SetBinding(VisualElement.IsEnabledProperty, nameof(MainPageModel.UIEnabled));
            presetGrid.SetBinding(VisualElement.OpacityProperty, nameof(MainPageModel.UIOpacity));

            var presetOneTile = CreatePresetTile("MyDevice.PresetOne", nameof(MainPageModel.PresetOneBackgroundColor), out var presetOneNameLabel);

            var editPresetOneGesture = new TapGestureRecognizer();
            editPresetOneGesture.SetBinding(TapGestureRecognizer.CommandProperty, nameof(MainPageModel.EditPresetOneCommand));
            presetOneNameLabel.GestureRecognizers.Add(editPresetOneGesture);

            var presetOneTouch = new TouchBehavior();
            presetOneTouch.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(BindingContext), source: presetOneTile));
            presetOneTouch.SetBinding(TouchBehavior.CommandProperty, nameof(MainPageModel.PresetOneCommand));
            presetOneTouch.SetBinding(TouchBehavior.LongPressCommandProperty, nameof(MainPageModel.PresetOneLongPressCommand));
            presetOneTile.Behaviors.Add(presetOneTouch);

            var presetTwoTile = CreatePresetTile("MyDevice.PresetTwo", nameof(MainPageModel.PresetTwoBackgroundColor), out var presetTwoNameLabel);

            var editPresetTwoGesture = new TapGestureRecognizer();
            editPresetTwoGesture.SetBinding(TapGestureRecognizer.CommandProperty, nameof(MainPageModel.EditPresetTwoCommand));
            presetTwoNameLabel.GestureRecognizers.Add(editPresetTwoGesture);

            var presetTwoTouch = new TouchBehavior();
            presetTwoTouch.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(BindingContext), source: presetTwoTile));
            presetTwoTouch.SetBinding(TouchBehavior.CommandProperty, nameof(MainPageModel.PresetTwoCommand));
            presetTwoTouch.SetBinding(TouchBehavior.LongPressCommandProperty, nameof(MainPageModel.PresetTwoLongPressCommand));
            presetTwoTile.Behaviors.Add(presetTwoTouch);

            presetGrid.Add(presetOneTile, 0, 0);
            presetGrid.Add(presetTwoTile, 1, 0);

            // Preset edit panel: name and left and right values, each with its length counter.
            var presetEditPanel = new VerticalStackLayout { Spacing = 5 };
            presetEditPanel.SetBinding(VisualElement.IsVisibleProperty, nameof(MainPageModel.IsPresetEditVisible));

            var nameEntry = new CustomEntry { Placeholder = "Preset name" };
            nameEntry.SetBinding(Entry.TextProperty, nameof(MainPageModel.EditPresetName));
            nameEntry.TextChanged += PresetNameTextChanged;
            NameLengthLabel = new Label { HorizontalOptions = LayoutOptions.End };

            var leftValueEntry = new CustomEntry { Placeholder = "Left", Keyboard = Keyboard.Numeric };
            leftValueEntry.SetBinding(Entry.TextProperty, nameof(MainPageModel.EditPresetLeftValue));
            leftValueEntry.TextChanged += PresetLeftValueTextChanged;
            LeftValueLengthLabel = new Label { HorizontalOptions = LayoutOptions.End };

            var rightValueEntry = new CustomEntry { Placeholder = "Right", Keyboard = Keyboard.Numeric };
            rightValueEntry.SetBinding(Entry.TextProperty, nameof(MainPageModel.EditPresetRightValue));
            rightValueEntry.TextChanged += PresetRightValueTextChanged;
            RightValueLengthLabel = new Label { HorizontalOptions = LayoutOptions.End };

            var unitsLabel = new Label();
            unitsLabel.SetBinding(Label.TextProperty, nameof(MainPageModel.EditPresetUnits));

            var cancelPresetButton = new Button { Text = "Cancel" };
            cancelPresetButton.SetBinding(Button.CommandProperty, nameof(MainPageModel.CancelPresetCommand));
            var savePresetButton = new Button { Text = "Save" };
            savePresetButton.SetBinding(Button.CommandProperty, nameof(MainPageModel.SavePresetCommand));

            presetEditPanel.Children.Add(nameEntry);
            presetEditPanel.Children.Add(NameLengthLabel);
            presetEditPanel.Children.Add(leftValueEntry);
            presetEditPanel.Children.Add(LeftValueLengthLabel);
            presetEditPanel.Children.Add(rightValueEntry);
            presetEditPanel.Children.Add(RightValueLengthLabel);
            presetEditPanel.Children.Add(unitsLabel);
            presetEditPanel.Children.Add(new HorizontalStackLayout { Spacing = 10, Children = { cancelPresetButton, savePresetButton } });

            Content = new ScrollView
            {
                Content = new VerticalStackLayout
                {
                    Padding = 10,
                    Spacing = 10,
                    Children =
                    {
                        deviceStatusLabel,
                        setPointGrid,
                        adjustGrid,
                        presetGrid,
                        presetEditPanel
                    }
                }
            };
        }

        /// <summary>
        /// Builds one press-and-hold button. CustomPressed and CustomReleased come from the
        /// platform's touch handling, so the press lasts as long as the finger stays down.
        /// </summary>
        private static CustomButton CreateHoldButton(string image, EventHandler pressed, EventHandler released)
        {
            var button = new CustomButton { Source = image, HeightRequest = 48, Aspect = Aspect.AspectFit };
            button.CustomPressed += pressed;
            button.CustomReleased += released;
            return button;
        }

        /// <summary>
        /// presetPath prefixes every data binding, so "MyDevice.PresetOne" becomes
        /// "MyDevice.PresetOne.Name", "MyDevice.PresetOne.Image" and so on. The name label is
        /// handed back through out so the caller can give the name alone its own tap gesture.
        /// </summary>
        private static Border CreatePresetTile(string presetPath, string backgroundColorPath, out Label nameLabel)
        {
            var image = new Image { HeightRequest = 48, Aspect = Aspect.AspectFit };
            image.SetBinding(Image.SourceProperty, $"{presetPath}.Image");

            nameLabel = new Label { HorizontalOptions = LayoutOptions.Center };
            nameLabel.SetBinding(Label.TextProperty, $"{presetPath}.Name");
            // The name, both pressures and the separator all bind to PresetFontSize, so they scale
            // together.
            nameLabel.SetBinding(Label.FontSizeProperty, nameof(MainPageModel.PresetFontSize));

            var leftPressureLabel = new Label();
            leftPressureLabel.SetBinding(Label.TextProperty, $"{presetPath}.Pressure.LeftDisplayValue");
            leftPressureLabel.SetBinding(Label.FontSizeProperty, nameof(MainPageModel.PresetFontSize));

            var separatorLabel = new Label { Text = "|" };
            separatorLabel.SetBinding(Label.FontSizeProperty, nameof(MainPageModel.PresetFontSize));

            var rightPressureLabel = new Label();
            rightPressureLabel.SetBinding(Label.TextProperty, $"{presetPath}.Pressure.RightDisplayValue");
            rightPressureLabel.SetBinding(Label.FontSizeProperty, nameof(MainPageModel.PresetFontSize));

            var pressureRow = new HorizontalStackLayout
            {
                Spacing = 5,
                HorizontalOptions = LayoutOptions.Center,
                Children =
                {
                    leftPressureLabel,
                    separatorLabel,
                    rightPressureLabel
                }
            };

            var tile = new Border
            {
                Padding = 10,
                Content = new VerticalStackLayout
                {
                    Spacing = 5,
                    Children =
                    {
                        image,
                        nameLabel,
                        pressureRow
                    }
                }
            };
            // This path is not prefixed with presetPath; it resolves against the page model
            // itself.
            tile.SetBinding(VisualElement.BackgroundColorProperty, backgroundColorPath);
            return tile;
        }
    }
}
