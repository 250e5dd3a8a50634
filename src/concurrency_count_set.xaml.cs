/*
 * Dialog for choosing how many devices to transfer to at once and the interface language. The
 * caller sets transfer_max_devices before showing it. Window_Loaded fills in localized text, the
 * two language choices and the current count. On a valid OK the chosen values are stored in the
 * properties and the window closes, after which the caller reads transfer_max_devices and
 * language_flag back.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace VS802_Update
{
    /// <summary>
    /// concurrency_count_set.xaml 的交互逻辑
    /// </summary>
    public partial class Concurrency_count_set : Window
    {
        /// <summary>
        /// Message texts filled from ResourceCulture in Window_Loaded; until then they are empty.
        /// </summary>
        public string please_input_count = "";
        public string out_of_range = "";
        public Concurrency_count_set()
        {
            InitializeComponent();
            // Shows the accepted range, for example "(1-8)" when MainWindow.transfer_limit_devices
            // is 8.
            this.range_label.Content = string.Format("({0}-{1})",1, MainWindow.transfer_limit_devices);
        }

        int _transfer_max_devices;
        int _language_flag;


        #region "传递参数属性区"

        public int transfer_max_devices
        {
            get
            {
                return _transfer_max_devices;
            }
            set
            {
                _transfer_max_devices = value;
            }
        }

        public int language_flag
        {
            get
            {
                return _language_flag;
            }
            set
            {
                _language_flag = value;
            }
        }

        #endregion

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (send_count.Text.Trim().Length == 0)
            {

                ManagerCenter.CYMessageBox.Show(please_input_count);
            }
            else
            {
                int int_send_count;
                // int.TryParse accepts surrounding spaces, so the trimmed Convert below gets the
                // same value. With a limit of 8, input 9 or 0 shows out_of_range and keeps the
                // window open.
                if (!int.TryParse(send_count.Text, out int_send_count) || int_send_count < 1 || int_send_count > MainWindow.transfer_limit_devices)//如果输入不合法
                {
                    ManagerCenter.CYMessageBox.Show(out_of_range);
                }
                else
                {
                    transfer_max_devices = Convert.ToInt32(send_count.Text.Trim());
                    language_flag = this.language_combobox.SelectedIndex;
                    this.Close();
                }
            }

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            please_input_count = ResourceCulture.GetString("please_input_count");
            out_of_range = ResourceCulture.GetString("out_of_range");
            Title = ResourceCulture.GetString("system_set");
            this.ok_button.Content = ResourceCulture.GetString("OK");
            ComboBoxItem item1 = new ComboBoxItem();
            item1.Content = ResourceCulture.GetString("language_item1");
            this.language_combobox.Items.Add(item1);
            ComboBoxItem item2 = new ComboBoxItem();
            item2.Content = ResourceCulture.GetString("language_item2");
            this.language_combobox.Items.Add(item2);
            // The combobox index follows the two items added above, 0 then 1.
            this.language_combobox.SelectedIndex = MainWindow.language_flag;
            this.geshu.Content = ResourceCulture.GetString("concurrency_count");
            this.language_label.Content = ResourceCulture.GetString("language");


            send_count.Text = transfer_max_devices.ToString();
        }
    }
}
