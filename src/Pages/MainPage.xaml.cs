/*
 * Page for working with one PLC through the Unitronics ComDriver: connecting by IP, reading and
 * writing single operands, and picking a folder path. Entry details and the connection flag live
 * in static fields, so they survive navigation back to MainMenu and are copied into the text boxes
 * by the constructor. The constructor also fills the operand-type list and shows the picture for
 * sTypeSystem, which MainMenu sets before navigating here. The read, write and ID handlers each
 * check isConnected, which only btnConnect changes, before calling PLCcl. btnBack refuses to leave
 * while connected.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Navigation;
using System.Windows.Forms;
using Unitronics.ComDriver;

namespace ZalneTor.Pages
{
    /// <summary>
    /// Interaction logic for MainPage.xaml
    /// </summary>
    public partial class MainPage : Page
    {
        

        /// <summary>
        /// These are static so the values outlive each page instance, and the constructor restores
        /// them into the text boxes when the page is opened again.
        /// </summary>
        public static string sTypeSystem, sExcelPath, sSNSystem, sIPSystem;
        /// <summary>
        /// Shared connection state: btnBack, btnGetID, btnGetValue and btnSetValue all check it
        /// before acting.
        /// </summary>
        public static bool isConnected;

        public MainPage()
        {
            InitializeComponent();
            txtIP.Text = sIPSystem;
            txtPath.Text = sExcelPath;
            txtSerialSystem.Text = sSNSystem;

            // The list offers only these three types. The read and write handlers cast
            // SelectedItem back to OperandTypes, so every item must stay an OperandTypes value.
            cmbRegistrType.Items.Clear();
            cmbRegistrType.Items.Add(OperandTypes.SixteenBitUnsigned);
            cmbRegistrType.Items.Add(OperandTypes.Bit);
            cmbRegistrType.Items.Add(OperandTypes.ThirtyTwoBitFloatSwap);

            ShowPictureSystem();
        }

        public void ShowPictureSystem()
        {
            try
            {
                // A null or unknown type reaches the default case and leaves the rectangle's fill
                // unchanged.
                switch (sTypeSystem)
                {
                    case "FlexTC":
                        this.rectSystemPicture.Fill = new ImageBrush()
                        {
                            ImageSource = new BitmapImage(new Uri(@"pack://siteoforigin:,,,/Resources/Flex.jpg"))
                        };
                        break;
                    case "MaxTC":
                        this.rectSystemPicture.Fill = new ImageBrush()
                        {
                            ImageSource = new BitmapImage(new Uri(@"pack://siteoforigin:,,,/Resources/Max.jpg"))
                        };
                        break;
                    case "PowerPlus":
                        rectSystemPicture.Fill = new ImageBrush()
                        {
                            ImageSource = new BitmapImage(new Uri(@"pack://siteoforigin:,,,/Resources/PowerPlus.jpg"))
                        };
                        break;
                    case "EcoCool":
                        rectSystemPicture.Fill = new ImageBrush()
                        {
                            ImageSource = new BitmapImage(new Uri(@"pack://siteoforigin:,,,/Resources/Eco.jpg"))
                        };
                        break;
                    case "EcoDualHead":
                        rectSystemPicture.Fill = new ImageBrush()
                        {
                            ImageSource = new BitmapImage(new Uri(@"pack://siteoforigin:,,,/Resources/EcoDual.jpg"))
                        };
                        break;
                    case "TopCool":
                        rectSystemPicture.Fill = new ImageBrush()
                        {
                            ImageSource = new BitmapImage(new Uri(@"pack://siteoforigin:,,,/Resources/TopCool.jpg"))
                        };
                        break;
                    default:
                        break;
                }
                
            }
            catch
            {
                // Any exception while building the brush, such as an image file that cannot be
                // loaded, falls back to the flex image.
                this.rectSystemPicture.Fill = new ImageBrush()
                {
                    ImageSource = new BitmapImage(new Uri(@"pack://siteoforigin:,,,/Resources/flex.jpg"))
                };
            }
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            // The non-short-circuit & evaluates all three checks, and all three fields must be
            // filled both to connect and to disconnect.
            if(this.txtPath.Text != string.Empty & this.txtIP.Text != string.Empty & this.txtSerialSystem.Text != string.Empty)
            {
                // The button caption doubles as the state: "Connect" means try to connect, and any
                // other caption means disconnect.
                if (btnConnect.Content.ToString() == "Connect")
                {
                    // A return of 1 is treated as failure, and then nothing changes and no message
                    // is shown. Any other value marks the page connected and copies the three
                    // fields into the statics.
                    if(PLCcl.Connect(this.txtIP.Text) != 1)
                    {
                        btnConnect.Content = "Disconnect";
                        txtIsConnected.Text = "Connected";
                        isConnected = true;
                        sExcelPath = this.txtPath.Text;
                        sSNSystem = this.txtSerialSystem.Text;
                        sIPSystem = this.txtIP.Text;
                    }

                }
                else
                {
                    PLCcl.Disconnect();
                    btnConnect.Content = "Connect";
                    txtIsConnected.Text = "Not connected";
                    isConnected = false;
                }
            }else
            {
                System.Windows.MessageBox.Show("Please fill in the all fields");
            }
            
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            // While connected, navigation is refused so the user must disconnect first and
            // isConnected is cleared before leaving.
            if(isConnected == false)
                this.NavigationService.Navigate(new System.Uri("Pages/MainMenu.xaml", UriKind.Relative));
            else
                System.Windows.MessageBox.Show("Before backing to the main menu, please stop the logger and disconnect from the system");
        }

        private void btnGetID_Click(object sender, RoutedEventArgs e)
        {
            if (txtIP.Text == string.Empty)
            {
                System.Windows.MessageBox.Show("Please set IP!");
                return;
            }
            if (isConnected == true)
            {
                // Reads operand 70 as a 16-bit unsigned value and shows the returned string as-is.
                txtID.Text = PLCcl.PerformRead(70, OperandTypes.SixteenBitUnsigned);
            }else
            {
                System.Windows.MessageBox.Show("Please connect");
            }

            

        }

       

        private void btnGetValue_Click(object sender, RoutedEventArgs e)
        {

            // Both the combo's Text and its SelectedItem are checked, because the cast below needs
            // a selected item.
            if (txtIP.Text == string.Empty | txtRegistrNumber.Text == string.Empty | cmbRegistrType.Text == string.Empty | cmbRegistrType.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("Please set IP & indicator number!!");
                return;
            }
            if(isConnected == true)
            {
                try
                {
                    // Convert.ToUInt16 limits the register number to 0 to 65535. For example,
                    // "abc" throws FormatException and "70000" throws OverflowException, and both
                    // are caught below. Other exceptions from PerformRead are not caught here.
                    txtGet.Text = PLCcl.PerformRead(Convert.ToUInt16(txtRegistrNumber.Text), (OperandTypes)cmbRegistrType.SelectedItem);
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    System.Windows.MessageBox.Show("Please set a valid indicator number!!");
                }
            }
            else
            {
                System.Windows.MessageBox.Show("Please connect");
            }
        }

        private void btnSetValue_Click(object sender, RoutedEventArgs e)
        {

            if (txtIP.Text == string.Empty | txtRegistrNumber.Text == string.Empty | txtSet.Text == string.Empty | cmbRegistrType.Text == string.Empty | cmbRegistrType.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("Please set IP, value & indicator number!!");
                return;
            }
            if(isConnected == true)
            {
                try
                {
                    // The value text is passed to PerformWrite without parsing. Only
                    // FormatException and OverflowException are caught, whether they come from the
                    // register conversion or are raised by the write.
                    PLCcl.PerformWrite(Convert.ToUInt16(txtRegistrNumber.Text), (OperandTypes)cmbRegistrType.SelectedItem, txtSet.Text);
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    System.Windows.MessageBox.Show("Please set a valid value & indicator number!!");
                }
            }
            else
            {
                System.Windows.MessageBox.Show("Please connect");
            }
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var folderBrowserDialog1 = new FolderBrowserDialog();
            folderBrowserDialog1.SelectedPath = "C:\\";
           

            // ShowDialog returns a DialogResult, so comparing its string to "OK" accepts only the
            // OK button. A cancel leaves the path unchanged.
            if (folderBrowserDialog1.ShowDialog().ToString() == "OK")
            {
                try
                {
                    // The path is stored in both the static field and the text box, and btnConnect
                    // later copies the text box back into sExcelPath.
                    sExcelPath = folderBrowserDialog1.SelectedPath;

                    this.txtPath.Text = sExcelPath;
                    

                }


                catch (UnauthorizedAccessException)
                {
                    System.Windows.Forms.MessageBox.Show("You do not have permissions on the specified directory. \n Please choose another.");
                    // Clears the stored path so no directory is kept after the permission message.
                    sExcelPath = "";

                }

                catch (Exception)
                {
                    return;
                }
            }
        }
    }
}
