/*
 * Exposes the start and end text boxes of the control as nullable integers, parsing on read and
 * formatting on write.
 */
using System.Windows;
using System.Windows.Controls;
using Data;
using Loya;

namespace VS802_Update
{
    public partial class MtAreaControl : UserControl
    {
        /// <summary>
        /// Returns null when the text is empty or not a valid int, e.g. "12a" or a number beyond
        /// int range. Assigning null writes an empty string, so null round-trips.
        /// </summary>
        public int? AreaStart{
            get{
                int tmp;
                if (int.TryParse(txtStart.Text,out tmp))
                {
                    return tmp;
                }
                else
                {
                    return null;
                }
            }
            set{
                txtStart.Text = string.Format("{0}", value);
            }

        }
        /// <summary>
        /// Uses the same parsing and formatting as AreaStart, applied to the end text box; the two
        /// bounds are not checked against each other here.
        /// </summary>
        public int? AreaEnd
        {
            get
            {
                int tmp;
                if (int.TryParse(txtEnd.Text, out tmp))
                {
                    return tmp;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                txtEnd.Text = string.Format("{0}", value);
            }

        }
        public MtAreaControl()
        {
            InitializeComponent();
        }
    }
}
