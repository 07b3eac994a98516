/*
 * Copies slider values for engine thrust, headlights and hazard lights onto an illumination
 * controller every frame, in the editor as well as in play mode. Push finds a target, writes each
 * channel, holds the mining laser at zero, picks a time value, applies the state through a
 * reflected method or a public fallback, and then refreshes any headlights component on the same
 * object.
 */
using System;
using System.Reflection;
using ALRALOR.Game;
using UnityEngine;

namespace ALRALOR.Art.Ships.Preview
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class SputnikChannelPanel : MonoBehaviour
    {
        /// <summary>
        /// Looked up once for all instances, with both public and non-public flags; when the method
        /// is absent GetMethod returns null and Push falls back to ApplyNow.
        /// </summary>
        static readonly MethodInfo ApplyRuntime = typeof(PonyIlluminationController)
            .GetMethod("ApplyRuntimeState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        public PonyIlluminationController target;
        [Tooltip("Подсветка включена, как в штатном полёте.")]
        public bool illumination = true;
        [Tooltip("Время для фазы маячка и мигания; отрицательное — живое время.")]
        public float fixedTime = -1f;

        [Header("Двигатели")]
        [Range(0f, 1f)] public float main;
        [Range(0f, 1f)] public float retro;
        [Range(0f, 1f)] public float rightStrafe;
        [Range(0f, 1f)] public float leftStrafe;
        [Range(0f, 1f)] public float rightTurn;
        [Range(0f, 1f)] public float leftTurn;

        [Header("Огни")]
        [Range(0f, 1f)] public float headlights;
        [Range(0f, 1f)] public float hazard;

        void Update() => Push();

        public void Push()
        {
            // Searches the own hierarchy first, then the whole scene, so a panel without an
            // assigned target still drives the first controller it finds.
            if (target == null) target = GetComponentInChildren<PonyIlluminationController>();
            if (target == null) target = FindAnyObjectByType<PonyIlluminationController>();
            if (target == null) return;
            target.main = main;
            target.retro = retro;
            target.rightStrafe = rightStrafe;
            target.leftStrafe = leftStrafe;
            target.rightTurn = rightTurn;
            target.leftTurn = leftTurn;
            target.headlights = headlights;
            target.hazard = hazard;
            // The panel has no slider for this channel, so it is forced to zero on every push.
            target.miningLaser = 0f;
            // A non-negative fixedTime freezes the beacon and blink phase: with 2.5 every frame
            // applies t = 2.5, while the default -1 follows real time.
            float t = fixedTime >= 0f ? fixedTime : Time.realtimeSinceStartup;
            // Invoke needs the argument order and types to match the method's parameters, a bool
            // then a float.
            if (ApplyRuntime != null) ApplyRuntime.Invoke(target, new object[] { illumination, t });
            else target.ApplyNow(t);
            var lights = target.GetComponent<ShipHeadlights>();
            if (lights != null) lights.Apply();
        }

        public void AllOff()
        {
            // Zeroes every channel field, not just the target, so the next Update does not write
            // the old values back.
            main = retro = rightStrafe = leftStrafe = rightTurn = leftTurn = 0f;
            headlights = hazard = 0f;
            Push();
        }
    }
}
