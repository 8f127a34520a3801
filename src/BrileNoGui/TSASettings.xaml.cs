using System.Windows;
using PdfSigner = KPDFCore.Signer;

namespace BrileNoGui
{
    public partial class TSASettings : Window
    {
        public TSASettings()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the dialog filled with the current settings; returns the new ones on OK, null
        /// on Zrušit.
        /// </summary>
        public PdfSigner.TsaParameters EditSettings(PdfSigner.TsaParameters current)
        {
            Owner = Application.Current.MainWindow;
            url.Text = current.Url;
            userName.Text = current.Name;
            password.Password = current.Password;
            if (ShowDialog() != true)
            {
                return null;
            }
            return new PdfSigner.TsaParameters { Url = url.Text, Name = userName.Text, Password = password.Password };
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
