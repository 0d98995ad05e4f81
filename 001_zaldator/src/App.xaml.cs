using System;
using Rg.Plugins.Popup.Services;
using zaldator.util;

using Xamarin.Forms;
using zaldator.Traduccions;

namespace zaldator
{
    /// <summary>
    /// Classe que conté l'inici de l'aplicació, amb els estils per a tota, els singletons que cal iniciar al principi, i el primer element.
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
        }

        protected override void OnStart()
        {
            MainPage = new LoginPage();
            // The badge is cleared only on start; OnResume is empty, so returning from the
            // background leaves it.
            Shiny.ShinyHost.Resolve<Utils.IApliPurGestionarNotificacions>().EsborrarBadge();
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }

        /// <summary>
        /// The NavigationPage style has no key, so it applies to every NavigationPage. The other
        /// entries are looked up by key string, so renaming a key breaks those lookups.
        /// </summary>
        void InitializeComponent()
        {
            Color pageBackgroundColor = Color.Yellow;
            Color headingTextColor = Color.Black;
            Color normalTextColor = Color.Blue;

            Color marroFoscZaldator = new Color(.4, .3137254902, .2313725490);
            Color marroClarZaldator = new Color(.8901960784, .8156862742, .6470588235);
            Color taronjaZaldator = new Color(.9607843137, .5725490451, .3215686381);
            Color taronjaPalidZaldator = new Color(.9607843137, .6862745285, .5254902244);
            Color taronjaMoltPalidZaldator = new Color(.9803921569, .8980392218, .8509804040);
            Color verdZaldator = new Color(.06666667014, .6470588446, .2117647082);
            Color vermellZaldator = new Color(.8980392218, .1450980455, .1450980455);

            var style1 = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter
                    {
                        Property = VisualElement.BackgroundColorProperty,
                        Value = taronjaZaldator
                    },
                    new Setter
                    {
                        Property = Button.TextColorProperty,
                        Value = Color.White
                    }
                }
            };

            var style2 = new Style(typeof(ActivityIndicator))
            {
                Setters =
                {
                    new Setter
                    {
                        Property = VisualElement.BackgroundColorProperty,
                        Value = taronjaZaldator
                    }
                }
            };

            var gridStyle = new Style(typeof(Grid))
            {
                Setters =
                {
                    new Setter
                    {
                        Property = Grid.RowSpacingProperty,
                        Value = 0d
                    },
                    new Setter
                    {
                        Property = Layout.PaddingProperty,
                        Value = new Thickness(8, 4)
                    }
                }
            };

            var navigationPageStyle = new Style(typeof(NavigationPage))
            {
                Setters = {
                    new Setter {
                        Property = NavigationPage.BarBackgroundColorProperty,
                        Value = marroFoscZaldator
                    },
                    new Setter {
                        Property = NavigationPage.BarTextColorProperty,
                        Value = Color.White
                    }
                }
            };

            var valueLabelListViewStyle = new Style(typeof(Label))
            {
                Setters = {
                    new Setter {
                        Property = Label.FontProperty,
                        Value = new FontTypeConverter().ConvertFromInvariantString("Small")
                    }
                }
            };

            var valueSpanListViewStyle = new Style(typeof(Span))
            {
                Setters = {
                    new Setter {
                        Property = Span.FontProperty,
                        Value = new FontTypeConverter().ConvertFromInvariantString("Small")
                    }
                }
            };

            var keySpanListViewStyle = new Style(typeof(Span))
            {
                Setters = {
                    new Setter {
                        Property = Span.FontProperty,
                        Value = new FontTypeConverter().ConvertFromInvariantString("Bold,Small")
                    }
                }
            };

            var layoutViewCellStyle = new Style(typeof(StackLayout))
            {
                Setters = {
                    new Setter {
                        Property = View.VerticalOptionsProperty,
                        Value = LayoutOptions.CenterAndExpand
                    },
                    new Setter {
                        Property = StackLayout.OrientationProperty,
                        Value = StackOrientation.Horizontal
                    }
                }
            };

            var claveLabelStyle = new Style(typeof(Label))
            {
                Setters = {
                    new Setter {
                        Property = Label.TextColorProperty,
                        Value = Color.FromRgb(51, 51, 51)
                    },
                    new Setter {
                        Property = Label.VerticalTextAlignmentProperty,
                        Value = TextAlignment.Center
                    },
                    new Setter {
                        Property = Label.FontProperty,
                        Value = new FontTypeConverter().ConvertFromInvariantString("Bold")
                    }
                }
            };

            var valorLabelStyle = new Style(typeof(Label))
            {
                Setters = {
                    new Setter {
                        Property = Label.TextColorProperty,
                        Value = Color.FromRgb(90, 90, 90)
                    },
                    new Setter {
                        Property = Label.VerticalTextAlignmentProperty,
                        Value = TextAlignment.Center
                    },
                    new Setter {
                        Property = View.HorizontalOptionsProperty,
                        Value = LayoutOptions.EndAndExpand
                    }
                }
            };

            var mensajeLabelErrorStyle = new Style(typeof(Label))
            {
                Setters = {
                    new Setter {
                        Property = Label.TextColorProperty,
                        Value = Color.FromRgb(238, 0, 0)
                    },
                    new Setter {
                        Property = Label.VerticalTextAlignmentProperty,
                        Value = TextAlignment.Center
                    },
                    new Setter {
                        Property = View.HorizontalOptionsProperty,
                        Value = LayoutOptions.Center
                    }
                }
            };

            var labelNegretaBlancaCentrada = new Style(typeof(Label))
            {
                Setters = {
                    new Setter {
                        Property = Label.HorizontalTextAlignmentProperty,
                        Value = TextAlignment.Center
                    },
                    new Setter {
                        Property = Label.FontAttributesProperty,
                        Value = Xamarin.Forms.FontAttributes.Bold
                    },
                    new Setter {
                        Property = Label.FontSizeProperty,
                        Value = 14d
                    }
                }
            };

            var buttonGreyStyle = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter
                    {
                        Property = Button.TextColorProperty,
                        Value = Color.FromRgb(90, 90, 90)
                    },
                    new Setter
                    {
                        Property = Button.BackgroundColorProperty,
                        Value = Color.FromRgb(204, 204, 204)
                    }
                }
            };

            var layoutTaulaLecturaStyle = new Style(typeof(StackLayout))
            {
                Setters =
                {
                    new Setter
                    {
                        Property = Layout.PaddingProperty,
                        Value = new Thickness(15, 0, 50, 0)
                    }
                }
            };

            var textLlistaStyle = new Style(typeof(Label))
            {
                Setters =
                {
                    new Setter
                    {
                        Property = Label.TextColorProperty,
                        Value = Color.FromRgb(255, 255, 255)
                    }
                }
            };

            var capcaleraTaulaConductimetreStyle = new Style(typeof(Label))
            {
                Setters = {
                    new Setter {
                        Property = Label.FontSizeProperty,
                        Value = 18d
                    },
                    new Setter {
                        Property = Label.FontAttributesProperty,
                        Value = Xamarin.Forms.FontAttributes.Bold
                    },
                    new Setter {
                        Property = View.VerticalOptionsProperty,
                        Value = LayoutOptions.CenterAndExpand
                    },
                    new Setter {
                        Property = View.HorizontalOptionsProperty,
                        Value = LayoutOptions.CenterAndExpand
                    },
                    new Setter {
                        Property = Label.VerticalTextAlignmentProperty,
                        Value = TextAlignment.Center
                    },
                    new Setter {
                        Property = Label.HorizontalTextAlignmentProperty,
                        Value = TextAlignment.Center
                    }
                }
            };

            var dadesTaulaConductimetreStyle = new Style(typeof(Label))
            {
                BasedOn = capcaleraTaulaConductimetreStyle,
                Setters = {
                    new Setter {
                        Property = Label.FontAttributesProperty,
                        Value = Xamarin.Forms.FontAttributes.None
                    }
                }
            };

            var titolConductimetreStyle = new Style(typeof(Label))
            {
                BasedOn = dadesTaulaConductimetreStyle,
                Setters = {
                    new Setter {
                        Property = Label.FontSizeProperty,
                        Value = 24d
                    }
                }
            };

            DataTemplate plantillaInfoLLCTemplate = new DataTemplate(() => {
                return new VistaConductimetreMapa();
            });

            DataTemplate plantillaInfoLLDTemplate = new DataTemplate(() => {
                return new VistaLocalMapa();
            });

            DataTemplate plantillaHeaderInfoLlocsTemplate = new DataTemplate(() =>
            {
                return new HeaderInfoLlocCarousel();
            });


            Resources = new ResourceDictionary
            {
                { "PageBackgroundColor", pageBackgroundColor },
                { "HeadingTextColor", headingTextColor },
                { "NormalTextColor", normalTextColor },
                { "MarroFoscZaldator", marroFoscZaldator },
                { "MarroClarZaldator", marroClarZaldator },
                { "TaronjaZaldator", taronjaZaldator },
                { "TaronjaPalidZaldator", taronjaPalidZaldator },
                { "TaronjaMoltPalidZaldator", taronjaMoltPalidZaldator },
                { "VerdZaldator", verdZaldator },
                { "VermellZaldator", vermellZaldator },

                { "Butons1", style1 },

                { "ActivityIndicator1", style2 },

                { "estilGridLlistats", gridStyle},

                { navigationPageStyle },

                { "valueLabelListView", valueLabelListViewStyle },
                { "valueSpanListView", valueSpanListViewStyle },
                { "keySpanListView", keySpanListViewStyle },

                { "layoutViewCell",  layoutViewCellStyle },

                {"clau", claveLabelStyle },

                {"valor", valorLabelStyle },

                { "ErrorLabel", mensajeLabelErrorStyle },

                { "labelNegretaCentrada", labelNegretaBlancaCentrada },

                { "GreyBtn", buttonGreyStyle },

                { "LayoutTaulaLectura", layoutTaulaLecturaStyle },

                { "TextLlista", textLlistaStyle },

                { "capcaleraTaulaConductimetre", capcaleraTaulaConductimetreStyle },

                { "dadesTaulaConductimetre", dadesTaulaConductimetreStyle },

                { "titolConductimetre", titolConductimetreStyle },

                { "plantillaInfoLLC", plantillaInfoLLCTemplate },

                { "plantillaInfoLLD", plantillaInfoLLDTemplate },

                { "plantillaHeaderInfoLlocs", plantillaHeaderInfoLlocsTemplate }
            };
        }
    }
}
