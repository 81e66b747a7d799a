// Stand-in-only driving members: the example and the tests use these to step the stand-in engine
// one frame at a time with keys held, to move the window focus, to quit, and to read which cues
// the audio stand-in was asked to play. Nothing here exists in the real engine.
using System.Runtime.InteropServices;
using UnityEngine;

namespace StandIn
{
    public static class Engine
    {
        /// <summary>Runs one frame with exactly these keys held: Start, Update, LateUpdate, OnGUI.</summary>
        public static void Step(params KeyCode[] held)
        {
            Input.Previous = Input.Held;
            Input.Held = new HashSet<KeyCode>(held);
            Keyboard.Sync(Input.Held);
            Time.frameCount++;
            Time.unscaledTime += Time.unscaledDeltaTime;
            Time.time += Time.deltaTime;
            foreach (var behaviour in Live().Where(b => !b.Started).ToArray())
            {
                behaviour.Started = true;
                Messages.Send(behaviour, "Start");
            }
            foreach (var message in new[] { "Update", "LateUpdate", "OnGUI" })
                foreach (var behaviour in Live().Where(b => b.Started).ToArray())
                    if (behaviour.isActiveAndEnabled) Messages.Send(behaviour, message);
        }

        /// <summary>Parses key names as KeyCode names ("LeftControl F1") and steps one frame.</summary>
        public static void Step(string keys) =>
            Step(keys.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Enum.Parse<KeyCode>).ToArray());

        public static void SetFocus(bool focused)
        {
            if (Application.isFocused == focused) return;
            Application.isFocused = focused;
            foreach (var behaviour in Live().ToArray()) Messages.Send(behaviour, "OnApplicationFocus", focused);
        }

        public static void Quit()
        {
            foreach (var behaviour in GameObject.All.SelectMany(g => g.Components).OfType<MonoBehaviour>().ToArray())
                Messages.Send(behaviour, "OnApplicationQuit");
        }

        private static IEnumerable<MonoBehaviour> Live() =>
            GameObject.All.ToArray().SelectMany(g => g.Components).OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled);
    }

    /// <summary>Hands the held modifier keys to the native keyboard stand-in (user32.dll).</summary>
    internal static class Keyboard
    {
        [DllImport("user32.dll", EntryPoint = "StandIn_SetKey")]
        private static extern void SetKey(int virtualKey, [MarshalAs(UnmanagedType.I1)] bool down);

        internal static void Sync(HashSet<KeyCode> held)
        {
            SetKey(0x10, held.Contains(KeyCode.LeftShift) || held.Contains(KeyCode.RightShift));
            SetKey(0x11, held.Contains(KeyCode.LeftControl) || held.Contains(KeyCode.RightControl));
            SetKey(0x12, held.Contains(KeyCode.LeftAlt) || held.Contains(KeyCode.RightAlt));
            SetKey(0x14, held.Contains(KeyCode.CapsLock));
            SetKey(0x2D, held.Contains(KeyCode.Insert));
        }
    }
}
