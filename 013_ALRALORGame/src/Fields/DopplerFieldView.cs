/*
 * Fills a camera's Doppler material properties: the camera's view-context sample applies itself
 * when colour is enabled and its Beta is positive, otherwise the motion vector is set to zero.
 */
using ALRALOR.Game.SkyV7;
using UnityEngine;
namespace ALRALOR.Game.Fields
{
    public static class DopplerFieldView
    {
        static readonly int Motion = Shader.PropertyToID("_SkyV7DopplerMotion");
        public static void Bind(Camera camera, MaterialPropertyBlock properties)
        {
            var sample = BraraRoViewContexts.ForCamera(camera);
            if (sample != null && sample.ColorEnabled && sample.Context.Beta > 0) sample.ApplyTo(properties);
            else properties.SetVector(Motion, Vector4.zero);
        }
    }
}
