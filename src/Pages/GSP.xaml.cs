using System.Windows.Controls;

namespace ZalneTor.Pages
{
    /// <summary>
    /// Interaction logic for GSP.xaml
    /// </summary>
    public partial class GSP : Page
    {
        public GSP()
        {
            // Loads the XAML markup; named elements stay null until this runs.
            InitializeComponent();            
        }
    }
}
