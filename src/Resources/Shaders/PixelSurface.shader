Shader "Rash/PixelSurface"
