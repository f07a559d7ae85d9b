using System;
using System.Collections.Generic;
using LormeRo;
using Xunit;

namespace LormeRo.Tests
{
    public class ChecksTests
    {
        [Fact]
        public void WebCheckReportsOk()
        {
            var statuses = new List<TestStatusEventArgs>();
            var test = new TestWeb(3);
            test.OnStatusUpdate += (s, e) => statuses.Add(e);
            Assert.True(test.Run());
            Assert.Equal("OK: www.alarmservice.example", statuses[statuses.Count - 1].Status);
        }
    }
}
