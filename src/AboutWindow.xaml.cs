using System.Reflection;
using System.Windows;

namespace MaterialEyedropper
{
    /// <summary>
    /// Shows the add-in's name and assembly version.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            // GetExecutingAssembly gives the assembly holding this code, so this shows the
            // add-in's own version, not Revit's.
            VersionText.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
