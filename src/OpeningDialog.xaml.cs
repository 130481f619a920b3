using System;
using System.Windows;
using System.Windows.Controls;

namespace AnotherStarTrekGame
{
    /// <summary>
    /// Interaction logic for OpeningDialog.xaml
    /// </summary>
    public partial class OpeningDialog : Window
    {
        private MainUserControl mainUserControl = null;
        /// <summary>
        /// Stays true unless a game was loaded or started, so closing the dialog any other way
        /// leaves it set.
        /// </summary>
        public Boolean exit = true;
        
        /// <summary>
        /// The control must not be null; every button calls into it.
        /// </summary>
        public OpeningDialog(MainUserControl userControl)
        {
            InitializeComponent();
            this.mainUserControl = userControl;
        }

        private void buttonLoadGame_Click(object sender, RoutedEventArgs e)
        {
            // Call the function in MainUserControl to Load the Game
            if (this.mainUserControl.LoadGame() == true)
            {
                // Only a successful load clears exit; a failed one keeps the dialog open.
                exit = false;
                this.Close();
                return;
            }
        }

        private void buttonLevel1_Click(object sender, RoutedEventArgs e)
        {
            // Call the function in MainUserControl to start a game
            this.mainUserControl.InitializeNewGame(1);

            exit = false;
            this.Close();
        }

        private void buttonLevel2_Click(object sender, RoutedEventArgs e)
        {
            // Call the function in MainUserControl to start a game
            this.mainUserControl.InitializeNewGame(2);

            exit = false;
            this.Close();
        }

        private void buttonLevel3_Click(object sender, RoutedEventArgs e)
        {
            // Call the function in MainUserControl to start a game
            this.mainUserControl.InitializeNewGame(3);

            exit = false;
            this.Close();
        }
    }
}
