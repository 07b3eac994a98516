// Sky v7 screen stars (SkyV7ScreenStars). Only its name is read here: the Unity stand-in draws nothing.
Shader "Hidden/ALRALOR/SkyV7/ScreenStars" { SubShader { Pass { } } }
