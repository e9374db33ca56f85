Shader "Remaster/KickstandHud/HudMirror"
