/*
 * Starts one service for the whole test class through IClassFixture, so xUnit builds DrawnService
 * once and disposes it after the last test. The fixture writes an archive text file of 30
 * one-minute rows and fills slot 0 with a live graph, an actual-values panel and an archive graph.
 * It then waits until slot 0's archive image differs from the empty one before any test runs. The
 * tests fetch the PNGs over HTTP and compare bytes and pixels. They also check the launch links
 * and unknown paths, which answer with an empty body.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using ENVIS.Model;
using Xunit;

namespace EOnlineGadgets.Tests
{
    /// <summary>One service started with a live-graph, an actual-values and an archive-graph gadget in slot 0, after its first tick.</summary>
    public class DrawnService : IDisposable
    {
        internal readonly TestHost Host;
        public readonly int Port = TestHost.FreePort();

        public DrawnService()
        {
            // A unique folder keeps this archive apart from any other run's.
            string dbFolder = Path.Combine(Path.GetTempPath(), "gadgets-db-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dbFolder);
            DateTime now = DateTime.UtcNow;
            // Rows go back from now one minute each, with a 60 s interval. The first value column
            // is 100 + i % 7, so i = 1 gives 101 and i = 7 gives 100; the other four columns are
            // fixed at 2 to 5.
            File.WriteAllLines(Path.Combine(dbFolder, "Archive.txt"), Enumerable.Range(1, 30).Select(i =>
                string.Format(CultureInfo.InvariantCulture, "Hall;Main;{0:yyyy-MM-dd HH:mm:ss};60;{1};2;3;4;5", now.AddMinutes(-i), 100 + i % 7)));
            Host = new TestHost(TestHost.Config((ushort)Port,
                new Gadget_GraphConfig { Type = 0, Range = 10, List = new List<KMB.Remoting.Structures.AlarmDev> { TestHost.Entry(1, TestHost.Hall, "P") } },
                new Gadget_ActDataConfig { Type = 0, List = new List<KMB.Remoting.Structures.AlarmDev> { TestHost.Entry(1, TestHost.Hall, "P") } },
                new Gadget_GraphConfigDB { Type = 0, Range = 60, List = new List<Gadget_GraphConfigDB_Descr> { new Gadget_GraphConfigDB_Descr {
                    DB = new ToDB(dbFolder, "Archive", "user", "password"), MnameObject = new MnameObject { Object = "Hall", MName = "Main" }, Name = "psum.p1C" } } }));
            Host.Service.Start();
            byte[] empty = null;
            // The archive graph is drawn last in a tick.
            TestHost.WaitFor(() => (empty = TestHost.Get(Port, "/ENVISOnline/GraphDataDB1.png")) != null);
            TestHost.WaitFor(() => !TestHost.Get(Port, "/ENVISOnline/GraphDataDB0.png").SequenceEqual(empty));
        }

        public void Dispose()
        {
            Host.Dispose();
        }
    }

    public class GadgetImageTests : IClassFixture<DrawnService>
    {
        private readonly DrawnService service;

        public GadgetImageTests(DrawnService service)
        {
            this.service = service;
        }

        private byte[] Get(string name)
        {
            return TestHost.Get(service.Port, "/ENVISOnline/" + name);
        }

        [Theory]
        [InlineData("GraphData")]
        [InlineData("ActData")]
        [InlineData("GraphDataDB")]
        public void ASlotShowsItsGadgetAndAnEmptySlotTheEmptyImage(string kind)
        {
            // Every empty slot, including slot 9, answers with the same bytes, while slot 0
            // differs. A drawn gadget is 300 × 200 pixels.
            byte[] drawn = Get(kind + "0.png"), empty = Get(kind + "1.png");
            Assert.NotEqual(drawn, empty);
            Assert.Equal(empty, Get(kind + "9.png"));
            using (Bitmap b = TestHost.Image(drawn))
                Assert.Equal(new Size(300, 200), b.Size);
        }

        [Fact]
        public void AnActualValuesPanelCarriesTheEvaluationTextAcrossItsEmptyMiddle()
        {
            using (Bitmap b = TestHost.Image(Get("ActData0.png")))
            {
                // Only the evaluation text crosses the band between the value row and the device name.
                int marked = 0;
                // The pixel at (10, 60) is taken as the background. More than 200 differing pixels
                // inside the 280 × 110 band count as text being present.
                for (int y = 60; y < 170; y++)
                    for (int x = 10; x < 290; x++)
                        if (b.GetPixel(x, y) != b.GetPixel(10, 60)) marked++;
                Assert.True(marked > 200, "pixels of text: " + marked);
            }
        }

        [Fact]
        public void LaunchLinksStartTheProgramNextToTheServiceAndUnknownPathsAnswerEmpty()
        {
            // A shell script stands under the program's name in the test run's base directory.
            // When run, it creates the marker file in the host's folder.
            string program = AppDomain.CurrentDomain.BaseDirectory + "ENVIS.exe";
            string marker = Path.Combine(service.Host.Folder, "started");
            File.WriteAllText(program, "#!/bin/sh\ntouch '" + marker + "'\n");
            try
            {
                // The script needs the executable bit before the service can start it.
                System.Diagnostics.Process.Start("chmod", "+x \"" + program + "\"").WaitForExit();
                // The launch link answers with an empty body. Polling is needed because the
                // program is started without the request waiting for it.
                Assert.Empty(Get("E"));
                Assert.True(TestHost.WaitFor(() => File.Exists(marker)));
            }
            finally
            {
                // Deleting the script even when an assertion fails keeps it from affecting later
                // runs.
                File.Delete(program);
            }
            Assert.Empty(Get("EO"));
            Assert.Empty(Get("NoSuchGadget.png"));
        }
    }
}
