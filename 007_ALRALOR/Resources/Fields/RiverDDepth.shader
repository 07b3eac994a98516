// Plasma river half-resolution depth (F3RingVisualAssets.eruptions). Only its name is read here: the Unity stand-in draws nothing.
Shader "U2/F3Bench/D/Depth" { SubShader { Pass { } } }
