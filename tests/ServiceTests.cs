/*
 * Exercises the service plug-in through TestHost: its HTTP listener, the gadget requests it
 * answers, its saved settings file and its device housekeeping. Where a test passes true as the
 * last flag to ProcessMessage, it reads the reply from the return value. In the other cases here,
 * it reads the reply from host.Sent, where replies appear in the order sent. Each test builds its
 * own host on a fresh folder and takes ports from FreePort, so listeners from earlier tests do not
 * interfere. Image checks compare slot 0 against an empty slot's bytes instead of fixed images.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ENVIS.Model;
using EOnlineGadgets.eplug;
using KMB.Communication;
using KMB.Remoting.Message;
using KMB.Remoting.Structures;
using Xunit;

namespace EOnlineGadgets.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartListensOnThePortOfTheSettingsAndStopClosesIt()
        {
            int port = TestHost.FreePort();
            // Each gadget kind gets a one-element array holding null, so no slot has a gadget.
            using (TestHost host = new TestHost(TestHost.Config((ushort)port, null, null, null)))
            {
                Assert.True(host.Service.Start());
                // Any answer counts, even the empty image; the loop only waits for the listener to
                // come up.
                Assert.True(TestHost.WaitFor(() => TestHost.Get(port, "/ENVISOnline/ActData0.png") != null));
                Assert.True(host.Service.Stop());
                // With the listener closed, the connection is refused and Get turns the
                // WebException into null.
                Assert.Null(TestHost.Get(port, "/ENVISOnline/ActData0.png"));
            }
        }

        [Fact]
        public void AGraphSlotEmptiedBySetShowsTheEmptyImageAgain()
        {
            int port = TestHost.FreePort();
            using (TestHost host = new TestHost(TestHost.TwoDevices((ushort)port)))
            {
                host.Service.Start();
                byte[] empty = null;
                Assert.True(TestHost.WaitFor(() => (empty = TestHost.Get(port, "/ENVISOnline/GraphData1.png")) != null));
                Assert.True(TestHost.WaitFor(() => !TestHost.Get(port, "/ENVISOnline/GraphData0.png").SequenceEqual(empty)));
                host.Service.ProcessMessage(TestHost.Request("GADGET_GET"), true, false);
                // The GET reply already carries all slot arrays, so renaming its request to
                // GADGET_SET sends the same settings back with one change.
                Msg set = host.Sent[0];
                set.hd.Req = "GADGET_SET";
                set.bd.Gadget_GraphConfigArray[0].List.Clear();
                host.Service.ProcessMessage(set, false, false);
                // Once slot 0's graph list is empty, its image returns to exactly the empty-slot
                // bytes.
                Assert.True(TestHost.WaitFor(() => TestHost.Get(port, "/ENVISOnline/GraphData0.png").SequenceEqual(empty)));
            }
        }

        [Fact]
        public void EntriesSetWithDeviceIdZeroAreDrawnForTheDeviceOfTheirUrl()
        {
            int port = TestHost.FreePort();
            using (TestHost host = new TestHost(TestHost.Config((ushort)port, null, null, null)))
            {
                host.Service.Start();
                GadgetConfig config = TestHost.TwoDevices((ushort)port);
                Msg set = TestHost.Request("GADGET_SET");
                set.bd = new MsgBody { GadgetConfig = config, Gadget_GraphConfigArray = config.GraphConfig, Gadget_ActDataConfigArray = config.ActDataConfig };
                // Entries sent with id 0 still show up as drawn gadgets below. That means the
                // service finds the device by URL from Readings.txt, with hall as 1 and office as
                // 2.
                set.bd.Gadget_GraphConfigArray[0].List.ForEach(a => a.DevID = 0);
                set.bd.Gadget_ActDataConfigArray[0].List.ForEach(a => a.DevID = 0);
                host.Service.ProcessMessage(set, false, false);
                byte[] empty = null;
                Assert.True(TestHost.WaitFor(() => (empty = TestHost.Get(port, "/ENVISOnline/ActData1.png")) != null));
                Assert.True(TestHost.WaitFor(() => !TestHost.Get(port, "/ENVISOnline/ActData0.png").SequenceEqual(empty)));
                // The listener is known to be up here, so a single fetch suffices for the
                // reference.
                empty = TestHost.Get(port, "/ENVISOnline/GraphData1.png");
                Assert.True(TestHost.WaitFor(() => !TestHost.Get(port, "/ENVISOnline/GraphData0.png").SequenceEqual(empty)));
            }
        }

        [Fact]
        public void SetPortMovesTheListener()
        {
            int port = TestHost.FreePort(), next = TestHost.FreePort();
            using (TestHost host = new TestHost(TestHost.Config((ushort)port, null, null, null)))
            {
                host.Service.Start();
                Assert.True(TestHost.WaitFor(() => TestHost.Get(port, "/ENVISOnline/E") != null));
                Msg m = TestHost.Request("GADGET_SETPORT");
                m.bd = new MsgBody { GadgetConfig = new GadgetConfig { Port = (ushort)next } };
                host.Service.ProcessMessage(m, true, false);
                // The reply to the port change already reports the new port.
                Assert.Equal(next, host.Sent[0].bd.GadgetConfig.Port);
                Assert.True(TestHost.WaitFor(() => TestHost.Get(next, "/ENVISOnline/E") != null));
                // The old port stops answering once the listener has moved.
                Assert.Null(TestHost.Get(port, "/ENVISOnline/E"));
            }
        }

        [Fact]
        public void GetAnswersWithTheSettingsAndDevicesAndSetSavesTheNewOnes()
        {
            using (TestHost host = new TestHost(TestHost.TwoDevices(9000)))
            {
                host.Service.ProcessMessage(TestHost.Request("GADGET_GET"), true, false);
                MsgBody got = host.Sent[0].bd;
                Assert.Equal(9000, got.GadgetConfig.Port);
                // Device ids come from Readings.txt, hall 1 and office 2, in that order.
                Assert.Equal(new[] { 1, 2 }, got.ListAvailableDevice.ConvertAll(d => d.DevID));
                Assert.Equal(2, got.Gadget_GraphConfigArray[0].List.Count);
                // The reply's arrays have more slots than the one configured, and unconfigured
                // slots are null.
                Assert.Null(got.Gadget_GraphConfigArray[1]);

                // An actual-values gadget is placed in slot 4 with Type equal to its slot index,
                // as the service's own slots carry.
                got.Gadget_ActDataConfigArray[4] = new Gadget_ActDataConfig { Type = 4, List = new List<AlarmDev> { TestHost.Entry(1, TestHost.Hall, "U1") } };
                got.GadgetConfig.Port = 9001;
                Msg set = TestHost.Request("GADGET_SET");
                set.bd = got;
                host.Service.ProcessMessage(set, true, false);
                Assert.Equal("U1", host.Sent[1].bd.Gadget_ActDataConfigArray[4].List[0].Data);
                Assert.Equal(9001, host.Sent[1].bd.GadgetConfig.Port);
                host.Service.Stop();

                // A service started anew on the same folder reads the saved settings back.
                GadgetsServicePlugin reloaded = host.LoadedAnew();
                // The new service reads GadgetConfig.xml from the shared folder, so it sees both
                // the changed port and the untouched graph slot 0.
                Assert.Equal(9001, reloaded.GetPort());
                Assert.Equal("U1", reloaded.GetActDataConfig()[4].List[0].Data);
                Assert.Equal(2, reloaded.GetGraphConfig()[0].List.Count);
            }
        }

        [Fact]
        public void ASetWithoutArraysOrPortEmptiesTheSlotsAndKeepsThePort()
        {
            using (TestHost host = new TestHost(TestHost.TwoDevices(9000)))
            {
                Msg set = TestHost.Request("GADGET_SET");
                // An empty body has no port, so the reply keeps 9000. All ten graph slots come
                // back null, and no entry of device 1 is left.
                set.bd = new MsgBody();
                host.Service.ProcessMessage(set, true, false);
                Assert.Equal(9000, host.Sent[0].bd.GadgetConfig.Port);
                Assert.Equal(10, host.Sent[0].bd.Gadget_GraphConfigArray.Length);
                Assert.All(host.Sent[0].bd.Gadget_GraphConfigArray, Assert.Null);
                Assert.False(host.Service.Exists(1));
            }
        }

        [Fact]
        public void LoadLoopsDropsUnknownDevicesReassignsIdsByUrlAndTakesPortZeroAs8080()
        {
            // A null config means no settings file exists until the LOADLOOPS request writes one.
            using (TestHost host = new TestHost(null))
            {
                Msg load = TestHost.Request("GADGET_LOADLOOPS");
                // Ids 7 and 9 match no device; the middle URL matches nothing in Readings.txt. The
                // result keeps the order office then hall, gets the ids 2 and 1 by URL, drops the
                // unknown URL, and turns port 0 into 8080.
                load.bd = new MsgBody { GadgetConfig = TestHost.Config(0,
                    new Gadget_GraphConfig { Type = 0, Range = 10, List = new List<AlarmDev> { TestHost.Entry(7, TestHost.Office, "P"), TestHost.Entry(1, "tcp://gone:502", "P"), TestHost.Entry(9, TestHost.Hall, "U1") } },
                    null, null) };
                host.Service.ProcessMessage(load, true, false);
                List<AlarmDev> list = host.Service.GetGraphConfig()[0].List;
                Assert.Equal(new[] { 2, 1 }, list.ConvertAll(a => a.DevID));
                Assert.Equal(new[] { TestHost.Office, TestHost.Hall }, list.ConvertAll(a => a.DevUrl));
                Assert.Equal(8080, host.Service.GetPort());
                Assert.True(File.Exists(Path.Combine(host.Folder, "GadgetConfig.xml")));
            }
        }

        [Fact]
        public void BackupByDeviceMeasuredValuesAndRemoveAllAnswerTheHost()
        {
            using (TestHost host = new TestHost(TestHost.TwoDevices(9000)))
            {
                Msg backup = host.Service.ProcessMessage(TestHost.Request("BACKUP_SAVE"), false, true);
                Assert.Equal(9000, backup.bd.GadgetConfig.Port);
                Assert.Equal(2, backup.bd.GadgetConfig.GraphConfig[0].List.Count);

                // Device 1 (hall) appears only in graph slot 0, so the actual-values slot 0, which
                // holds only the office, comes back null.
                Msg byDevice = TestHost.Request("GADGET_GETBYDEVICE", 1);
                byDevice.bd = new MsgBody();
                byDevice = host.Service.ProcessMessage(byDevice, false, true);
                Assert.NotNull(byDevice.bd.Gadget_GraphConfigArray[0]);
                Assert.Null(byDevice.bd.Gadget_ActDataConfigArray[0]);

                host.Service.ProcessMessage(TestHost.Request("GADGET_GETMEASVALS", 1), false, false);
                Assert.Equal(1, host.Sent[0].hd.Device);
                Assert.Equal(new[] { "P", "U1" }, host.Sent[0].bd.ListInfoData.ConvertAll(v => v.Velicina));
                // 231.4 is the hall's U1 reading from Readings.txt, returned as a float.
                Assert.Equal(231.4f, host.Sent[0].bd.ListInfoData[1].ActValue);

                host.Service.ProcessMessage(TestHost.Request("GADGET_GETPORT"), true, false);
                Assert.Equal(9000, host.Sent[1].bd.GadgetConfig.Port);

                host.Service.ProcessMessage(TestHost.Request("GADGET_REMOVEALL"), false, false);
                Assert.All(host.Service.GetGraphConfig(), Assert.Null);
                Assert.False(host.Service.Exists(2));
                // The removal is written to the settings file as well, since a service loaded anew
                // has no entry of device 2.
                Assert.False(host.LoadedAnew().Exists(2));
            }
        }

        [Fact]
        public void DeviceHousekeepingRemovesFindsAndMovesEntries()
        {
            using (TestHost host = new TestHost(TestHost.TwoDevices(9000)))
            {
                GadgetsServicePlugin s = host.Service;
                Assert.True(s.isGadgetsSupported() && s.isForService());
                Assert.False(s.isEnabled(1));

                // Every office entry moves to the hall device and takes its id 1, so no entry of
                // device 2 remains.
                s.AsignToNewDevice(new DeviceUrl(TestHost.Office), new DeviceUrl(TestHost.Hall));
                Assert.Equal(new[] { 1, 1 }, s.GetGraphConfig()[0].List.ConvertAll(a => a.DevID));
                Assert.Equal(TestHost.Hall, s.GetActDataConfig()[0].List[0].DevUrl);
                Assert.False(s.Exists(2));

                // With 5 as second argument, device 1's entries stay. With 0, both slot-0 lists
                // are emptied.
                s.RemoveByID(1, 5);
                Assert.True(s.Exists(1));
                s.RemoveByID(1, 0);
                Assert.Empty(s.GetGraphConfig()[0].List);
                Assert.Empty(s.GetActDataConfig()[0].List);

                // Reloading the two-device settings restores entries for both devices before the
                // single-argument removal.
                s.LoadFromStructure(TestHost.TwoDevices(9000));
                s.RemoveByID(2);
                Assert.True(s.Exists(1));
                Assert.False(s.Exists(2));
                // The office URL no longer appearing in the file shows the removal was saved, not
                // only applied in memory.
                Assert.DoesNotContain(TestHost.Office, File.ReadAllText(Path.Combine(host.Folder, "GadgetConfig.xml")));
            }
        }

        [Fact]
        public void FullVersionInfoNamesTheVersionTheFileVersionAndTheReleaseType()
        {
            // The expected text is the assembly name, the version, the file version in parentheses
            // and the release letter.
            Assert.Equal("EOnlineGadgets.eplug rev. 1.8.36.10832 (1.8.36.10832) R", VersionInformation.FullVersionInfo);
        }
    }
}
