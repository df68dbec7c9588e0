using Microsoft.Maui;
using Microsoft.Maui.Controls;
using MideVik.Models;
using MideVik.PageModels;

namespace MideVik.Pages;

public partial class SettingsPage : BasePage<SettingsPageModel>
{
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
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            // Trailing 44-unit column stays empty in this template.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });

            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });

            var iconLabel = new Label
            {
                Style = FindStyle("DefaultLabel"),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 18
            };
            // Dynamic resource, so the icon font changes when the theme swaps its "FALightFont"
            // entry.
            iconLabel.SetDynamicResource(Label.FontFamilyProperty, "FALightFont");
            iconLabel.SetBinding(Label.TextProperty, nameof(ItemModel.IconText));
            grid.Add(iconLabel);

            var itemTitleLabel = new Label
            {
                Style = FindStyle("DefaultLabel"),
                VerticalTextAlignment = TextAlignment.Center
            };
            itemTitleLabel.SetBinding(Label.TextProperty, nameof(ItemModel.Name));
            grid.Add(itemTitleLabel, 1, 0);

            var tapGestureRecognizer = new TapGestureRecognizer();
            // Bound to the collection view rather than the row, because each row's BindingContext
            // is its item; the command lives on the page model that is the collection view's
            // context.
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.PickerItemSelectedCommand", source: PickerCollectionView, mode: BindingMode.OneWay));
            // "." passes the row's own item as the command parameter.
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            itemTitleLabel.GestureRecognizers.Add(tapGestureRecognizer);

            return grid;
        });
    }

    private Style FindStyle(string key)
    {
        // Page resources are checked before application resources, so a page-level style overrides
        // an app-wide one.
        if (Resources.TryGetValue(key, out var value)
            || (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value)))
        {
            // Returns null if the key holds something other than a Style.
            return value as Style;
        }

        return null;
    }
}
