// Generated world tint at speed (SpeedWorldTint). Only its name is read here: the Unity stand-in draws nothing.
Shader "Hidden/ALRALOR/SkyV7/WorldTint" { SubShader { Pass { } } }
