/*
 * Base for integration classes. It exposes public callback fields for logging, errors, lifecycle
 * and device add/update events, plus connection metadata that only derived classes can set. A null
 * callback field means nobody is listening, so invokers must check for null. pollingSeconds starts
 * at the pollingMin constant of 30.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseActions : IDisposable
    {
        /// <summary>
        /// Plain delegate fields, not events, so any caller can replace or invoke them directly.
        /// </summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onBegin;
        public Action onEnd;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action onInvalidIP;
        public Action onInvalidLogin;
        public Action<string> onError;
        public Action onInvalidToken;
        public Action onInvalidConnection;

        public SOLNOTECBaseActions() { }

        /// <summary>
        /// The protected setters let only derived classes fill in connection details; outside
        /// callers can only read them.
        /// </summary>
        public virtual string Address { get; protected set; } = string.Empty;

        public virtual string MAC { get; protected set; } = string.Empty;

        public virtual string Model { get; protected set; } = string.Empty;

        public virtual string SerialNumber { get; protected set; } = string.Empty;

        public virtual string FirmwareVersion { get; protected set; } = string.Empty;

        public virtual bool isLinked { get; protected set; } = false;

        public virtual bool isOnline { get; protected set; } = false;

        public virtual bool isCentigrade { get; protected set; } = false;

        /// <summary>
        /// A compile-time constant, not the per-device pollingMin property defined on
        /// SOLNOTECBaseDevice.
        /// </summary>
        public const int pollingMin = 30;
        public virtual int pollingSeconds { get; set; } = pollingMin;

        public virtual void Dispose() { }
    }
}
