// Marker of the gate rings kept out of the world tint at speed (SpeedTintExclusionMask). Only its name is read here: the Unity stand-in draws nothing.
Shader "U2/SpeedTintExclusionMask" { SubShader { Pass { } } }
