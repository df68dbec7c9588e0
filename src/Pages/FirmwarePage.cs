/*
 * Builds the firmware update page in code: version rows, release notes, warning text and
 * Cancel/Start/remote buttons, all bound by path to the page model. The busy view and the shaded
 * progress dialog are added to the root grid last, so they draw over the page.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using MideVik.PageModels;
using MideVik.Views;

namespace MideVik.Pages;

public partial class FirmwarePage : BasePage<FirmwarePageModel>
{
    private void InitializeComponent()
    {
        this.SetAppThemeColor(VisualElement.BackgroundColorProperty, Resource<Color>("LightBackgroundColor"), Resource<Color>("DarkBackgroundColor"));

        var rootGrid = new Grid { RowSpacing = 0 };
        rootGrid.SetAppThemeColor(VisualElement.BackgroundColorProperty, Resource<Color>("LightToolBarColor"), Resource<Color>("DarkToolBarColor"));

        var pageGrid = new Grid { RowSpacing = 0 };
        pageGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        pageGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

        var headerView = new HeaderView();
        headerView.SetValue(HeaderView.TitleTextProperty, "Firmware Update");
        pageGrid.Children.Add(headerView);

        var contentGrid = new Grid { Margin = new Thickness(0, 0, 0, 20) };
        Grid.SetRow(contentGrid, 1);
        contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var scrollView = new ScrollView();
        Grid.SetRow(scrollView, 0);

        var infoLayout = new StackLayout
        {
            Margin = new Thickness(16, 16, 16, 40),
            Spacing = 20
        };

        var versionsLayout = new StackLayout();

        var titleLabel = new Label
        {
            FontFamily = Resource<string>("BoldFont"),
            FontSize = 22,
            Style = Resource<Style>("DefaultLabel"),
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 6)
        };
        titleLabel.SetBinding(Label.TextProperty, "TitleString");
        versionsLayout.Children.Add(titleLabel);

        var currentVersionsLabel = new Label
        {
            Text = "Current Versions:",
            FontFamily = Resource<string>("BoldFont"),
            FontSize = 18,
            Style = Resource<Style>("DefaultLabel")
        };
        currentVersionsLabel.SetBinding(VisualElement.IsVisibleProperty, "HaveVersion");
        versionsLayout.Children.Add(currentVersionsLabel);

        var currentBootloaderRow = CreateVersionRow("Bootloader Version:", "MyDevice.BootloaderVersion");
        currentBootloaderRow.SetBinding(VisualElement.IsVisibleProperty, "HaveVersion");
        versionsLayout.Children.Add(currentBootloaderRow);

        var currentApplicationRow = CreateVersionRow("Application Version:", "MyDevice.FirmwareVersion");
        currentApplicationRow.SetBinding(VisualElement.IsVisibleProperty, "HaveVersion");
        versionsLayout.Children.Add(currentApplicationRow);

        var availableVersionsLabel = new Label
        {
            Margin = new Thickness(0, 16, 0, 0),
            Text = "Available Versions:",
            FontFamily = Resource<string>("BoldFont"),
            FontSize = 18,
            Style = Resource<Style>("DefaultLabel")
        };
        versionsLayout.Children.Add(availableVersionsLabel);

        versionsLayout.Children.Add(CreateVersionRow("Bootloader Version:", "NewBootloaderVersion"));
        versionsLayout.Children.Add(CreateVersionRow("Bootloader Update Priority:", "BootloadPriority"));
        versionsLayout.Children.Add(CreateVersionRow("Application Version:", "NewVersion"));
        versionsLayout.Children.Add(CreateVersionRow("Application Update Priority:", "Priority"));

        infoLayout.Children.Add(versionsLayout);

        var releaseNotesLabel = new Label
        {
            Margin = new Thickness(0, 8, 0, 0),
            Style = Resource<Style>("DefaultLabel")
        };
        releaseNotesLabel.SetBinding(Label.TextProperty, "ReleaseNotes");
        infoLayout.Children.Add(releaseNotesLabel);

        scrollView.Content = infoLayout;
        contentGrid.Children.Add(scrollView);

        var bottomLayout = new StackLayout
        {
            HorizontalOptions = LayoutOptions.FillAndExpand
        };
        Grid.SetRow(bottomLayout, 1);
        bottomLayout.SetAppThemeColor(VisualElement.BackgroundColorProperty, Resource<Color>("LightToolBarColor"), Resource<Color>("DarkToolBarColor"));

        var warningLabel = new Label
        {
            Margin = new Thickness(16, 0, 16, 10),
            Style = Resource<Style>("DefaultLabel"),
            FontFamily = Resource<string>("NormalFont")
        };
        warningLabel.SetBinding(Label.TextProperty, "WarningText");
        bottomLayout.Children.Add(warningLabel);

        var remoteButton = new Button
        {
            Text = "Connect To A Remote",
            Style = Resource<Style>("DefaultButton"),
            TextColor = Resource<Color>("BrandColor"),
            FontAttributes = FontAttributes.Bold,
            FontSize = 18
        };
        remoteButton.SetBinding(VisualElement.IsVisibleProperty, "IsRemoteConnectVisible");
        remoteButton.SetBinding(Button.CommandProperty, "RemoteCommand");
        bottomLayout.Children.Add(remoteButton);

        var buttonLayout = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 50
        };

        var cancelButton = new Button
        {
            Text = "Cancel",
            Style = Resource<Style>("DefaultButton"),
            TextColor = Resource<Color>("BrandColor"),
            FontAttributes = FontAttributes.Bold,
            FontSize = 18
        };
        cancelButton.SetBinding(Button.CommandProperty, "BackCommand");
        buttonLayout.Children.Add(cancelButton);

        var startButton = new Button
        {
            Text = "Start",
            Style = Resource<Style>("DefaultButton"),
            TextColor = Resource<Color>("BrandColor"),
            FontAttributes = FontAttributes.Bold,
            FontSize = 18
        };
        startButton.SetBinding(Button.CommandProperty, "StartCommand");
        buttonLayout.Children.Add(startButton);

        bottomLayout.Children.Add(buttonLayout);
        contentGrid.Children.Add(bottomLayout);
        pageGrid.Children.Add(contentGrid);
        rootGrid.Children.Add(pageGrid);

        var statusView = new StatusView();
        statusView.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");
        rootGrid.Children.Add(statusView);

        var progressGrid = new Grid();
        progressGrid.SetBinding(VisualElement.IsVisibleProperty, "IsProgrammingFirmware");

        var shadeBox = new BoxView
        {
            BackgroundColor = Colors.Black,
            Opacity = 0.1
        };
        progressGrid.Children.Add(shadeBox);

        var outerFrame = new Frame
        {
            Margin = new Thickness(50, 0, 50, 0),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            CornerRadius = 5f
        };
        outerFrame.SetAppThemeColor(VisualElement.BackgroundColorProperty, Resource<Color>("LightBackgroundColor"), Resource<Color>("DarkBackgroundColor"));
        outerFrame.Padding = new Thickness(0);
        outerFrame.VerticalOptions = LayoutOptions.Center;

        var innerFrame = new Frame
        {
            CornerRadius = 5f,
            HasShadow = false
        };
        innerFrame.SetAppThemeColor(VisualElement.BackgroundColorProperty, Resource<Color>("LightControlBackgroundColor"), Resource<Color>("DarkControlBackgroundColor"));
        innerFrame.Margin = new Thickness(2);
        innerFrame.Padding = new Thickness(0);

        var progressLayout = new StackLayout
        {
            Spacing = 0,
            Margin = new Thickness(0)
        };

        var statusLabel = new Label
        {
            Margin = new Thickness(10),
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            Style = Resource<Style>("DefaultLabel"),
            FontSize = 16,
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand
        };
        statusLabel.SetBinding(Label.TextProperty, "Status");
        progressLayout.Children.Add(statusLabel);

        var progressBar = new ProgressBar
        {
            Margin = new Thickness(16, 30, 16, 30)
        };
        progressBar.SetBinding(ProgressBar.ProgressProperty, "Progress");
        progressLayout.Children.Add(progressBar);

        innerFrame.Content = progressLayout;
        outerFrame.Content = innerFrame;
        progressGrid.Children.Add(outerFrame);
        rootGrid.Children.Add(progressGrid);

        Content = rootGrid;
    }

    private StackLayout CreateVersionRow(string caption, string valuePath)
    {
        var row = new StackLayout { Orientation = StackOrientation.Horizontal };

        var captionLabel = new Label
        {
            Text = caption,
            Style = Resource<Style>("DefaultLabel")
        };
        row.Children.Add(captionLabel);

        var valueLabel = new Label
        {
            Style = Resource<Style>("DefaultLabel"),
            HorizontalOptions = LayoutOptions.EndAndExpand
        };
        // The value text is bound to valuePath.
        valueLabel.SetBinding(Label.TextProperty, valuePath);
        row.Children.Add(valueLabel);

        return row;
    }

    private T Resource<T>(string key)
    {
        // Page resources win over application resources. A missing key returns default.
        if (Resources != null && Resources.TryGetValue(key, out var value))
            return (T)value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return (T)value;
        return default;
    }
}
