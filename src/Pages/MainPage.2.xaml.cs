using Microsoft.Maui.Graphics;
using CommunityToolkit.Maui.Behaviors;
using CommunityToolkit.Maui.Core.Primitives;
using MideVik.Controllers;
using MideVik.Models;
using MideVik.PageModels;
using Color = Microsoft.Maui.Graphics.Color;

namespace MideVik.Pages
{
    public partial class MainPage : BasePage<MainPageModel>
    {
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

            var presetTwoTile = CreatePresetTile("MyDevice.PresetTwo", nameof(MainPageModel.PresetTwoBackgroundColor), out _);

            presetGrid.Add(presetOneTile, 0, 0);
            presetGrid.Add(presetTwoTile, 1, 0);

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
                        presetGrid
                    }
                }
            };
        }

        /// <summary>
        /// Builds one preset tile. Every binding resolves against the inherited page model, so
        /// presetPath must be a full property path from it, such as "MyDevice.PresetOne". The name
        /// label is handed back so the caller can attach its own gesture to it.
        /// </summary>
        private static Border CreatePresetTile(string presetPath, string backgroundColorPath, out Label nameLabel)
        {
            var image = new Image { HeightRequest = 48, Aspect = Aspect.AspectFit };
            image.SetBinding(Image.SourceProperty, $"{presetPath}.Image");

            nameLabel = new Label { HorizontalOptions = LayoutOptions.Center };
            nameLabel.SetBinding(Label.TextProperty, $"{presetPath}.Name");
            // PresetFontSize is read from the page model itself, not from the preset. This keeps
            // all four text labels of both tiles at the same size.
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
            // The colour path is a page-model property rather than a member of the preset, so each
            // tile needs its own property name.
            tile.SetBinding(VisualElement.BackgroundColorProperty, backgroundColorPath);
            return tile;
        }
    }
}
