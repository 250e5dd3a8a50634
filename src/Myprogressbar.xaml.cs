using System.Windows;

namespace VS802_Update
{
    /// <summary>
    /// The progress of a search or an upgrade. quit (cancel) and clo (close) close it, so
    /// ShowDialog returns false; the caller's finish handler closes it too.
    /// </summary>
    public partial class Myprogressbar : Window
    {
        public Myprogressbar()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
