// Stand-in for UnityEngine's GUI Event (engine not available here): the event of the current OnGUI pass,
// set by GUI.RunFrame (queued key presses, then Repaint); a Repaint event outside it.
namespace UnityEngine
{
    public sealed class Event
    {
        public Event() { }
        internal Event(EventType type) { this.type = type; }

        public static Event current { get; set; } = new Event(EventType.Repaint);

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }

        public void Use() { type = EventType.Used; }
    }

    public enum EventType { MouseDown = 0, KeyDown = 4, Repaint = 7, Used = 12 }
}
