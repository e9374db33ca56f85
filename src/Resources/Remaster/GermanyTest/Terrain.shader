Shader "Remaster/GermanyTest/Terrain"
