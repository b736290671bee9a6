/*
 * Calls the Troubleshooter over WCF basic HTTP at a fixed localhost address. A channel factory is
 * made once per instance, and a new channel is created for every call. After a successful call the
 * channel is closed; after any failure it is aborted and the exception is rethrown unchanged.
 * Dispose aborts the factory rather than closing it, so any open channels are dropped at once.
 */
using System;
using System.ServiceModel;
using Brarovo.Front.Api.LoyaltyPosAssistant.Interfaces;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Troubleshooter;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos
{
    public sealed class WcfTroubleshooterClient : ITroubleshooterClient, IDisposable
    {
        /// <summary>
        /// Public so the Troubleshooter service host can listen at the same address.
        /// </summary>
        public const string TroubleshooterAddress = "http://localhost:8735/Troubleshooter";

        /// <summary>
        /// Long enough for the installer to finish before the answer comes back.
        /// </summary>
        private static readonly TimeSpan CallTimeout = TimeSpan.FromHours(1);

        /// <summary>
        /// Both send and receive timeouts use the one-hour limit, since the call blocks until the
        /// Troubleshooter reports back.
        /// </summary>
        private readonly ChannelFactory<ITroubleshooterService> channelFactory = new ChannelFactory<ITroubleshooterService>(
            new BasicHttpBinding { SendTimeout = CallTimeout, ReceiveTimeout = CallTimeout },
            new EndpointAddress(TroubleshooterAddress));

        public RunApplicationResult RunApplication(string filePath, string arguments, string signature)
        {
            ITroubleshooterService channel = channelFactory.CreateChannel();
            try
            {
                RunApplicationResult result = channel.RunApplication(filePath, arguments, signature);
                ((ICommunicationObject)channel).Close();
                return result;
            }
            catch
            {
                ((ICommunicationObject)channel).Abort();
                throw;
            }
        }

        public void Dispose()
        {
            channelFactory.Abort();
        }
    }
}
