/*
 * Shows the stored devices of one type in a grid and, on OK, turns the selected rows into
 * MainWindow.dev_info_list, signalling through a static flag whether a choice was made.
 */
using System.Windows;
using VS802_Update.Cls;

namespace VS802_Update
{
    /// <summary>
    /// Lists the stored devices of one type. OK puts a DEVICE_INFO for every chosen device into
    /// MainWindow.dev_info_list and sets MainWindow.select_device_ok; cancel leaves it false.
    /// </summary>
    public partial class Select_device : Window
    {
        public Select_device(Dev.DEV_TYPE dev_type)
        {
            InitializeComponent();
            // Reset first, so closing the window any way other than OK leaves it false.
            MainWindow.select_device_ok = false;
            Title = ResourceCulture.GetString("sel_dev_button");
            ok_button.Content = ResourceCulture.GetString("OK");
            cancel_button.Content = ResourceCulture.GetString("cancel");
            for (int i = 0; i < device_datagrid.Columns.Count; i++)
            {
                device_datagrid.Columns[i].Header = ResourceCulture.GetString("equip_list_datagrid_header" + (i + 1));
            }
            // The type is written as two uppercase hex digits, e.g. type 10 gives "0A", to match
            // the stored equip_type.
            device_datagrid.ItemsSource = new EquipmenAgency().GetListByEquip_type(((int)dev_type).ToString("X2"));
        }

        private void ok_button_Click(object sender, RoutedEventArgs e)
        {
            // Cleared first, so the list holds only this choice; OK with no rows selected leaves
            // it empty with the flag still true.
            MainWindow.dev_info_list.Clear();
            foreach (Equipment equip in device_datagrid.SelectedItems)
            {
                MainWindow.dev_info_list.Add(MainWindow.Get_device_info(equip));
            }
            MainWindow.select_device_ok = true;
            this.Close();
        }

        private void cancel_button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
