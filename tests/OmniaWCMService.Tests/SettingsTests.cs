/*
 * Tests setting defaults against a registry folder private to this test process. IsEnabled and the
 * service's private startup routine InitKeys are each checked for writing only missing values, and
 * InitKeys for rejecting a broker type other than Kafka.
 */
using System;
using System.IO;
using System.Reflection;
using Braroro.Elvovia.TC.Libs.Messaging.Models;
using Xunit;

namespace OmniaWCMService.Tests
{
    /// <summary>
    /// Settings in this test process's own registry folder.
    /// </summary>
    public class SettingsTests
    {
        static SettingsTests()
        {
            // Runs before any test in the class and points the registry at a new temporary folder,
            // so these writes do not reach other processes' settings.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "wcm-tests-registry-" + Guid.NewGuid()));
        }

        private static void InitKeys()
        {
            // InitKeys is private, so it is called by reflection. Its exceptions therefore arrive
            // wrapped in TargetInvocationException.
            typeof(OmniaWCMService).Assembly.GetType("OmniaWCMService.Program")
                .GetMethod("InitKeys", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, null);
        }

        [Fact]
        public void IsEnabledWritesItsDefaultThenKeepsTheStoredValue()
        {
            var task = new OmniaWCMServiceCoreTask(null);

            // With no stored value the default false is returned and written as 0. The next call
            // passes true but still gets false, because the stored value wins.
            Assert.False(task.IsEnabled(false));
            Assert.Equal(0, WindowsRegistry.Instance.GetKey(@"Tasks\" + task.TaskName, "Enabled"));
            Assert.False(task.IsEnabled(true));
        }

        [Fact]
        public void InitKeysKeepsValuesAlreadySetAndWritesTheMissingOnes()
        {
            WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.WcmService, "WS_TCP_PORT", "9999");

            InitKeys();

            Assert.Equal("9999", WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, "WS_TCP_PORT"));
            Assert.Equal("0", WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, "USE_SSL"));
            Assert.Equal("Kafka", WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerType));
        }

        [Fact]
        public void InitKeysRefusesAnUnsupportedBrokerType()
        {
            WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerType, MessageBrokerType.Mqtt.ToString());
            try
            {
                var e = Assert.Throws<TargetInvocationException>(() => InitKeys());

                Assert.IsType<InvalidOperationException>(e.InnerException);
                // ReleaseDate is still written, so InitKeys stores some keys before it checks the
                // broker type.
                Assert.NotNull(WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, "ReleaseDate"));
            }
            finally
            {
                // Puts back Kafka so later InitKeys calls in this registry folder do not throw.
                WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerType, MessageBrokerType.Kafka.ToString());
            }
        }
    }
}
