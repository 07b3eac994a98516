// Plasma river soft glow (F3RingVisualAssets.glow). Only its name is read here: the Unity stand-in draws nothing.
Shader "U2/Fields/RiverD/SoftGlow" { SubShader { Pass { } } }
