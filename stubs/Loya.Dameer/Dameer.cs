// Stand-in for the Loya.Dameer date-time picker, which is not available here: a WPF DatePicker
// whose Value is its selected date.
using System;
using System.Windows.Controls;

namespace Loya.Dameer
{
    public class Dameer : DatePicker
    {
        public DateTime? Value
        {
            get { return SelectedDate; }
            set { SelectedDate = value; }
        }
    }
}
