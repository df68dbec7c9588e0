using MideVik.Models;
using MideVik.PageModels;

namespace MideVik.Pages;

public partial class SettingsPage : BasePage<SettingsPageModel>
{
    public SettingsPage()
    {
        this.InitializeComponent();
        // Set after InitializeComponent, because MenuCollectionView only exists once the XAML is
        // loaded.
        MenuCollectionView.ItemTemplate = CreateMenuItemTemplate();
    }

    private DataTemplate CreateMenuItemTemplate()
    {
        // The factory runs once per realized row, so each row gets its own layout, labels and tap
        // recognizer.
        return new DataTemplate(() =>
        {
            var itemLayout = new StackLayout
            {
                Padding = new Thickness(16, 8, 16, 25),
                Spacing = 12,
                Orientation = StackOrientation.Horizontal
            };

            var tapGesture = new TapGestureRecognizer();
            // The row's BindingContext is the item, so the command is reached through the
            // CollectionView's BindingContext (the page model) instead.
            tapGesture.SetBinding(TapGestureRecognizer.CommandProperty,
                new Binding("BindingContext.MenuSelectedCommand", source: MenuCollectionView));
            // "." passes the whole item to the command, not one of its properties.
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
            // Dynamic, so the icon font follows later changes to the resource.
            iconLabel.SetDynamicResource(Label.FontFamilyProperty, "MaterialIconFont");
            // These attached Grid values have no effect while the parent is a horizontal
            // StackLayout.
            Grid.SetRow(iconLabel, 0);
            Grid.SetColumn(iconLabel, 1);
            itemLayout.Children.Add(iconLabel);

            return itemLayout;
        });
    }

    /// <summary>
    /// Looks in page resources before application resources and returns null if neither has the key
    /// or the value is not a Style.
    /// </summary>
    private Style FindStyle(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value as Style;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value as Style;
        return null;
    }
}
