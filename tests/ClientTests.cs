/*
 * Drives the client plug-in and its settings window against a service held in a TestHost, without
 * starting the service's listener in the constructor. The constructor closes a loop: requests the
 * main form sends go straight into the service's ProcessMessage, and every message the service
 * queues goes straight into the client's ProcessMessage, so a window opened through SetMainThread
 * gets filled by the service's reply in the same call. Each test gets a fresh host with two
 * devices on port 9000. Dispose closes every open settings window first, because Windows() reads
 * the process-wide Application.OpenForms and the next test expects to find none.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ENVIS.Model;
using ENVIS.Online.Client;
using EOnlineGadgets.eplug;
using KMB.Remoting.Message;
using Xunit;

namespace EOnlineGadgets.Tests
{
    /// <summary>The client plug-ins and the settings window, wired to the service as the example host wires them.</summary>
    public class ClientTests : IDisposable
    {
        private readonly TestHost host = new TestHost(TestHost.TwoDevices(9000));
        private readonly Devices_Form mainForm = new Devices_Form();
        private readonly GadgetsClientPlugin client = new GadgetsClientPlugin();

        public ClientTests()
        {
            // Requests the window makes through the main form reach the service synchronously, so
            // its reply is already back before the triggering call returns.
            mainForm.SendToService = m => host.Service.ProcessMessage(m, true, false);
            // Without this link the service's replies would only land in host.Sent and the window
            // would never be filled.
            host.Main.queues.Sent += m => client.ProcessMessage(m, false, false);
        }

        public void Dispose()
        {
            // Copying to an array in Windows() first matters here, because closing a form removes
            // it from Application.OpenForms while it is being walked.
            foreach (FRM_GadgetConfig w in Windows()) w.Close();
            mainForm.Dispose();
            host.Dispose();
        }

        private static FRM_GadgetConfig[] Windows()
        {
            return Application.OpenForms.OfType<FRM_GadgetConfig>().ToArray();
        }

        private static T Find<T>(Form window, string name) where T : Control
        {
            // Searches nested containers too; indexing [0] throws when no control has that name,
            // which fails the test outright.
            return (T)window.Controls.Find(name, true)[0];
        }

        private FRM_GadgetConfig Open()
        {
            // Single throws when no window or more than one is open, so each caller also checks
            // that exactly one settings window exists.
            client.SetMainThread(mainForm);
            return Windows().Single();
        }

        [Fact]
        public void SetMainThreadOpensOneWindowAndReplacesItOnceClosed()
        {
            // A plain Form opens nothing; only the Devices_Form does, as the next assertion and
            // Open show.
            client.SetMainThread(new Form());
            Assert.Empty(Windows());
            FRM_GadgetConfig first = Open();
            Assert.True(first.Visible);
            // A second call while the window is open reuses it, and a call after Close makes a new
            // one.
            Assert.Same(first, Open());
            first.Close();
            Assert.NotSame(first, Open());
        }

        [Fact]
        public void TheOpenedWindowShowsTheServicesSettingsAndDevices()
        {
            FRM_GadgetConfig w = Open();
            Assert.Equal(9000, w.Port);
            Assert.Equal(new[] { TestHost.Hall, TestHost.Office }, w.DevsList.Select(d => d.DevUrl));
            TreeView slots = Find<TreeView>(w, "slotsTree");
            // Slot 0 of the first node holds the two graph entries of TwoDevices (hall and office
            // P). Slot 0 of the second node holds the office's P of the actual-values gadget.
            Assert.Equal(3, slots.Nodes.Count);
            Assert.Equal(2, slots.Nodes[0].Nodes[0].Nodes.Count);
            Assert.Single(slots.Nodes[1].Nodes[0].Nodes);
        }

        [Fact]
        public void SelectingADeviceListsItsCurrentValues()
        {
            FRM_GadgetConfig w = Open();
            // Index 0 is the hall device, id 1. Its rows in Readings.txt give the values P and U1,
            // and U1's reading 231.4 appears in the second column.
            Find<ListBox>(w, "devicesBox").SelectedIndex = 0;
            Assert.Equal(1, w.DevID);
            ListView values = Find<ListView>(w, "valuesView");
            Assert.Equal(new[] { "P", "U1" }, values.Items.Cast<ListViewItem>().Select(i => i.Text));
            Assert.Equal("231.4", values.Items[1].SubItems[1].Text);
        }

        [Fact]
        public void AddedAndRemovedEntriesAndANewPortReachTheServiceOnSave()
        {
            FRM_GadgetConfig w = Open();
            TreeView slots = Find<TreeView>(w, "slotsTree");
            // Picks the office device (index 1) and its first value, P. The entry then goes to
            // slot 3 of the first node with range 30, and the sole actual-values entry of slot 0
            // is removed.
            Find<ListBox>(w, "devicesBox").SelectedIndex = 1;
            Find<ListView>(w, "valuesView").Items[0].Selected = true;
            slots.SelectedNode = slots.Nodes[0].Nodes[3];
            Find<NumericUpDown>(w, "rangeBox").Value = 30;
            Find<Button>(w, "addButton").PerformClick();
            slots.SelectedNode = slots.Nodes[1].Nodes[0].Nodes[0];
            Find<Button>(w, "removeButton").PerformClick();
            int port = TestHost.FreePort();
            Find<NumericUpDown>(w, "portBox").Value = port;
            Find<Button>(w, "saveButton").PerformClick();

            // The added slot carries its index as Type (3) and the chosen range. The entry prints
            // as the device URL and value name.
            Gadget_GraphConfig added = host.Service.GetGraphConfig()[3];
            Assert.Equal(3, added.Type);
            Assert.Equal(30, added.Range);
            Assert.Equal(TestHost.Office + " P", added.List.Single().ToString());
            Assert.Empty(host.Service.GetActDataConfig()[0].List);
            Assert.Equal(port, host.Service.GetPort());
            // Polling is needed because the listener moves to the new port in the background.
            Assert.True(TestHost.WaitFor(() => TestHost.Get(port, "/ENVISOnline/E") != null));
            // The reply filled the window again.
            Assert.Equal(port, w.Port);
            Assert.Single(slots.Nodes[0].Nodes[3].Nodes);
        }

        [Fact]
        public void AReplyWithoutArraysKeepsTheWindowsSlots()
        {
            // The reply carries only a port and no slot arrays or device list. With no window
            // open, the client returns null.
            Msg reply = TestHost.Request("GADGET_SET");
            reply.bd = new MsgBody { GadgetConfig = new GadgetConfig { Port = 7000 } };
            Assert.Null(client.ProcessMessage(reply, false, false));
            FRM_GadgetConfig w = Open();
            client.ProcessMessage(reply, false, false);
            // The port is taken from the reply, while graph slot 0 keeps the two entries the
            // window already had. DevsList ends up null because the reply lists no devices.
            Assert.Equal(7000, w.Port);
            Assert.Equal(2, w.GraphConfig[0].List.Count);
            Assert.Null(w.DevsList);
        }

        [Fact]
        public void TheOlderClientPluginOpensAndFillsTheWindowToo()
        {
            GadgetsPlugin older = new GadgetsPlugin();
            // Both plug-ins now receive every message the service sends. Only the older one has a
            // window, because CreateForm opened it.
            host.Main.queues.Sent += m => older.ProcessMessage(m);
            older.CreateForm(mainForm);
            FRM_GadgetConfig w = Windows().Single();
            Assert.Equal(9000, w.Port);
            Assert.Equal(2, w.GraphConfig[0].List.Count);
            Assert.Equal(2, w.DevsList.Count);
        }
    }
}
