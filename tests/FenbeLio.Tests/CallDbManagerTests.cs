/*
 * Round-trips two calls through the call database and checks that every field comes back. A fresh
 * IMEI picks out this test's rows among any stored before, and the assembly attribute runs tests
 * one at a time because the settings and the database are shared by the process.
 */
using System;
using System.IO;
using System.Linq;
using FenbeLio.Model.CallDb;
using FenbeLio.Properties;
using FenbeLio.Tools;
using Xunit;

// The settings and the call database are shared by the whole process, as in the program.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenbeLio.Tests
{
    public class CallDbManagerTests
    {
        [Fact]
        public void InsertedCallsComeBackWithTheirFields()
        {
            // The program creates this folder at start; the call database lives in it.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Settings.Default.ApplicationFilesDirectory));
            // A GUID in "N" form is 32 hex digits and new for each run, so rows from earlier runs
            // do not match the filter.
            string imei = Guid.NewGuid().ToString("N");
            DateTime date = new DateTime(2026, 12, 13, 10, 20, 30);

            CallDbManager.InsertCall(new CallInfo { ModemName = "Модем 1", ModemIMEI = imei, DateTime = date, Duration = TimeSpan.FromSeconds(75), CallType = CallType.Outgoing, CallResult = CallResult.Accepted, LocalPhone = "+79120000001", RemotePhone = "+79120000002", RecordFilePath = "/records/call.wav" });
            CallDbManager.InsertCall(new CallInfo { ModemName = "Модем 1", ModemIMEI = imei, DateTime = date, Duration = TimeSpan.FromDays(2), CallType = CallType.Incoming, CallResult = CallResult.Missed, LocalPhone = "+79120000001", RemotePhone = "+79120000003" });

            // The assertions index the rows in insertion order, so they rely on SelectAllCalls
            // returning them in that order.
            var calls = CallDbManager.SelectAllCalls().Where(c => c.ModemIMEI == imei).ToList();

            Assert.Equal(2, calls.Count);
            Assert.Equal("Модем 1", calls[0].ModemName);
            Assert.Equal(date, calls[0].DateTime);
            Assert.Equal(TimeSpan.FromSeconds(75), calls[0].Duration);
            Assert.Equal(CallType.Outgoing, calls[0].CallType);
            Assert.Equal(CallResult.Accepted, calls[0].CallResult);
            Assert.Equal("+79120000001", calls[0].LocalPhone);
            Assert.Equal("+79120000002", calls[0].RemotePhone);
            Assert.Equal("/records/call.wav", calls[0].RecordFilePath);

            // A two-day duration is expected back as 23:59:59, so stored durations stop just short
            // of one day.
            Assert.Equal(new TimeSpan(23, 59, 59), calls[1].Duration);
            Assert.Equal(CallType.Incoming, calls[1].CallType);
            Assert.Equal(CallResult.Missed, calls[1].CallResult);
            // The second call set no RecordFilePath and is expected to read back as an empty
            // string, not null.
            Assert.Equal("", calls[1].RecordFilePath);
        }
    }
}
