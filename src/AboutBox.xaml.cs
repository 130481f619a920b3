/*
 * Shows a window that its OK button closes; the constructor only builds the window's content from
 * its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace AnotherStarTrekGame
{
    /// <summary>
    /// Interaction logic for AboutBox.xaml
    /// </summary>
    public partial class AboutBox : Window
    {
        public AboutBox()
        {
            InitializeComponent();
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
