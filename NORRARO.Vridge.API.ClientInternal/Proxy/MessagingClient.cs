/*
 * Subscribes to the local messenger publisher and raises StringEvent with the event name taken
 * from each message on the StringEvent topic. The constructor opens the SubscriberSocket,
 * subscribes, and starts a NetMQPoller on a background thread. Handlers therefore run on the
 * poller's thread, not the caller's. Dispose stops the poller before closing the socket.
 */
using System;
using System.Text;
using NetMQ;
using NetMQ.Sockets;
using NORRARO.Shared.Config;

namespace NORRARO.Vridge.API.ClientInternal.Proxy
{
    public class MessagingClient : IDisposable
    {
        public event EventHandler<string> StringEvent;

        /// <summary>
        /// Holds event names that subscribers can compare with the string raised through
        /// StringEvent.
        /// </summary>
        public class Events
        {
            public const string MoonlightNeedsToBeDisabled = "PleaseDisableMoonlight";
        }

        private readonly SubscriberSocket socket;
        private readonly NetMQPoller poller;

        public MessagingClient()
        {
            socket = new SubscriberSocket($"tcp://localhost:{Endpoints.APIMessenger}");
            socket.Subscribe("StringEvent", Encoding.UTF8);
            // A linger of one second bounds how long Close can wait on pending socket traffic.
            socket.Options.Linger = TimeSpan.FromSeconds(1);
            socket.ReceiveReady += BroadcastReceived;

            poller = new NetMQPoller { socket };
            poller.RunAsync();
        }

        public void Dispose()
        {
            // Stopping the poller first keeps ReceiveReady handlers from using the socket while it
            // closes.
            poller.Stop();
            socket.Close();
        }


        private void BroadcastReceived(object sender, NetMQSocketEventArgs ev)
        {
            // The first frame is the topic, and the event name follows as the next frame.
            string channel = ev.Socket.ReceiveFrameString();

            if (channel == "StringEvent")
            {
                var eventName = ev.Socket.ReceiveFrameString(Encoding.UTF8);
                StringEvent?.Invoke(this, eventName);
            }
        }
    }
}
