/*
 * Reads and writes service settings in the local-machine registry under
 * SOFTWARE\ServiceName\section, through the single shared Instance. Section and key names come
 * from the two static name classes below. The MessageBroker section is a path nested inside the
 * WCM service section.
 */
using System;
using Microsoft.Win32;

namespace OmniaWCMService
{
    public sealed class WindowsRegistry
    {
        /// <summary>
        /// Returns the open RegistryKey boxed as object, or null when the subkey is missing or
        /// cannot be opened. The caller owns the key and must dispose it.
        /// </summary>
        public object GetSection(string section)
        {
            try
            {
                return Registry.LocalMachine.OpenSubKey($@"SOFTWARE\{ServiceName}\{section}");
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// CreateSubKey creates any missing part of the path. Exceptions are not caught, so a
        /// failed write throws to the caller.
        /// </summary>
        public void WriteKey(string section, string key, object value)
        {
            using (RegistryKey rgsKey = Registry.LocalMachine.CreateSubKey($@"SOFTWARE\{ServiceName}\{section}"))
                rgsKey.SetValue(key, value);
        }

        /// <summary>
        /// A missing subkey gives a null rgsKey, GetValue then throws, and the catch returns null.
        /// A missing value also returns null, so callers cannot tell the two cases apart.
        /// </summary>
        public object GetKey(string section, string key)
        {
            try
            {
                using (RegistryKey rgsKey = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\{ServiceName}\{section}"))
                    return rgsKey.GetValue(key);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private string ServiceName { get; } = "Omnia Server";
        public static WindowsRegistry Instance { get; } = new WindowsRegistry();
    }

    public sealed class WindowsRegistrySections
    {
        public static string WcmService => "Omnia WCM Service";
        /// <summary>
        /// Example: GetKey(MessageBroker, MessageBrokerServer) opens SOFTWARE\Omnia Server\Omnia
        /// WCM Service\Message Broker and reads MESSAGE_BROKER_SERVER.
        /// </summary>
        public static string MessageBroker => $@"{WcmService}\Message Broker";
    }

    public sealed class WindowsRegistryKeys
    {
        public static string MessageBrokerServer => "MESSAGE_BROKER_SERVER";
        public static string MessageBrokerType => "MESSAGE_BROKER_TYPE";
        public static string MessageBrokerUsername => "MESSAGE_BROKER_USERNAME";
        public static string MessageBrokerPassword => "MESSAGE_BROKER_PASSWORD";
        public static string MessageBrokerGroupId => "MESSAGE_BROKER_GROUP_ID";
        public static string MessageBrokerClientId => "MESSAGE_BROKER_CLIENT_ID";
        public static string MessageBrokerIncomingTopics => "MESSAGE_BROKER_INCOMING_TOPICS";
        public static string MessageBrokerOutgoingTopics => "MESSAGE_BROKER_OUTGOING_TOPICS";
        public static string MessageBrokerUseAuthentication => "MESSAGE_BROKER_USE_AUTHENTICATION";
    }
}
