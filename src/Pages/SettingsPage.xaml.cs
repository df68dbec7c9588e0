/*
 * Builds a settings screen entirely in code. The layout is a header row above a grouped menu list,
 * with a dimmed picker overlay and a busy indicator stacked over the list in the same grid.
 * Visibility, texts, list sources and commands all bind by name to the page model set as
 * BindingContext, so the page itself keeps no settings state. The two list views are kept as
 * fields because the item templates created after construction bind their tap commands back
 * through them to the page model. A tap sends the tapped item to the model's menu or picker
 * command.
 */
using System.Diagnostics.CodeAnalysis;
using MideVik.Controls;
using MideVik.Converters;
using MideVik.Models;
using MideVik.PageModels;
using MideVik.Views;

namespace MideVik.Pages;

public partial class SettingsPage : BasePage<SettingsPageModel>
{
    /// <summary>
    /// Assigned only in InitializeComponent; the item templates use these as binding sources to
    /// reach the page model from inside a row.
    /// </summary>
    private CollectionView MenuCollectionView;
    private CollectionView PickerCollectionView;

    public SettingsPage(SettingsPageModel pageModel) : base(pageModel, "")
    {
        // Builds the page; named elements stay null until this runs.
        InitializeComponent();

        // String bindings such as Groups, IsPickerViewVisible and IsBusy resolve against this
        // model once it is set.
        BindingContext = pageModel;
        // Set after InitializeComponent, because MenuCollectionView only exists once the page is
        // built.
        MenuCollectionView.ItemTemplate = CreateMenuItemTemplate();
        PickerCollectionView.ItemTemplate = CreatePickerItemTemplate();
    }

