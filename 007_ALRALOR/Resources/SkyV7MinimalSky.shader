// Sky v7 minimal sky (SkyV7MinimalSky). Only its name is read here: the Unity stand-in draws nothing.
Shader "Hidden/ALRALOR/SkyV7/MinimalSky" { SubShader { Pass { } } }
