using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DRASANEX.GameTalkViewer;
using System.Threading;
using DRASANEX.GameTalkMessages;

namespace DRASANEX.GameTalkViewer
{
    public partial class TargetManagerDialog : System.Windows.Forms.Form
    {

        /// <summary>
        /// Handler used when dialog is loaded.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TargetManagerDialog_Load(object sender, System.EventArgs e)
        {
            // Initialize has to run before TargetNames and Targets are read, in the combo box fill
            // below and in UpdateList.
            TargetManager.Instance.Initialize();

            //
            // Populate combo box.
            //
            _ComboBoxTargetName.Items.Clear();
            // The combo box is cleared first, so loading the dialog again does not add the names
            // twice.
            foreach (string targetName in TargetManager.Instance.TargetNames)
            {
                _ComboBoxTargetName.Items.Add(targetName);
            }

            // UpdateList also runs UpdateButton at its end, so the buttons are set correctly after
            // the load.
            UpdateList();
        }

        /// <summary>
        /// Fetches the user selected port number based on the users input. Will
        /// return the default port if a port is not selected.
        /// </summary>
        /// <returns></returns>
        private int GetUserSelectedPort()
        {
            int port = TargetManager.DEFAULT_PORT;
            // Empty or non-numeric text, or a value outside the int range, makes Convert.ToInt32
            // throw, so the default port is used. For example, "abc" gives DEFAULT_PORT and "4600"
            // gives 4600. No range check is made, so "0" or "-1" come back unchanged.
            try
            {
                port = System.Convert.ToInt32(_TextBoxPort.Text);
            }
            catch (System.Exception)
            {
            }

            return port;
        }

        /// <summary>
        /// Add the users machine to the list. Checks and allows auto-resolving of
        /// IP-Address based on the users checkbox result.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonAdd_Click(object sender, System.EventArgs e)
        {
            int port = GetUserSelectedPort();

            TargetManager.Instance.Add(_ComboBoxTargetName.Text,
                                       _ComboBoxPlatform.Text,
                                       _TextBoxDnsName.Text,
                                       _TextBoxIpAddress.Text,
                                       port,
                                       _CheckBoxAutoResolve.Checked);
            UpdateList();
        }

        /// <summary>
        /// Remove button for the users selected targets.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonRemove_Click(object sender, System.EventArgs e)
        {
            // Targets are removed by the name column (item.Text) and not by the row's position.
            foreach (System.Windows.Forms.ListViewItem item in _ListViewTargets.SelectedItems)
            {
                TargetManager.Instance.Remove(item.Text);
            }
            UpdateList();
        }

        /// <summary>
        /// Called when the user has finalized their modifications.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonDone_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }

        #region Updates 
        /// <summary>
        /// Called when a selection is modified, removed or added.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListViewTargets_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            UpdateButton();
        }

        /// <summary>
        /// Updates the add, update and remove buttons of the target manager. If
        /// no items are selected, then the remove button is disabled. 
        /// </summary>
        private void UpdateButton()
        {
            _ButtonRemove.Enabled = (_ListViewTargets.SelectedItems.Count > 0);

            bool showUpdateButton = false;
            // With an empty target name, Add is still enabled and Update is disabled.
            if (!string.IsNullOrEmpty(_ComboBoxTargetName.Text))
            {
                // Check to see if this target already exists.
                string lowerTargetName = _ComboBoxTargetName.Text.ToLower();
                // The same port rule as Add and Update is used here, so the check tests the values
                // that those calls would store.
                int port = GetUserSelectedPort();

                // The name is lowercased before the check, while Add and Update pass the text as
                // it was typed.
                if (TargetManager.Instance.ContainsTarget(lowerTargetName, _TextBoxIpAddress.Text, port))
                    showUpdateButton = true;
            }

            // Add and Update are never enabled together. Update is enabled only when name, IP
            // address and port match an existing target.
            if (showUpdateButton)
            {
                _ButtonAdd.Enabled = false;
                mButtonUpdate.Enabled = true;
            }
            else
            {
                _ButtonAdd.Enabled = true;
                mButtonUpdate.Enabled = false;
            }
        }
        #endregion

        #region list Methods
        /// <summary>
        /// Used to do an initial load of the target provided. Resolves the IP-Address
        /// from the DNS name when auto-resolution is on and stores a changed address.
        /// </summary>
        private static void UpdateListItemThread(System.Windows.Forms.ListViewItem item, GameTalkMessages.Target t)
        {
            // Subitems are added in column order (platform, DNS name, IP address, port,
            // auto-resolve) after the name that the ListViewItem constructor holds.
            // mButtonEdit_Click reads them back by these indexes.
            item.SubItems.Add(t.Platform);
            item.SubItems.Add(t.DnsName);

            // Automatically perform a DNS lookup of the registration, if auto-resolution is true.
            if (t.AutoResolveIp)
            {
                string ipAddr = TargetManager.Instance.GetIpAddress(t.Name, t.DnsName, t.Platform);

                if (ipAddr != null)
                {
                    // The configuration is written only when the resolved address differs, so an
                    // unchanged address causes no write.
                    if (t.IpAddress != ipAddr)
                    {
                        t.IpAddress = ipAddr;
                        GameTalkMessages.Configuration.Instance.AddOrUpdateRegisteredTarget(t);
                    }
                }
            }

            // The address column shows the newly resolved address when one was found and it
            // differs; otherwise it shows the stored address.
            item.SubItems.Add(t.IpAddress);
            item.SubItems.Add(t.Port.ToString());
            item.SubItems.Add(t.AutoResolveIp.ToString());
        }

