using Xamarin.Forms;

namespace zaldator
{
    public partial class App : Application
    {
        /// <summary>
        /// The factory runs once per cell the list creates, so each row gets its own controls and
        /// bindings. Application.Current must already hold the style resources by then, or the
        /// casts below throw.
        /// </summary>
        public static readonly DataTemplate AppResources = new DataTemplate(() =>
        {
            // The star widths split the row 1:7, so the icon column takes an eighth of the width
            // and the text column the rest.
            var col1 = new ColumnDefinition { Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("1*") };
            var col2 = new ColumnDefinition { Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("7*") };

            // The three equal star rows share the cell height, about 21.7 units each of the 65 set
            // below.
            var row1 = new RowDefinition { Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*") };
            var row2 = new RowDefinition { Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*") };
            var row3 = new RowDefinition { Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*") };
            var icona = new Image
            {
                Margin = new Thickness(4, 4),
                Source = "iconaLocation.png"
            };
            Grid.SetRow(icona, 0);
            Grid.SetColumn(icona, 0);
            // Spanning all three rows keeps the icon in the left column beside every text line.
            Grid.SetRowSpan(icona, 3);

            // Only the place line wraps, since place names can be long. The product and distance
            // lines stay on one line.
            var llocLabel = new Label { LineBreakMode = LineBreakMode.WordWrap };
            Grid.SetRow(llocLabel, 0);
            Grid.SetColumn(llocLabel, 1);

            var producteLabel = new Label { LineBreakMode = LineBreakMode.NoWrap };
            Grid.SetRow(producteLabel, 1);
            Grid.SetColumn(producteLabel, 1);

            var distanciaLabel = new Label { LineBreakMode = LineBreakMode.NoWrap };
            Grid.SetRow(distanciaLabel, 2);
            Grid.SetColumn(distanciaLabel, 1);

            Grid grid = new Grid
            {
                Style = (Style)Application.Current.Resources["estilGridLlistats"],
                ColumnDefinitions =
                {
                    col1,
                    col2
                },
                RowDefinitions =
                {
                    row1,
                    row2,
                    row3
                },
                Children =
                {
                    icona,
                    llocLabel,
                    producteLabel,
                    distanciaLabel
                }
            };
            // The background binds to the item's "color" property, so each row takes its item's
            // colour.
            grid.SetBinding(VisualElement.BackgroundColorProperty, new Binding("color"));

            var llocValor = new Span
            {
                Style = (Style)Application.Current.Resources["valueSpanListView"]
            };
            llocValor.SetBinding(Span.TextProperty, new Binding("nomAMostrar"));
            // Each line is a fixed translated key span followed by a bound value span, so the
            // label and the value can be styled apart.
            llocLabel.FormattedText = new FormattedString
            {
                Spans =
                {
                    new Span
                    {
                        Text = Traduccions.Traduccions.Lloc_càrrega_2dots_sp,
                        Style = (Style)Application.Current.Resources["keySpanListView"]
                    },
                    llocValor
                }
            };

            var producteValor = new Span
            {
                Style = (Style)Application.Current.Resources["valueSpanListView"]
            };
            producteValor.SetBinding(Span.TextProperty, new Binding("nomTipusProducte"));
            producteLabel.FormattedText = new FormattedString
            {
                Spans =
                {
                    new Span
                    {
                        Text = Traduccions.Traduccions.Producte_2dots_sp,
                        Style = (Style)Application.Current.Resources["keySpanListView"]
                    },
                    producteValor
                }
            };

            var distanciaValor = new Span
            {
                Style = (Style)Application.Current.Resources["valueSpanListView"]
            };
            distanciaValor.SetBinding(Span.TextProperty, new Binding("distanciaSTR"));
            distanciaLabel.FormattedText = new FormattedString
            {
                Spans =
                {
                    new Span
                    {
                        Text = Traduccions.Traduccions.Distància_2dots_sp,
                        Style = (Style)Application.Current.Resources["keySpanListView"]
                    },
                    distanciaValor
                }
            };

            // The fixed height only applies when the list view does not size rows from their
            // content.
            return new ViewCell
            {
                Height = 65,
                View = grid
            };
        });
    }
}
