/*
 * Starts the Windows service process. Main logs a separator, runs InitKeys to seed registry
 * settings, builds a one-service array, gives that array to every service through SetKnownServices
 * and passes it to ServiceBase.Run. InitKeys writes a default only for a key whose GetKey returns
 * null, so existing values survive restarts; only Version and ReleaseDate are rewritten on each
 * start. Message broker keys are seeded last by the local function InitMessageBrokerKeys. Any
 * exception it throws reaches Main's catch, which logs it as fatal, and Main returns before any
 * service runs.
 */
using System;
using System.ServiceProcess;
using Braroro.Elvovia.TC.Libs.Messaging.Models;

// ReSharper disable once CheckNamespace
namespace OmniaWCMService
{
    internal static class Program
    {
        private static void Main()
        {
            // The separator marks the start of each process run in the log, so one startup's
            // entries can be told apart from the previous run's.
            Logger.Instance.Info("---------------------------------------------------------------");
            // InitKeys is inside the try, so a registry read, parse or broker-type failure is
            // logged rather than escaping Main as an unhandled exception.
            try
            {
                InitKeys();

                // Each service gets the whole array, itself included, and every SetKnownServices
                // call finishes before ServiceBase.Run starts any service.
                OmniaService[] servicesToRun = { new OmniaWCMService() };
                for (var i = 0; i < servicesToRun.Length; i++)
                    servicesToRun[i].SetKnownServices(servicesToRun);
                // ServiceBase.Run blocks until the services stop, and an exception it throws is
                // caught by the same handler as startup failures.
                ServiceBase.Run(servicesToRun);
            }
            catch (Exception e)
            {
                // Nothing is rethrown, so Main simply returns after logging and the process ends.
                Logger.Instance.Fatal("exception on startup", e);
            }
        }

        private static void InitKeys()
        {
            // Declared here but called only at the end of InitKeys, after the service keys,
            // database keys and version stamp are written.
            void InitMessageBrokerKeys()
            {
                var mb = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerServer);
                if(mb == null)
                {
                    WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerServer, "localhost:9092");
                }

                // With no stored type key, the enum's default value is both written to the
                // registry and used by the switch below.
                MessageBrokerType type = default(MessageBrokerType);
                var mbt = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerType);
                if(mbt == null)
                {
                    WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerType, type);
                }
                else
                {
                    // Enum.Parse throws on a string that names no MessageBrokerType member, and
                    // the cast throws on a stored value that is not a string. Either way, startup
                    // ends in Main's catch.
                    type = (MessageBrokerType)Enum.Parse(typeof(MessageBrokerType), (string)mbt);
                }

                // The three listed types seed the identical set of keys, and any other parsed
                // value throws.
                switch(type)
                {
                    case MessageBrokerType.Kafka:
                    case MessageBrokerType.Confluent:
                    case MessageBrokerType.Azure:
                        {
                            var use = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerUseAuthentication);
                            if(use == null)
                            {
                                WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerUseAuthentication, false);
                            }

                            var username = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerUsername);
                            if(username == null)
                            {
                                WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerUsername, "username");
                            }

                            var pwd = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerPassword);
                            if(pwd == null)
                            {
                                // The stored value is whatever Security.Crypt returns for its
                                // argument, not the argument itself.
                                WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerPassword, Security.Crypt("<default-password>"));
                            }

                            var clientId = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerClientId);
                            if(clientId == null)
                            {
                                WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerClientId, "wcm-service");
                            }

                            var groupId = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerGroupId);
                            if(groupId == null)
                            {
                                WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerGroupId, "wcm-service-group");
                            }

                            var incomingTopics = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerIncomingTopics);
                            if(incomingTopics == null)
                            {
                                // Incoming topics are kept as one comma-separated string, which
                                // here holds two topic names.
                                WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerIncomingTopics, "braroro.elvovia.tc.omnia.emergencymanager.external.publish.emergency,braroro.elvovia.tc.omnia.scatsadapter.external.publish.measurements.feedback");
                            }

                            var outgoingTopics = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerOutgoingTopics);
                            if(outgoingTopics == null)
                            {
                                WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.MessageBroker, WindowsRegistryKeys.MessageBrokerOutgoingTopics, "scatsadapter.test.command");
                            }
                        }
                        break;
                    default:
                        throw new InvalidOperationException("Unsupported Broker Type.");
                }
            }

            // Each check below writes its default only when GetKey returns null for that key, so a
            // value already in the registry is never replaced.
            if(WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, "WS_TCP_PORT") == null)
            {
                WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.WcmService, "WS_TCP_PORT", "8082");
            }
            if (WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, "WEB_PORT") == null)
            {
                // The default web port comes from ServiceInfo.SetupWebPort, converted to a string
                // like the other port values.
                WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.WcmService, "WEB_PORT", ServiceInfo.SetupWebPort.ToString());
            }
            if (WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, "USE_SSL") == null)
            {
                WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.WcmService, "USE_SSL", "0");
            }
            if (WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, "EVENTS") == null)
            {
                WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.WcmService, "EVENTS", "0");
            }
            if (WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, "SSL_CERTIFICATE_NAME") == null)
            {
                WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.WcmService, "SSL_CERTIFICATE_NAME", "certificate.pfx");
            }
            if (WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, "SSL_CERTIFICATE_PWD") == null)
            {
                // The certificate password default goes through Security.Crypt in the same way as
                // the broker password.
                WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.WcmService, "SSL_CERTIFICATE_PWD", Security.Crypt("<default-password>"));
            }
            // Database settings live in the shared "Global Settings" section and default to empty
            // strings. After the first start these keys exist, so later starts skip them even
            // while they are still empty.
            object db_server = WindowsRegistry.Instance.GetKey("Global Settings", "DATABASE_SERVER");
            if (db_server == null)
            {
                WindowsRegistry.Instance.WriteKey("Global Settings", "DATABASE_SERVER", "");
            }
            object db_name = WindowsRegistry.Instance.GetKey("Global Settings", "DATABASE_NAME");
            if (db_name == null)
            {
                WindowsRegistry.Instance.WriteKey("Global Settings", "DATABASE_NAME", "");
            }
            object db_username = WindowsRegistry.Instance.GetKey("Global Settings", "DATABASE_USERNAME");
            if (db_username == null)
            {
                WindowsRegistry.Instance.WriteKey("Global Settings", "DATABASE_USERNAME", "");
            }
            object db_password = WindowsRegistry.Instance.GetKey("Global Settings", "DATABASE_PASSWORD");
            if (db_password == null)
            {
                WindowsRegistry.Instance.WriteKey("Global Settings", "DATABASE_PASSWORD", "");
            }

            // These two keys are written unconditionally, unlike every key above, so they always
            // hold the running build's ServiceInfo values.
            WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.WcmService, "Version", ServiceInfo.GetReleaseVersion());
            WindowsRegistry.Instance.WriteKey(WindowsRegistrySections.WcmService, "ReleaseDate", ServiceInfo.GetReleaseDate());
        
            // Because this runs last, an unsupported broker type throws only after all other keys
            // have been written.
            InitMessageBrokerKeys();
        }
    }
}