        /// <summary>
        /// Called to update the users target list. Query the target list and
        /// fill in each targets details on its own thread.
        /// </summary>
        private void UpdateList()
        {
            _ListViewTargets.SuspendLayout();
            _ListViewTargets.Items.Clear();

            List<Thread> threads = new List<Thread>();
            List<ListViewItem> items = new List<ListViewItem>();

            foreach (GameTalkMessages.Target t in TargetManager.Instance.Targets)
            {
                ListViewItem item = new System.Windows.Forms.ListViewItem(t.Name);
                items.Add(item);

                // Each worker thread gets a clone, so an address it resolves and stores is written
                // to the clone, never to the Target held by TargetManager.Instance.Targets.
                GameTalkMessages.Target targetByValue = (GameTalkMessages.Target)t.Clone();

                // The item and targetByValue are declared inside the loop, so each delegate
                // captures its own pair and not the last one.
                ThreadStart threadStart = delegate { UpdateListItemThread(item, targetByValue); };
                Thread thread = new Thread(threadStart);
                thread.Name = "UpdateListItem";

                thread.Start();
                threads.Add(thread);
            }

            // Joining in start order keeps the list rows in the same order as
            // TargetManager.Instance.Targets, whichever thread finishes first. This blocks the UI
            // thread until every lookup has returned, so one slow DNS lookup holds up the whole
            // dialog.
            for (int i = 0; i < threads.Count; i++)
            {
                threads[i].Join();
                // Items are added only after their thread has joined, so each worker fills
                // subitems on an item that is not yet in the ListView.
                _ListViewTargets.Items.Add(items[i]);
            }

            _ListViewTargets.ResumeLayout();

            UpdateButton();
        }
        #endregion

        #region Input Events
        /// <summary>
        /// Called to update the button on the current key up state.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBoxDnsName_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            UpdateButton();
        }

        /// <summary>
        /// If a console selection is changed to a new value, update the button and text
        /// fields.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ComboBoxTargetName_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // The port is reset before UpdateButton runs, so the existence check uses the default
            // port and not a port left over from an earlier target.
            _TextBoxPort.Text = TargetManager.DEFAULT_PORT.ToString();

            UpdateButton();

            // Setting the DNS text here does not raise KeyUp, so the buttons are not refreshed for
            // it. That does not matter, because the check does not depend on the DNS name.
            string dnsName = TargetManager.Instance.GetDnsName(_ComboBoxTargetName.Text);
            _TextBoxDnsName.Text = dnsName;
        }

        /// <summary>
        /// Update the users buttons when a key is released.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _ComboBoxTargetName_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            UpdateButton();
        }
        #endregion

        #region Top Config Controls
        /// <summary>
        /// Using the dns or Ip-Address, update the ip-address of the console within
        /// the system. If an ip address can't be found, the field is left unchanged. 
        /// </summary>
        private void UpdateIPAddressBasedOnDNSOrIPAdress()
        {
            string ipAddress = TargetManager.Instance.GetIpAddress(_ComboBoxTargetName.Text,
                                                                   _TextBoxDnsName.Text,
                                                                   _ComboBoxPlatform.Text);
            // A null result leaves any address the user typed as it was.
            if (ipAddress != null)
                _TextBoxIpAddress.Text = ipAddress;
        }

        /// <summary>
        /// Click handler when update button is pressed. This will automatically resolve
        /// an ip address from a DNS name.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _ButtonUpdate_Click(object sender, EventArgs e)
        {
            UpdateIPAddressBasedOnDNSOrIPAdress();
        }

        private void _TextBoxPort_TextChanged(object sender, EventArgs e)
        {
            UpdateButton();
        }

        /// <summary>
        /// Called when the ip-address is modified. If the target already exists,
        /// the "Update" button is enabled - otherwise, the "Add" button is.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _TextBoxIpAddress_TextChanged(object sender, EventArgs e)
        {
            UpdateButton();
        }
        #endregion

        private void mButtonEdit_Click(object sender, EventArgs e)
        {
            if (_ListViewTargets.SelectedItems.Count == 0)
                return;

            System.Windows.Forms.ListViewItem item = _ListViewTargets.SelectedItems[0];
            // A row with fewer than six subitems has not been filled completely, and reading
            // indexes 1 to 5 would throw.
            if (item.SubItems.Count < 6)
                return;

            string name = item.SubItems[0].Text;
            string platform = item.SubItems[1].Text;
            string dnsName = item.SubItems[2].Text;
            string ipAddress = item.SubItems[3].Text;
            string port = item.SubItems[4].Text;
            bool autoResolve = false;
            // The column holds bool.ToString() text ("True" or "False"). Any other text leaves
            // autoResolve false.
            try
            {
                autoResolve = Convert.ToBoolean(item.SubItems[5].Text);
            }
            catch
            {
            }

            _ComboBoxTargetName.Text = name;
            _ComboBoxPlatform.Text = platform;
            _TextBoxDnsName.Text = dnsName;
            _TextBoxIpAddress.Text = ipAddress;
            _TextBoxPort.Text = port;
            _CheckBoxAutoResolve.Checked = autoResolve;
        }

        private void mButtonUpdate_Click(object sender, EventArgs e)
        {
            try
            {
                // Returns early on an empty name, so Update is never called without a name. An
                // exception from Update or UpdateList is shown, and the list is then not refreshed.
                if (string.IsNullOrEmpty(_ComboBoxTargetName.Text))
                    return;

                TargetManager.Instance.Update(_ComboBoxTargetName.Text,
                                                _ComboBoxPlatform.Text,
                                                _TextBoxDnsName.Text,
                                                _TextBoxIpAddress.Text,
                                                GetUserSelectedPort(),
                                                _CheckBoxAutoResolve.Checked);

                UpdateList();
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "GameTalk Monitor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

    }
}
