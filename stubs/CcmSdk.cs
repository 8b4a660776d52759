// Stand-in for Obrotro.CCM.ClientLibrary, the connection manager (CCM) SDK through which the redirection
// manager reaches the ICA engine's virtual channels. The engine and its virtual drivers are not rebuilt:
// this numbers the channels of each session and opens the client end of a manager's named pipe, where the
// engine's virtual driver would; nothing on the far end speaks the managers' protocol.
using System;
using System.Collections.Generic;
using System.IO.Pipes;

namespace Obrotro.CCM.ClientLibrary
{
    public static class CcmSdk
    {
        private const string PipePrefix = @"\\.\pipe\";
        private const int ConnectTimeoutMilliseconds = 1000;

        // The channels of each session, in the order they were first asked for; a channel's number is its place from 1.
        private static readonly Dictionary<uint, List<string>> Channels = new Dictionary<uint, List<string>>();

        // The client end of each channel's pipe, kept open as the virtual driver keeps its end.
        private static readonly Dictionary<string, NamedPipeClientStream> ChannelPipes = new Dictionary<string, NamedPipeClientStream>();

        public static void GetGlobalChannelNumber(uint sessionId, string channelName, out uint vcId)
        {
            lock (Channels)
            {
                if (!Channels.TryGetValue(sessionId, out List<string> names))
                {
                    Channels[sessionId] = names = new List<string>();
                }
                if (!names.Contains(channelName))
                {
                    names.Add(channelName);
                }
                vcId = (uint)names.IndexOf(channelName) + 1;
            }
        }

        public static void CreateChannelPipe(uint sessionId, string channelName, string pipeName, out bool vcReady)
        {
            string name = pipeName.StartsWith(PipePrefix, StringComparison.OrdinalIgnoreCase) ? pipeName.Substring(PipePrefix.Length) : pipeName;
            var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                pipe.Connect(ConnectTimeoutMilliseconds);
            }
            catch (Exception)
            {
                pipe.Dispose();
                vcReady = false;
                return;
            }

            lock (ChannelPipes)
            {
                string key = sessionId + "/" + channelName;
                if (ChannelPipes.TryGetValue(key, out NamedPipeClientStream previous))
                {
                    previous.Dispose();
                }
                ChannelPipes[key] = pipe;
            }
            vcReady = true;
        }
    }
}
