Shader "Remaster/KickstandHud/HudPaint"
