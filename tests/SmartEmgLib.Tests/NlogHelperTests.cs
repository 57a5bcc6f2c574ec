/*
 * Checks that after InitNlog, the message the library logs when reading a missing INI file fails
 * reaches the given handler and names that file.
 */
using System.Collections.Generic;
using SmartEmgLib._SmEmg;
using SmartEmgLib.NlogUtils;
using Xunit;

namespace SmartEmgLib.Tests
{
    public class NlogHelperTests
    {
        [Fact]
        public void InitNlog_HandsTheLibraryMessagesToItsHandler()
        {
            var messages = new List<string>();
            NlogHelper.InitNlog(m => { lock (messages) messages.Add(m); });

            Assert.Null(SmEmgConfig.ReadIni("no-such-sensor.ini"));

            lock (messages)
                Assert.Contains(messages, m => m.Contains("no-such-sensor.ini"));
        }
    }
}
