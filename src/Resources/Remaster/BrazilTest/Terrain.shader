Shader "Remaster/BrazilTest/Terrain"
