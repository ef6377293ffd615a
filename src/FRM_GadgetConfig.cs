/*
 * A WinForms window for editing the gadget settings. It shows ten slots for each of three kinds:
 * live graphs, actual values and archive graphs. It keeps the three slot arrays it edits and sends
 * every request through the main window's SendToService delegate. Opening the window requests the
 * settings, and selecting a device requests that device's values. Whoever assigns the public
 * properties (the port, the slot arrays, the device list and the values) refills the controls. The
 * tree in slotsTree has fixed levels (kind, slot, entry), which AddEntry and RemoveEntry rely on
 * to find the array and the slot index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using ENVIS.Model;
using ENVIS.Online.Client;
using KMB.Remoting.Message;
using KMB.Remoting.Structures;

namespace EOnlineGadgets.eplug
{
    /// <summary>
    /// Gadget settings window. Asks the service for the settings when it opens, and sends its requests
    /// through the client main window; the replies come back through the client plug-in.
    /// </summary>
    public class FRM_GadgetConfig : Form
    {
        /// <summary>
        /// The only route to the service: Send hands each request to this window's SendToService
        /// delegate.
        /// </summary>
        private readonly Devices_Form MainForm;
        /// <summary>
        /// Port reads and writes this box, so the port is always in 1–65535 and fits a ushort.
        /// </summary>
        private readonly NumericUpDown portBox = new NumericUpDown { Name = "portBox", Minimum = 1, Maximum = 65535, Value = 8080, Left = 80, Top = 10, Width = 80 };
        private readonly ListBox devicesBox = new ListBox { Name = "devicesBox", DisplayMember = "Identify", Left = 10, Top = 60, Width = 200, Height = 300 };
        private readonly ListView valuesView = new ListView { Name = "valuesView", View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Left = 220, Top = 60, Width = 260, Height = 300 };
        private readonly TreeView slotsTree = new TreeView { Name = "slotsTree", HideSelection = false, Left = 490, Top = 60, Width = 260, Height = 300 };
        /// <summary>
        /// Only used when AddEntry creates a new live-graph slot; the value is in minutes, and the
        /// upper bound equals 365 days.
        /// </summary>
        private readonly NumericUpDown rangeBox = new NumericUpDown { Name = "rangeBox", Minimum = 1, Maximum = 525600, Value = 60, Left = 110, Top = 372, Width = 80 };

        /// <summary>
        /// Ten slots per kind, matching the loop in ShowSlots; every slot is null until filled by a
        /// setter or by AddEntry.
        /// </summary>
        private Gadget_GraphConfig[] graphConfig = new Gadget_GraphConfig[10];
        private Gadget_ActDataConfig[] actDataConfig = new Gadget_ActDataConfig[10];
        private Gadget_GraphConfigDB[] graphConfigDB = new Gadget_GraphConfigDB[10];
        private List<AvailableDevice> devsList;
        private List<InfoDataMB> lInfodataMB;

        public FRM_GadgetConfig(Devices_Form MainForm)
        {
            this.MainForm = MainForm;
            Text = "ENVIS.Online Gadgets";
            Width = 780;
            Height = 450;
            valuesView.Columns.Add("Quantity", 90);
            valuesView.Columns.Add("Value", 90);
            valuesView.Columns.Add("Unit", 60);
            Button add = new Button { Name = "addButton", Text = "Add", Left = 490, Top = 370 };
            Button remove = new Button { Name = "removeButton", Text = "Remove", Left = 580, Top = 370 };
            Button save = new Button { Name = "saveButton", Text = "Save", Left = 670, Top = 370 };
            add.Click += delegate { AddEntry(); };
            remove.Click += delegate { RemoveEntry(); };
            save.Click += delegate { SaveSettings(); };
            devicesBox.SelectedIndexChanged += delegate { SelectDevice(); };
            Controls.AddRange(new Control[] {
                new Label { Text = "Port", Left = 10, Top = 12, Width = 60 }, portBox,
                new Label { Text = "Devices", Left = 10, Top = 40 }, devicesBox,
                new Label { Text = "Values", Left = 220, Top = 40 }, valuesView,
                new Label { Text = "Gadgets", Left = 490, Top = 40 }, slotsTree,
                new Label { Text = "Range (min)", Left = 10, Top = 374, Width = 90 }, rangeBox,
                add, remove, save });
            // Draws thirty empty slots at once, so the tree has its full shape before any settings
            // arrive.
            ShowSlots();
        }

        public ushort Port
        {
            get { return (ushort)portBox.Value; }
            // NumericUpDown rejects a value outside Minimum..Maximum with an exception, so
            // assigning 0 throws instead of clearing the port.
            set { portBox.Value = value; }
        }

        public Gadget_GraphConfig[] GraphConfig
        {
            get { return graphConfig; }
            // Assigning a new array replaces the one AddEntry and RemoveEntry edit, so unsaved
            // edits to the old array are dropped.
            set { graphConfig = value; ShowSlots(); }
        }

        public Gadget_ActDataConfig[] ActDataConfig
        {
            get { return actDataConfig; }
            set { actDataConfig = value; ShowSlots(); }
        }

        public Gadget_GraphConfigDB[] GraphConfigDB
        {
            get { return graphConfigDB; }
            set { graphConfigDB = value; ShowSlots(); }
        }

        /// <summary>The devices to choose from; the selected one stays selected.</summary>
        public List<AvailableDevice> DevsList
        {
            get { return devsList; }
            set
            {
                // The new list holds new objects, so the selection is kept by matching DevID
                // rather than by reference.
                AvailableDevice selected = devicesBox.SelectedItem as AvailableDevice;
                devsList = value;
                devicesBox.Items.Clear();
                if (value == null) return;
                foreach (AvailableDevice d in value)
                {
                    devicesBox.Items.Add(d);
                    // Changing the selection raises SelectedIndexChanged, so the reselected
                    // device's values are requested again through SelectDevice. If two devices
                    // share a DevID, the later one ends up selected.
                    if (selected != null && d.DevID == selected.DevID) devicesBox.SelectedItem = d;
                }
            }
        }

        /// <summary>The device that the next LInfodataMB belongs to.</summary>
        public int DevID { get; set; }

        /// <summary>The current values of device DevID; shown while that device is selected.</summary>
        public List<InfoDataMB> LInfodataMB
        {
            get { return lInfodataMB; }
            set
            {
                lInfodataMB = value;
                valuesView.Items.Clear();
                AvailableDevice d = devicesBox.SelectedItem as AvailableDevice;
                // DevID must be set before this list. A reply for a device that is no longer
                // selected is stored but not shown: for example, select device 3 and then 5, and a
                // late reply with DevID 3 leaves the view empty.
                if (value == null || d == null || d.DevID != DevID) return;
                foreach (InfoDataMB v in value)
                    valuesView.Items.Add(new ListViewItem(new[] { v.Velicina, v.ActValue.ToString(CultureInfo.InvariantCulture), v.Jednotka }) { Tag = v });
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Sent from OnLoad rather than the constructor, so the request goes out only when the
            // window is first shown.
            Send(new Msg { hd = new MsgHeader { Req = "GADGET_GET" } });
        }

        private void Send(Msg Mes)
        {
            // With no delegate set, the request is dropped without any error.
            if (MainForm.SendToService != null)
                MainForm.SendToService(Mes);
        }

        private void SelectDevice()
        {
            // Clears at once so the previous device's values can't be added to a slot while the
            // new ones are on their way.
            valuesView.Items.Clear();
            AvailableDevice d = devicesBox.SelectedItem as AvailableDevice;
            if (d != null)
                Send(new Msg { hd = new MsgHeader { Req = "GADGET_GETMEASVALS", Device = d.DevID } });
        }

        /// <summary>Shows the ten slots of each kind (live graph, actual values, archive graph) with their entries.</summary>
        private void ShowSlots()
        {
            slotsTree.BeginUpdate();
            // The kinds are added in a fixed order (index 0 live graphs, 1 actual values, 2
            // archive graphs), and AddEntry and RemoveEntry choose the array by that index.
            slotsTree.Nodes.Clear();
            TreeNode graphs = slotsTree.Nodes.Add("Live graphs");
            TreeNode actData = slotsTree.Nodes.Add("Actual values");
            TreeNode graphsDB = slotsTree.Nodes.Add("Archive graphs");
            for (int i = 0; i < 10; i++)
            {
                // An array that is null or shorter than ten still gives ten slots; the missing
                // ones are shown empty.
                Gadget_GraphConfig g = graphConfig != null && i < graphConfig.Length ? graphConfig[i] : null;
                Gadget_ActDataConfig a = actDataConfig != null && i < actDataConfig.Length ? actDataConfig[i] : null;
                Gadget_GraphConfigDB d = graphConfigDB != null && i < graphConfigDB.Length ? graphConfigDB[i] : null;
                // A live graph slot with Range 60 reads "Slot 0 (60 min)"; an empty slot reads
                // just "Slot 0".
                AddSlot(graphs, i, g == null ? "" : string.Format(" ({0} min)", g.Range), g == null ? null : g.List);
                AddSlot(actData, i, "", a == null ? null : a.List);
                AddSlot(graphsDB, i, d == null ? "" : string.Format(" ({0} min)", d.Range), d == null ? null : d.List);
            }
            slotsTree.ExpandAll();
            graphs.EnsureVisible();
            slotsTree.EndUpdate();
        }

        private void AddSlot(TreeNode kind, int i, string caption, IEnumerable entries)
        {
            TreeNode slot = kind.Nodes.Add("Slot " + i + caption);
            if (entries != null)
                foreach (object entry in entries)
                    slot.Nodes.Add(new TreeNode(entry.ToString()) { Tag = entry });
        }

        /// <summary>Adds the selected value of the selected device to the selected live-graph or actual-values slot.</summary>
        private void AddEntry()
        {
            TreeNode slot = slotsTree.SelectedNode;
            // With an entry selected, the entry goes into that entry's slot.
            if (slot != null && slot.Level == 2) slot = slot.Parent;
            AvailableDevice d = devicesBox.SelectedItem as AvailableDevice;
            // Does nothing unless a slot, a device and a value are all selected.
            if (slot == null || slot.Level != 1 || d == null || valuesView.SelectedItems.Count == 0) return;
            InfoDataMB v = (InfoDataMB)valuesView.SelectedItems[0].Tag;
            // Built from the device row and the value's quantity name; the current value is not
            // stored.
            AlarmDev entry = new AlarmDev { DevID = d.DevID, DevUrl = d.DevUrl, Data = v.Velicina, Ident = d.Identify, Notebook = d.Notebook };
            int i = slot.Index;
            // Only the live-graph and actual-values kinds take entries here; with an archive slot
            // selected nothing is added, and the tree is only redrawn.
            if (slot.Parent.Index == 0)
            {
                // The range is taken from rangeBox only when the slot is created; later changes to
                // the box don't alter an existing slot. Adding the same value twice gives two
                // entries.
                if (graphConfig[i] == null) graphConfig[i] = new Gadget_GraphConfig { Type = i, Range = (int)rangeBox.Value };
                if (graphConfig[i].List == null) graphConfig[i].List = new List<AlarmDev>();
                graphConfig[i].List.Add(entry);
            }
            else if (slot.Parent.Index == 1)
            {
                if (actDataConfig[i] == null) actDataConfig[i] = new Gadget_ActDataConfig { Type = i };
                if (actDataConfig[i].List == null) actDataConfig[i].List = new List<AlarmDev>();
                actDataConfig[i].List.Add(entry);
            }
            // Redrawing rebuilds every node, so the tree selection is lost after each add.
            ShowSlots();
        }

        private void RemoveEntry()
        {
            TreeNode entry = slotsTree.SelectedNode;
            // Only an entry node (level 2) can be removed; a slot or kind node is ignored.
            if (entry == null || entry.Level != 2) return;
            int i = entry.Parent.Index;
            // The grandparent's index picks the array and the parent's index the slot. List.Remove
            // drops the first item equal to the Tag object.
            if (entry.Parent.Parent.Index == 0)
                graphConfig[i].List.Remove((AlarmDev)entry.Tag);
            else if (entry.Parent.Parent.Index == 1)
                actDataConfig[i].List.Remove((AlarmDev)entry.Tag);
            else
                graphConfigDB[i].List.Remove((Gadget_GraphConfigDB_Descr)entry.Tag);
            ShowSlots();
        }

        /// <summary>Sends the port and all three kinds of slots to the service; its reply fills the window again.</summary>
        private void SaveSettings()
        {
            // Sends the window's own arrays as they are, including slots that are still null.
            Send(new Msg
            {
                hd = new MsgHeader { Req = "GADGET_SET" },
                bd = new MsgBody
                {
                    GadgetConfig = new GadgetConfig { Port = Port },
                    Gadget_GraphConfigArray = graphConfig,
                    Gadget_ActDataConfigArray = actDataConfig,
                    Gadget_GraphConfigDBArray = graphConfigDB
                }
            });
        }
    }
}
