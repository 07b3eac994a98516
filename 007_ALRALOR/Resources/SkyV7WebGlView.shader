// Sky v7 WebGL sky view (SectorSkyboxController). Only its name is read here: the Unity stand-in draws nothing.
Shader "Hidden/ALRALOR/SkyV7/WebGlView" { SubShader { Pass { } } }
