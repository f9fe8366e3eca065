namespace SOLNOTEC.Support
{
    public partial class SOLNOTECMqtt
    {
        /// <summary>
        /// One MQTT session: on its CPLLCWS websocket, or on the transport that the LinkTransport caller owns.
        /// </summary>
        private sealed partial class MqttSession
        {
            /// <summary>Opens the websocket (again); a caller's transport is opened by the caller.</summary>
            public void Reopen()
            {
                // ws is null for a LinkTransport session, so this does nothing there; that caller
                // reconnects itself and calls transportOpened.
                ws?.Open();
            }

            /// <summary>Drops the websocket's callbacks, so that a closing socket reports nothing more.</summary>
            public void Detach()
            {
                if (ws == null) return;
                // Cleared before Shutdown so the closing socket cannot call back into Closure or
                // SendConnect.
                ws.onOpened = null;
                ws.onBytesReceived = null;
                ws.onClosed = null;
                ws.onError = null;
            }

            /// <summary>Sends one MQTT frame on the websocket, or through the caller's send.</summary>
            public void Transmit(byte[] frame)
            {
                // A LinkTransport session has no ws; the send callback's bool result is not
                // checked.
                if (ws != null) ws.SendBytes(frame);
                else sendFrame?.Invoke(frame);
            }

            /// <summary>Closes and disposes the websocket.</summary>
            public void Shutdown()
            {
                if (ws == null) return;
                ws.Close();
                ws.Dispose();
            }
        }
    }
}
