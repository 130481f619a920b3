/*
 * Hosts the game's main control: it hands the control a reference back to this window, shows an
 * opening dialog, and only then starts the game. Menu clicks and key presses are passed on to the
 * control. The four public end-of-game methods each show a message box and then close the window,
 * and three of them first play a tune through the control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AnotherStarTrekGame
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Assigned before the opening dialog and Start run, so the control already holds its
            // window reference by then.
            this.mainUserControl1.owningWindow = this;
            OpeningDialog d = new OpeningDialog(this.mainUserControl1);
            d.ShowDialog();
            // When the dialog reports exit, the window closes and Start is never called.
            if (d.exit)
            {
                this.Close();
                return;
            }
            this.mainUserControl1.Start();
        }

        private void SaveMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.mainUserControl1.SaveGame();
        }

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            AboutBox a = new AboutBox();
            a.ShowDialog();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Key presses that reach the window are all handed to the control, which decides what
            // each key does.
            this.mainUserControl1.DoKeyDown(e);
        }


        public void OutOfEnergy()
        {
            this.mainUserControl1.PlayAudioFile(@"GoldsmithKlingon.mid", false);
            MessageBox.Show("The Enterprise is powerless!\n While you are stranded in space, the Klingons are destroying the Federation!\n You are a meathead and an idiot, and in addition, you are busted to corporal.");

            this.Close();
        }

        public void OutOfTime()
        {
            MessageBox.Show("You have run out of time!\nThe Klingons have taken over the Federation's planets!\nYou have failed, LIEUTENNANT!!");
            this.Close();
        }

        public void AbortMission()
        {
            this.mainUserControl1.PlayAudioFile(@"HornerOpening.mid", false);
            MessageBox.Show("Too bad you couldn't stay and fight the war, captain.");
            this.Close();
        }

        public void Victorious()
        {
            int rating = this.mainUserControl1.EfficiencyRating;
            string message = "Congratulations, MAJOR!!\nThe Federation lives again!\nYour efficiency rating is " + rating + ".\n";
            // The bars drop as the level rises: at level 1, a rating above 6700 is Fantastic and
            // above 6000 is Excellent; at level 2, the bars are 4100 and 3500. A rating exactly on
            // a bar falls to the lower grade.
            if (rating > 9300 - 2600 * this.mainUserControl1.DifficultyLevel)
            {
                message += "Fantastic";
                this.mainUserControl1.PlayAudioFile(@"CourageClosingFull.mid", false);
            }
            else if (rating > 8500 - 2500 * this.mainUserControl1.DifficultyLevel)
            {
                message += "Excellent";
                this.mainUserControl1.PlayAudioFile(@"CourageClosing.mid", false);
            }
            else
            {
                message += "Good";
                this.mainUserControl1.PlayAudioFile(@"GoldsmithOpening.mid", false);
            }
            message += " performance!\n(For level " + this.mainUserControl1.DifficultyLevel + ", that is!)";
            MessageBox.Show(message);
            this.Close();
        }

        private void UsersManualMenuItem_Click(object sender, RoutedEventArgs e)
        {
           // The relative path resolves against the current working directory and opens with its
           // default shell handler.
           System.Diagnostics.Process.Start(@"AnotherStarTrekGame.html");
        }
    }
}
