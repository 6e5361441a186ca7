// Replacement of O5Kit's keyboard shortcuts: registered key combos run their action on the frame
// the key goes down.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace O5Kit.Input
{
    public readonly struct O5KeyCombo
    {
        public O5KeyCombo(KeyCode key) { Key = key; }
        public KeyCode Key { get; }
        public override string ToString() => Key.ToString();
    }

    public static class O5ShortcutManager
    {
        private static readonly Dictionary<string, (O5KeyCombo Combo, Action<O5KeyCombo> OnExecute)> Shortcuts = new();
        private static int _handledFrame = -1;

        public static void Register(string id, O5KeyCombo combo, Action<O5KeyCombo> onExecute) => Shortcuts[id] = (combo, onExecute);
        public static void Unregister(string id) => Shortcuts.Remove(id);

        /// <summary>Runs every shortcut whose key went down this frame; calls after the first in a frame do nothing.</summary>
        public static void HandleUpdate()
        {
            if (Time.frameCount == _handledFrame) return;
            _handledFrame = Time.frameCount;
            foreach (var (combo, onExecute) in new List<(O5KeyCombo, Action<O5KeyCombo>)>(Shortcuts.Values))
                if (UnityEngine.Input.GetKeyDown(combo.Key)) onExecute?.Invoke(combo);
        }
    }
}
