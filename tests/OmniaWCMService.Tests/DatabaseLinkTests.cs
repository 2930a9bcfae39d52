using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace OmniaWCMService.Tests
{
    /// <summary>
    /// DatabaseLink on the SQL Server stand-in of the service's fixture, its settings in the
    /// registry folder of SettingsTests.
    /// </summary>
    [Collection("service")]
    public class DatabaseLinkTests
    {
        static DatabaseLinkTests()
        {
            // RunClassConstructor makes the runtime run SettingsTests' static constructor now, at
            // most once per domain, so its setup is done before Link writes a key.
            RuntimeHelpers.RunClassConstructor(typeof(SettingsTests).TypeHandle);
        }

        private static DatabaseLink Link()
        {
            WindowsRegistry.Instance.WriteKey("Global Settings", "DATABASE_SERVER", "127.0.0.1," + ServiceFixture.SqlPort);
            WindowsRegistry.Instance.WriteKey("Global Settings", "DATABASE_NAME", "Omnia");
            WindowsRegistry.Instance.WriteKey("Global Settings", "DATABASE_USERNAME", "wcm");
            WindowsRegistry.Instance.WriteKey("Global Settings", "DATABASE_PASSWORD", Security.Crypt("s3cret"));
            return new DatabaseLink();
        }

        [Fact]
        public async Task ParametersWaitForTheExecuteOfTheThreadThatAddedThem()
        {
            DatabaseLink link = Link();
            link.AddParameter("@ControllerID", 101);

            // Sent with a parameter, this query would go as an RPC, which the stand-in refuses.
            int count = 0;
            // Task.Run hands the execute to a pool thread instead of the caller. The test expects
            // the example data to hold 4 controllers.
            Assert.True(await Task.Run(() => link.ExecuteScalar("SELECT COUNT(*) FROM Controllers", ref count)));
            Assert.Equal(4, count);
        }

        [Fact]
        public void CallsFromManyThreadsTakeTheConnectionInTurn()
        {
            DatabaseLink link = Link();
            Func<int, bool>[] calls =
            {
                i => link.ExecuteNonQueryWithPrepare("UPDATE Controllers SET Visible = Visible"),
                i =>
                {
                    Dictionary<string, object> none = null;
                    return link.ExecuteNonQueryWithPrepareAndOutputParameters("UPDATE Controllers SET Deleted = Deleted", ref none);
                },
                i => link.isConnected(),
                i => Equals(i, link.ExecuteQueryWithPrepare("SELECT " + i + " AS N")?.Rows[0]["N"]),
                i => Equals(i, link.ExecuteQuery("SELECT " + i + " AS N")?.Rows[0]["N"])
            };

            int failed = 0;
            // Item i runs calls[i % 5]. For example, i = 7 checks isConnected and i = 8 expects
            // "SELECT 8 AS N" to give back 8. A null table gives null through ?., so Equals counts
            // it as a failure.
            Parallel.For(0, 500, new ParallelOptions { MaxDegreeOfParallelism = 4 }, i =>
            {
                if (!calls[i % calls.Length](i))
                    Interlocked.Increment(ref failed);
            });
            Assert.Equal(0, failed);
        }
    }
}
