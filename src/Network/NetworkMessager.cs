/*
 * Thin LiteNetLib client. StartClient starts a NetManager, connects, and subscribes OnTick to the
 * root Tick so events are polled there. The first received message records the sending peer as the
 * server and creates the writer and packet processor. SendNetworkLog needs these, so it sends
 * nothing until a message has arrived.
 */
using System;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Network
{
    public enum ENetworkEvent
    {
        Log,
    }

    public class NetworkPacket
    {
        public ENetworkEvent NetworkEvent { get; set; }
        public string Payload { get; set; }
    }
    
    public class NetworkProxy
    {
        private NetManager client;
        private NetPeer server;
        private NetPacketProcessor packetProcessor;
        private NetDataWriter writer;
        
        
        public void StartClient(string address, int port)
        {
            var listener = new EventBasedNetListener();
            client = new NetManager(listener) { AutoRecycle = true };
            client.Start();        // Start client         
            client.Connect(address, port, string.Empty);   // Connect to server
            
            // Each receive resets server, writer and processor to fresh values. The received text
            // is only logged.
            listener.NetworkReceiveEvent += (fromPeer, dataReader, deliveryMethod, channel) =>
            {
                server = fromPeer;
                Utils.Extensions.AddLog("We got: {0}", dataReader.GetString(100));
                writer = new NetDataWriter();
                packetProcessor = new NetPacketProcessor();
            };
            
			Utils.Event.Subscribe<Utils.ERootEvent>(Utils.ERootEvent.Tick, OnTick);
        }
        
        
        public void OnTick()
        {
            // Ticks that come before StartClient are ignored.
            if (client == null)
                return;
            client.PollEvents();
        }
        
        
        public void SendNetworkLog(string msg)
        {
            if (server == null)
                return;
            // The writer is reset so each send carries only this packet.
            writer.Reset();
            packetProcessor.Write(writer, new NetworkPacket() {NetworkEvent = ENetworkEvent.Log, Payload = msg});
            server.Send(writer, DeliveryMethod.ReliableOrdered);
        }
    }

}
