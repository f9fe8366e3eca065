using System;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// A pair of events for a condition: the "on" event when it becomes true, the "off" event when it becomes false.
    /// The first state after creation or Reset() is only noted.
    /// </summary>
    public class SOLNOTECChangeEvent
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly SOLNOTECEvent _on;
        private readonly SOLNOTECEvent _off;
        private bool? _state;

        public SOLNOTECChangeEvent(ICPLLCOwner owner, string onId, string onName, string offId, string offName)
        {
            _on = add(owner, onId, onName);
            _off = add(owner, offId, offName);
        }

        private static SOLNOTECEvent add(ICPLLCOwner owner, string id, string name)
        {
            // An event already stored under the id is removed first. A new pair replaces the
            // owner's events instead of adding duplicates.
            SOLNOTECEvent.Remove(owner, id);
            return owner.Events[id] = new SOLNOTECEvent(owner, id, name, true);
        }

        /// <summary>Raises the on or off event when the condition changed.</summary>
        public void Update(bool state)
        {
            bool? last = _state;
            // Stored before triggering, so a trigger that throws still counts as delivered and is
            // not raised again.
            _state = state;
            // Update(true), Update(true), Update(false) raises only the off event, once.
            if (last == null || last == state) return;
            onConsole?.Invoke(string.Format("SOLNOTECChangeEvent: {0}", state ? _on.Name : _off.Name));
            try { (state ? _on : _off).Trigger(); }
            catch (Exception e) { onException?.Invoke("SOLNOTECChangeEvent.Update", e); }
        }

        /// <summary>Forgets the condition: the next Update is only noted.</summary>
        public void Reset()
        {
            _state = null;
        }
    }
}
