// Plasma river composite (F3RingVisualAssets.halo). Only its name is read here: the Unity stand-in draws nothing.
Shader "U2/F3Bench/D/Composite" { SubShader { Pass { } } }