    /// <summary>
    /// Tells the compiler both list fields are non-null after this call, so the constructor can use
    /// them without null checks.
    /// </summary>
    [MemberNotNull(nameof(MenuCollectionView))]
    [MemberNotNull(nameof(PickerCollectionView))]
    private void InitializeComponent()
    {
        this.SetAppTheme(VisualElement.BackgroundColorProperty, GetResource("LightBackgroundColor"), GetResource("DarkBackgroundColor"));

        var mainGrid = new Grid { RowSpacing = 0 };
        mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

        var headerView = new HeaderView();
        headerView.SetValue(HeaderView.TitleTextProperty, "Settings");
        mainGrid.Children.Add(headerView);

        var contentStack = new StackLayout();
        Grid.SetRow(contentStack, 1);

        var contentView = new ContentView { VerticalOptions = LayoutOptions.FillAndExpand };
        var contentGrid = new Grid();

        MenuCollectionView = new CollectionView { StyleId = "MenuCollectionView", IsGrouped = true };
        MenuCollectionView.SetBinding(ItemsView.ItemsSourceProperty, "Groups");
        MenuCollectionView.GroupHeaderTemplate = new DataTemplate(() =>
        {
            var headerLabel = new Label
            {
                StyleId = "HeaderLabel",
                VerticalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(10, 0, 10, 5),
                InputTransparent = true,
                FontAttributes = FontAttributes.Bold,
                FontSize = 20
            };
            headerLabel.SetBinding(Label.TextProperty, new Binding("Heading", converter: new ItemHeaderConverter()));

            return headerLabel;
        });
        MenuCollectionView.ItemTemplate = new DataTemplate(() =>
        {
            var itemGrid = new Grid
            {
                StyleId = "ItemGrid",
                Margin = new Thickness(10, 0, 10, 7),
                Padding = 10
            };
            itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var itemLabel = new Label
            {
                StyleId = "ItemLabel",
                FontSize = 16,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            itemLabel.SetBinding(Label.TextProperty, "ItemString");
            Grid.SetColumn(itemLabel, 0);
            itemGrid.Children.Add(itemLabel);

            var radioGrid = new Grid
            {
                StyleId = "RadioGrid",
                WidthRequest = 40,
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.End
            };

            var radioStack = new VerticalStackLayout
            {
                Spacing = 2,
                InputTransparent = true,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };

            var radioFillBoxView = new BoxView
            {
                StyleId = "RadioFillBoxView",
                Style = (Style)GetResource("DefaultBoxView"),
                WidthRequest = 10,
                HeightRequest = 10,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            radioStack.Add(radioFillBoxView);

            var radioBorderBoxView = new BoxView
            {
                StyleId = "RadioBorderBoxView",
                BackgroundColor = Colors.Transparent,
                WidthRequest = 40,
                HeightRequest = 40,
                CornerRadius = 19
            };
            radioStack.Add(radioBorderBoxView);

            radioGrid.Add(radioStack);
            Grid.SetColumn(radioGrid, 1);
            itemGrid.Children.Add(radioGrid);

            return itemGrid;
        });
        contentGrid.Children.Add(MenuCollectionView);

        var pickerGrid = new Grid();
        pickerGrid.SetBinding(VisualElement.IsVisibleProperty, "IsPickerViewVisible");

        var dimGrid = new Grid
        {
            BackgroundColor = Colors.Black,
            Opacity = 0.4
        };
        pickerGrid.Children.Add(dimGrid);

        var pickerBorder = new Border
        {
            Style = (Style)GetResource("DefaultBorder"),
            StrokeThickness = 2,
            Margin = new Thickness(50, 0, 50, 0),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Center
        };
        pickerBorder.SetAppTheme(Border.StrokeProperty, GetResource("DarkControlBackgroundColor"), GetResource("LightControlBackgroundColor"));
        pickerBorder.SetAppTheme(VisualElement.BackgroundColorProperty, GetResource("LightControlBackgroundColor"), GetResource("DarkControlBackgroundColor"));

        var pickerStack = new StackLayout
        {
            Spacing = 0,
            Margin = new Thickness(10),
            HorizontalOptions = LayoutOptions.FillAndExpand
        };

        var pickerEntry = new CustomEntry
        {
            Style = (Style)GetResource("DefaultEntry"),
            Margin = new Thickness(10),
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            FontSize = 16,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand
        };
        pickerEntry.SetBinding(VisualElement.IsVisibleProperty, "IsPickerEntryVisible");
        pickerStack.Add(pickerEntry);

        var pickerTitleLabel = new Label
        {
            Margin = new Thickness(10),
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            Style = (Style)GetResource("DefaultLabel"),
            FontSize = 16,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.CenterAndExpand
        };
        pickerTitleLabel.SetBinding(VisualElement.IsVisibleProperty, "IsPickerTitleVisible");
        pickerTitleLabel.SetBinding(Label.TextProperty, "PickerTitle");
        pickerStack.Add(pickerTitleLabel);

        var titleSeparator = new BoxView { HeightRequest = 2 };
        titleSeparator.SetBinding(VisualElement.IsVisibleProperty, "IsPickerTitleVisible");
        titleSeparator.SetAppTheme(VisualElement.BackgroundColorProperty, GetResource("LightBorderColor"), GetResource("DarkBorderColor"));
        pickerStack.Add(titleSeparator);

        PickerCollectionView = new CollectionView
        {
            StyleId = "PickerCollectionView",
            Margin = new Thickness(0, 10, 0, 0)
        };
        PickerCollectionView.SetBinding(ItemsView.ItemsSourceProperty, "ListPickerViewSource");
        PickerCollectionView.ItemTemplate = new DataTemplate(() =>
        {
            var radioButton = new RadioButton
            {
                Padding = 3,
                BorderWidth = 1,
                GroupName = "SettingsRadio",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                TextTransform = TextTransform.None,
                BackgroundColor = Colors.Transparent,
                FontSize = 20
            };
            radioButton.SetBinding(RadioButton.ContentProperty, new Binding("ItemString") { TargetNullValue = "Item", FallbackValue = "Item" });
            radioButton.SetBinding(RadioButton.BorderColorProperty, new Binding("IsRadioChecked", converter: new ItemColorConverter(), converterParameter: radioButton));

            return radioButton;
        });
        pickerStack.Add(PickerCollectionView);

        var buttonStack = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            Margin = new Thickness(0, 30, 0, 0),
            HorizontalOptions = LayoutOptions.End,
            Spacing = 20
        };

        var cancelButton = new Button
        {
            Style = (Style)GetResource("DefaultButton"),
            Text = "Cancel",
            Padding = new Thickness(10, 0, 10, 0)
        };
        cancelButton.SetBinding(Button.CommandProperty, "CancelCommand");
        buttonStack.Add(cancelButton);

        var saveButton = new Button
        {
            Style = (Style)GetResource("BrandButton"),
            Padding = new Thickness(30, 0, 30, 0)
        };
        saveButton.SetBinding(Button.TextProperty, "PickerActionString");
        saveButton.SetBinding(Button.CommandProperty, "SaveCommand");
        buttonStack.Add(saveButton);

        pickerStack.Add(buttonStack);
        pickerBorder.Content = pickerStack;
        pickerGrid.Children.Add(pickerBorder);
        contentGrid.Children.Add(pickerGrid);

        var statusView = new StatusView();
        statusView.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");
        contentGrid.Children.Add(statusView);

        contentView.Content = contentGrid;
        contentStack.Add(contentView);
        mainGrid.Children.Add(contentStack);

        Content = mainGrid;
    }

    /// <summary>
    /// Looks only in application-level resources, unlike FindStyle, which checks the page's own
    /// resources first.
    /// </summary>
    private static object GetResource(string key) => Application.Current!.Resources[key];

    private DataTemplate CreateMenuItemTemplate()
    {
        // The factory runs for each row the list creates, so every row gets its own gesture
        // recognizer and labels.
        return new DataTemplate(() =>
        {
            var itemLayout = new StackLayout
            {
                Padding = new Thickness(16, 8, 16, 25),
                Spacing = 12,
                Orientation = StackOrientation.Horizontal
            };

            var tapGesture = new TapGestureRecognizer();
            // A row's BindingContext is its item, so the command is read from the list view's
            // BindingContext, which is the page model.
            tapGesture.SetBinding(TapGestureRecognizer.CommandProperty,
                new Binding("BindingContext.MenuSelectedCommand", source: MenuCollectionView));
            // The "." path passes the whole item bound to the row as the command parameter.
            tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            itemLayout.GestureRecognizers.Add(tapGesture);

            var textLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            var nameLabel = new Label
            {
                Style = FindStyle("DefaultLabel"),
                FontSize = 18,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            nameLabel.SetBinding(Label.TextProperty, nameof(ItemModel.Name));
            textLayout.Children.Add(nameLabel);

            var detailLabel = new Label
            {
                Style = FindStyle("AltLabel"),
                FontSize = 18,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            detailLabel.SetBinding(Label.TextProperty, nameof(ItemModel.Detail));
            textLayout.Children.Add(detailLabel);

            itemLayout.Children.Add(textLayout);

            var iconLabel = new Label
            {
                Style = FindStyle("DefaultLabel"),
                FontSize = 18,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.End
            };
            iconLabel.SetBinding(Label.TextProperty, nameof(ItemModel.IconText));
            iconLabel.SetDynamicResource(Label.FontFamilyProperty, "MaterialIconFont");
            Grid.SetRow(iconLabel, 0);
            Grid.SetColumn(iconLabel, 1);
            itemLayout.Children.Add(iconLabel);

            return itemLayout;
        });
    }

    /// <summary>
    /// Page resources take precedence over application resources; a missing key or a value that is
    /// not a Style returns null, which leaves the label with no explicit style.
    /// </summary>
    private Style FindStyle(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value as Style;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value as Style;
        return null;
    }

    private DataTemplate CreatePickerItemTemplate()
    {
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                Margin = new Thickness(6, 0, 6, 0)
            };

            // Define column widths
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(35) });
            // A fixed 35-unit icon column, a star column that takes the remaining width for the
            // title, and a fixed 44-unit trailing column that this template leaves empty.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });

            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });

            var iconLabel = new Label
            {
                Style = FindStyle("DefaultLabel"),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 18
            };
            iconLabel.SetDynamicResource(Label.FontFamilyProperty, "FALightFont");
            iconLabel.SetBinding(Label.TextProperty, nameof(ItemModel.IconText));
            // Added without a position, so it lands in column 0, row 0.
            grid.Add(iconLabel);

            var itemTitleLabel = new Label
            {
                Style = FindStyle("DefaultLabel"),
                VerticalTextAlignment = TextAlignment.Center
            };
            itemTitleLabel.SetBinding(Label.TextProperty, nameof(ItemModel.Name));
            grid.Add(itemTitleLabel, 1, 0);

            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.PickerItemSelectedCommand", source: PickerCollectionView, mode: BindingMode.OneWay));
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            // Only the title label carries the gesture, so taps on the icon or on the empty third
            // column do not select the item.
            itemTitleLabel.GestureRecognizers.Add(tapGestureRecognizer);

            return grid;
        });
    }
}
