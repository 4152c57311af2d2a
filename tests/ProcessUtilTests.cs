/*
 * Checks that ProcessUtil.ExecuteAsync returns true within thirty seconds when a shell command
 * writes a large block to standard error before printing to standard output.
 */
using System;
using System.Threading.Tasks;
using ServerDiagnostics.Util;
using Xunit;

namespace ServerDiagnostics.Tests
{
    public class ProcessUtilTests
    {
        [Fact]
        public async Task ExecuteAsyncFinishesWhenTheCommandFillsItsErrorOutputFirst()
        {
            Task<bool> execution = Task.Run(() => ProcessUtil.ExecuteAsync("sh", "-c \"head -c 200000 /dev/zero >&2; echo done\""));
            Assert.Same(execution, await Task.WhenAny(execution, Task.Delay(TimeSpan.FromSeconds(30))));
            Assert.True(await execution);
        }
    }
}
