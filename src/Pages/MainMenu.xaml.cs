/*
 * Menu page where each button picks a machine type: its click handler passes a fixed name to
 * GoToMainPage. That method stores the name in the static MainPage.sTypeSystem and then navigates
 * to MainPage, whose constructor reads the field to choose a picture.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Navigation;

namespace ZalneTor.Pages
{
    /// <summary>
    /// Interaction logic for MainMenu.xaml
    /// </summary>
    public partial class MainMenu : Page
    {
        public MainMenu()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The static field is set before navigating, so it already holds the new type when
        /// MainPage is built. The string must match a case label in MainPage.ShowPictureSystem, or
        /// no picture is set.
        /// </summary>
        private void GoToMainPage(string smachinetype)
        {
            MainPage.sTypeSystem = smachinetype;
            this.NavigationService.Navigate(new System.Uri("Pages/MainPage.xaml", UriKind.Relative));
        }

        private void btnFlex_Click(object sender, RoutedEventArgs e)
        {
            this.GoToMainPage("FlexTC");

        }

        private void btnMax_Click(object sender, RoutedEventArgs e)
        {
            this.GoToMainPage("MaxTC");
        }

        private void btnPP_Click(object sender, RoutedEventArgs e)
        {
            this.GoToMainPage("PowerPlus");
            
        }

        private void btnEco_Click(object sender, RoutedEventArgs e)
        {
            this.GoToMainPage("EcoCool");
        }

        private void btnEcoDual_Click(object sender, RoutedEventArgs e)
        {
            this.GoToMainPage("EcoDualHead");
        }

        private void btnTopCool_Click(object sender, RoutedEventArgs e)
        {
            this.GoToMainPage("TopCool");
        }
    }
}
