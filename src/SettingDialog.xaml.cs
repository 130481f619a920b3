using System.Windows;
using System.Windows.Controls;

namespace AnotherStarTrekGame
{
    /// <summary>
    /// Interaction logic for SettingDialog.xaml
    /// </summary>
    public partial class SettingDialog : Window
    {
        private bool userPressedOK = false;
        public bool UserPressedOK
        {
            get { return this.userPressedOK; }
        }

        public string Prompt
        {
            set { this.textBlockPrompt.Text = value; }
        }
        public int MaxValue { get; set; }

        public int Setting
        {
            // Text that does not parse as an int reads as 0; the OK handler refuses such text
            // before it reads this.
            get 
            {
                int result = 0;
                int.TryParse(this.textBoxValue.Text, out result);
                return result;
            }
            set { this.textBoxValue.Text = value.ToString(); }
        }

        public SettingDialog()
        {
            InitializeComponent();
            this.textBoxValue.Focus();
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            // The dialog stays open after each message, so the user can correct the value before
            // closing.
            int result;
            if (!int.TryParse(this.textBoxValue.Text, out result))
            {
                MessageBox.Show(this, "Please enter a whole number.");
                return;
            }
            if (this.Setting < 0)
            {
                MessageBox.Show(this, "You can't set it to a negative number.");
                return;
            }
            // MaxValue defaults to 0 unless the caller sets it, and then only 0 is accepted.
            if (this.Setting > this.MaxValue)
            {
                MessageBox.Show(this, "You can't set it higher than " + this.MaxValue + ".");
                return;
            }
            // Set before Close so the caller sees true once ShowDialog returns; Cancel and the
            // window's close box leave it false.
            this.userPressedOK = true;
            this.Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Selecting all on becoming visible lets a typed number replace the preset value instead
        /// of appending to it.
        /// </summary>
        private void textBoxValue_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.textBoxValue.SelectAll();
        }
    }
}
