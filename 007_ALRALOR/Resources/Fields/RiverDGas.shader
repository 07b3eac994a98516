// Plasma river gas (F3RingVisualAssets.body). Only its name is read here: the Unity stand-in draws nothing.
Shader "U2/F3Bench/D/Gas" { SubShader { Pass { } } }
