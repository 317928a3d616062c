/*
 * Unity component whose per-frame callbacks forward to Guard, plus the plugin's identifying
 * constants.
 */
using System;
using UnityEngine;

namespace SODInputSoftlockFix
{
    // Runs repairs from MonoBehaviour.Update instead of patching anything.
    public class InputSoftlockGuard : MonoBehaviour
    {
        public InputSoftlockGuard(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Unity finds these callbacks by name each frame; they only delegate.
        /// </summary>
        private void Update() => Guard.Update();
        private void LateUpdate() => Guard.LateUpdate();
        private void OnGUI() => Guard.OnGUI();
    }

    public partial class Plugin
    {
        public const string Guid = "sod.inputsoftlockfix";
        public const string Name = "Input Softlock Fix";
        public const string Version = "1.2.1";
    }
}
