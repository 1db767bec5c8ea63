/*
 * Lets the user edit the IP addresses and ranges kept in Squirrel.Default.ipRange. That setting is
 * one string of ';'-terminated entries, and a range is written "start-end". The constructor parses
 * the string into list rows of one or two columns, and the buttons add or remove rows. SaveIpRange
 * turns the rows back into the same format for OK and Apply to store.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MelleVan.Properties;

namespace MelleVan
{
    public partial class IpRangeForm : Form
    {
        public IpRangeForm()
        {
            InitializeComponent();

            if (Squirrel.Default.ipRange != "")
            {
                var iprs = Squirrel.Default.ipRange.Split(';');
                string[] rangestrings = { };

                foreach (var ir in iprs)
                {
                    if (ir.Contains("-"))
                    {
                        rangestrings = ir.Split('-');
                    }
                    else if (ir == "")
                    {
                        continue;
                    }
                    else
                    {
                        rangestrings = new[] { ir };
                    }
                    ListViewItem item = new ListViewItem(rangestrings);
                    IpListView.Items.Add(item);
                }
            }
            IpListView.ColumnClick += new ColumnClickEventHandler(columnClickEventHandler);
        }

        /// <summary>
        /// Each click on any column flips between ascending and descending order. No
        /// ListViewItemSorter is set, so the ListView orders rows by their first-column text
        /// whichever column was clicked.
        /// </summary>
        private void columnClickEventHandler(object sender, ColumnClickEventArgs e)
        {
            SortOrder so = IpListView.Sorting == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            IpListView.Sorting = SortOrder.None;
            IpListView.Sorting = so;
            IpListView.Sort();
        }

        private void addIpButton_Click(object sender, EventArgs e)
        {
            // The IP controls start with the text "...", so this comparison is how a blank field
            // is detected.
            if (ipRangeEndControl.Text == "..." && ipRangeStartControl.Text == "...")
            {
                MessageBox.Show(this, "Legalább az egyik mezőt ki kell tölteni!");
                return;
            }

            string[] ips;

            // The XOR holds when exactly one field is filled. That field becomes a single-column
            // row, saved later as a lone address, while two filled fields make a start-end row.
            if ((ipRangeEndControl.Text == "...") ^ (ipRangeStartControl.Text == "..."))
            {
                ips = new string[1];
                if (ipRangeEndControl.Text == "...")
                {
                    ips[0] = ipRangeStartControl.ToString();
                }
                else
                {
                    ips[0] = ipRangeEndControl.ToString();
                }

            }
            else
            {
                ips = new string[2];
                ips[0] = ipRangeStartControl.ToString();
                ips[1] = ipRangeEndControl.ToString();
            }
            ListViewItem item = new ListViewItem(ips);
            IpListView.Items.Add(item);
            ipRangeStartControl.ResetText();
            ipRangeEndControl.ResetText();
        }

        private void IpRangeOkButton_Click(object sender, EventArgs e)
        {
            Squirrel.Default.ipRange = SaveIpRange();
            Squirrel.Default.Save();
            Close();
        }

        /// <summary>
        /// A row with one sub-item adds "a;" and a row with two adds "a-b;", and rows with any
        /// other count add nothing. An empty list yields "", which the constructor reads back as no
        /// rows.
        /// </summary>
        private string SaveIpRange()
        {
            string rangesString = "";
            foreach (ListViewItem itm in IpListView.Items)
            {
                if (itm.SubItems.Count == 1)
                {
                    rangesString += itm.SubItems[0].Text + ";";
                }
                if (itm.SubItems.Count == 2)
                {
                    rangesString += itm.SubItems[0].Text + "-" + itm.SubItems[1].Text + ";";
                }
            }
            return rangesString;
        }

        /// <summary>
        /// Unlike OK, this keeps the form open. Cancel (button1) closes without writing, so rows
        /// changed since the last save are not stored.
        /// </summary>
        private void SaveIpRangeButton_Click(object sender, EventArgs e)
        {
            Squirrel.Default.ipRange = SaveIpRange();
            Squirrel.Default.Save();
        }

        private void DeleteSelectedButton_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem itm in IpListView.SelectedItems)
            {
                IpListView.Items.Remove(itm);
            }
        }

        private void DeleteAllButton_Click(object sender, EventArgs e)
        {
            IpListView.Items.Clear();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
